/*
 * Rewrites a proxy configuration so the client's updater processes and a password-protected local
 * health inbound always use the "proxy" outbound. It turns off the system proxy on existing mixed
 * inbounds and adds the health inbound. It drops a bare UDP 443 reject rule and name-only
 * "Update.exe" matches, then prepends path-based rules so they are checked first. When a RuleSet
 * is given, the domain rules for the proxy outbound and the proxy DNS server are refilled from it.
 * The log output path is then set and the JSON is returned indented.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DiscordBypass.Core;
public static class ConfigBuilder
{
    public static string Build(string source, RuleSet rules, string localAppData, int healthPort, string healthPassword, string logPath)
    {
        var root = JsonNode.Parse(source)!.AsObject();
        var inbounds = root["inbounds"]!.AsArray();
        foreach (var inbound in inbounds) if (inbound?["type"]?.GetValue<string>() == "mixed") inbound["set_system_proxy"] = false;
        inbounds.Add(new JsonObject { ["type"] = "mixed", ["tag"] = "health-in", ["listen"] = "127.0.0.1", ["listen_port"] = healthPort, ["users"] = new JsonArray(new JsonObject { ["username"] = "health", ["password"] = healthPassword }) });
        var routeRules = root["route"]!["rules"]!.AsArray();
        foreach (var item in routeRules.ToArray())
        {
            // Only a rule with exactly the three keys network, port and action is removed, so a
            // similar rule with extra conditions survives.
            if (item?["network"]?.ToString() == "udp" && item["port"]?.ToString() == "443" &&
                item["action"]?.ToString() == "reject" && item.AsObject().Count == 3)
            { routeRules.Remove(item); continue; }
            if (item?["outbound"]?.ToString() == "proxy" && item["process_name"] is JsonArray names)
                foreach (var process in names.Where(n => n?.ToString() == "Update.exe").ToArray()) names.Remove(process);
        }
        routeRules.Insert(0, new JsonObject { ["process_path"] = Strings(new[] { "Discord", "DiscordCanary", "DiscordPTB" }.Select(n => Path.Combine(localAppData, n, "Update.exe"))), ["outbound"] = "proxy" });
        // This is also inserted at index 0, so the health rule ends up first and the updater rule
        // second.
        routeRules.Insert(0, new JsonObject { ["inbound"] = new JsonArray("health-in"), ["outbound"] = "proxy" });

        if (rules is not null)
        {
            ReplaceManagedRules(routeRules, "outbound", "proxy", rules);
            ReplaceManagedRules(root["dns"]!["rules"]!.AsArray(), "server", "proxy-dns", rules);
        }
        root["log"]!["output"] = logPath;
        return root.ToJsonString(new() { WriteIndented = true });
    }

    static void ReplaceManagedRules(JsonArray list, string selector, string target, RuleSet rules)
    {
        foreach (var item in list.ToArray())
        {
            // Only two-key objects, meaning the selector plus one domain list, count as managed.
            // Objects with more conditions are left untouched. An empty list in the RuleSet
            // removes the rule instead of rewriting it.
            if (item is not JsonObject { Count: 2 } o || o[selector]?.ToString() != target) continue;
            if (o.ContainsKey("domain_suffix")) { if (rules.Domains.Length == 0) list.Remove(item); else o["domain_suffix"] = Strings(rules.Domains); }
            if (o.ContainsKey("domain_keyword")) { if (rules.Keywords.Length == 0) list.Remove(item); else o["domain_keyword"] = Strings(rules.Keywords); }
        }
    }

    static JsonArray Strings(System.Collections.Generic.IEnumerable<string> values) => new(values.Select(v => JsonValue.Create(v)!).ToArray());
}
