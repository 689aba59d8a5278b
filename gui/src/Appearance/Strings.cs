/*
 * Loads UI text from a Turkish base pack embedded in the assembly, then overlays language packs
 * read from the install folder and the user data folder. Reload must run first: it scans both
 * folders for valid packs and fills Languages, and Select only accepts cultures found there.
 * Select then builds the active overlay for one culture, sets the thread cultures and notifies
 * listeners. XAML reaches the shared Current instance through LocExtension bindings, and code uses
 * the indexer, Translate or Format.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Data;
using System.Windows.Markup;

namespace DiscordBypass.Appearance;

/// <summary>
/// Language resources loaded from an embedded base pack and optional language files. Bindings update
/// when <see cref="Select"/> raises <see cref="PropertyChanged"/> for the indexer.
/// </summary>
public sealed class Strings : INotifyPropertyChanged
{
    /// <summary>
    /// The single shared instance; its constructor loads the base pack, so a missing resource makes
    /// the type fail on first use.
    /// </summary>
    public static Strings Current { get; } = new();
    private readonly Dictionary<string, string> baseline;
    /// <summary>
    /// The base pack's keys and Turkish texts, for the language check.
    /// </summary>
    internal IReadOnlyDictionary<string, string> Baseline => baseline;
    private Dictionary<string, string> active = new();
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? Changed;
    public string? LoadWarning { get; private set; }
    public string UserDirectory => Path.Combine(new Services.AppPaths().DataDirectory, "Languages");
    /// <summary>
    /// Lookup order is the active pack, then the base pack, then the key itself, so an unknown key
    /// shows up as its own text.
    /// </summary>
    public string this[string key] => active.GetValueOrDefault(key) ?? baseline.GetValueOrDefault(key) ?? key;
    public List<LanguageChoice> Languages { get; private set; } = new();
    public string SelectedCulture { get; private set; } = "tr-TR";
    private Strings()
    {
        using var stream = typeof(Strings).Assembly.GetManifestResourceStream("DiscordBypass.Languages.tr-TR.json") ?? throw new InvalidOperationException("Missing base language");
        using var document = JsonDocument.Parse(stream);
        var strings = document.RootElement.GetProperty("strings");
        baseline = strings.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetString()!);
        Reload();
    }
    /// <summary>
    /// Keys text by its content: the SHA-256 hex of the UTF-8 bytes, cut to 12 characters,
    /// lowercased and prefixed with "text.".
    /// </summary>
    public static string SourceKey(string value) => "text." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 12).ToLowerInvariant();
    /// <summary>
    /// Checks only the base pack, not the active overlay.
    /// </summary>
    public bool HasTranslation(string value) => baseline.ContainsKey(SourceKey(value));
    /// <summary>Exact source-text translation; unknown strings are never modified.</summary>
    public string Translate(string value) => active.GetValueOrDefault(SourceKey(value)) ?? baseline.GetValueOrDefault(SourceKey(value)) ?? value;
    /// <summary>
    /// Fills a single named placeholder, every occurrence: "{count} items" with name "count" and
    /// value 3 gives "3 items".
    /// </summary>
    public string Format(string key, string name, object value) => this[key].Replace("{" + name + "}", Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture));
    /// <summary>
    /// The install folder comes first, so in Select a user-folder pack with the same culture
    /// overrides its entries.
    /// </summary>
    private IEnumerable<string> Directories() => new[] { Path.Combine(AppContext.BaseDirectory, "Languages"), UserDirectory };
    public void Reload()
    {
        // Turkish and English are always listed, even with no files. Keys ignore case, so a valid
        // pack replaces the display name.
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["tr-TR"] = "Türkçe", ["en-US"] = "English" };
        foreach (var directory in Directories())
        {
            if (!Directory.Exists(directory)) continue;
            string[] files;
            // At most 100 files per folder; a folder that cannot be listed is skipped.
            try { files = Directory.EnumerateFiles(directory, "*.json").Take(100).ToArray(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { continue; }
            foreach (var file in files)
            {
                // Invalid packs are left out of the list without any warning.
                try { var pack = ReadPack(file); found[pack.Culture] = pack.Name; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidDataException or KeyNotFoundException or InvalidOperationException) { }
            }
        }
        Languages = found.Select(x => new LanguageChoice(x.Key, x.Value)).OrderBy(x => x.Name).ToList();
    }
    private (string Culture, string Name, Dictionary<string, string> Strings) ReadPack(string path)
    {
        if (new FileInfo(path).Length > 256 * 1024) throw new InvalidDataException("Language file too large");
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        // A missing property throws KeyNotFoundException and a non-number throws
        // InvalidOperationException; callers catch both.
        if (root.GetProperty("schemaVersion").GetInt32() != 1) throw new InvalidDataException("Unsupported language schema");
        var culture = root.GetProperty("culture").GetString()!;
        // Used only to reject unknown culture names; the result is discarded.
        System.Globalization.CultureInfo.GetCultureInfo(culture);
        // The file name must equal the culture, because Select finds packs by building culture +
        // ".json".
        if (!string.Equals(Path.GetFileNameWithoutExtension(path), culture, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Culture mismatch");
        var name = root.GetProperty("nativeName").GetString()!;
        if (string.IsNullOrWhiteSpace(name) || name.Length > 60) throw new InvalidDataException("Invalid language name");
        var values = new Dictionary<string, string>();
        foreach (var item in root.GetProperty("strings").EnumerateObject())
        {
            var value = item.Value.GetString();
            if (value is null || value.Length > 4096 || !values.TryAdd(item.Name, value)) throw new InvalidDataException("Invalid/duplicate translation");
            // Keys in the base pack must keep the same set of placeholders: source "{count} files"
            // with a translation using "{n}" is rejected. Keys not in the base pack are not
            // checked.
            if (baseline.TryGetValue(item.Name, out var source) && !System.Text.RegularExpressions.Regex.Matches(source, "\\{[a-zA-Z0-9_]+\\}").Select(x => x.Value).ToHashSet().SetEquals(System.Text.RegularExpressions.Regex.Matches(value, "\\{[a-zA-Z0-9_]+\\}").Select(x => x.Value))) throw new InvalidDataException("Placeholder mismatch");
        }
        return (culture, name, values);
    }
    public void Select(string culture)
    {
        LoadWarning = null;
        // Matches the installed UI culture with an exact, case-sensitive comparison.
        if (culture == "auto") culture = Languages.FirstOrDefault(x => x.Culture == System.Globalization.CultureInfo.InstalledUICulture.Name)?.Culture ?? "tr-TR";
        if (!Languages.Any(x => string.Equals(x.Culture, culture, StringComparison.OrdinalIgnoreCase))) culture = "tr-TR";
        active = new Dictionary<string, string>();
        foreach (var directory in Directories())
        {
            var path = Path.Combine(directory, culture + ".json");
            if (File.Exists(path))
                try { foreach (var pair in ReadPack(path).Strings) if (!string.IsNullOrWhiteSpace(pair.Value)) active[pair.Key] = pair.Value; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidDataException or KeyNotFoundException or InvalidOperationException) { LoadWarning = "language.invalidPack"; }
        }
        SelectedCulture = culture;
        try { var info = System.Globalization.CultureInfo.GetCultureInfo(culture); System.Globalization.CultureInfo.CurrentUICulture = info; System.Globalization.CultureInfo.CurrentCulture = info; }
        catch (System.Globalization.CultureNotFoundException) { }
        // "Item[]" tells WPF that every indexer binding must refresh.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        Changed?.Invoke();
    }
}

/// <summary>
/// XAML markup extension giving a one-way binding to the indexer of Current, so it follows Select.
/// </summary>
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; }
    public LocExtension(string key) => Key = key;
    public override object ProvideValue(IServiceProvider serviceProvider) => new Binding("[" + Key + "]") { Source = Strings.Current, Mode = BindingMode.OneWay }.ProvideValue(serviceProvider);
}
