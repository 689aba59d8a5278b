/*
 * Runs one tunnel session on a background task. It starts the backend, confirms access with a
 * probe, re-probes on a timer, and restarts with growing delays when a probe fails. StartAsync and
 * StopAsync coordinate under one lock through the current run task, its cancellation source and a
 * completion source that reports the first connection.
 */
using System.IO;

namespace DiscordBypass.Core;

public enum TunnelMode { Tun, Proxy }
public enum TunnelState { Stopped, Starting, Connected, Reconnecting, Stopping, Error }

public interface ITunnelBackend
{
    Task StartAsync(TunnelMode mode, CancellationToken token);
    Task<bool> ProbeAsync(CancellationToken token);
    Task StopAsync();
}
public record TunnelStatus(TunnelState State, TunnelMode Mode, string Message);

public sealed class TunnelService
{
    private ITunnelBackend backend;
    private TimeSpan? pollInterval;
    private TimeSpan? retryInterval;
    private readonly object gate = new();
    private CancellationTokenSource? lifetime;
    private Task run = Task.CompletedTask;
    private TaskCompletionSource<bool>? ready;
    private TunnelStatus status = new(TunnelState.Stopped, TunnelMode.Tun, "Tünel kapalı.");

    public TunnelService(ITunnelBackend backend, TimeSpan? pollInterval = null, TimeSpan? retryInterval = null)
    { this.backend = backend; this.pollInterval = pollInterval; this.retryInterval = retryInterval; }
    public TunnelStatus Status => Volatile.Read(ref status);
    public event Action<TunnelStatus>? Changed;

    public Task<bool> StartAsync(TunnelMode mode)
    {
        TaskCompletionSource<bool>? signal; CancellationToken token;
        lock (gate)
        {
            // While a run is active no second one starts. Callers get true if connected, the
            // pending first-connection result if still starting, and false while reconnecting or
            // stopping.
            if (!run.IsCompleted) return Status.State == TunnelState.Connected ? Task.FromResult(true)
                : Status.State == TunnelState.Starting ? ready!.Task : Task.FromResult(false);
            lifetime?.Dispose(); lifetime = new CancellationTokenSource();
            // Continuations run asynchronously, so completing the signal inside the loop never
            // runs a caller's code inline on it.
            ready = new(TaskCreationOptions.RunContinuationsAsynchronously); signal = ready; token = lifetime.Token;
            // Starting is published before the loop runs, so it cannot overwrite a status the loop
            // sets.
            SetStatus(TunnelState.Starting, mode, "Tünel hazırlanıyor...");
            run = Task.Run(() => RunAsync(mode, signal, token));
            return signal.Task;
        }
    }
    public async Task StopAsync()
    {
        Task current;
        lock (gate)
        {
            lifetime?.Cancel(); current = run;
            if (!current.IsCompleted) SetStatus(TunnelState.Stopping, Status.Mode, "Tünel durduruluyor...");
        }
        await current.ConfigureAwait(false);
    }
    private async Task RunAsync(TunnelMode mode, TaskCompletionSource<bool> signal, CancellationToken token)
    {
        bool hasConnected = false;
        int failures = 0;
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    await backend.StartAsync(mode, token).ConfigureAwait(false);
                    if (!await backend.ProbeAsync(token).ConfigureAwait(false))
                        throw new IOException("VPS üzerinden HTTPS erişimi doğrulanamadı.");
                    // This check is repeated so that a stop landing during a successful probe does
                    // not report Connected.
                    token.ThrowIfCancellationRequested();
                    hasConnected = true;
                    SetStatus(TunnelState.Connected, mode, "VPS üzerinden HTTPS erişimi doğrulandı.");
                    signal.TrySetResult(true);
                    int healthySamples = 0;
                    while (true)
                    {
                        await Task.Delay(pollInterval ?? TimeSpan.FromSeconds(15), token).ConfigureAwait(false);
                        if (!await backend.ProbeAsync(token).ConfigureAwait(false))
                            throw new IOException("Tünel erişim kontrolü başarısız.");
                        if (++healthySamples >= 4) failures = 0;
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // This block is reached for any failure, including a cancellation that does
                    // not come from this run's token. The backend is stopped here and again in
                    // finally, so its StopAsync must tolerate repeated calls.
                    await backend.StopAsync().ConfigureAwait(false);
                    // Until the first verified connection, any failure is final: the status
                    // becomes Error and the start signal later completes with false.
                    if (!hasConnected) { SetStatus(TunnelState.Error, mode, ex.Message); return; }
                    // With the default 3 seconds, the waits run 3, 6, 12, 24, then 30 seconds from
                    // then on, because the exponent stops at 4 and the delay is capped at 30000
                    // ms. The failure count resets only after four healthy probes within one
                    // connection.
                    var delay = TimeSpan.FromMilliseconds(Math.Min(30000,
                        (retryInterval ?? TimeSpan.FromSeconds(3)).TotalMilliseconds * Math.Pow(2, Math.Min(failures++, 4))));
                    SetStatus(TunnelState.Reconnecting, mode, $"Erişim kesildi. {delay.TotalSeconds:0} sn sonra yeniden denenecek.");
                    await Task.Delay(delay, token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { SetStatus(TunnelState.Error, mode, "Tünel temizliği başarısız: " + ex.Message); }
        finally
        {
            // Stopped is reported only for a requested stop, so an earlier Error stays visible.
            // Completing the signal below does nothing if it was already set to true.
            try { await backend.StopAsync().ConfigureAwait(false); if (token.IsCancellationRequested) SetStatus(TunnelState.Stopped, mode, "Tünel durduruldu."); }
            catch (Exception ex) { SetStatus(TunnelState.Error, mode, "Temizleme hatası: " + ex.Message); }
            signal.TrySetResult(false);
        }
    }
    private void SetStatus(TunnelState state, TunnelMode mode, string message)
    { var value = new TunnelStatus(state, mode, message); Volatile.Write(ref status, value); Changed?.Invoke(value); }
}
