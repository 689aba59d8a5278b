/*
 * Keeps the system-proxy journal in one JSON file, so a lease left open by a crash can still be
 * recovered by the next run. Save replaces the file atomically, Read gives null when there is no
 * journal, and Clear deletes it.
 */
using System.Text.Json;
using DiscordBypass.Core;

namespace DiscordBypass.Services;

public sealed class FileProxyJournal(string path) : IProxyJournal
{
    public ProxyJournal? Read() => File.Exists(path) ? JsonSerializer.Deserialize<ProxyJournal>(File.ReadAllText(path)) : null;
    public void Save(ProxyJournal journal) => AtomicFile.Write(path, JsonSerializer.Serialize(journal));
    public void Clear() => File.Delete(path);
}
