/*
 * Loads the embedded TUN or proxy template, writes the validated profile's server, port and key
 * into its first outbound, and hands the result to ConfigBuilder.Build for the shared rewriting.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DiscordBypass.Core;

public static class ConfigTemplates
{
    public static string Generate(ConnectionProfile profile, bool tun, RuleSet rules, string userData, int port, string healthKey, string log)
    {
        profile.Validate();
        using var stream = typeof(ConfigTemplates).Assembly.GetManifestResourceStream(tun ? "tun-template" : "proxy-template")!;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var config = JsonNode.Parse(reader.ReadToEnd())!;
        var outbound = config["outbounds"]![0]!;
        outbound["server"] = profile.Server;
        outbound["server_port"] = profile.Port;
        outbound["password"] = profile.Key;
        // userData is passed as Build's localAppData parameter, so the updater paths are built
        // under that directory.
        return ConfigBuilder.Build(config.ToJsonString(null), rules, userData, port, healthKey, log);
    }
}
