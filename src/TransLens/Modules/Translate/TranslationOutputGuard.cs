/*
 * Checks a machine translation against its source and returns a TranslationGuardResult holding the
 * text to show, an accepted flag and a reason code. Guard normalizes both texts, then runs an
 * ordered chain of checks where the first one that fires decides the result. Every rejection
 * returns the normalized source with its reason, while short codes, versions and plain numeric
 * values return the source as accepted. Chinese targets in video, game or subtitle scenes get
 * residue cleanup and extra noise checks, and every accepted Chinese result is rewritten by
 * SourceAwareTranslationRules. The helpers share only static compiled regexes and read-only sets.
 */
using System.Text.RegularExpressions;

namespace TransLens.Modules.Translate;

internal static partial class TranslationOutputGuard
{
    /// <summary>
    /// Minimum character count shared by the wrong-script check and the untranslated-output check.
    /// </summary>
    private const int MinWrongTargetScriptCharacters = 12;
    /// <summary>
    /// Wrong-script characters must reach at least this multiple of expected-script characters
    /// before the output is rejected.
    /// </summary>
    private const int WrongToExpectedScriptRatio = 4;

    /// <summary>
    /// The check order matters because the first hit wins. An empty translation is rejected even
    /// when the source is a short code. When no target language is given, the target is treated as
    /// Chinese for normalization, scene cleanup and SourceAwareTranslationRules.
    /// </summary>
    public static TranslationGuardResult Guard(
        string source,
        string translated,
        TranslationScenario scenario = TranslationScenario.NormalPage,
        string? sourceLanguage = null,
        string? targetLanguage = null)
    {
        var normalizedSource = TranslationTextNormalizer.NormalizeSource(source);
        var chineseTarget = IsChineseTargetLanguage(targetLanguage);
        var normalized = TranslationTextNormalizer.NormalizeTarget(translated, chineseTarget);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return new TranslationGuardResult(normalizedSource, false, "empty_translation");
        }

        // The source is returned unchanged, whatever the model produced. For example, source
        // "ABC123." is trimmed to "ABC123", matches ShortCodeRegex, and is returned as accepted.
        var protectedSource = ProtectShortCode(normalizedSource);
        if (protectedSource is not null)
        {
            return new TranslationGuardResult(protectedSource, true, "protect_short_code");
        }

        if (HasUnattributedAccountHandle(normalizedSource, normalized))
        {
            return new TranslationGuardResult(normalizedSource, false, "unattributed_identity");
        }

        if (HasRepeatedTokenBurst(normalized))
        {
            return new TranslationGuardResult(normalizedSource, false, "repeated_token_burst");
        }

        if (HasBadLengthRatio(normalizedSource, normalized))
        {
            return new TranslationGuardResult(normalizedSource, false, "bad_length_ratio");
        }

        if (LooksLikeMojibake(normalized))
        {
            return new TranslationGuardResult(normalizedSource, false, "mojibake");
        }

        if (LooksLikeModelExplanation(normalized))
        {
            return new TranslationGuardResult(normalizedSource, false, "model_explanation");
        }

        if (LooksLikeUntranslatedOutput(normalizedSource, normalized, sourceLanguage, targetLanguage))
        {
            return new TranslationGuardResult(normalizedSource, false, "untranslated_output");
        }

        // Sources containing slashes, braces, '=' or ';', or consisting of a bare domain, skip the
        // script check, since such literals legitimately stay in Latin.
        if (!LooksLikeTechnicalLiteral(normalizedSource)
            && LooksLikeWrongTargetScript(normalizedSource, normalized, scenario, targetLanguage))
        {
            return new TranslationGuardResult(normalizedSource, false, "wrong_target_script");
        }

        var sceneLikeChineseTarget = chineseTarget
            && scenario is TranslationScenario.Video or TranslationScenario.Game or TranslationScenario.Subtitle;
        if (sceneLikeChineseTarget)
        {
            // The reassignment means the following noise checks, the rules pass and the accepted
            // output all see the cleaned text.
            normalized = CleanSceneTargetResidue(normalized);
            if (LooksLikeUnsafeTimerNoise(normalized))
            {
                return new TranslationGuardResult(normalizedSource, false, "unsafe_timer_noise");
            }

            if (LooksLikeMixedLanguageGarbage(normalized))
            {
                return new TranslationGuardResult(normalizedSource, false, "mixed_language_garbage");
            }

            if (LooksLikeCjkNoiseBurst(normalized))
            {
                return new TranslationGuardResult(normalizedSource, false, "cjk_noise_burst");
            }
        }

        if (chineseTarget)
        {
            // Runs only after every check has passed, so rejected outputs never reach these rules.
            normalized = SourceAwareTranslationRules.Apply(normalizedSource, normalized, scenario);
        }

        return new TranslationGuardResult(normalized, true, string.Empty);
    }

    /// <summary>
    /// A blank language counts as Chinese. Only "zh" and codes starting with "zh-" or "zh_"
    /// (ignoring case) match, so "zho" does not.
    /// </summary>
    private static bool IsChineseTargetLanguage(string? targetLanguage)
    {
        if (string.IsNullOrWhiteSpace(targetLanguage))
        {
            return true;
        }

        return targetLanguage.Equals("zh", StringComparison.OrdinalIgnoreCase)
            || targetLanguage.StartsWith("zh-", StringComparison.OrdinalIgnoreCase)
            || targetLanguage.StartsWith("zh_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike Guard's Chinese default, a blank target language disables this check. Characters
    /// classified as Other are ignored. With 12 wrong and 3 expected, 12 &gt;= 12 and 12 &gt;= 12,
    /// so the output is rejected. With 12 wrong and 4 expected, 12 &lt; 16, so it falls through to
    /// the short-Latin test, which inspects the unmasked target.
    /// </summary>
    private static bool LooksLikeWrongTargetScript(
        string source,
        string target,
        TranslationScenario scenario,
        string? targetLanguage)
    {
        if (string.IsNullOrWhiteSpace(targetLanguage))
        {
            return false;
        }

        var expectedScripts = TargetLanguageDetector.ScriptsFor(targetLanguage);
        // Replaces proper names that also appear in the source with spaces, so their letters drop
        // out of the script counts.
        var protectedTarget = MaskSourceAttestedProperNames(source, target, scenario, targetLanguage);
        var expectedCount = 0;
        var wrongCount = 0;
        foreach (var character in protectedTarget)
        {
            var script = TargetLanguageDetector.Classify(character);
            if (script == TextScript.Other)
            {
                continue;
            }

            if (expectedScripts.Contains(script))
            {
                expectedCount++;
            }
            else
            {
                wrongCount++;
            }
        }

        if (wrongCount >= MinWrongTargetScriptCharacters
            && wrongCount >= expectedCount * WrongToExpectedScriptRatio)
        {
            return true;
        }

        return scenario == TranslationScenario.NormalPage
            && IsChineseTargetLanguage(targetLanguage)
            && wrongCount > 0
            && IsUnattributedShortLatinOnlyResult(source, target);
    }

    /// <summary>
    /// A target handle missing from the source, compared case-insensitively, flags the output. The
    /// lookbehind stops "user@host" from counting as a handle.
    /// </summary>
    private static bool HasUnattributedAccountHandle(string source, string target)
    {
        var sourceHandles = AccountHandleRegex()
            .Matches(source)
            .Select(static match => match.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return AccountHandleRegex()
            .Matches(target)
            .Select(static match => match.Value)
            .Any(handle => !sourceHandles.Contains(handle));
    }

    /// <summary>
    /// Any letter outside a–z and A–Z, such as a Chinese character, makes this false. Otherwise at
    /// least one Latin word must be absent from the source.
    /// </summary>
    private static bool IsUnattributedShortLatinOnlyResult(string source, string target)
    {
        var trimmed = target.Trim();
        if (trimmed.Length == 0
            || trimmed.Any(value => char.IsLetter(value) && !IsBasicLatinLetter(value)))
        {
            return false;
        }

        var matches = LatinWordRegex().Matches(trimmed);
        if (matches.Count == 0)
        {
            return false;
        }

        var sourceTokens = LatinWordRegex().Matches(source)
            .Select(static match => match.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return matches.Any(match => !sourceTokens.Contains(match.Value));
    }

    /// <summary>
    /// The char array is allocated lazily, only on the first masked match. Filling in place keeps
    /// the string length, so later match indexes stay valid.
    /// </summary>
    private static string MaskSourceAttestedProperNames(
        string source,
        string target,
        TranslationScenario scenario,
        string? targetLanguage)
    {
        if (scenario != TranslationScenario.NormalPage || !IsChineseTargetLanguage(targetLanguage))
        {
            return target;
        }

        char[]? mutableTarget = null;
        foreach (Match match in TwoWordProperNameRegex().Matches(target))
        {
            if (!SourceContainsLatinWordSequence(source, match.Value))
            {
                continue;
            }

            mutableTarget ??= target.ToCharArray();
            Array.Fill(mutableTarget, ' ', match.Index, match.Length);
        }
        return mutableTarget is null ? target : new string(mutableTarget);
    }

    /// <summary>
    /// Looks for the phrase's words as a contiguous, case-insensitive run of source words. For
    /// example, "new york" matches source "Visit New York today". Single-word phrases never match.
    /// </summary>
    private static bool SourceContainsLatinWordSequence(string source, string phrase)
    {
        var sourceWords = LatinWordRegex().Matches(source);
        var phraseWords = LatinWordRegex().Matches(phrase);
        if (phraseWords.Count < 2 || sourceWords.Count < phraseWords.Count)
        {
            return false;
        }

        for (var start = 0; start <= sourceWords.Count - phraseWords.Count; start++)
        {
            var found = true;
            for (var index = 0; index < phraseWords.Count; index++)
            {
                if (!sourceWords[start + index].Value.Equals(
                    phraseWords[index].Value,
                    StringComparison.OrdinalIgnoreCase))
                {
                    found = false;
                    break;
                }
            }

            if (found)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Applies only when both languages are known, the source is not a technical literal, and the
    /// two languages share no script. Both the source and the copied text need at least 12
    /// source-script characters.
    /// </summary>
    private static bool LooksLikeUntranslatedOutput(
        string source,
        string target,
        string? sourceLanguage,
        string? targetLanguage)
    {
        if (string.IsNullOrWhiteSpace(sourceLanguage)
            || string.IsNullOrWhiteSpace(targetLanguage)
            || LooksLikeTechnicalLiteral(source))
        {
            return false;
        }

        var sourceScripts = TargetLanguageDetector.ScriptsFor(sourceLanguage);
        var targetScripts = TargetLanguageDetector.ScriptsFor(targetLanguage);
        if (sourceScripts.Overlaps(targetScripts))
        {
            return false;
        }

        var sourceScriptCount = CountScripts(source, sourceScripts);
        var copiedCount = CountScripts(target, sourceScripts);
        var targetCount = CountScripts(target, targetScripts);
        if (sourceScriptCount < MinWrongTargetScriptCharacters || copiedCount < MinWrongTargetScriptCharacters)
        {
            return false;
        }

        // With 20 copied characters and 9 target characters, the threshold is max(18, 18) = 18, so
        // the output is flagged. With 12 target characters, the threshold is 24 and the output
        // passes.
        return targetCount == 0 || (targetCount >= 2 && copiedCount >= Math.Max(18, targetCount * 2));
    }

    private static int CountScripts(string text, IReadOnlySet<TextScript> scripts)
    {
        return text.Count(ch => scripts.Contains(TargetLanguageDetector.Classify(ch)));
    }

    /// <summary>
    /// Any single slash, backslash, brace, '=' or ';' is enough. BareDomainRegex is anchored, so it
    /// matches only when the whole source is a domain.
    /// </summary>
    private static bool LooksLikeTechnicalLiteral(string source)
    {
        return source.Contains("://", StringComparison.Ordinal)
            || source.Contains('\\')
            || source.Contains('/')
            || source.Contains('{')
            || source.Contains('}')
            || source.Contains('=')
            || source.Contains(';')
            || BareDomainRegex().IsMatch(source);
    }

    /// <summary>
    /// Version literals are checked before trailing periods are stripped, and they keep an optional
    /// "!" or "！". For the other patterns, trailing periods are removed, so "12.5kg." yields
    /// "12.5kg". Returns null when nothing is protected.
    /// </summary>
    private static string? ProtectShortCode(string source)
    {
        var trimmed = source.Trim();
        if (VersionLiteralRegex().IsMatch(trimmed))
        {
            return trimmed;
        }

        var withoutTerminalPeriod = trimmed.TrimEnd('.');
        return ShortCodeRegex().IsMatch(withoutTerminalPeriod)
            || NumericValueRegex().IsMatch(withoutTerminalPeriod)
            ? withoutTerminalPeriod
            : null;
    }

    /// <summary>
    /// Fires on one ideograph repeated 8 or more times in a row, a two-ideograph pair repeated 6 or
    /// more times in a row, or 15 or more separate digit runs.
    /// </summary>
    private static bool HasRepeatedTokenBurst(string text)
    {
        return RepeatedCjkCharRegex().IsMatch(text)
            || RepeatedCjkTokenRegex().IsMatch(text)
            || NumberRegex().Matches(text).Count >= 15;
    }

    /// <summary>
    /// A 50-character source allows max(120, 150) = 150 characters. A 10-character source still
    /// allows 120.
    /// </summary>
    private static bool HasBadLengthRatio(string source, string text)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return text.Length > Math.Max(120, source.Length * 3);
    }

    /// <summary>
    /// Looks for the Unicode replacement character or any of three fixed CJK characters.
    /// </summary>
    private static bool LooksLikeMojibake(string text)
    {
        return text.Contains('�', StringComparison.Ordinal)
            || text.Contains("锛", StringComparison.Ordinal)
            || text.Contains("銆", StringComparison.Ordinal)
            || text.Contains("鐨", StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches only at the start of the text, after optional whitespace, ignoring case.
    /// </summary>
    private static bool LooksLikeModelExplanation(string text)
    {
        return ExplanationPrefixRegex().IsMatch(text);
    }

    /// <summary>
    /// Needs at least two ideographs. Words have quote, hyphen and underscore ends trimmed, and
    /// those shorter than 3 letters or on the allowed list are skipped. "你好 hello world" gives 2
    /// words and 10 characters, so it passes. Adding "again" makes 3 words and triggers the check.
    /// </summary>
    private static bool LooksLikeMixedLanguageGarbage(string text)
    {
        if (text.Count(IsCjk) < 2)
        {
            return false;
        }

        var latinWordCount = 0;
        var latinCharacterCount = 0;
        foreach (Match match in LatinWordRegex().Matches(text))
        {
            var word = match.Value.Trim('\'', '’', '-', '_');
            if (word.Length < 3 || IsAllowedLatinToken(word))
            {
                continue;
            }

            if (KnownBadLatinResidueTokens.Contains(word))
            {
                return true;
            }

            latinWordCount++;
            latinCharacterCount += word.Length;
        }

        return latinWordCount >= 3 || latinCharacterCount >= 18;
    }

    /// <summary>
    /// The order matters. "You're" is replaced before the fillers are stripped, and spaces after
    /// CJK punctuation are dropped before the remaining whitespace runs are collapsed.
    /// </summary>
    private static string CleanSceneTargetResidue(string text)
    {
        if (text.Count(IsCjk) < 2)
        {
            return text;
        }

        var cleaned = TargetYoureRegex().Replace(text, "你");
        cleaned = TargetSpeechFillerRegex().Replace(cleaned, string.Empty);
        cleaned = TargetCjkFillerRegex().Replace(cleaned, string.Empty);
        cleaned = TargetCjkPunctuationSpaceRegex().Replace(cleaned, "$1");
        cleaned = TargetRepeatedAsciiSpaceRegex().Replace(cleaned, " ");
        return cleaned.Trim();
    }

    /// <summary>
    /// For example "12:34" or "A1:05/" in text that has at least two ideographs.
    /// </summary>
    private static bool LooksLikeUnsafeTimerNoise(string text)
    {
        return text.Count(IsCjk) >= 2 && TimerNoiseRegex().IsMatch(text);
    }

    /// <summary>
    /// Four or more of the listed characters in any mix, in a row.
    /// </summary>
    private static bool LooksLikeCjkNoiseBurst(string text)
    {
        return CjkNoiseBurstRegex().IsMatch(text);
    }

    /// <summary>
    /// Consulted case-insensitively as the last test in IsAllowedLatinToken.
    /// </summary>
    private static readonly HashSet<string> AllowedLatinTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "AI",
        "API",
        "CPU",
        "GPU",
        "FPS",
        "OCR",
        "PC",
        "USB",
        "3D",
        "Bergamot",
        "ChatGPT",
        "Claude",
        "Codex",
        "Docker",
        "Gemini",
        "GitHub",
        "GitLab",
        "Google",
        "LinkedIn",
        "Microsoft",
        "OpenAI",
        "TikTok",
        "Windows",
        "YouTube"
    };

    /// <summary>
    /// Compared after trimming, ignoring case. A single hit rejects the output immediately,
    /// regardless of the word counts.
    /// </summary>
    private static readonly HashSet<string> KnownBadLatinResidueTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "demogranhics",
        "nrofit",
        "rofit",
        "pivotina",
        "testina",
        "listenina",
        "sinkina",
        "gettina",
        "ontion"
    };

    /// <summary>
    /// All-caps words of 2–8 letters pass, so "HTTP" is allowed but "Http" must match the regex or
    /// the set.
    /// </summary>
    private static bool IsAllowedLatinToken(string word)
    {
        var length = word.Length;
        if (length is >= 2 and <= 8 && word.All(static ch => ch is >= 'A' and <= 'Z'))
        {
            return true;
        }

        if (KnownLatinTokenRegex().IsMatch(word))
        {
            return true;
        }

        return AllowedLatinTokens.Contains(word);
    }

    /// <summary>
    /// Covers only the basic CJK Unified Ideographs block. Extension blocks and CJK punctuation are
    /// not counted.
    /// </summary>
    private static bool IsCjk(char ch)
    {
        return ch is >= '\u4E00' and <= '\u9FFF';
    }

    private static bool IsBasicLatinLetter(char value)
    {
        return value is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
    }

    /// <summary>
    /// 1–12 letters, then 2–12 digits, then an optional letter, digit, '_' or '-' tail. "ABC123"
    /// matches, "A1" does not.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]{1,12}\d{2,12}[A-Za-z0-9_-]*$")]
    private static partial Regex ShortCodeRegex();

    /// <summary>
    /// "v1.2" and "V2.0.1!" match. A bare "v1" does not, since at least one dotted part is
    /// required.
    /// </summary>
    [GeneratedRegex(@"^[vV]\d+(?:\.\d+)+(?:[!！])?$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionLiteralRegex();

    /// <summary>
    /// The whole string must be dotted labels, 1–253 characters in total, with an optional port and
    /// path, query or fragment.
    /// </summary>
    [GeneratedRegex(
        @"^(?=.{1,253}$)(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+" +
        @"[A-Za-z](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?(?::\d{1,5})?(?:[/?#][^\s]*)?$",
        RegexOptions.CultureInvariant)]
    private static partial Regex BareDomainRegex();

    /// <summary>
    /// IgnoreCase also lets "10MS" and "5KG" match.
    /// </summary>
    [GeneratedRegex(@"^\d+([.,]\d+)?(%|ms|s|kg|g|mm|cm|m|V|A|W|Hz|fps)?$", RegexOptions.IgnoreCase)]
    private static partial Regex NumericValueRegex();

    [GeneratedRegex(@"([\u4E00-\u9FFF])\1{7,}")]
    private static partial Regex RepeatedCjkCharRegex();

    [GeneratedRegex(@"([\u4E00-\u9FFF]{2})\1{5,}")]
    private static partial Regex RepeatedCjkTokenRegex();

    [GeneratedRegex(@"\d+")]
    private static partial Regex NumberRegex();

    [GeneratedRegex(@"^\s*(translation|translated|here is|sure,|以下是翻译|翻译[:：])", RegexOptions.IgnoreCase)]
    private static partial Regex ExplanationPrefixRegex();

    [GeneratedRegex(@"[A-Za-z][A-Za-z0-9'’_-]*")]
    private static partial Regex LatinWordRegex();

    [GeneratedRegex(@"(?<![\p{L}\p{Nd}_])@[A-Za-z0-9_]{1,64}", RegexOptions.CultureInvariant)]
    private static partial Regex AccountHandleRegex();

    /// <summary>
    /// Two capitalized words separated by spaces or tabs, each allowing one apostrophe or hyphen
    /// part, as in "New York" or "O'Neil Smith".
    /// </summary>
    [GeneratedRegex(
        @"(?<![A-Za-z])[A-Z][a-z]{1,}(?:['’-][A-Z]?[a-z]+)?[ \t]+"
        + @"[A-Z][a-z]{1,}(?:['’-][A-Z]?[a-z]+)?(?![A-Za-z])",
        RegexOptions.CultureInvariant)]
    private static partial Regex TwoWordProperNameRegex();

    /// <summary>
    /// "You're 将" becomes "你将". The optional second "re" also absorbs a doubled "You're re".
    /// </summary>
    [GeneratedRegex(@"\bYou['’]?re\s+(?:re\s+)?(?=将|会|要|正在|将会)")]
    private static partial Regex TargetYoureRegex();

    [GeneratedRegex(@"(?<![A-Za-z])(?:um|uh|mhm|mh)(?![A-Za-z])", RegexOptions.IgnoreCase)]
    private static partial Regex TargetSpeechFillerRegex();

    /// <summary>
    /// Removes "嗯" only when it is surrounded by ideographs, CJK punctuation or the end of the
    /// text.
    /// </summary>
    [GeneratedRegex(@"(?<=[\u4E00-\u9FFF，。！？；：])嗯(?=$|[\u4E00-\u9FFF，。！？；：])")]
    private static partial Regex TargetCjkFillerRegex();

    [GeneratedRegex(@"([，。！？；：])\s+")]
    private static partial Regex TargetCjkPunctuationSpaceRegex();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex TargetRepeatedAsciiSpaceRegex();

    /// <summary>
    /// Clock-like values such as "3:45" or "A12:00/", bounded by word boundaries.
    /// </summary>
    [GeneratedRegex(@"\bA?\d{1,2}:\d{2}/?\b")]
    private static partial Regex TimerNoiseRegex();

    [GeneratedRegex(@"(?:哔|滴|哒|啪){4,}")]
    private static partial Regex CjkNoiseBurstRegex();

    /// <summary>
    /// Whole tokens only, for example "GPT-4", "1v1" or "v2", matched ignoring case.
    /// </summary>
    [GeneratedRegex(@"^(?:GPT-?\d*|3D|1v1|v\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex KnownLatinTokenRegex();
}
