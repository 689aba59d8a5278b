/*
 * The render mode's language check. Every language in the picker's list is selected in turn and
 * must load without a warning; what each one leaves untranslated, a key whose text is still the
 * Turkish base text, is written to language-report.txt in the given folder. A pack that fails
 * throws after the report is written.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace DiscordBypass.Appearance;

public static class LanguageChecks
{
    public static void Run(string folder)
    {
        var strings = Strings.Current;
        strings.Reload();
        var report = new StringBuilder();
        var failed = new StringBuilder();
        foreach (var language in strings.Languages)
        {
            strings.Select(language.Culture);
            if (strings.LoadWarning is not null) failed.Append(language.Culture).Append(' ');
            var untranslated = language.Culture == "tr-TR" ? [] : strings.Baseline.Where(x => strings[x.Key] == x.Value).Select(x => x.Key).ToArray();
            report.AppendLine($"{language.Culture} ({language.Name}): {untranslated.Length} untranslated");
            foreach (var key in untranslated) report.AppendLine("  " + key);
        }
        File.WriteAllText(Path.Combine(folder, "language-report.txt"), report.ToString());
        if (failed.Length > 0) throw new InvalidDataException("Language packs failed to load: " + failed.ToString().Trim());
    }
}
