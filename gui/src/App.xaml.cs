/*
 * Picks a startup mode from the command-line arguments. A render mode writes PNG previews of every
 * theme and page to a folder. A service check exits with a code saying whether the tunnel broker
 * answered a status request. The normal path allows one running copy before it builds the main
 * window. A named mutex decides which process owns the session, and a named auto-reset event lets
 * later launches ask that owner to show its window; a background loop waits on the event and hands
 * each request to the dispatcher. Log writes timestamped lines to one per-user file for all modes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using DiscordBypass.Appearance;
using System.Threading;
using DiscordBypass.Services;
using System.Windows.Threading;
using DiscordBypass.Core;

namespace DiscordBypass;

public partial class App : Application
{
    /// <summary>
    /// The log sits under the user's local application data folder, so each Windows user gets a
    /// separate log.
    /// </summary>
    private static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiscordBypass", "v2", "app_debug.log");

    /// <summary>
    /// Creates the folder on every call, so the first line works on a fresh profile; every failure
    /// is swallowed, so Log never throws into callers such as the unhandled-exception handlers.
    /// </summary>
    public static void Log(string msg)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            // Once the file passes 1,048,576 bytes it is moved to ".previous", replacing any older
            // one, so at most two files of about 1 MiB each are kept.
            if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 1_048_576)
            {
                File.Move(LogFile, LogFile + ".previous", true);
            }

            File.AppendAllText(LogFile, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Kept in a static field so the mutex stays reachable and its named ownership lasts as long as
    /// this process.
    /// </summary>
    private static Mutex? _mutex;
    private static EventWaitHandle? _showWindowEvent;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Render mode needs exactly two arguments, the flag and then an output folder;
        // "--render-ui out" writes Light-0..2.png, Dark-0..2.png and English.png into out.
        if (e.Args.Length == 2 && e.Args[0] == "--render-ui")
        {
            // Explicit shutdown keeps the app alive while no window is shown and the renders are
            // still running.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                Directory.CreateDirectory(e.Args[1]);
                var errorPath = Path.Combine(e.Args[1], "render-error.txt");
                // Removes a leftover error file so an earlier failed run is not read as this run's
                // result.
                if (File.Exists(errorPath)) File.Delete(errorPath);
                AppPaths.PreviewDirectory = Path.Combine(Path.GetFullPath(e.Args[1]), "test-data");
                LanguageChecks.Run(e.Args[1]);
                // The second argument builds the window in preview mode: the tray icon stays
                // hidden and the tunnel is never started.
                var window = new MainWindow(false, true);
                foreach (var theme in new[] { "Light", "Dark" })
                for (var page = 0; page < 3; page++)
                    window.RenderPreview(theme, "tr-TR", page, Path.Combine(e.Args[1], $"{theme}-{page}.png"));

                window.RenderPreview("Dark", "en-US", 0, Path.Combine(e.Args[1], "English.png"), 760, 560);
                // Shuts the model down and disposes the tray resources before exit code 0 reports
                // that all seven images were written.
                await window.FinishPreview();
                Shutdown(0);
            }
            catch (Exception ex)
            {
                try { File.WriteAllText(Path.Combine(e.Args[1], "render-error.txt"), ex.ToString()); } catch { }
                // Exit code 3 means rendering failed, with the full exception written to
                // render-error.txt when the folder can be written.
                Shutdown(3);
            }
            return;
        }

        // Only the flag's presence counts, at any position; the exit code is 0 if the broker
        // answered the status request and 2 on any exception, which is logged.
        if (e.Args.Contains("--check-tun-service"))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                using var client = new TunBrokerClient(new AppPaths());
                await client.SendAsync(new BrokerRequest("status"), CancellationToken.None);
                Shutdown(0);
            }
            catch (Exception ex)
            {
                Log($"Service status check: {ex.GetType().Name}: {ex.Message}");
                Shutdown(2);
            }
            return;
        }

        Log("OnStartup entered");

        // These handlers are registered only on the normal path, because both special modes have
        // already returned.
        System.AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            Log($"UnhandledException: {args.ExceptionObject}");
            MessageBox.Show($"Kritik Hata:\n{args.ExceptionObject}", "Discord Bypass Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        this.DispatcherUnhandledException += (s, args) =>
        {
            Log($"DispatcherUnhandledException: {args.Exception}");
            MessageBox.Show("Uygulama Hatası:\n" + args.Exception.Message + "\n\nDetay:\n" + args.Exception.StackTrace, "Discord Bypass Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after a UI-thread exception
            // instead of ending the process.
            args.Handled = true;
        };

        // Only an explicit Shutdown call ends the app, so it can live in the tray with no window
        // open.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        bool startMinimized = false;
        if (e.Args != null)
        {
            // Any of five spellings, matched without regard to case, selects a minimized start;
            // the autostart entry passes "--minimized".
            foreach (var arg in e.Args)
            {
                if (arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-minimized", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-silent", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("/minimized", StringComparison.OrdinalIgnoreCase))
                {
                    startMinimized = true;
                    break;
                }
            }
        }

        // The Local\ prefix scopes the name to the current session; createdNew is false when
        // another process there already owns it.
        _mutex = new Mutex(true, @"Local\DiscordBypass_V2_SingleInstance_Mutex", out var createdNew);
        if (!createdNew)
        {
            Log("Another instance is already running.");
            // A minimized launch, such as one at sign-in, exits quietly without bringing the
            // running copy forward.
            if (!startMinimized)
            {
                try
                {
                    // OpenExisting throws if the first instance never created the event; that
                    // failure is logged and this copy still exits.
                    using var showEvent = EventWaitHandle.OpenExisting(@"Local\DiscordBypass_V2_ShowWindow_Event");
                    showEvent.Set();
                }
                catch (Exception ex)
                {
                    Log($"Failed to signal existing instance: {ex.Message}");
                }
            }
            Application.Current.Shutdown();
            return;
        }

        try
        {
            // Auto-reset means each Set wakes the waiting loop once and then clears again.
            _showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\DiscordBypass_V2_ShowWindow_Event");
            _ = Task.Run(() =>
            {
                // Runs on a pool thread for the life of the process; each signal is handed to the
                // dispatcher because WPF windows may only be touched on the UI thread.
                while (_showWindowEvent.WaitOne())
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // A signal that arrives before the main window is assigned does nothing.
                        if (MainWindow is MainWindow mw) mw.ShowWindow();
                    });
                }
            });
        }
        catch (Exception ex)
        {
            Log($"Failed to create show event: {ex.Message}");
        }

        try
        {
            Log($"Instantiating MainWindow (startMinimized={startMinimized})...");
            var window = new MainWindow(startMinimized, false);
            MainWindow = window;

            // A minimized window is never shown, so its Loaded handler never runs and the tunnel
            // start has to be launched here without waiting; a shown window starts it from Loaded.
            if (startMinimized)
            {
                Log("Running minimized in system tray. Tunnel starting asynchronously...");
                _ = window.InitializeAndStartAsync(true);
            }
            else
            {
                Log("Showing MainWindow...");
                window.Show();
                Log("MainWindow shown successfully");
            }
        }
        catch (Exception ex)
        {
            Log($"Exception creating MainWindow: {ex}");
            MessageBox.Show($"Pencere açılamadı:\n{ex.Message}\n{ex.StackTrace}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
