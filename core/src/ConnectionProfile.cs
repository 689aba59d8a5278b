/*
 * Describes one remote server and checks it before use. Parse caps the raw JSON at 8192
 * characters, deserializes it case-insensitively and runs Validate. Validate requires a name of
 * 1–60 characters, a DNS host name or public IPv4 server, and a port in range. It also requires a
 * key made of one or two colon-separated Base64 values that each decode to 16 bytes, plus an
 * optional HTTPS panel address with no credentials, query or fragment. Every failure surfaces as a
 * FormatException carrying a user-facing message.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace DiscordBypass.Core;

/// <summary>Security invariant: the shared key must never be logged, displayed, or returned via IPC.</summary>
public sealed record ConnectionProfile(string Name, string Server, int Port, string Key, string? PanelUrl = null)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 60) throw new FormatException("Profil adı 1–60 karakter olmalı.");
        // IPv6 literals fail here and also fail the DNS-name check, so only IPv4 addresses get
        // through.
        var asIp = IPAddress.TryParse(Server, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork;
        var asHost = Uri.CheckHostName(Server) == UriHostNameType.Dns;
        if (!asIp && !asHost) throw new FormatException("Sunucu için geçerli bir alan adı veya genel IPv4 adresi girin.");
        if (asIp)
        {
            var b = ip.GetAddressBytes();
            if (b[0] is 0 or 10 or 127 or >= 224 || b[0] is 169 && b[1] is 254 ||
                b[0] is 172 && b[1] is >= 16 and <= 31 || b[0] is 192 && b[1] is 168 ||
                b[0] is 100 && b[1] is >= 64 and <= 127)
                throw new FormatException("Yerel veya ayrılmış ağ adresleri sunucu olarak kullanılamaz.");
        }
        if (Port is < 1 or > 65535) throw new FormatException("Port 1–65535 aralığında olmalı.");
        if (Key is null || Key.Length > 100) throw new FormatException("Geçersiz bağlantı anahtarı.");
        // Split always returns at least one element, so the failing case is three or more parts,
        // such as "a:b:c".
        var parts = Key.Split(':');
        if (parts.Length is < 1 or > 2) throw new FormatException("Geçersiz bağlantı anahtarı.");
        foreach (var value in parts)
            try { if (Convert.FromBase64String(value).Length != 16) throw new FormatException(); }
            catch (FormatException) { throw new FormatException("Anahtar, sunucu tarafından verilen 16 baytlık Base64 kimliği olmalı."); }
        if (!string.IsNullOrWhiteSpace(PanelUrl) &&
            (!Uri.TryCreate(PanelUrl, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
             uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0))
            throw new FormatException("Panel adresi kimlik bilgisi içermeyen HTTPS adresi olmalı.");
    }

    /// <summary>
    /// Key is left out, so formatting a profile through ToString never shows the secret.
    /// </summary>
    public override string ToString() => $"{Name} ({Server}:{Port})";

    public static ConnectionProfile Parse(string json)
    {
        if (json.Length > 8192) throw new FormatException("Profil dosyası çok büyük.");
        var profile = JsonSerializer.Deserialize<ConnectionProfile>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (profile is null) throw new FormatException("Profil boş.");
        profile.Validate();
        return profile;
    }
}
