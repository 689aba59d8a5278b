/*
 * Reads and writes the current user's Windows proxy settings (ProxyEnable, ProxyServer,
 * ProxyOverride, AutoConfigURL under Internet Settings) as a ProxySnapshot, where null means the
 * value is absent. After a write it tells WinINet that the settings changed, so running programs
 * pick them up.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using DiscordBypass.Core;
using Microsoft.Win32;

namespace DiscordBypass.Services;

[SupportedOSPlatform("windows")]
public sealed class WindowsProxyStore : IProxyStore
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int SettingsChanged = 39, Refresh = 37;

    public ProxySnapshot Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        return new ProxySnapshot(key?.GetValue("ProxyEnable") as int?, key?.GetValue("ProxyServer") as string,
            key?.GetValue("ProxyOverride") as string, key?.GetValue("AutoConfigURL") as string);
    }

    public void Write(ProxySnapshot value)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
        {
            Set(key, "ProxyEnable", value.Enable, RegistryValueKind.DWord);
            Set(key, "ProxyServer", value.Server, RegistryValueKind.String);
            Set(key, "ProxyOverride", value.Override, RegistryValueKind.String);
            Set(key, "AutoConfigURL", value.AutoConfigUrl, RegistryValueKind.String);
        }
        InternetSetOption(IntPtr.Zero, SettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, Refresh, IntPtr.Zero, 0);
    }

    private static void Set(RegistryKey key, string name, object? value, RegistryValueKind kind)
    {
        if (value is null) key.DeleteValue(name, false);
        else key.SetValue(name, value, kind);
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int length);
}
