/*
 * Returns updater arguments that start the client, adding a local HTTP proxy flag in every mode
 * except TunOnly.
 */
namespace DiscordBypass.Core;
public static class DiscordLaunchArguments
{
    public static string[] For(TunnelMode mode) => mode != TunnelMode.TunOnly
        ? ["--processStart", "Discord.exe", "--process-start-args=--proxy-server=http://127.0.0.1:2080"]
        : ["--processStart", "Discord.exe"];
}
