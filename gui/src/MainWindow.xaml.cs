/*
 * Hosts the main window and the tray icon over a MainViewModel. It maps tunnel states to tray
 * icons and rebuilds the tray menu whenever the status or the language changes. A close either
 * hides to the tray or runs ExitAsync, which shuts the model down, disposes the tray and icons,
 * and then ends the app. The ready flag makes OnClosing cancel every close except the one made
 * during that exit. In preview mode the same window renders its pages to PNG files without
 * starting the tunnel or showing the tray.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using DiscordBypass.Core;
using DiscordBypass.Services;
using DiscordBypass.Appearance;
using DiscordBypass.ViewModels;

namespace DiscordBypass;

public partial class MainWindow : Window
{
    private readonly MainViewModel model;
    private readonly AppearanceManager appearance;
    private readonly WinForms.NotifyIcon tray;
    /// <summary>
    /// Starting, Reconnecting and Stopping share the connecting icon, so six states map to four
    /// distinct Icon objects.
    /// </summary>
    private readonly Dictionary<TunnelState, Icon> stateIcons;
    private readonly bool preview;
    /// <summary>
    /// Set only after cleanup in ExitAsync; until then OnClosing cancels every close.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Stops a second ExitAsync, for example a double click on Exit, from running shutdown again
    /// while the first is still awaiting.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Makes sure the model starts once, whether the start comes from Loaded or from App's
    /// minimized path.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// True while FillLanguages sets the picker, so LanguageChanged ignores that change and does
    /// not apply it as a user choice.
    /// </summary>
    private bool selectingLanguage;

    public MainWindow(bool startMinimized = false, bool preview = false)
    {
        this.preview = preview;
        appearance = new AppearanceManager();
        InitializeComponent();
        // The model posts its updates through Dispatcher.BeginInvoke, so StatusChanged runs on the
        // UI thread, where the tray and window can be changed.
        model = new MainViewModel(action => Dispatcher.BeginInvoke(action), preview);
        Icon LoadIcon(string name)
        {
            // A missing icon resource throws, so the window cannot be built without all four tray
            // icons.
            var info = Application.GetResourceStream(new Uri($"pack://application:,,,/{name}")) ?? throw new InvalidOperationException("Missing icon");
            using (info.Stream) return new Icon(info.Stream, new System.Drawing.Size(32, 32));
        }

        DataContext = model;
        var active = LoadIcon("tray_active.ico");
        var connecting = LoadIcon("tray_connecting.ico");
        var passive = LoadIcon("tray_passive.ico");
        var error = LoadIcon("tray_error.ico");
        stateIcons = new Dictionary<TunnelState, Icon>
        {
            [TunnelState.Connected] = active,
            [TunnelState.Starting] = connecting,
            [TunnelState.Reconnecting] = connecting,
            [TunnelState.Stopping] = connecting,
            [TunnelState.Stopped] = passive,
            [TunnelState.Error] = error
        };
        tray = new WinForms.NotifyIcon
        {
            Visible = !preview,
            Icon = passive
        };
        tray.DoubleClick += (_, _) => ShowWindow();
        model.StatusChanged += status =>
        {
            // The state is used directly as a key, so a state with no entry in stateIcons would
            // throw here.
            tray.Icon = stateIcons[status.State];
            UpdateTray();
        };
        Strings.Current.Changed += LanguageUpdated;
        FillLanguages();
        UpdateTray();
        UpdateAppearanceStatus();

        // Loaded fires only when the window is shown, so a minimized start depends on App calling
        // InitializeAndStartAsync.
        Loaded += async (_, _) => { if (!preview) await InitializeAndStartAsync(false); };
        StateChanged += (_, _) =>
        {
            MaximizeGlyph.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
            WindowFrame.Padding = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
        };
    }

    private void UpdateTray()
    {
        // Builds a new menu and disposes the old one only after the swap, so the tray never holds
        // a disposed menu.
        var oldMenu = tray.ContextMenuStrip;
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(Strings.Current["tray.show"], null, (_, _) => ShowWindow());
        menu.Items.Add(Strings.Current["tray.toggle"], null, (_, _) => model.ToggleCommand.Execute(null));
        menu.Items.Add(Strings.Current["action.openDiscord"], null, (_, _) => model.DiscordCommand.Execute(null));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(Strings.Current["tray.exit"], null, async (_, _) => await ExitAsync());
        tray.ContextMenuStrip = menu;
        oldMenu?.Dispose();
        var text = "DiscordByPass · " + model.StateLabel;
        // The tooltip is cut to 63 characters; a 70-character text keeps only its first 63.
        tray.Text = text.Length > 63 ? text[..63] : text;
    }

    private void FillLanguages()
    {
        selectingLanguage = true;
        LanguagePicker.ItemsSource = Strings.Current.Languages;
        // If the selected culture is not in the list, SelectedItem becomes null and the picker
        // shows no language.
        LanguagePicker.SelectedItem = Strings.Current.Languages.FirstOrDefault(x => x.Culture == Strings.Current.SelectedCulture);
        selectingLanguage = false;
    }

    private void LanguageUpdated()
    {
        UpdateTray();
        UpdateAppearanceStatus();
    }

    private void UpdateAppearanceStatus()
    {
        // A load warning key replaces the normal line; otherwise a theme of "Dark" is looked up as
        // "theme.dark".
        AppearanceStatus.Text = Strings.Current.LoadWarning is { } warning
            ? Strings.Current[warning]
            : $"{Strings.Current["appearance.current"]}: {Strings.Current[$"theme.{appearance.Preferences.Theme.ToLowerInvariant()}"]}";
    }

    private void ThemeClicked(object sender, RoutedEventArgs e)
    {
        // The theme name comes from the button's Tag; only IO and access errors are caught here,
        // and any other exception reaches App's dispatcher handler.
        try { appearance.SetTheme((string)((Button)sender).Tag, true); UpdateAppearanceStatus(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppearanceStatus.Text = Strings.Current["error.general"]; }
    }

    private void LanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (selectingLanguage || LanguagePicker.SelectedItem is not LanguageChoice choice) return;
        try { appearance.SetLanguage(choice.Culture, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppearanceStatus.Text = Strings.Current["error.general"]; }
    }

    private void ReloadLanguages(object sender, RoutedEventArgs e)
    {
        // Rereads the language files, selects the saved language again, then refills the picker so
        // it matches.
        Strings.Current.Reload();
        Strings.Current.Select(appearance.Preferences.Language);
        FillLanguages();
        UpdateAppearanceStatus();
    }

    private void OpenLanguages(object sender, RoutedEventArgs e)
    {
        try 
        { 
            // The folder is created first so opening it works even before any user language file
            // exists.
            Directory.CreateDirectory(Strings.Current.UserDirectory); 
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Strings.Current.UserDirectory) { UseShellExecute = true }); 
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException) { AppearanceStatus.Text = Strings.Current["error.general"]; }
    }

    private void MinimizeClicked(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    private void MaximizeClicked(object sender, RoutedEventArgs e) { if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this); else SystemCommands.MaximizeWindow(this); }
    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    public async Task InitializeAndStartAsync(bool isSilent = false)
    {
        // Preview windows never start the model, and the flag keeps later calls from starting it a
        // second time.
        if (initialized || preview) return;
        initialized = true;
        await model.InitializeAsync();
    }

    public void ShowWindow()
    {
        Show();
        // A minimized window is restored before Activate so that it actually comes to the front.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void SaveClicked(object sender, RoutedEventArgs e) => model.SaveCommand.Execute(null);

    /// <summary>
    /// A PasswordBox cannot be bound, so the key typed into it reaches the model here.
    /// </summary>
    private void KeyChanged(object sender, RoutedEventArgs e) => model.NewKey = ((PasswordBox)sender).Password;

    private void DisposePresentation()
    {
        Strings.Current.Changed -= LanguageUpdated;
        appearance.Dispose();
        tray.Visible = false;
        tray.ContextMenuStrip?.Dispose();
        tray.Dispose();
        // Distinct disposes the shared connecting icon only once.
        foreach (var icon in stateIcons.Values.Distinct()) icon.Dispose();
    }

    private async Task ExitAsync()
    {
        if (exiting) return;
        exiting = true;
        // The model is shut down before the tray goes away, so the menu stays usable until
        // shutdown finishes.
        await model.ShutdownAsync();
        DisposePresentation();
        // Set before Shutdown so any Closing raised while the app ends is not cancelled again.
        ready = true;
        Application.Current.Shutdown();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        if (!ready)
        {
            e.Cancel = true;
            // With CloseToTray the window only hides and keeps running; otherwise the full exit
            // runs.
            if (model.CloseToTray) Hide();
            else await ExitAsync();
        }
        base.OnClosing(e);
    }

    internal void RenderPreview(string theme, string language, int page, string path, int width = 1000, int height = 760)
    {
        // Theme and language are set for each frame, and the picker is refilled so it shows that
        // frame's language.
        appearance.SetTheme(theme, false);
        appearance.SetLanguage(language, false);
        FillLanguages();
        Pages.SelectedIndex = page;
        Width = width;
        Height = height;
        var element = (FrameworkElement)Content;
        // Measure and Arrange lay out the content at the requested size without showing the
        // window, so the bitmap is exactly width by height at 96 DPI.
        element.Measure(new System.Windows.Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    internal async Task FinishPreview()
    {
        await model.ShutdownAsync();
        // Calls no Application.Shutdown, so App's render path chooses the exit code.
        DisposePresentation();
    }
}
