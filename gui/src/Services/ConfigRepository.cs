/*
 * Keeps the rules last synced from the panel in the data folder. Load gives null when none were
 * synced, so the templates' own lists apply; what it reads is checked again by RuleSet.Parse.
 */
using System.IO;
using DiscordBypass.Core;

namespace DiscordBypass.Services;

public sealed class ConfigRepository(AppPaths paths)
{
    public RuleSet? Load() => File.Exists(paths.Rules) ? RuleSet.Parse(File.ReadAllText(paths.Rules)) : null;

    public void Save(RuleSet rules) => AtomicFile.Write(paths.Rules, rules.ToJson());
}
