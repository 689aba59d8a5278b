/*
 * Keeps the user's preferences, auto-connect, close-to-tray and the tunnel mode, as JSON in the
 * data folder. A missing file loads as the defaults: no auto-connect, close to tray, Tun mode.
 */
using System.IO;
using System.Text.Json;
using DiscordBypass.Core;

namespace DiscordBypass.Services;

public sealed record UserSettings(bool AutoConnect, bool CloseToTray, string Mode);

public sealed class SettingsStore(AppPaths paths)
{
    private static readonly UserSettings Defaults = new(false, true, "Tun");
    private string FilePath => Path.Combine(paths.DataDirectory, "settings.json");

    public UserSettings Load() => File.Exists(FilePath) ? JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath)) ?? Defaults : Defaults;

    public void Save(UserSettings settings) => AtomicFile.Write(FilePath, JsonSerializer.Serialize(settings));
}
