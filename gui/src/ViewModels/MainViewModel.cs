/*
 * Runs the main window: it builds the profile and settings stores, the proxy lease, the tunnel and
 * the rule-sync service, then turns their results into bindable, localized text. Tunnel status
 * events reach Apply through dispatch, and Apply rewrites the title, hint, message, button label
 * and edit lock for each state. Every user action is an async command, and Command turns its
 * exceptions into the Message line. stopVersion, closing and the shutdown token are shared by
 * every async path, so a running sync or start can tell that the user stopped the tunnel or the
 * app is closing. Call InitializeAsync after construction and ShutdownAsync before exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DiscordBypass.Appearance;
using DiscordBypass.Core;
using DiscordBypass.Services;
using Microsoft.Win32;

namespace DiscordBypass.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly TunnelService tunnel;
    private readonly RuleSyncService sync;
    private readonly ProfileStore profiles;
    private readonly SettingsStore preferences;

    /// <summary>
    /// Owns the Windows proxy change and keeps a journal file in the data directory, so
    /// InitializeAsync can call Recover to undo a change an earlier run left in place.
    /// </summary>
    private readonly ProxyLease proxy;
    private readonly UpdateService updater;
    private readonly AppPaths paths = new();
    /// <summary>
    /// Runs a callback on the UI thread, because tunnel events and download progress can arrive on
    /// other threads.
    /// </summary>
    private readonly Action<Action> dispatch;
    /// <summary>
    /// Cancelled only by ShutdownAsync, and it reaches rule sync, the update check, the download
    /// and the startup delay.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();

    private ConnectionProfile? profile;
    private bool syncing;
    private bool closing;
    /// <summary>
    /// Bumped on every user stop and on shutdown, so SyncAsync can compare it with its captured
    /// value and skip restarting a tunnel that was stopped meanwhile.
    /// </summary>
    private int stopVersion;
    private bool autoConnect;
    private bool autoStart;
    private bool isUpdating;
    /// <summary>
    /// While it has a value, Message shows the sync count instead of the message text, and any
    /// Message assignment clears it.
    /// </summary>
    private int? syncedCount;
    private DateTime? lastSyncTime;

    /// <summary>
    /// These fields hold untranslated text or translation keys, and the getters translate them on
    /// every read, so RefreshLanguage only needs to raise change events.
    /// </summary>
    private string statusTitle = "Bağlanmaya hazır";
    private string detail = "Sunucu profilini ekleyin ve bağlantıyı başlatın.";
    private string toggleLabel = "Bağlan";
    private string latency = "—";
    private string message = "Hazır.";
    private string name = "TR VPS";
    private string server = "";
    private string port = "24433";
    private string panel = "";
    private string lastSync = "Henüz eşitlenmedi";
    private bool canEdit = true;
    private bool isTun = true;
    private bool closeToTray = true;
    private string updateStatus = $"Sürümünüz güncel (v{UpdateService.CurrentVersionString})";

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<TunnelStatus>? StatusChanged;
    public ICommand ToggleCommand { get; }
    public ICommand DiscordCommand { get; }
    public ICommand SyncCommand { get; }
    public ICommand TestCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand PanelCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand CheckUpdateCommand { get; }
    public string NewKey { get; set; } = "";

    public string CurrentVersionText => "v" + UpdateService.CurrentVersionString;
    public string UpdateStatus
    {
        get => updateStatus;
        private set => Set(ref updateStatus, value);
    }

    public bool IsUpdating
    {
        get => isUpdating;
        private set => Set(ref isUpdating, value);
    }
    public string StatusTitle
    {
        get => Strings.Current.Translate(statusTitle);
        private set => Set(ref statusTitle, value);
    }
    public string Detail
    {
        // Values that start with "connection." are lookup keys, and anything else is Turkish
        // source text passed through Translate.
        get => detail.StartsWith("connection.", StringComparison.Ordinal) ? Strings.Current[detail] : Strings.Current.Translate(detail);
        private set => Set(ref detail, value);
    }

    public string ToggleLabel
    {
        get => Strings.Current.Translate(toggleLabel);
        private set => Set(ref toggleLabel, value);
    }
    public string Latency
    {
        get => Strings.Current.Translate(latency);
        private set => Set(ref latency, value);
    }
    public string Message
    {
        // The sync count takes priority. Otherwise "connection." keys and "error.general" are
        // looked up directly, and other text is translated.
        get => syncedCount.HasValue
            ? Strings.Current.Format("sync.saved", "count", syncedCount.Value)
            : message.StartsWith("connection.", StringComparison.Ordinal) || message == "error.general"
                ? Strings.Current[message]
                : Strings.Current.Translate(message);
        private set
        {
            syncedCount = null;
            Set(ref message, value);
        }
    }

    public string LastSync
    {
        get => Strings.Current.Translate(lastSync);
        private set => Set(ref lastSync, value);
    }

    public string ProfileName { get => name; set => Set(ref name, value); }
    public string Server { get => server; set => Set(ref server, value); }
    public string Port { get => port; set => Set(ref port, value); }
    public string PanelUrl { get => panel; set => Set(ref panel, value); }
    public bool CanEdit { get => canEdit; private set => Set(ref canEdit, value); }

    public bool IsTun
    {
        get => isTun;
        // IsProxy and ConnectionModeLabel are derived from isTun, so they need their own change
        // events.
        set
        {
            Set(ref isTun, value);
            Changed(nameof(IsProxy));
            Changed(nameof(ConnectionModeLabel));
        }
    }

    public bool IsProxy
    {
        get => !IsTun;
        // Setting false does nothing, so the mode only changes back to Tun through IsTun.
        set
        {
            if (value) IsTun = false;
        }
    }

    public bool AutoConnect { get => autoConnect; set => Set(ref autoConnect, value); }
    public bool CloseToTray { get => closeToTray; set => Set(ref closeToTray, value); }
    public bool AutoStart { get => autoStart; set => Set(ref autoStart, value); }
    /// <summary>
    /// Reflects the saved profile, not the form fields, so it changes only when FillProfile runs.
    /// </summary>
    public string ServerSummary => profile is null ? "Profil eklenmedi" : $"{profile.Name} · {profile.Server}";
    public string ModeSummary => tunnel.Status.State != TunnelState.Connected ? "Yalnızca seçili hedefler için bağlantı" : $"{tunnel.Status.Mode} bağlantısı doğrulandı";
    public string StatusColor => tunnel.Status.State switch
    {
        TunnelState.Connected => "#56D6A0",
        TunnelState.Starting or TunnelState.Reconnecting => "#F2C879",
        TunnelState.Error => "#FF8799",
        _ => "#8A95AC"
    };
    public string StateLabel => Strings.Current["state." + tunnel.Status.State];
    public bool CanToggle => tunnel.Status.State != TunnelState.Stopping;
    /// <summary>
    /// While connected it reports the mode the tunnel is actually running, so changing the
    /// selection mid-connection does not mislabel it. Otherwise it reports the selected mode.
    /// </summary>
    public string ConnectionModeLabel => Strings.Current[IsConnected
        ? tunnel.Status.Mode == TunnelMode.Tun ? "mode.tun" : "mode.proxy"
        : IsTun ? "mode.tun" : "mode.proxy"];

    private void RefreshLanguage()
    {
        // The field is written directly, with no event, so the timestamp is reformatted for the
        // current culture. The loop below then raises LastSync with the rest.
        if (lastSyncTime is { } time) lastSync = time.ToString("g");
        foreach (var property in new[] { nameof(StatusTitle), nameof(Detail), nameof(ToggleLabel), nameof(Latency), nameof(Message), nameof(LastSync), nameof(StateLabel), nameof(ConnectionModeLabel) })
            Changed(property);
    }

    public bool IsConnected => tunnel.Status.State == TunnelState.Connected;

    /// <summary>
    /// In preview mode nothing is read from disk: there is no profile, the settings are fixed
    /// defaults, and auto-start reads as off.
    /// </summary>
    public MainViewModel(Action<Action> dispatch, bool preview = false)
    {
        this.dispatch = dispatch;
        profiles = new ProfileStore(paths);
        preferences = new SettingsStore(paths);
        proxy = new ProxyLease(new WindowsProxyStore(), new FileProxyJournal(Path.Combine(paths.DataDirectory, "proxy-journal.json")));
        updater = new UpdateService();
        var config = new ConfigRepository(paths);
        tunnel = new TunnelService(new SingBoxBackend(paths, config, proxy));
        sync = new RuleSyncService(config);
        // Subscribed before any start call, so no status change is missed. The handler hops to the
        // UI thread before Apply runs.
        tunnel.Changed += status => dispatch(() => Apply(status));
        try
        {
            profile = preview ? null : profiles.Load();
            if (profile is not null) FillProfile(profile);
            // Any mode string other than "Proxy", including a missing or unknown one, selects Tun.
            var settings = preview ? new UserSettings(false, true, "Tun") : preferences.Load();
            AutoConnect = settings.AutoConnect; CloseToTray = settings.CloseToTray; IsTun = settings.Mode != "Proxy";
            AutoStart = !preview && AutoStartHelper.IsAutoStartEnabled();
        }
        catch { Message = "Kayıtlı profil veya ayarlar okunamadı; Ayarlar bölümünden yeniden kaydedin."; }
        // Assigned to the field without an event, so it only sets the initial hint shown before
        // the first status change.
        detail = "connection.intro";
        Strings.Current.Changed += RefreshLanguage;
        ToggleCommand = Command(ToggleAsync);
        DiscordCommand = Command(LaunchDiscordAsync);
        SyncCommand = Command(SyncAsync);
        TestCommand = Command(TestAsync);
        SaveCommand = Command(SaveAsync);
        ImportCommand = Command(ImportAsync);
        PanelCommand = Command(OpenPanelAsync);
        ExportCommand = Command(ExportAsync);
        CheckUpdateCommand = Command(async () => await CheckAndAutoUpdateAsync(silent: false));
    }

    /// <summary>
    /// Cancellation is silent during shutdown, because shutdown cancels work on purpose.
    /// </summary>
    private ICommand Command(Func<Task> action) => new AsyncCommand(async () =>
    {
        try { await action(); }
        catch (OperationCanceledException)
        {
            if (!closing) Message = "İşlem iptal edildi veya zaman aşımına uğradı.";
        }
        catch (Exception ex)
        {
            // A decryption failure gets its own message. Other exception texts are shown only when
            // they are translation keys, and anything else shows the generic error key.
            Message = ex is System.Security.Cryptography.CryptographicException
                ? "Profil şifresi bu Windows hesabıyla çözülemedi."
                : Strings.Current.HasTranslation(ex.Message) ? ex.Message : "error.general";
        }
    });

    public async Task InitializeAsync()
    {
        // Runs before any auto-connect. If recovery fails, the method returns before connecting or
        // scheduling the update check.
        try { proxy.Recover(); }
        catch { Message = "Önceki proxy değişikliği geri alınamadı. Windows proxy ayarlarını kontrol edin."; return; }
        if (AutoConnect && profile is not null)
            await tunnel.StartAsync(IsTun ? TunnelMode.Tun : TunnelMode.Proxy);

        // A silent update check runs 3.5 seconds after startup. Shutdown cancels it, and every
        // error is swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(3500, shutdown.Token);
                await CheckAndAutoUpdateAsync(silent: true);
            }
            catch { }
        }, shutdown.Token);
    }


    private void Apply(TunnelStatus status)
    {
        StatusTitle = status.State switch
        {
            TunnelState.Connected => "Bağlantın hazır",
            TunnelState.Starting => "Bağlantı kuruluyor",
            TunnelState.Reconnecting => "Yeniden bağlanıyor",
            TunnelState.Stopping => "Bağlantı kapatılıyor",
            TunnelState.Error => "Bağlantı doğrulanamadı",
            _ => "Bağlanmaya hazır"
        };
        Detail = status.State switch
        {
            TunnelState.Connected => "connection.activeHint",
            TunnelState.Starting => "connection.startingHint",
            TunnelState.Reconnecting => "connection.retryHint",
            TunnelState.Stopping => "connection.stoppingHint",
            TunnelState.Error => "connection.errorHint",
            _ => "connection.intro"
        };
        // For errors, cleanup-failure messages, found by their Turkish prefixes, map to the
        // cleanup hint. A message that is a translation key is shown as is, and anything else
        // falls back to the detail key just set above.
        Message = status.State == TunnelState.Error
            ? status.Message.StartsWith("Tünel temizliği başarısız:") || status.Message.StartsWith("Temizleme hatası:") ? "connection.cleanupHint" : Strings.Current.HasTranslation(status.Message) ? status.Message : detail
            : detail;
        ToggleLabel = status.State is TunnelState.Starting or TunnelState.Reconnecting ? "İptal et" : status.State == TunnelState.Connected ? "Bağlantıyı kes" : "Bağlan";
        // Profile fields can only be edited when no tunnel is running or pending.
        CanEdit = status.State is TunnelState.Stopped or TunnelState.Error;
        Changed(nameof(StateLabel));
        Changed(nameof(CanToggle));
        Changed(nameof(ConnectionModeLabel));
        Changed(nameof(StatusColor));
        Changed(nameof(IsConnected));
        Changed(nameof(ModeSummary));
        StatusChanged?.Invoke(status);
    }


    /// <summary>
    /// Connected, starting and reconnecting all stop the tunnel, so the same button cancels a
    /// start. A press while stopping is ignored.
    /// </summary>
    private async Task ToggleAsync()
    {
        if (tunnel.Status.State is TunnelState.Connected or TunnelState.Starting or TunnelState.Reconnecting)
        {
            // Bumped before stopping, so a sync that is in flight will not restart the tunnel
            // afterwards.
            stopVersion++;
            await tunnel.StopAsync();
        }
        else if (tunnel.Status.State != TunnelState.Stopping)
        {
            if (profile is null) { Message = "Önce Ayarlar bölümünden profil ekleyin."; return; }
            await tunnel.StartAsync(IsTun ? TunnelMode.Tun : TunnelMode.Proxy);
        }
    }

    private async Task LaunchDiscordAsync()
    {
        if (profile is null) { Message = "Önce sunucu profilini kaydedin."; return; }
        // Starts the tunnel if needed. It gives up if the start fails, if the tunnel is no longer
        // connected, or if shutdown began while waiting.
        if (!IsConnected && !await tunnel.StartAsync(IsTun ? TunnelMode.Tun : TunnelMode.Proxy)) return;
        if (!IsConnected || closing) return;
        var update = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Discord", "Update.exe");
        if (!File.Exists(update)) throw new IOException("Discord kurulumu bulunamadı.");
        var info = new ProcessStartInfo(update) { UseShellExecute = true };
        // The launcher arguments depend on the running tunnel mode, not on the selected one.
        foreach (var argument in DiscordLaunchArguments.For(tunnel.Status.Mode))
            info.ArgumentList.Add(argument);
        // The returned process handle is disposed at once, and the launched program keeps running.
        Process.Start(info)?.Dispose();
        Message = "Discord açma isteği gönderildi; mevcut oturum korunur.";
    }


    private Task SaveAsync()
    {
        // The form's profile is stored encrypted first; an empty NewKey keeps the saved key. A
        // profile that fails validation stops the save before anything is written.
        var value = new ConnectionProfile(ProfileName, Server, int.TryParse(Port, out var number) ? number : 0,
            NewKey.Length > 0 ? NewKey : profile?.Key!, string.IsNullOrWhiteSpace(PanelUrl) ? null : PanelUrl);
        profiles.Save(value);
        profile = value;
        FillProfile(value);
        NewKey = "";
        // Preferences are written before auto-start is applied, so the exception below reports a
        // partial success.
        preferences.Save(new UserSettings(AutoConnect, CloseToTray, IsTun ? "Tun" : "Proxy"));
        if (!AutoStartHelper.SetAutoStart(AutoStart))
            throw new IOException("Ayarlar kaydedildi; Windows otomatik başlatma ayarı uygulanamadı.");
        Message = "Ayarlar kaydedildi.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// silent hides only the "checking" text and errors. A found update still reports its download
    /// and install progress.
    /// </summary>
    private async Task CheckAndAutoUpdateAsync(bool silent)
    {
        if (closing)
            return;
        try
        {
            if (!silent)
                UpdateStatus = "Güncellemeler denetleniyor...";

            var update = await updater.CheckForUpdateAsync(cancellationToken: shutdown.Token);
            if (update is not null)
            {
                UpdateStatus = $"Yeni sürüm bulundu (v{update.Version}). İndiriliyor...";
                IsUpdating = true;

                var installerPath = await updater.DownloadUpdateAsync(update, percent =>
                {
                    // Progress can arrive off the UI thread, so each update is dispatched.
                    dispatch(() => UpdateStatus = $"v{update.Version} indiriliyor... %{percent}");
                }, shutdown.Token);

                UpdateStatus = $"v{update.Version} kuruluyor, uygulama yeniden başlatılacak...";
                await Task.Delay(1200, shutdown.Token);

                // The installer is started, then the tunnel is stopped through ShutdownAsync
                // before the process exits, so it does not outlive the app.
                updater.LaunchInstaller(installerPath);
                await ShutdownAsync();
                Environment.Exit(0);
            }
            else
            {
                UpdateStatus = $"Sürümünüz güncel (v{UpdateService.CurrentVersionString})";
            }
        }
        catch (Exception ex)
        {
            if (!silent)
                UpdateStatus = "Güncelleme denetimi: " + ex.Message;
        }
        finally
        {
            // Also runs after cancellation or a download failure, so the updating indicator never
            // stays on.
            IsUpdating = false;
        }
    }

    private Task ImportAsync()
    {
        // Importing is blocked while a tunnel is active, using the same rule as the edit lock.
        if (!CanEdit) throw new InvalidOperationException("Önce bağlantıyı kesin.");
        var dialog = new OpenFileDialog { Filter = Strings.Current.Translate("Profil / eski sing-box ayarları (*.json)|*.json"), Title = Strings.Current.Translate("Sunucu profilini seç") };
        if (dialog.ShowDialog() != true) return Task.CompletedTask;
        // Files over 64 KiB, which is 65,536 bytes, are rejected before being read.
        if (new FileInfo(dialog.FileName).Length > 64 * 1024) throw new FormatException("Dosya çok büyük.");
        var text = File.ReadAllText(dialog.FileName);
        // A file with an outbounds array is read as a sing-box config and uses its first
        // shadowsocks outbound, and an array without one is an error. A file without outbounds is
        // handed to ConnectionProfile.Parse as a whole. Invalid JSON throws and ends up as the
        // generic error.
        var imported = JsonNode.Parse(text)?["outbounds"] is JsonArray outbounds
            ? outbounds.FirstOrDefault(x => x?["type"]?.ToString() == "shadowsocks") ??
              throw new FormatException("Shadowsocks profili bulunamadı.")
            : null;
        ConnectionProfile value;
        if (imported is not null)
        {
            // Only this one cipher method is accepted. The imported profile gets a fixed name and
            // no panel URL.
            if (imported["method"]?.ToString() != "2022-blake3-aes-128-gcm")
                throw new FormatException("Bu şifreleme yöntemi desteklenmiyor.");
            value = new ConnectionProfile("TR VPS", imported["server"]!.GetValue<string>(), imported["server_port"]!.GetValue<int>(), imported["password"]!.GetValue<string>(), null);
        }
        else value = ConnectionProfile.Parse(text);
        // Validated before touching the form, so a bad file leaves the current fields unchanged.
        value.Validate();
        FillProfile(value);
        // Only the form and NewKey are filled. The stored profile and the profile field stay as
        // they were until the user saves.
        NewKey = value.Key;
        Message = "Profil forma alındı. Kaydet ile şifreli saklayın; kaynak dosya değiştirilmedi.";
        return Task.CompletedTask;
    }

    private void FillProfile(ConnectionProfile value)
    {
        ProfileName = value.Name; Server = value.Server; Port = value.Port.ToString(); PanelUrl = value.PanelUrl ?? "";
        Changed(nameof(ServerSummary));
    }

    /// <summary>
    /// The syncing flag drops repeat presses while a sync is running. The flag is reset in finally,
    /// even on failure.
    /// </summary>
    private async Task SyncAsync()
    {
        if (syncing) return;
        if (string.IsNullOrEmpty(profile?.PanelUrl))
            throw new InvalidOperationException("HTTPS panel adresi henüz ayarlanmadı. Yerel kurallar korunuyor.");
        syncing = true;
        // Captured before the network await, so the checks below can detect a user stop, a mode
        // change or a shutdown that happened during the download.
        var version = stopVersion;
        var wasConnected = IsConnected;
        var mode = tunnel.Status.Mode;
        try
        {
            var rules = await sync.SyncAsync(new Uri(profile.PanelUrl.TrimEnd('/') + "/api/rules"), shutdown.Token);
            lastSyncTime = DateTime.Now;
            // syncedCount is set after LastSync's event, and Message is raised by hand, so the
            // message line shows the count.
            LastSync = lastSyncTime.Value.ToString("g"); syncedCount = rules.Domains.Length; Changed(nameof(Message));
            // The tunnel is restarted in its original mode so it picks up the new rules, but only
            // if it was connected before and still is, no stop was requested, and the app is not
            // closing. The version is checked again after stopping, in case the user acted during
            // StopAsync.
            if (wasConnected && IsConnected && version == stopVersion && !closing)
            {
                await tunnel.StopAsync();
                if (version == stopVersion && !closing) await tunnel.StartAsync(mode);
            }
        }
        finally { syncing = false; }
    }

    private async Task TestAsync()
    {
        if (profile == null)
            throw new InvalidOperationException("Önce profil ekleyin.");

        // Pings the server host directly with a 3000 ms timeout, not through the tunnel. A failed
        // lookup throws and is reported by Command.
        using var ping = new Ping();
        Latency = "…";
        var reply = await ping.SendPingAsync(profile.Server, 3000);

        bool reachable = reply.Status == IPStatus.Success;
        // Any status other than Success shows "no reply", whatever the cause.
        Latency = reachable ? $"{reply.RoundtripTime} ms" : "Yanıt yok";

        Message = IsConnected
            ? "Tünel HTTPS erişimi arka planda izleniyor. Gösterilen gecikme VPS ICMP ölçümüdür."
            : "VPS ping ölçüldü; bu ölçüm tünelin bağlı olduğunu göstermez.";
    }

    private Task OpenPanelAsync()
    {
        if (string.IsNullOrEmpty(profile?.PanelUrl)) throw new InvalidOperationException("Önce HTTPS panel adresini kaydedin.");
        // The shell opens the saved panel URL with the default handler.
        Process.Start(new ProcessStartInfo(profile.PanelUrl) { UseShellExecute = true })?.Dispose(); return Task.CompletedTask;
    }

    private Task ExportAsync()
    {
        var dialog = new SaveFileDialog { Filter = Strings.Current.Translate("Tanılama raporu (*.txt)|*.txt"), FileName = "DiscordBypass-tanilama.txt" };
        // Placeholders are filled with the current localized labels. The report says only whether
        // a profile is saved, never its server or key.
        if (dialog.ShowDialog() == true)
            File.WriteAllText(dialog.FileName, Strings.Current["report.template"]
                .Replace("{date}", DateTimeOffset.Now.ToString("O"))
                .Replace("{state}", StateLabel).Replace("{mode}", ConnectionModeLabel)
                .Replace("{profile}", Strings.Current[profile == null ? "report.noProfile" : "report.savedProfile"])
                .Replace("{latency}", Latency).Replace("{sync}", LastSync)
                .Replace("{runtime}", Environment.Version.ToString()).Replace("{os}", Environment.OSVersion.ToString()));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The order matters: closing and stopVersion are set before cancelling, so a sync woken by the
    /// cancellation will not restart the tunnel, and the tunnel is stopped last.
    /// </summary>
    public async Task ShutdownAsync()
    {
        Strings.Current.Changed -= RefreshLanguage;
        closing = true;
        stopVersion++;
        shutdown.Cancel();
        await tunnel.StopAsync();
    }

    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? member = null)
    { if (!EqualityComparer<T>.Default.Equals(field, value)) { field = value; Changed(member); } }
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));
}

/// <summary>
/// Always executable, and it never raises CanExecuteChanged. Commands built through Command catch
/// their own exceptions before this async void Execute sees them.
/// </summary>
internal sealed class AsyncCommand(Func<Task> action) : ICommand
{
    public bool CanExecute(object? parameter) => true;
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public async void Execute(object? parameter) => await action();
}
