/*
 * Holds a language's identifier alongside the name shown for it.
 */
namespace TransLens.Modules.Settings;

public record LanguageItem(string Name, string DisplayName);
