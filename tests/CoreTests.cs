/*
 * Tests of the core library through its own classes: the session configs built from the
 * templates, the legacy config rewrite, rule and profile validation, the pipe protocol, the
 * system-proxy lease, the tunnel session loop, atomic writes and the client's launch arguments.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;
using DiscordBypass.Core;
using Xunit;

namespace DiscordBypass.Tests;

public class ConfigTests
{
    /// <summary>
    /// Profile is shared with the app tests and the protocol tests, as the valid profile that
    /// single fields are varied from.
    /// </summary>
    internal static readonly ConnectionProfile Profile = new("TR VPS", "vpn.example.com", 24433, "AAAAAAAAAAAAAAAAAAAAAA==");
    /// <summary>
    /// The key is 48 characters long, the same length Convert.ToHexString gives for the 24 random
    /// bytes SingBoxBackend uses (24 × 2 = 48).
    /// </summary>
    internal const string HealthKey = "0123456789abcdef0123456789abcdef0123456789ABCDEF";

    /// <summary>
    /// tun=true must put a "tun" inbound first, and tun=false a "mixed" one. Everything else
    /// checked here is the same in both modes.
    /// </summary>
    [Theory]
    [InlineData(true, "tun")]
    [InlineData(false, "mixed")]
    public void GenerateWritesProfileHealthInboundAndRules(bool tun, string firstInbound)
    {
        // The user data folder is built with Path.Combine, so the expected Update.exe path uses
        // the same separators as the generated one.
        var userData = Path.Combine(Path.GetTempPath(), "user");
        var root = JsonNode.Parse(ConfigTemplates.Generate(Profile, tun, new RuleSet(["example.org"], ["bypass"]), userData, 40000, HealthKey, "engine.log"))!;
        var proxy = root["outbounds"]![0]!;
        Assert.Equal(("proxy", "vpn.example.com", 24433, Profile.Key), ((string)proxy["tag"]!, (string)proxy["server"]!, (int)proxy["server_port"]!, (string)proxy["password"]!));
        var inbounds = root["inbounds"]!.AsArray();
        Assert.Equal(firstInbound, (string)inbounds[0]!["type"]!);
        var health = inbounds.Single(i => (string?)i!["tag"] == "health-in")!;
        // The health inbound carries the port, the user "health" and the key. These are the same
        // credentials SingBoxBackend's probe client sends through its WebProxy.
        Assert.Equal((40000, "health", HealthKey), ((int)health["listen_port"]!, (string)health["users"]![0]!["username"]!, (string)health["users"]![0]!["password"]!));
        var rules = root["route"]!["rules"]!.AsArray();
        // The first route rule matches the health-in inbound. The second names Update.exe under
        // the user data folder.
        Assert.Equal("health-in", (string)rules[0]!["inbound"]![0]!);
        Assert.Equal(Path.Combine(userData, "Discord", "Update.exe"), (string)rules[1]!["process_path"]![0]!);
        Assert.Contains(rules, r => r!["domain_suffix"]?.ToJsonString() == "[\"example.org\"]");
        Assert.Contains(rules, r => r!["domain_keyword"]?.ToJsonString() == "[\"bypass\"]");
        Assert.Contains(root["dns"]!["rules"]!.AsArray(), r => (string?)r!["server"] == "proxy-dns" && r["domain_suffix"]?.ToJsonString() == "[\"example.org\"]");
        Assert.Equal("engine.log", (string)root["log"]!["output"]!);
    }

    [Fact]
    public void BuildRewritesLegacyConfig()
    {
        const string legacy = """
            {"log":{},"inbounds":[{"type":"mixed","set_system_proxy":true}],
             "route":{"rules":[{"network":"udp","port":443,"action":"reject"},
                               {"network":"udp","port":443,"action":"reject","inbound":"tun-in"},
                               {"outbound":"proxy","process_name":["Update.exe","Discord.exe"]},
                               {"outbound":"proxy","domain_keyword":["old"]}]},
             "dns":{"rules":[{"server":"proxy-dns","domain_keyword":["old"]}]}}
            """;
        // The legacy text has a mixed inbound with set_system_proxy on, four route rules and one
        // DNS keyword rule. The call passes only the domain example.org and no keywords.
        var root = JsonNode.Parse(ConfigBuilder.Build(legacy, new RuleSet(["example.org"], []), "/data", 40000, HealthKey, "log.txt"))!;
        Assert.False((bool)root["inbounds"]![0]!["set_system_proxy"]!);
        var rules = root["route"]!["rules"]!.AsArray();
        // Four route rules come out. The third is the one bound to tun-in, and the fourth keeps
        // only Discord.exe from the process list. The old DNS keyword rule is gone.
        Assert.Equal(4, rules.Count);
        Assert.Equal("tun-in", (string)rules[2]!["inbound"]!);
        Assert.Equal("[\"Discord.exe\"]", rules[3]!["process_name"]!.ToJsonString());
        Assert.Empty(root["dns"]!["rules"]!.AsArray());
    }
}

public class ValidationTests
{
    [Fact]
    public void RuleSetParseNormalizes()
    {
        // " Example.COM " is trimmed and lowercased, the second "example.com" is then dropped as a
        // duplicate, and "bücher.de" becomes its IDNA form "xn--bcher-kva.de".
        var rules = RuleSet.Parse("""{"status":"success","domains":[" Example.COM ","example.com","bücher.de"],"keywords":["discord"]}""");
        Assert.Equal(["example.com", "xn--bcher-kva.de"], rules.Domains);
        Assert.Equal(["discord"], rules.Keywords);
        // Writing the rules out with ToJson and parsing them again gives the same domains.
        Assert.Equal(rules.Domains, RuleSet.Parse(rules.ToJson()).Domains);
    }

    /// <summary>
    /// Each input is refused as a FormatException. They are: no domains, an error status, domains
    /// as a string, a number entry, an IP address, an underscore in a label, and a keyword starting
    /// with a hyphen.
    /// </summary>
    [Theory]
    [InlineData("""{"keywords":[]}""")]
    [InlineData("""{"status":"error","domains":[]}""")]
    [InlineData("""{"domains":"example.com"}""")]
    [InlineData("""{"domains":[1]}""")]
    [InlineData("""{"domains":["10.0.0.1"]}""")]
    [InlineData("""{"domains":["bad_label.com"]}""")]
    [InlineData("""{"domains":[],"keywords":["-ab"]}""")]
    public void RuleSetParseRefuses(string json) => Assert.Throws<FormatException>(() => RuleSet.Parse(json));

    [Fact]
    public void RuleSetParseRefusesOversizedAndLongLists()
    {
        // The first case is one domain whose text alone is MaxBytes characters. The second is a
        // list of 513 entries.
        Assert.Throws<FormatException>(() => RuleSet.Parse("{\"domains\":[\"" + new string('a', RuleSet.MaxBytes) + "\"]}"));
        Assert.Throws<FormatException>(() => RuleSet.Parse(JsonSerializer.Serialize(new { domains = Enumerable.Repeat("example.com", 513) })));
    }

    [Fact]
    public void ProfileParseReadsAnyCase()
    {
        // "SERVER" in capitals still fills Server. A key of two base64 parts joined by a colon is
        // accepted.
        var profile = ConnectionProfile.Parse("""{"name":"TR VPS","SERVER":"8.8.8.8","port":443,"key":"AAAAAAAAAAAAAAAAAAAAAA==:AAAAAAAAAAAAAAAAAAAAAA==","panelUrl":"https://panel.example.com/x"}""");
        Assert.Equal(("8.8.8.8", 443), (profile.Server, profile.Port));
        // ToString must not reveal the key.
        Assert.DoesNotContain(profile.Key, profile.ToString());
    }

    /// <summary>
    /// Only one field differs from a valid profile in each case: an empty name, an IPv6 loopback, a
    /// private IPv4 address, port 0, a plain-http panel, or a panel address with user info.
    /// </summary>
    [Theory]
    [InlineData("", "vpn.example.com", 1, null)]
    [InlineData("a", "::1", 1, null)]
    [InlineData("a", "192.168.1.10", 1, null)]
    [InlineData("a", "vpn.example.com", 0, null)]
    [InlineData("a", "vpn.example.com", 1, "http://panel.example.com")]
    [InlineData("a", "vpn.example.com", 1, "https://user@panel.example.com")]
    public void ProfileValidateRefuses(string name, string server, int port, string? panel)
        => Assert.Throws<FormatException>(() => new ConnectionProfile(name, server, port, ConfigTests.Profile.Key, panel).Validate());

    /// <summary>
    /// A key of three colon-joined parts is refused. So is a 24-character value without padding,
    /// and a text that isn't base64.
    /// </summary>
    [Theory]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAA==:AAAAAAAAAAAAAAAAAAAAAA==:AAAAAAAAAAAAAAAAAAAAAA==")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAA")]
    [InlineData("not base64!")]
    public void ProfileValidateRefusesKeys(string key)
        => Assert.Throws<FormatException>(() => (ConfigTests.Profile with { Key = key }).Validate());

    /// <summary>
    /// 8193 characters is one more than 8 KiB.
    /// </summary>
    [Fact]
    public void ProfileParseRefusesLargeFile() => Assert.Throws<FormatException>(() => ConnectionProfile.Parse(new string(' ', 8193)));
}

public class ProtocolTests
{
    /// <summary>
    /// Start builds a start request with a null rules text and the temp folder as user data, so
    /// each test changes only the argument it checks.
    /// </summary>
    private static BrokerRequest Start(int port = 40000, string key = ConfigTests.HealthKey, string? userData = null)
        => new("start", ConfigTests.Profile, null!, port, key, userData ?? Path.GetTempPath());

    [Fact]
    public void ValidateAcceptsEachOperation()
    {
        Start().Validate();
        new BrokerRequest("stop").Validate();
        new BrokerRequest("status").Validate();
    }

    [Fact]
    public void ValidateRefusesBadArguments()
    {
        Assert.Throws<FormatException>(() => new BrokerRequest("restart").Validate());
        Assert.Throws<FormatException>(() => new BrokerRequest("start").Validate());
        // Port 2080 is refused, the same port the proxy tests and the launch arguments use.
        Assert.Throws<FormatException>(() => Start(port: 2080).Validate());
        Assert.Throws<FormatException>(() => Start(key: "xyz").Validate());
        Assert.Throws<FormatException>(() => Start(userData: "relative").Validate());
        Assert.Throws<FormatException>(() => (Start() with { RulesJson = "{}" }).Validate());
        // A stop request that carries a health port is refused, so operations other than start may
        // not bring start arguments.
        Assert.Throws<FormatException>(() => new BrokerRequest("stop", HealthPort: 40000).Validate());
    }

    [Fact]
    public async Task FrameRoundTrips()
    {
        var stream = new MemoryStream();
        await BrokerProtocol.WriteAsync(stream, Start(), CancellationToken.None);
        // The stream is rewound so ReadAsync reads the frame that WriteAsync just wrote.
        stream.Position = 0;
        var read = await BrokerProtocol.ReadAsync<BrokerRequest>(stream, CancellationToken.None);
        Assert.Equal((ConfigTests.Profile, 40000, ConfigTests.HealthKey), (read.Profile, read.HealthPort, read.HealthKey));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(96 * 1024 + 1)]
    public async Task ReadRefusesBadLength(int length)
    {
        // The frame is a four-byte little-endian length and nothing else. Both 0 and 96 KiB + 1
        // (98,305) end in an IOException.
        var frame = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(frame, length);
        await Assert.ThrowsAsync<IOException>(() => BrokerProtocol.ReadAsync<BrokerResponse>(new MemoryStream(frame), CancellationToken.None));
    }

    [Fact]
    public async Task ReadRefusesUnknownMember()
    {
        // The JSON is valid except for the unknown "Extra" member, and that member alone makes
        // ReadAsync throw a JsonException.
        var body = """{"Ok":true,"Running":true,"Extra":1}"""u8.ToArray();
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await Assert.ThrowsAsync<JsonException>(() => BrokerProtocol.ReadAsync<BrokerResponse>(new MemoryStream(frame), CancellationToken.None));
    }
}

/// <summary>Test doubles: the registry and the journal file kept in memory.</summary>
internal sealed class MemoryProxyStore(ProxySnapshot value) : IProxyStore
{
    public ProxySnapshot Value = value;
    public Func<ProxySnapshot, bool>? FailWrite;
    public ProxySnapshot Read() => Value;
    public void Write(ProxySnapshot snapshot)
    {
        // When FailWrite chooses a snapshot, only its Enable value is copied over before the
        // exception. That is how the test writes a half-finished store change.
        if (FailWrite?.Invoke(snapshot) == true) { Value = Value with { Enable = snapshot.Enable }; throw new IOException("write failed"); }
        Value = snapshot;
    }
}

internal sealed class MemoryJournal : IProxyJournal
{
    public ProxyJournal? Value;
    public ProxyJournal? Read() => Value;
    public void Save(ProxyJournal journal) => Value = journal;
    /// <summary>
    /// Clear sets Value to null, which is what the recovery tests check afterwards.
    /// </summary>
    public void Clear() => Value = null;
}

public class ProxyLeaseTests
{
    private static readonly ProxySnapshot Before = new(0, "corp:8080", null, "http://corp/pac");
    private static readonly ProxySnapshot Applied = new(1, "127.0.0.1:2080", "<local>", null);

    [Fact]
    public void ApplySetsLocalProxyAndCompletesJournal()
    {
        var store = new MemoryProxyStore(Before);
        var journal = new MemoryJournal();
        new ProxyLease(store, journal).Apply();
        Assert.Equal(Applied, store.Value);
        // After Apply the journal holds the earlier snapshot, the applied one and a completed flag
        // set to true.
        Assert.Equal(new ProxyJournal(Before, Applied, true), journal.Value);
    }

    [Fact]
    public void ApplyRollsBackFailedWrite()
    {
        // The write fails after Enable already changed; only that field is put back.
        var store = new MemoryProxyStore(Before) { FailWrite = s => s == Applied };
        var journal = new MemoryJournal();
        Assert.Throws<IOException>(() => new ProxyLease(store, journal).Apply());
        Assert.Equal(Before, store.Value);
        // A failed Apply leaves no journal behind.
        Assert.Null(journal.Value);
    }

    [Theory]
    [InlineData(true, 1, "127.0.0.1:2080")]
    [InlineData(false, 1, "corp:8080")]
    public void RecoverRestoresEarlierSession(bool completed, int enable, string server)
    {
        // With completed=true the store is fully Applied. With completed=false it has Enable 1 but
        // still the corporate server, a half-made change. Recover restores Before in both cases.
        var store = new MemoryProxyStore(Applied with { Enable = enable, Server = server });
        var journal = new MemoryJournal { Value = new ProxyJournal(Before, Applied, completed) };
        new ProxyLease(store, journal).Recover();
        Assert.Equal(Before, store.Value);
        Assert.Null(journal.Value);
    }

    [Fact]
    public void RecoverLeavesSettingChangedBySomeoneElse()
    {
        // The server no longer matches what the lease applied, so Recover leaves the store
        // untouched but still clears the journal.
        var changed = Applied with { Server = "other:3128" };
        var store = new MemoryProxyStore(changed);
        var journal = new MemoryJournal { Value = new ProxyJournal(Before, Applied, true) };
        new ProxyLease(store, journal).Recover();
        Assert.Equal(changed, store.Value);
        Assert.Null(journal.Value);
    }
}

/// <summary>A backend whose probes answer from a script; the last answer repeats.</summary>
internal sealed class ScriptedBackend(params bool[] probes) : ITunnelBackend
{
    private int next;
    public int Starts, Stops;
    public Task StartAsync(TunnelMode mode, CancellationToken token) { Interlocked.Increment(ref Starts); return Task.CompletedTask; }
    /// <summary>
    /// Each call takes the next index: Increment returns 1, 2, 3 and so on, and subtracting 1 gives
    /// 0, 1, 2. Math.Min holds the index at the last answer. With (true, false, true), calls 1–3
    /// give true, false, true, and every later call gives true.
    /// </summary>
    public Task<bool> ProbeAsync(CancellationToken token) => Task.FromResult(probes[Math.Min(Interlocked.Increment(ref next) - 1, probes.Length - 1)]);
    public Task StopAsync() { Interlocked.Increment(ref Stops); return Task.CompletedTask; }
}

public class TunnelServiceTests
{
    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(10);

    [Fact]
    public async Task ConnectsAfterGoodProbeAndReportsStop()
    {
        var backend = new ScriptedBackend(true);
        // Both timing arguments are 10 ms, so the loop's waits stay short.
        var tunnel = new TunnelService(backend, Short, Short);
        Assert.True(await tunnel.StartAsync(TunnelMode.Proxy));
        Assert.Equal((TunnelState.Connected, TunnelMode.Proxy), (tunnel.Status.State, tunnel.Status.Mode));
        await tunnel.StopAsync();
        Assert.Equal(TunnelState.Stopped, tunnel.Status.State);
        // The test checks that Stops is above zero rather than exactly one.
        Assert.True(backend.Stops > 0);
    }

    [Fact]
    public async Task FirstFailureIsFinal()
    {
        var backend = new ScriptedBackend(false);
        var tunnel = new TunnelService(backend, Short, Short);
        Assert.False(await tunnel.StartAsync(TunnelMode.Tun));
        Assert.Equal(new TunnelStatus(TunnelState.Error, TunnelMode.Tun, "VPS üzerinden HTTPS erişimi doğrulanamadı."), tunnel.Status);
        // A false first probe ends the start with an Error status, and there is only one start, so
        // no retry happens.
        Assert.Equal(1, backend.Starts);
    }

    [Fact]
    public async Task ReconnectsWithBackOffAfterLostProbe()
    {
        var backend = new ScriptedBackend(true, false, true);
        var tunnel = new TunnelService(backend, Short, Short);
        var states = new List<TunnelState>();
        var reconnected = new TaskCompletionSource();
        // The handler locks the list because the changes can arrive from the background loop. It
        // signals once the second start has reached Connected.
        tunnel.Changed += s => { lock (states) { states.Add(s.State); if (backend.Starts == 2 && s.State == TunnelState.Connected) reconnected.TrySetResult(); } };
        Assert.True(await tunnel.StartAsync(TunnelMode.Tun));
        await reconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await tunnel.StopAsync();
        // The third probe answers true again and that answer repeats, so the session stays
        // connected until StopAsync, which ends with Stopped.
        Assert.Equal([TunnelState.Starting, TunnelState.Connected, TunnelState.Reconnecting, TunnelState.Connected], states.Take(4));
        Assert.Equal(TunnelState.Stopped, states[^1]);
    }
}

public class SmallPartsTests
{
    [Fact]
    public void AtomicFileReplacesContentAndLeavesNoTemporary()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The sub folder doesn't exist yet, so AtomicFile.Write must create it.
        var path = Path.Combine(folder, "sub", "file.json");
        AtomicFile.Write(path, "old");
        AtomicFile.Write(path, "yeni");
        Assert.Equal("yeni", File.ReadAllText(path));
        // Only file.json is left in the folder after two writes, so no temporary file remains.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void LaunchArgumentsAddProxyOnlyOutsideTun()
    {
        Assert.Equal(["--processStart", "Discord.exe"], DiscordLaunchArguments.For(TunnelMode.Tun));
        Assert.Contains("--process-start-args=--proxy-server=http://127.0.0.1:2080", DiscordLaunchArguments.For(TunnelMode.Proxy));
    }
}
