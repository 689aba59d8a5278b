/*
 * One entry of the language picker: the pack's culture name and the name it shows.
 */
namespace DiscordBypass.Appearance;

public sealed record LanguageChoice(string Culture, string Name);
