/*
 * Parses a JSON rule reply with a required domains array and an optional keywords array into
 * normalized, de-duplicated lowercase strings, and serializes it back with ToJson.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DiscordBypass.Core;

public sealed record RuleSet(string[] Domains, string[] Keywords)
{
    public const int MaxBytes = 64 * 1024;

    public static RuleSet Parse(string json)
    {
        // The UTF-8 size is checked before parsing, so an oversized reply is rejected without
        // building a document.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes) throw new FormatException("Kural yanıtı çok büyük.");
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("domains", out var domainsElement))
            throw new FormatException("Alan adı listesi eksik.");
        // The status field is optional, but when present it must be the string success. A
        // non-string value makes GetString throw instead.
        if (root.TryGetProperty("status", out var status) && status.GetString() != "success")
            throw new FormatException("Sunucu başarısız yanıt döndürdü.");
        var domains = ReadList(domainsElement, 512, NormalizeDomain);
        var keywords = root.TryGetProperty("keywords", out var keywordsElement)
            ? ReadList(keywordsElement, 32, value =>
            {
                // Keywords are 3 to 32 characters of lowercase letters, digits and hyphens, and
                // may not start with a hyphen.
                if (!Regex.IsMatch(value, "^[a-z0-9][a-z0-9-]{2,31}$", RegexOptions.CultureInvariant))
                    throw new FormatException("Geçersiz anahtar kelime.");
                return value;
            })
            : [];
        return new RuleSet(domains, keywords);
    }

    private static string[] ReadList(JsonElement array, int limit, Func<string, string> normalize)
    {
        // The length limit is checked before duplicates are removed, so 513 entries fail even if
        // many repeat.
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() > limit)
            throw new FormatException("Kural listesi tipi veya uzunluğu geçersiz.");
        return array.EnumerateArray().Select(value =>
        {
            if (value.ValueKind != JsonValueKind.String) throw new FormatException("Kurallar metin olmalı.");
            // Each value is trimmed and lowercased before normalizing, so " Example.COM " becomes
            // example.com.
            return normalize(value.GetString()!.Trim().ToLowerInvariant());
        }).Distinct(StringComparer.Ordinal).ToArray();
    }
    public static string NormalizeDomain(string value)
    {
        string ascii;
        try { ascii = new IdnMapping().GetAscii(value); }
        catch (ArgumentException) { throw new FormatException("Geçersiz alan adı."); }
        // After IDN conversion the name must be 3 to 253 characters long, contain a dot and not
        // parse as an IP address. Each label must be 1 to 63 letters, digits or inner hyphens.
        if (ascii.Length is < 3 or > 253 || !ascii.Contains('.') || IPAddress.TryParse(ascii, out _)
            || ascii.Split('.').Any(label => !Regex.IsMatch(label, "^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$")))
            throw new FormatException("Geçersiz alan adı.");
        return ascii;
    }
    public string ToJson() => JsonSerializer.Serialize(new { domains = Domains, keywords = Keywords });
}
