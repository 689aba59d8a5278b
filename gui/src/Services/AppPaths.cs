/*
 * Finds where the engine and its configs live and where per-user data is kept. The install
 * directory starts at the app's base directory. When sing-box.exe is not there, parent directories
 * are searched for one holding both project files, which is a source checkout. Data goes to
 * PreviewDirectory when it is set, and otherwise to a versioned folder under LocalApplicationData
 * created through PrivateStorage.
 */
using System;
using System.IO;
using DiscordBypass.Platform;

namespace DiscordBypass.Services;

public sealed class AppPaths
{
    /// <summary>
    /// When set, every new AppPaths uses it as the data directory, created with a plain
    /// CreateDirectory instead of PrivateStorage.
    /// </summary>
    internal static string? PreviewDirectory { get; set; }

    public string InstallDirectory { get; }
    public string DataDirectory { get; }
    public string Engine => Path.Combine(InstallDirectory, "sing-box.exe");
    public string Rules => Path.Combine(DataDirectory, "rules.json");

    /// <summary>
    /// The Tun and Proxy configs are separate files in the install directory.
    /// </summary>
    public string Config(bool tun) => Path.Combine(InstallDirectory, tun ? "client_config.json" : "proxy_config.json");

    public AppPaths()
    {
        InstallDirectory = AppContext.BaseDirectory;
        // InstallDirectory changes only right before the break, so the loop runs until a match is
        // found or it passes the root, where dir becomes null.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory);
             !File.Exists(Path.Combine(InstallDirectory, "sing-box.exe")) && dir != null;
             dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "core", "DiscordBypass.Core.csproj")) &&
                File.Exists(Path.Combine(dir.FullName, "gui", "DiscordBypass.csproj")))
            {
                InstallDirectory = dir.FullName;
                break;
            }
        }

        if (PreviewDirectory is { } previewDirectory)
        {
            DataDirectory = previewDirectory;
            Directory.CreateDirectory(DataDirectory);
            return;
        }

        DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiscordBypass", "v2");
        PrivateStorage.EnsureDirectory(DataDirectory, false);
    }
}
