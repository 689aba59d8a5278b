/*
 * Fetches the rule list from the panel, refuses a reply larger than RuleSet.MaxBytes before
 * reading past it, checks it with RuleSet.Parse and only then saves it, so a failed sync keeps
 * the rules saved before.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DiscordBypass.Core;

namespace DiscordBypass.Services;

public sealed class RuleSyncService(ConfigRepository config)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<RuleSet> SyncAsync(Uri address, CancellationToken token)
    {
        using var response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode) throw new IOException("Panel kuralları gönderemedi.");
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        var body = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) > 0)
        {
            body.Write(buffer, 0, read);
            if (body.Length > RuleSet.MaxBytes) throw new FormatException("Kural yanıtı çok büyük.");
        }
        var rules = RuleSet.Parse(Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length));
        config.Save(rules);
        return rules;
    }
}
