/*
 * Decides whether a machine translation can be accepted for a target language, and reports the
 * first rule that fails. Validate and TryValidateItem both reduce the target code to a base
 * language and run the shared core check. In that check empty output fails, an exact echo passes
 * only for text that needs no translation, and text with enough letters must be detected as the
 * expected language. TryValidateGenericItem runs the core check and then adds its own: invented
 * account handles, very low coverage of long sources and, for Chinese targets only, Latin-only or
 * symbol-prefixed results. All state is constants and compiled regexes, so calls share nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TransLens.Plugin.LLMPlugin;

/// <summary>
/// Ensures translated text is written in the requested target language.
/// </summary>
internal static class TranslationTargetLanguageValidator
{
    /// <summary>
    /// Letters a text needs before language detection is used; also the upper bound below which a
    /// Latin-only Chinese result counts as short.
    /// </summary>
    private const int MinimumLetterCount = 40;
    private const int MinimumWordCount = 6;
    private const int MinimumDenseScriptLetterCount = 20;
    /// <summary>
    /// Detector confidence needed before a result can be rejected as the wrong language.
    /// </summary>
    private const float MinimumConfidence = 0.8f;
    /// <summary>
    /// With zero, any top guess from the detector counts when deciding whether echoed text is
    /// already in the target language.
    /// </summary>
    private const float MinimumEchoConfidence = 0f;
    /// <summary>
    /// Coverage rule: a source of at least 80 letters fails if its result has under 20 letters and
    /// fewer than one eighth of the source's letters.
    /// </summary>
    private const int MinimumGenericCoverageSourceLetters = 80;
    private const int MinimumGenericCoverageTranslationLetters = 20;
    private const int MaximumGenericLetterCompressionRatio = 8;
    /// <summary>
    /// Only the first 64 UTF-16 chars of a result are searched for a decorative symbol and Latin
    /// words.
    /// </summary>
    private const int GenericPrefixInspectionLength = 64;
    /// <summary>
    /// Matches {name}, {{name}}, ${name} and printf-style %s or %1$s tokens, which are stripped
    /// before looking for remaining letters.
    /// </summary>
    private static readonly Regex PlaceholderRegex = new(
        @"(?:\{\{?[\w.:-]+\}\}?|\$\{[\w.:-]+\}|%\d*\$?[A-Za-z])",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Code keywords; a text counts as code only when one appears together with an operator or
    /// bracket sign.
    /// </summary>
    private static readonly Regex CodeKeywordRegex = new(
        @"\b(?:public|private|protected|internal|static|class|struct|namespace|using|return|"
        + @"const|let|var|function|async|await|import|from|def|select|insert|update|delete)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// A token is a letter followed by letters, digits or . _ + -, or digit groups joined by . _ -,
    /// so "v2.1" and "10.5" each stay one token.
    /// </summary>
    private static readonly Regex ProperNameTokenRegex = new(
        @"(?:\p{L}[\p{L}\p{Nd}._+-]*|\p{Nd}+(?:[._-]\p{Nd}+)*)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Latin words of four or more characters, used as candidate invented prefixes.
    /// </summary>
    private static readonly Regex LatinPrefixTokenRegex = new(
        @"[A-Za-z][A-Za-z0-9_-]{3,}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookbehind stops an @ inside a word, as in an email address, from being read as a
    /// handle; handle names are capped at 64 chars.
    /// </summary>
    private static readonly Regex AccountHandleRegex = new(
        @"(?<![\p{L}\p{Nd}_])@[A-Za-z0-9_]{1,64}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Checks every pair in order and throws InvalidDataException with the first failure reason and
    /// its index; null entries are checked as empty strings, and lists of different lengths fail
    /// before any item is checked.
    /// </summary>
    public static void Validate(
        string targetLanguageCode,
        IReadOnlyList<string> sources,
        IReadOnlyList<string> translations)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(translations);

        if (sources.Count != translations.Count)
        {
            throw new InvalidDataException(
                $"Translation validation count mismatch. Sources={sources.Count}, Translations={translations.Count}");
        }

        // Computed once so every item is compared with the same base code, e.g. "zh-Hans" becomes
        // "zh".
        var expectedLanguage = ToBaseLanguageCode(targetLanguageCode);
        for (var index = 0; index < translations.Count; index++)
        {
            if (!TryValidateItemCore(
                expectedLanguage,
                sources[index] ?? string.Empty,
                translations[index] ?? string.Empty,
                out var reason))
            {
                throw new InvalidDataException($"{reason} Item={index}");
            }
        }
    }

    public static bool TryValidateItem(string targetLanguageCode, string source, string translation, out string reason)
    {
        return TryValidateItemCore(
            ToBaseLanguageCode(targetLanguageCode),
            source ?? string.Empty,
            translation ?? string.Empty,
            out reason);
    }

    /// <summary>
    /// Runs the core check first, then the extra checks in a fixed order; the caller gets the
    /// reason of the first rule that fails, so reordering changes the message.
    /// </summary>
    public static bool TryValidateGenericItem(string targetLanguageCode, string source, string translation, out string reason)
    {
        source ??= string.Empty;
        translation ??= string.Empty;
        // The core check accepts any result for a blank source, so this stricter case must run
        // before it.
        if (string.IsNullOrWhiteSpace(source) && !string.IsNullOrWhiteSpace(translation))
        {
            reason = "Translation provider returned visible text for a blank source item.";
            return false;
        }

        var expectedLanguage = ToBaseLanguageCode(targetLanguageCode);
        if (!TryValidateItemCore(expectedLanguage, source, translation, out reason))
            return false;
        if (HasUnattributedAccountHandle(source, translation))
        {
            reason = "Translation result contains an account handle that is not present in the source item.";
            return false;
        }

        if (HasUnattributedShortLatinTranslation(source, translation, expectedLanguage))
        {
            reason = "Translation result is an unattributed short Latin-only value for a Chinese target.";
            return false;
        }

        if (HasImplausiblyLowGenericCoverage(source, translation))
        {
            reason = "Translation result has implausibly low coverage for a long natural-language source.";
            return false;
        }

        if (HasUnattributedDecorativeLatinPrefix(source, translation, expectedLanguage))
        {
            reason = "Translation result contains an unattributed decorative Latin prefix.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// NFKC folds fullwidth @ and letters to ASCII before matching, so a handle written in
    /// fullwidth form still counts; a handle fails when no source handle equals it ignoring case.
    /// </summary>
    private static bool HasUnattributedAccountHandle(string source, string translation)
    {
        var normalizedSource = source.Normalize(NormalizationForm.FormKC);
        var sourceHandles = AccountHandleRegex.Matches(normalizedSource)
            .Select(match => match.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var normalizedTranslation = translation.Normalize(NormalizationForm.FormKC);
        return AccountHandleRegex.Matches(normalizedTranslation)
            .Select(match => match.Value)
            .Any(handle => !sourceHandles.Contains(handle));
    }

    /// <summary>
    /// Flags a Chinese-target result with 1 to 39 ASCII letters and no other letters that has a
    /// token absent from the source, e.g. source "你好" and result "Hello".
    /// </summary>
    private static bool HasUnattributedShortLatinTranslation(
        string source,
        string translation,
        string expectedLanguage)
    {
        if (!string.Equals(expectedLanguage, "zh", StringComparison.OrdinalIgnoreCase))
            return false;

        var trimmedTranslation = translation.Trim();
        var latinLetterCount = trimmedTranslation.Count(IsBasicLatinLetter);
        // Any non-ASCII letter, such as a Chinese character, means the result is not Latin-only,
        // so this rule does not apply.
        if (latinLetterCount == 0
            || latinLetterCount >= MinimumLetterCount
            || trimmedTranslation.Any(value => char.IsLetter(value) && !IsBasicLatinLetter(value)))
        {
            return false;
        }

        var sourceTokens = ProperNameTokenRegex.Matches(source)
            .Select(match => match.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var translatedTokens = ProperNameTokenRegex.Matches(trimmedTranslation)
            .Select(match => match.Value)
            .ToArray();
        return translatedTokens.Length != 0
            && translatedTokens.Any(token => !sourceTokens.Contains(token));
    }

    /// <summary>
    /// Order matters: empty check, then echo check, then detection; text too short for detection
    /// passes without it.
    /// </summary>
    private static bool TryValidateItemCore(
        string expectedLanguage,
        string source,
        string translation,
        out string reason)
    {
        if (!string.IsNullOrWhiteSpace(source) && string.IsNullOrWhiteSpace(translation))
        {
            reason = "Translation provider returned empty text.";
            return false;
        }

        // An exact echo after trimming is rejected unless the source needs no translation.
        if (string.Equals(source.Trim(), translation.Trim(), StringComparison.Ordinal))
        {
            if (IsProtectedVerbatimText(source) ||
                IsAlreadyTargetLanguage(source, expectedLanguage))
            {
                reason = string.Empty;
                return true;
            }

            // A lone code-like word such as "v2.1-beta" may be kept as is, but only when the text
            // is too short to detect.
            if (!HasEnoughNaturalLanguage(source) && IsSingleLatinToken(source))
            {
                reason = string.Empty;
                return true;
            }

            reason = "Translation provider echoed ordinary source text.";
            return false;
        }
        // Below the letter and word thresholds the detector is not consulted and the result is
        // accepted.
        if (!HasEnoughNaturalLanguage(translation))
        {
            reason = string.Empty;
            return true;
        }

        var detectedLanguage = ProcessLanguageDetector.PredictLanguageCodes(
            translation,
            1,
            MinimumConfidence).FirstOrDefault();
        // If no language reaches 0.8 confidence the detector yields no code and the result is
        // accepted.
        if (detectedLanguage != null && !IsDetectedLanguageAllowed(expectedLanguage, detectedLanguage))
        {
            reason = $"Translation result language mismatch. Expected={expectedLanguage}, Detected={detectedLanguage}";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Exact base-code match ignoring case, plus two accepted detector codes: tl for an expected
    /// fil and fa for an expected prs.
    /// </summary>
    internal static bool IsDetectedLanguageAllowed(
        string expectedLanguage,
        string detectedLanguage)
    {
        return string.Equals(expectedLanguage, detectedLanguage, StringComparison.OrdinalIgnoreCase)
            || (string.Equals(expectedLanguage, "fil", StringComparison.OrdinalIgnoreCase)
                && string.Equals(detectedLanguage, "tl", StringComparison.OrdinalIgnoreCase))
            || (string.Equals(expectedLanguage, "prs", StringComparison.OrdinalIgnoreCase)
                && string.Equals(detectedLanguage, "fa", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Needs 40 letters and either six whitespace-separated words containing letters or 20
    /// dense-script letters; 45 Chinese characters with no spaces form one word but pass the second
    /// test.
    /// </summary>
    private static bool HasEnoughNaturalLanguage(string text)
    {
        if (text.Count(char.IsLetter) < MinimumLetterCount)
            return false;

        return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Count(part => part.Any(char.IsLetter)) >= MinimumWordCount
            || text.Count(IsDenseScriptLetter) >= MinimumDenseScriptLetterCount;
    }

    /// <summary>
    /// Only long natural-language sources that need translation are checked. Example: 100 source
    /// letters and a 12-letter result gives 12 * 8 = 96 &lt; 100, so it fails; a 13-letter result
    /// gives 104 and passes.
    /// </summary>
    private static bool HasImplausiblyLowGenericCoverage(string source, string translation)
    {
        if (!HasEnoughNaturalLanguage(source) || IsProtectedVerbatimText(source))
            return false;
        var sourceLetterCount = source.Count(char.IsLetter);
        var translationLetterCount = translation.Count(char.IsLetter);
        return sourceLetterCount >= MinimumGenericCoverageSourceLetters
            && translationLetterCount < MinimumGenericCoverageTranslationLetters
            && translationLetterCount * MaximumGenericLetterCompressionRatio < sourceLetterCount;
    }

    private static bool HasUnattributedDecorativeLatinPrefix(
        string source,
        string translation,
        string expectedLanguage)
    {
        if (!string.Equals(expectedLanguage, "zh", StringComparison.OrdinalIgnoreCase))
            return false;

        // The window is clamped to the text length, so short or empty results are inspected whole.
        var inspectedPrefix = translation.AsSpan(0, Math.Min(
            translation.Length,
            GenericPrefixInspectionLength));
        var hasDecorativePrefix = false;
        foreach (var value in inspectedPrefix)
        {
            var category = char.GetUnicodeCategory(value);
            // Only a symbol absent from the source counts, so symbols carried over from the source
            // are allowed.
            if (category is UnicodeCategory.MathSymbol
                or UnicodeCategory.CurrencySymbol
                or UnicodeCategory.ModifierSymbol
                or UnicodeCategory.OtherSymbol
                && !source.Contains(value))
            {
                hasDecorativePrefix = true;
                break;
            }
        }

        if (!hasDecorativePrefix)
            return false;

        // Once such a symbol is found, any Latin word of four or more letters in the window that
        // the source lacks, ignoring case, fails the result; "★ Bonus 奖励" fails if the source has
        // neither ★ nor Bonus.
        foreach (Match token in LatinPrefixTokenRegex.Matches(inspectedPrefix.ToString()))
        {
            if (!source.Contains(token.Value, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Covers the Thai, Lao, Myanmar, Khmer, Hiragana, Katakana, CJK Extension A, CJK Unified
    /// Ideographs and Hangul Syllables blocks, whose text uses few or no spaces.
    /// </summary>
    private static bool IsDenseScriptLetter(char value)
    {
        return value is >= '\u0E00' and <= '\u0EFF'
            or >= '\u1000' and <= '\u109F'
            or >= '\u1780' and <= '\u17FF'
            or >= '\u3040' and <= '\u30FF'
            or >= '\u3400' and <= '\u4DBF'
            or >= '\u4E00' and <= '\u9FFF'
            or >= '\uAC00' and <= '\uD7AF';
    }

    private static bool IsBasicLatinLetter(char value)
    {
        return value is >= 'A' and <= 'Z' or >= 'a' and <= 'z';
    }

    private static bool IsSingleLatinToken(string text)
    {
        var trimmed = text.Trim();
        return trimmed.Length > 0
            && trimmed.All(value => IsBasicLatinLetter(value)
                || char.IsDigit(value)
                || value is '-' or '.' or '_');
    }

    /// <summary>
    /// Text that needs no translation: blank, letterless, a web or mail URL, a path, placeholders
    /// only, code, or a proper name; the cheapest tests run first.
    /// </summary>
    private static bool IsProtectedVerbatimText(string text)
    {
        var trimmed = text.Trim();
        return trimmed.Length == 0
            || !trimmed.Any(char.IsLetter)
            || IsAbsoluteUrl(trimmed)
            || IsFilePath(trimmed)
            || IsPlaceholderOnly(trimmed)
            || IsSourceCode(trimmed)
            || IsClearlyProperName(trimmed);
    }

    /// <summary>
    /// Uses zero confidence, so even a weak top guess can accept an echo as already being in the
    /// target language.
    /// </summary>
    private static bool IsAlreadyTargetLanguage(string text, string expectedLanguage)
    {
        var detectedLanguage = ProcessLanguageDetector.PredictLanguageCodes(
            text,
            1,
            MinimumEchoConfidence).FirstOrDefault();
        return detectedLanguage != null
            && IsDetectedLanguageAllowed(expectedLanguage, detectedLanguage);
    }

    private static bool IsAbsoluteUrl(string text)
    {
        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https" or "ftp" or "mailto";
    }

    /// <summary>
    /// Rooted paths and paths starting with ./, ../ or / count; otherwise a space-free text with a
    /// slash or backslash and an extension, such as "docs/readme.md", counts.
    /// </summary>
    private static bool IsFilePath(string text)
    {
        return Path.IsPathFullyQualified(text)
            || text.StartsWith("./", StringComparison.Ordinal)
            || text.StartsWith("../", StringComparison.Ordinal)
            || text.StartsWith("/", StringComparison.Ordinal)
            || (!text.Any(char.IsWhiteSpace)
                && (text.Contains('\\') || text.Contains('/'))
                && Path.GetExtension(text).Length > 1);
    }

    /// <summary>
    /// True when stripping placeholders leaves no letters, e.g. "{count} %s".
    /// </summary>
    private static bool IsPlaceholderOnly(string text)
    {
        return !PlaceholderRegex.Replace(text, string.Empty).Any(char.IsLetter);
    }

    /// <summary>
    /// Needs both a structural sign and a keyword, so "return a == b;" counts while prose
    /// containing "&amp;&amp;" but no keyword does not.
    /// </summary>
    private static bool IsSourceCode(string text)
    {
        return (text.Contains("=>", StringComparison.Ordinal)
                || text.Contains("==", StringComparison.Ordinal)
                || text.Contains("!=", StringComparison.Ordinal)
                || text.Contains("&&", StringComparison.Ordinal)
                || text.Contains("||", StringComparison.Ordinal)
                || text.Contains("::", StringComparison.Ordinal)
                || (text.Contains('{') && text.Contains('}'))
                || (text.Contains('(') && text.Contains(')') && text.Contains(';')))
            && CodeKeywordRegex.IsMatch(text);
    }

    /// <summary>
    /// Punctuation that ends or joins sentences rules the text out. Every letter token must start
    /// uppercase, and at least one token must be numeric, contain a digit, have an inner capital or
    /// be all caps: "NovaX 3" passes, "Hello World" does not.
    /// </summary>
    private static bool IsClearlyProperName(string text)
    {
        if (text.IndexOfAny(['.', '!', '?', ';', ':']) >= 0)
            return false;

        var tokens = ProperNameTokenRegex.Matches(text).Select(match => match.Value).ToArray();
        if (tokens.Length == 0)
            return false;

        var hasDistinctiveToken = false;
        foreach (var token in tokens)
        {
            if (char.IsDigit(token[0]))
            {
                hasDistinctiveToken = true;
                continue;
            }

            if (!char.IsUpper(token[0]))
                return false;

            hasDistinctiveToken |= token.Any(char.IsDigit)
                || token.Skip(1).Any(char.IsUpper)
                || (token.Length > 1 && token.All(value => !char.IsLetter(value) || char.IsUpper(value)));
        }

        return hasDistinctiveToken;
    }

    /// <summary>
    /// Uses the culture's two-letter name when the runtime knows the code; otherwise keeps the part
    /// before the first - or _ in lowercase, so "xx_YY" gives "xx".
    /// </summary>
    private static string ToBaseLanguageCode(string languageCode)
    {
        try
        {
            return CultureInfo.GetCultureInfo(languageCode).TwoLetterISOLanguageName;
        }
        catch (CultureNotFoundException)
        {
            var separatorIndex = languageCode.IndexOfAny(['-', '_']);
            return (separatorIndex > 0 ? languageCode[..separatorIndex] : languageCode)
                .ToLowerInvariant();
        }
    }
}
