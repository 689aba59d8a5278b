/*
 * Carries start, stop and status requests and their responses between the app and the tunnel
 * service as length-prefixed JSON frames. WriteAsync serializes the message, checks the size cap,
 * then writes a four-byte little-endian length followed by the body. ReadAsync reads that prefix,
 * rejects bad lengths and reads exactly that many bytes before deserializing. Both sides share one
 * strict serializer setup, so unknown JSON members fail instead of being silently dropped.
 * BrokerRequest.Validate checks which fields each operation may carry.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DiscordBypass.Core;

public sealed record BrokerRequest(string Operation, ConnectionProfile Profile = null!, string RulesJson = null!, int HealthPort = 0, string HealthKey = null!, string UserData = null!)
{
    public void Validate()
    {
        if (Operation is not ("start" or "stop" or "status")) throw new FormatException("Unsupported operation.");
        if (Operation == "start")
        {
            (Profile ?? throw new FormatException("Profile required.")).Validate();
            // Port 2080 is refused because it is the local proxy port named in the client's launch
            // arguments.
            if (HealthPort is < 1024 or > 65535 or 2080) throw new FormatException("Invalid health port.");
            // Exactly 48 hex characters are required, and Uri.IsHexDigit accepts both upper and
            // lower case.
            if (HealthKey is null || HealthKey.Length != 48 || !HealthKey.All(Uri.IsHexDigit)) throw new FormatException("Invalid health key.");
            if (UserData is null || UserData.Length > 260 || !Path.IsPathFullyQualified(UserData) || UserData.Contains('\0')) throw new FormatException("Invalid user directory.");
            if (RulesJson is not null) RuleSet.Parse(RulesJson);
        }
        else if (Profile is not null || RulesJson is not null || HealthPort != 0 || HealthKey is not null || UserData is not null) throw new FormatException("Unexpected arguments.");
    }
}
public sealed record BrokerResponse(bool Ok, bool Running, string Error = null!);

public static class BrokerProtocol
{
    public const string PipeName = "DiscordBypass.Tun.v2";
    const int Limit = 96 * 1024;
    static readonly JsonSerializerOptions Options = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 12 };
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Options);
        if (bytes.Length > Limit) throw new IOException("IPC message too large.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(bytes, token);
        await stream.FlushAsync(token);
    }
    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token)
    {
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, token);
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        // The length is checked before allocating, so a bad prefix can never make the reader
        // allocate more than Limit bytes. Zero and negative lengths are also refused.
        if (length is <= 0 or > Limit) throw new IOException("IPC message length rejected.");
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, token);
        // ReadExactlyAsync throws if the stream ends early. A body of JSON null deserializes to
        // null and is reported as empty.
        return JsonSerializer.Deserialize<T>(bytes, Options) ?? throw new IOException("Empty IPC message.");
    }
}
