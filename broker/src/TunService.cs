/*
 * The Windows service's entry point. OnStart runs TunBroker on a background task; OnStop cancels
 * it and waits until the broker has stopped the engine. When the broker fails on its own, the
 * service records a non-zero exit code and stops, so Windows reports the failure.
 */
using System.ServiceProcess;

namespace DiscordBypass.Broker;

internal sealed class TunService : ServiceBase
{
    private readonly CancellationTokenSource stop = new();
    private Task run = Task.CompletedTask;

    public TunService() => ServiceName = "DiscordBypass.TunService";

    public static void Main() => Run(new TunService());

    protected override void OnStart(string[] args) => run = Task.Run(async () =>
    {
        try { await new TunBroker().RunAsync(stop.Token); }
        catch (Exception) when (!stop.IsCancellationRequested)
        {
            ExitCode = 1;
            // Stop runs OnStop, which waits for this task, so it is called from another task.
            _ = Task.Run(Stop);
        }
        catch (OperationCanceledException) { }
    });

    protected override void OnStop()
    {
        stop.Cancel();
        run.GetAwaiter().GetResult();
    }
}
