/*
 * Runs the sing-box engine for TunnelService. Start reads the saved profile and the synced
 * rules, and picks a free loopback port and a random key for the engine's health inbound. In Tun
 * mode the tunnel service runs the engine and the pipe stays open for the session; in Proxy mode
 * the app writes its own config, runs the engine inside a kill-on-close job and points the
 * Windows proxy at it. Probe makes an HTTPS request through the health inbound, so success
 * means the server carries traffic. Stop undoes all of it and may be called more than once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DiscordBypass.Core;
using DiscordBypass.Platform;

namespace DiscordBypass.Services;

public sealed class SingBoxBackend(AppPaths paths, ConfigRepository config, ProxyLease proxy) : ITunnelBackend
{
    private const string ProbeAddress = "https://discord.com/api/v9/gateway";
    private TunBrokerClient? broker;
    private ProcessJob? job;
    private Process? engine;
    private HttpClient? probe;

    /// <summary>
    /// The Proxy mode's engine config; it holds the key, so Stop deletes it once the engine ended.
    /// </summary>
    private string SessionFile => Path.Combine(paths.DataDirectory, "proxy-session.json");

    public async Task StartAsync(TunnelMode mode, CancellationToken token)
    {
        var profile = new ProfileStore(paths).Load() ?? throw new InvalidOperationException("Önce Ayarlar bölümünden profil ekleyin.");
        var rules = config.Load();
        var port = FreePort();
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var userData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        probe = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("127.0.0.1", port) { Credentials = new NetworkCredential("health", key) } })
            { Timeout = TimeSpan.FromSeconds(10) };
        if (mode == TunnelMode.Tun)
        {
            // A refused start closes the pipe at once, which also ends the service's session.
            var client = new TunBrokerClient(paths);
            try { await client.SendAsync(new BrokerRequest("start", profile, rules?.ToJson()!, port, key, userData), token); }
            catch { client.Dispose(); throw; }
            broker = client;
            return;
        }
        AtomicFile.Write(SessionFile, ConfigTemplates.Generate(profile, false, rules!, userData, port, key, Path.Combine(paths.DataDirectory, "engine.log")));
        job = new ProcessJob();
        var info = new ProcessStartInfo(paths.Engine) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = paths.InstallDirectory };
        info.ArgumentList.Add("run"); info.ArgumentList.Add("-c"); info.ArgumentList.Add(SessionFile);
        engine = Process.Start(info) ?? throw new IOException("sing-box başlatılamadı.");
        job.Assign(engine);
        proxy.Apply();
    }

    /// <summary>
    /// In Tun mode a status request goes first: it tells whether the service's engine still runs,
    /// and it keeps the pipe from reaching the service's idle timeout.
    /// </summary>
    public async Task<bool> ProbeAsync(CancellationToken token)
    {
        try
        {
            if (broker is not null && !(await broker.SendAsync(new BrokerRequest("status"), token)).Running) return false;
            using var response = await probe!.GetAsync(ProbeAddress, HttpCompletionOption.ResponseHeadersRead, token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException || ex is TaskCanceledException && !token.IsCancellationRequested)
        {
            return false;
        }
    }

    public async Task StopAsync()
    {
        probe?.Dispose(); probe = null;
        if (broker is { } client)
        {
            broker = null;
            // The service also stops the engine when the pipe closes, so a failed stop request
            // still ends the session.
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await client.SendAsync(new BrokerRequest("stop"), timeout.Token);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
            finally { client.Dispose(); }
        }
        job?.Dispose(); job = null;
        if (engine is { } process)
        {
            engine = null;
            try
            {
                if (!process.HasExited) process.Kill(true);
                await process.WaitForExitAsync();
            }
            finally { process.Dispose(); }
        }
        File.Delete(SessionFile);
        proxy.Recover();
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
