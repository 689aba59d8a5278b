/*
 * Switches the system proxy to a fixed local endpoint and puts the earlier settings back after a
 * failure or crash, using a journal that holds the before and applied snapshots. Apply first runs
 * Recover to settle any earlier session. It saves the journal before touching the store and marks
 * it completed only after the write succeeds.
 */
using System.Text.Json;

namespace DiscordBypass.Core;

public sealed record ProxySnapshot(int? Enable, string? Server, string? Override, string? AutoConfigUrl);
public sealed record ProxyJournal(ProxySnapshot Before, ProxySnapshot Applied, bool Completed = false);

public interface IProxyStore
{
    ProxySnapshot Read();
    void Write(ProxySnapshot value);
}

public interface IProxyJournal
{
    ProxyJournal? Read();
    void Save(ProxyJournal journal);
    void Clear();
}

public sealed class ProxyLease
{
    private IProxyStore store;
    private IProxyJournal journal;

    public ProxyLease(IProxyStore store, IProxyJournal journal)
    {
        this.store = store;
        this.journal = journal;
    }

    public void Apply()
    {
        Recover();
        var before = store.Read();
        var applied = new ProxySnapshot(1, "127.0.0.1:2080", "<local>", null);
        journal.Save(new ProxyJournal(before, applied));
        try
        {
            store.Write(applied);
            journal.Save(new ProxyJournal(before, applied, true));
        }
        catch
        {
            // When the write fails, each field goes back to its before value only if it still
            // holds the applied value, so a field changed by something else is kept. The journal
            // is then cleared and the error rethrown.
            var now = store.Read();
            store.Write(new ProxySnapshot(
                Equals(now.Enable, applied.Enable) ? before.Enable : now.Enable,
                now.Server == applied.Server ? before.Server : now.Server,
                now.Override == applied.Override ? before.Override : now.Override,
                now.AutoConfigUrl == applied.AutoConfigUrl ? before.AutoConfigUrl : now.AutoConfigUrl));
            journal.Clear(); throw;
        }
    }
    public void Recover()
    {
        var session = journal.Read();
        if (session is null) return;
        var current = store.Read();
        // An unfinished session whose fields each equal one snapshot means a crash mid-write, for
        // example Enable already 1 but Server still the old value. A completed session is undone
        // only while the settings exactly equal Applied.
        var interrupted = !session.Completed && Matches(current.Enable, session.Before.Enable, session.Applied.Enable)
            && Matches(current.Server, session.Before.Server, session.Applied.Server)
            && Matches(current.Override, session.Before.Override, session.Applied.Override)
            && Matches(current.AutoConfigUrl, session.Before.AutoConfigUrl, session.Applied.AutoConfigUrl);
        if (Equals(current, session.Applied) || interrupted) store.Write(session.Before);
        journal.Clear();
    }
    internal static bool Matches<T>(T? value, T? before, T? applied)
        => EqualityComparer<T?>.Default.Equals(value, before) || EqualityComparer<T?>.Default.Equals(value, applied);
}
