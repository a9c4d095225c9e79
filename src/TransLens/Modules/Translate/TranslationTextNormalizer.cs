/*
 * Cleans source and target text with a fixed chain of Unicode and regex rewrites. Both paths trim,
 * apply NFKC folding, turn non-breaking spaces and line breaks into spaces, collapse whitespace,
 * and remove spaces before closing punctuation and after opening brackets. The source path also
 * joins hyphenated words split across lines and shortens runs of ! or ?, while the target path can
 * drop spaces between Han characters. Null or blank input yields an empty string.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace TransLens.Modules.Translate;

/// <summary>
/// Normalizes source and target text before it reaches a translator or the user.
/// </summary>
internal static partial class TranslationTextNormalizer
{
    public static string NormalizeSource(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var value = text.Trim()
            .Normalize(NormalizationForm.FormKC)
            .Replace('\u00A0', ' ')
            .ReplaceLineEndings(" ");
        // Runs after line endings became spaces, so "trans-" then a line break then "lation"
        // becomes "trans- lation" and then "translation".
        value = HyphenatedLineBreakRegex().Replace(value, "$1$2");
        value = WhitespaceRegex().Replace(value, " ");
        value = SpaceBeforePunctuationRegex().Replace(value, "$1");
        value = SpaceAfterOpenPunctuationRegex().Replace(value, "$1");
        // Three or more identical ! or ? marks collapse to one, so "!!!" becomes "!", while "!!"
        // stays.
        value = RepeatedPunctuationRegex().Replace(value, "$1");
        return value.Trim();
    }

    public static string NormalizeSceneSource(string? text)
    {
        var normalized = NormalizeSource(text);
        if (normalized.Length == 0)
        {
            return normalized;
        }

        var stabilized = SourceAwareTranslationRules.ApplySourceCorrections(normalized);
        // The corrected text passes through NormalizeSource again so its result follows the same
        // spacing rules.
        return NormalizeSource(stabilized);
    }

    public static string NormalizeTarget(string? text, bool normalizeCjkSpacing = true)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var value = text.Trim()
            .Normalize(NormalizationForm.FormKC)
            .Replace('\u00A0', ' ')
            .ReplaceLineEndings(" ");
        value = WhitespaceRegex().Replace(value, " ");
        value = SpaceBeforePunctuationRegex().Replace(value, "$1");
        value = SpaceAfterOpenPunctuationRegex().Replace(value, "$1");
        if (normalizeCjkSpacing)
        {
            // Only spaces between two characters in U+4E00..U+9FFF are removed; spacing around
            // Kana, Hangul and Latin text is kept.
            value = CjkInnerSpaceRegex().Replace(value, string.Empty);
        }
        return value.Trim();
    }

    /// <summary>
    /// True when the text ends in a terminal mark, optionally followed by closing quotes or
    /// brackets, such as "Done.)".
    /// </summary>
    public static bool EndsWithSentenceTerminal(string text) => SentenceTerminalRegex().IsMatch(text);

    [GeneratedRegex(@"([A-Za-z])-\s+([A-Za-z])")]
    private static partial Regex HyphenatedLineBreakRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"\s+([,.;:!?%\)\]\}，。！？；：])")]
    private static partial Regex SpaceBeforePunctuationRegex();

    [GeneratedRegex(@"([\(\[\{])\s+")]
    private static partial Regex SpaceAfterOpenPunctuationRegex();

    [GeneratedRegex(@"([!?！？])\1{2,}")]
    private static partial Regex RepeatedPunctuationRegex();

    [GeneratedRegex(@"(?<=[\u4e00-\u9fff])\s+(?=[\u4e00-\u9fff])")]
    private static partial Regex CjkInnerSpaceRegex();

    [GeneratedRegex(@"[.!?。！？][""')\]\}»”’]*$")]
    private static partial Regex SentenceTerminalRegex();
}
