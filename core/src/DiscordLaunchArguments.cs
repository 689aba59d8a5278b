/*
 * Returns updater arguments that start the client, adding a local HTTP proxy flag in every mode
 * except Tun, where the tunnel already carries the client's traffic.
 */
namespace DiscordBypass.Core;
public static class DiscordLaunchArguments
{
    public static string[] For(TunnelMode mode) => mode != TunnelMode.Tun
        ? ["--processStart", "Discord.exe", "--process-start-args=--proxy-server=http://127.0.0.1:2080"]
        : ["--processStart", "Discord.exe"];
}
