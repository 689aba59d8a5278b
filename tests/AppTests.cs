/*
 * Tests of the desktop app's classes that need no Windows API: the settings store, the proxy
 * journal file, the tunnel service's client over a pipe served here, the model's start without a
 * profile, rule sync and updates against a loopback HTTP server, and the language packs. Every
 * test gets its own data folder through AppPaths.PreviewDirectory, so they run one at a time.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using DiscordBypass.Appearance;
using DiscordBypass.Core;
using DiscordBypass.Services;
using DiscordBypass.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiscordBypass.Tests;

/// <summary>
/// NewPaths stores a fresh temporary folder in the static AppPaths.PreviewDirectory before it
/// builds the AppPaths it returns. Each call switches that shared static value, so a test calls it
/// first, before any other object is built. The folders are created but not deleted here.
/// </summary>
internal static class TestData
{
    /// <summary>
    /// A module initializer runs once when the test assembly loads, before any test code. A test
    /// that never calls NewPaths itself therefore still finds PreviewDirectory pointing at a
    /// temporary folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UsePreviewFolder() => NewPaths();

    internal static AppPaths NewPaths()
    {
        AppPaths.PreviewDirectory = Directory.CreateTempSubdirectory("discordbypass-").FullName;
        return new AppPaths();
    }
}

/// <summary>Answers every request on a loopback port with what the test's function returns.</summary>
internal sealed class LoopbackHttp : IDisposable
{
    /// <summary>
    /// The listener serves a single prefix, Root. Root ends in a slash, which HttpListener requires
    /// of a prefix.
    /// </summary>
    private readonly HttpListener listener = new();
    public readonly string Root;

    public LoopbackHttp(Func<string, (int Status, byte[] Body)> answer)
    {
        // Binding port 0 makes the system choose a free loopback port. The listener is stopped
        // again right away, so HttpListener can take that port number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Root);
        listener.Start();
        // The serving loop runs in the background and is never awaited. Dispose is what ends it.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // Once Dispose has closed the listener, the pending GetContextAsync throws. The
                // catch turns that into the loop's normal exit.
                try { context = await listener.GetContextAsync(); } catch { return; }
                var (status, body) = answer(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = status;
                // The length is set before the body is written, so the reply is sent with a fixed
                // length.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}

public class AppTests
{
    /// <summary>
    /// A fresh data folder has no settings file, so Load gives the defaults (false, true, "Tun").
    /// Saving and loading through new SettingsStore instances shows the values come back from disk
    /// and not from an object kept in memory.
    /// </summary>
    [Fact]
    public void SettingsStoreDefaultsAndRoundTrips()
    {
        var paths = TestData.NewPaths();
        Assert.Equal(new UserSettings(false, true, "Tun"), new SettingsStore(paths).Load());
        new SettingsStore(paths).Save(new UserSettings(true, false, "Proxy"));
        Assert.Equal(new UserSettings(true, false, "Proxy"), new SettingsStore(paths).Load());
    }

    [Fact]
    public void JournalFileLetsNewInstanceRecover()
    {
        // Two separate ProxyLease objects, each with its own FileProxyJournal on the same file,
        // play an app that applied the proxy and a later instance that recovers it.
        var file = Path.Combine(TestData.NewPaths().DataDirectory, "proxy-journal.json");
        var before = new ProxySnapshot(null, null, null, null);
        var store = new MemoryProxyStore(before);
        new ProxyLease(store, new FileProxyJournal(file)).Apply();
        Assert.Equal(1, store.Value.Enable);
        // The recovering lease has only the file to go on. It puts back the all-null snapshot, and
        // the journal file is gone afterwards.
        new ProxyLease(store, new FileProxyJournal(file)).Recover();
        Assert.Equal(before, store.Value);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task BrokerClientGetsRepliesAndThrowsOnRefusal()
    {
        var paths = TestData.NewPaths();
        var service = Path.Combine(paths.InstallDirectory, "DiscordBypass.TunService.exe");
        // The file is deleted first so the FileNotFoundException case holds however the install
        // folder looks. The client checks the executable's existence before it touches the pipe.
        File.Delete(service);
        await Assert.ThrowsAsync<FileNotFoundException>(() => new TunBrokerClient(paths).SendAsync(new BrokerRequest("status"), default));
        // An empty file is enough, because the client only checks that the file exists.
        File.WriteAllText(service, "");
        // The pipe server is created before the client sends, so the client's 5-second connect
        // finds a listening instance.
        await using var server = new NamedPipeServerStream(BrokerProtocol.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The fake service answers the start request with Running set only when the operation is
        // "start". It refuses whatever request comes next, so one client gets a success and then a
        // refusal.
        var serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var start = await BrokerProtocol.ReadAsync<BrokerRequest>(server, default);
            // Validate runs on the received start request, so the test also fails if the client
            // sends a start that BrokerRequest.Validate refuses.
            start.Validate();
            await BrokerProtocol.WriteAsync(server, new BrokerResponse(true, start.Operation == "start"), default);
            await BrokerProtocol.ReadAsync<BrokerRequest>(server, default);
            await BrokerProtocol.WriteAsync(server, new BrokerResponse(false, false, "TUN isteği reddedildi veya servis bağlantısı kapandı."), default);
        });
        using var client = new TunBrokerClient(paths);
        var request = new BrokerRequest("start", ConfigTests.Profile, null!, 40000, ConfigTests.HealthKey, Path.GetTempPath());
        // The same client sends both requests. It connects on the first one and keeps that
        // connection for the second.
        Assert.True((await client.SendAsync(request, default)).Running);
        // An Ok=false reply turns into an IOException whose message is the service's error text,
        // unchanged.
        var refused = await Assert.ThrowsAsync<IOException>(() => client.SendAsync(new BrokerRequest("status"), default));
        Assert.Equal("TUN isteği reddedildi veya servis bağlantısı kapandı.", refused.Message);
        // Awaiting the server task raises any exception thrown inside the fake service.
        await serving;
        // Run from a checkout, the install folder is the checkout's root, so the file goes again.
        File.Delete(service);
    }

    [Fact]
    public void StartWithoutProfileAsksForOne()
    {
        TestData.NewPaths();
        // Turkish is selected so that Message matches the text SingBoxBackend.StartAsync throws
        // when ProfileStore.Load returns null.
        Strings.Current.Select("tr-TR");
        // The dispatcher passed in runs each action at once on the calling thread. Message is
        // therefore already set when Execute returns.
        var model = new MainViewModel(action => action(), preview: true);
        model.ToggleCommand.Execute(null);
        Assert.Equal("Önce Ayarlar bölümünden profil ekleyin.", model.Message);
    }

    [Fact]
    public async Task SyncSavesRulesAndFailedSyncKeepsThem()
    {
        var repository = new ConfigRepository(TestData.NewPaths());
        // The lambda reads reply on every request, so assigning reply later changes what the next
        // sync receives. Any path other than /api/rules gets a 404.
        var reply = (Status: 200, Body: """{"status":"success","domains":["Example.org"],"keywords":["bypass"]}""");
        using var panel = new LoopbackHttp(path => path == "/api/rules" ? (reply.Status, Encoding.UTF8.GetBytes(reply.Body)) : (404, []));
        var sync = new RuleSyncService(repository);
        var address = new Uri(panel.Root + "api/rules");
        // "Example.org" comes back lowercased, both in the returned rules and in what the
        // repository saved.
        Assert.Equal(["example.org"], (await sync.SyncAsync(address, default)).Domains);
        Assert.Equal(["example.org"], repository.Load()!.Domains);
        reply = (500, "{}");
        await Assert.ThrowsAsync<IOException>(() => sync.SyncAsync(address, default));
        // A single domain of MaxBytes characters makes the body larger than MaxBytes. That raises
        // a FormatException, while the earlier 500 reply raised an IOException.
        reply = (200, "{\"domains\":[\"" + new string('a', RuleSet.MaxBytes) + "\"]}");
        await Assert.ThrowsAsync<FormatException>(() => sync.SyncAsync(address, default));
        // After both failed syncs the repository still holds the first sync's keyword, so a failed
        // sync leaves the saved rules in place.
        Assert.Equal(["bypass"], repository.Load()!.Keywords);
    }

    [Fact]
    public async Task NewerReleaseIsDownloadedAndCurrentOneIsNot()
    {
        var installer = new byte[300_000];
        var version = "99.0.0";
        // The server is declared first so the feed lambda can read server.Root. The lambda runs
        // only when a request arrives, and by then server is assigned.
        LoopbackHttp? server = null;
        // The feed points its installer address back at this server. Every path other than
        // /feed.json returns the 300,000 installer bytes.
        server = new LoopbackHttp(path => path == "/feed.json"
            ? (200, JsonSerializer.SerializeToUtf8Bytes(new { version, installer = server!.Root + "setup.exe" }))
            : (200, installer));
        using var _ = server;
        var updates = new UpdateService(new Uri(server.Root + "feed.json"));
        var release = await updates.CheckForUpdateAsync();
        Assert.Equal("99.0.0", release!.Version);
        var progress = new List<int>();
        var path = await updates.DownloadUpdateAsync(release, progress.Add, default);
        Assert.Equal(installer.Length, new FileInfo(path).Length);
        // The last progress report is 100 once the whole file has arrived.
        Assert.Equal(100, progress[^1]);
        // The captured version now equals the running version, so the same feed no longer counts
        // as an update and the check returns null.
        version = UpdateService.CurrentVersionString;
        Assert.Null(await updates.CheckForUpdateAsync());
    }
}

public class LanguageTests
{
    [Fact]
    public void EnglishPackTranslatesKeysAndTexts()
    {
        TestData.NewPaths();
        // Strings.Current is one shared instance. The finally block selects Turkish again for the
        // tests that expect Turkish texts.
        Strings.Current.Reload();
        Strings.Current.Select("en-US");
        try
        {
            Assert.Null(Strings.Current.LoadWarning);
            Assert.Equal(("Connected", "TUN mode", "No saved profile"), (Strings.Current["state.Connected"], Strings.Current["mode.tun"], Strings.Current["report.noProfile"]));
            // Translate looks up the Turkish source text itself, not a key.
            Assert.Equal("HTTPS access through the VPS is verified.", Strings.Current.Translate("VPS üzerinden HTTPS erişimi doğrulandı."));
            // Format fills the {count} placeholder, so 3 gives "3 domains".
            Assert.Equal("3 domains synced and saved.", Strings.Current.Format("sync.saved", "count", 3));
        }
        finally { Strings.Current.Select("tr-TR"); }
    }

    [Fact]
    public void UserPackWithOtherPlaceholdersIsRefused()
    {
        TestData.NewPaths();
        var pack = Path.Combine(Strings.Current.UserDirectory, "de-DE.json");
        Directory.CreateDirectory(Strings.Current.UserDirectory);
        // The same pack is loaded twice, once with {n} and once with {count} in place of
        // PLACEHOLDER. Only the pack whose placeholder matches "sync.saved" appears in Languages
        // after Reload.
        const string Template = """{"schemaVersion":1,"culture":"de-DE","nativeName":"Deutsch","strings":{"sync.saved":"PLACEHOLDER Domains"}}""";
        File.WriteAllText(pack, Template.Replace("PLACEHOLDER", "{n}"));
        Strings.Current.Reload();
        Assert.DoesNotContain(Strings.Current.Languages, x => x.Culture == "de-DE");
        File.WriteAllText(pack, Template.Replace("PLACEHOLDER", "{count}"));
        Strings.Current.Reload();
        Assert.Contains(Strings.Current.Languages, x => x.Culture == "de-DE");
    }

    [Fact]
    public void LanguageCheckReportsCompletePacksAndFailsOnBrokenOne()
    {
        var folder = TestData.NewPaths().DataDirectory;
        try
        {
            // Run writes language-report.txt into the given folder. The bundled English pack
            // reports no untranslated keys.
            LanguageChecks.Run(folder);
            Assert.Contains("en-US (English): 0 untranslated", File.ReadAllText(Path.Combine(folder, "language-report.txt")));
            Directory.CreateDirectory(Strings.Current.UserDirectory);
            // A user pack for en-US whose "sync.saved" uses {n} instead of {count} makes Run throw
            // InvalidDataException.
            File.WriteAllText(Path.Combine(Strings.Current.UserDirectory, "en-US.json"), """{"schemaVersion":1,"culture":"en-US","nativeName":"English","strings":{"sync.saved":"{n}"}}""");
            Assert.Throws<InvalidDataException>(() => LanguageChecks.Run(folder));
        }
        finally { Strings.Current.Select("tr-TR"); }
    }
}
