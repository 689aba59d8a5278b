/*
 * Runs a privileged broker that starts and stops a sing-box tunnel on behalf of the desktop app,
 * which talks to it over a local named pipe. RunAsync first checks that the service runs from the
 * install folder, checks that folder's permissions and clears leftover session configs. It then
 * serves one client connection at a time, answering each start or stop request with the engine's
 * running state. StartAsync writes a per-session config and launches the engine, and StopAsync
 * undoes all of it. StopAsync runs whenever a connection ends, so a tunnel never outlives the
 * client that started it.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using DiscordBypass.Core;
using DiscordBypass.Platform;
using DiscordBypass.Services;
using Microsoft.Win32.SafeHandles;

namespace DiscordBypass.Broker;

internal sealed class TunBroker
{
    /// <summary>
    /// The service refuses to run unless its own base directory equals this folder, and it launches
    /// sing-box from here.
    /// </summary>
    private readonly string install = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "Discord Bypass");

    /// <summary>
    /// Holds the session configs and the engine log. RunAsync deletes any session-*.json files left
    /// here at startup.
    /// </summary>
    private readonly string data = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DiscordBypass-v2-service");

    /// <summary>
    /// The engine, job and runtime fields together describe the current session. All three are set
    /// by StartAsync and cleared by StopAsync.
    /// </summary>
    private Process? engine;
    private ProcessJob? job;
    private string? runtime;

    public async Task RunAsync(CancellationToken token)
    {
        // AppContext.BaseDirectory usually ends in a separator, so it is trimmed before the
        // case-insensitive comparison with install.
        if (!Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar)
                .Equals(install, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("Service must run from the protected installation directory.");
        }

        RejectWritableInstall();
        PrivateStorage.EnsureDirectory(data, true);
        foreach (var stale in Directory.GetFiles(data, "session-*.json"))
        {
            File.Delete(stale);
        }

        while (!token.IsCancellationRequested)
        {
            var pipeSecurity = new PipeSecurity();
            // Inheritance is blocked and inherited rules are not copied, so only the three rules
            // below apply to the pipe.
            pipeSecurity.SetAccessRuleProtection(true, false);
            pipeSecurity.SetOwner(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
            // A Deny rule takes precedence over the Allow rules, so network logons are refused
            // even though they are also authenticated users.
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl, AccessControlType.Deny));
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            // With one instance and FirstPipeInstance, creation fails if another process already
            // owns this pipe name.
            using var pipe = NamedPipeServerStreamAcl.Create(
                BrokerProtocol.PipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 4096, 4096, pipeSecurity);
            try
            {
                try
                {
                    await pipe.WaitForConnectionAsync(token);
                    // The client is checked against the desktop executable in the install folder
                    // before any request is read.
                    PipeIdentity.VerifyPeer(pipe,
                        Path.Combine(install, "DiscordBypass.exe"));
                    while (pipe.IsConnected && !token.IsCancellationRequested)
                    {
                        // Each request gets a fresh 45-second budget. If an idle client times out,
                        // the resulting cancellation is not the service token's, so the general
                        // catch below ends the session.
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                        timeout.CancelAfter(TimeSpan.FromSeconds(45));
                        var request = await BrokerProtocol.ReadAsync<BrokerRequest>(pipe, timeout.Token);
                        request.Validate();
                        // Any other operation that passes Validate only receives the status reply.
                        if (request.Operation == "start")
                            await StartAsync(request, timeout.Token);
                        else if (request.Operation == "stop")
                            await StopAsync();
                        await BrokerProtocol.WriteAsync(pipe,
                            new BrokerResponse(true, engine is not null && !engine.HasExited, null), timeout.Token);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Returning still runs the finally block, so the engine is stopped on service
                    // shutdown.
                    return;
                }
                catch (Exception)
                {
                    try
                    {
                        // A one-second limit keeps an already disconnected client from stalling
                        // the loop.
                        using var timeout = new CancellationTokenSource(1000);
                        await BrokerProtocol.WriteAsync(pipe,
                            new BrokerResponse(false, false,
                                "TUN isteği reddedildi veya servis bağlantısı kapandı."), timeout.Token);
                    }
                    catch
                    {
                        // client may already be gone
                    }
                }
            }
            finally
            {
                await StopAsync();
            }
        }
    }

    private async Task StartAsync(BrokerRequest request, CancellationToken token)
    {
        // Only one engine may run at a time. A second start fails and ends the session.
        if (engine is not null) throw new InvalidOperationException("Already running.");
        // Permissions are checked again on every start, because they may have changed since the
        // service started.
        RejectWritableInstall();
        // The N format gives 32 hex digits with no hyphens. The name matches the session-*.json
        // pattern that is cleaned up at startup.
        runtime = Path.Combine(data, $"session-{Guid.NewGuid():N}.json");
        var json = ConfigTemplates.Generate(request.Profile, true, request.RulesJson is null
            ? null : RuleSet.Parse(request.RulesJson), request.UserData, request.HealthPort, request.HealthKey,
            Path.Combine(data, "engine.log"));
        AtomicFile.Write(runtime, json);
        job = new ProcessJob();
        var info = new ProcessStartInfo(Path.Combine(install, "sing-box.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = install
        };
        info.ArgumentList.Add("run"); info.ArgumentList.Add("-c"); info.ArgumentList.Add(runtime);
        // A null result is turned into an IOException, so the caller's catch and StopAsync handle
        // it like any other failure.
        engine = Process.Start(info) ?? throw new IOException("Start failed.");
        job.Assign(engine);
        // This short wait catches an engine that exits at once, for example on a bad config.
        // Because engine is already set, StopAsync can still clean up after the throw.
        await Task.Delay(400, token);
        if (engine.HasExited) throw new IOException("Engine exited.");
    }

    private async Task StopAsync()
    {
        job?.Dispose(); job = null;
        if (engine is not null)
        {
            try
            {
                // Kill(true) also ends any child processes of the engine.
                if (!engine.HasExited) engine.Kill(true);
                await engine.WaitForExitAsync();
            }
            finally { engine.Dispose(); engine = null; }
        }
        // The config is deleted only after the engine has exited, so it is never removed while the
        // engine may still be reading it.
        if (runtime is not null && File.Exists(runtime)) File.Delete(runtime);
        runtime = null;
    }

    /// <summary>
    /// Checks the install folder, the four named executables or libraries and every top-level DLL.
    /// Distinct drops wintun.dll's second entry. A path that is missing or is a reparse point is
    /// rejected.
    /// </summary>
    private void RejectWritableInstall()
    {
        foreach (var path in new[] { install, Path.Combine(install, "sing-box.exe"),
                     Path.Combine(install, "wintun.dll"), Path.Combine(install, "DiscordBypass.exe"),
                     Path.Combine(install, "DiscordBypass.TunService.exe") }
                     .Concat(Directory.EnumerateFiles(install, "*.dll")).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A path that is not a directory is treated as a file, so a missing path gets Exists
            // false and is rejected.
            var isDir = Directory.Exists(path);
            FileSystemInfo item = isDir ? new DirectoryInfo(path) : new FileInfo(path);
            if (!item.Exists || item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new UnauthorizedAccessException("Unsafe installation.");
            CommonObjectSecurity security = isDir
                ? ((DirectoryInfo)item).GetAccessControl() : ((FileInfo)item).GetAccessControl();
            const FileSystemRights WriteRights = FileSystemRights.WriteData | FileSystemRights.AppendData
                | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles
                | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions
                | FileSystemRights.TakeOwnership;
            // Inherited rules are included and Deny rules are ignored. For example, a Users entry
            // with Modify includes WriteData and so causes a rejection, while the listed system
            // SIDs may hold any rights.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                var sid = (SecurityIdentifier)rule.IdentityReference;
                if (rule.AccessControlType == AccessControlType.Allow
                    && (rule.FileSystemRights & WriteRights) != 0
                    && !sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
                    && !sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                    && !sid.IsWellKnown(WellKnownSidType.CreatorOwnerSid)
                    && sid.Value != "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")
                    throw new UnauthorizedAccessException("Installation is writable by a non-administrator.");
            }
        }
    }
}
