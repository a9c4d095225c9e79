/*
 * Decides whether the fixed-source-language filter is on, and whether a text may be the
 * configured source language. Only a confident detection of other languages rejects a text.
 */
using TransLens.Modules.Settings;

namespace TransLens.Modules.Translate;

/// <summary>Admission rule of <see cref="FixedSourceLanguageFilter"/>.</summary>
internal static class FixedSourceLanguageAdmissionPolicy
{
    /// <summary>
    /// On when a concrete source language is set and the translator does not detect the source
    /// itself (the online translator with auto-detect on or never configured, as the settings load it).
    /// </summary>
    public static bool IsEnabled(TargetSettings settings)
    {
        settings.SelectedPlugins.TryGetValue("ITranslateModule", out var translator);
        var language = settings.Language;
        var autoDetect = TranslationLanguageSelectionPolicy.SupportsAutomaticSource(translator!)
            && (language.IsSourceAutoDetect || !language.IsSourceAutoDetectConfigured);
        return !autoDetect && !string.IsNullOrWhiteSpace(language.Source);
    }

    /// <summary>
    /// Admits the text unless the detector names languages and none of them is the source
    /// language; codes are compared by their primary subtag ("zh-Hans" matches "zh").
    /// </summary>
    public static bool ShouldAdmit(string sourceLanguage, string sourceText, Func<string, IReadOnlyList<string>> detectLanguageCodes)
    {
        var codes = detectLanguageCodes(sourceText);
        return codes.Count == 0 || codes.Any(code => PrimaryTag(code) == PrimaryTag(sourceLanguage));
    }

    private static string PrimaryTag(string code) => code.Split('-', '_')[0].Trim().ToLowerInvariant();
}
