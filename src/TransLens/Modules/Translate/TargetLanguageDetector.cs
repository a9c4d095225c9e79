namespace TransLens.Modules.Translate;

/// <summary>
/// Writing script used by the same-language filter.
/// </summary>
public enum TextScript
{
    /// <summary>Unknown or language-neutral script.</summary>
    Other,
    /// <summary>Latin script.</summary>
    Latin,
    /// <summary>Han ideographs.</summary>
    Han,
    /// <summary>Japanese Kana scripts.</summary>
    Kana,
    /// <summary>Hangul script.</summary>
    Hangul,
    /// <summary>Cyrillic script.</summary>
    Cyrillic,
}

/// <summary>
/// Lightweight heuristic detector for already-translated text.
/// </summary>
public static class TargetLanguageDetector
{
    /// <summary>
    /// Classifies a character into common Unicode block families.
    /// </summary>
    /// <param name="c">Character to classify.</param>
    /// <returns>Detected script family.</returns>
    public static TextScript Classify(char c) => c switch
    {
        >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF' or >= '\uF900' and <= '\uFAFF' => TextScript.Han,
        >= '\u3040' and <= '\u30FF' or >= '\u31F0' and <= '\u31FF' or >= '\uFF66' and <= '\uFF9D' => TextScript.Kana,
        >= '\uAC00' and <= '\uD7A3' or >= '\u1100' and <= '\u11FF' or >= '\u3130' and <= '\u318F' => TextScript.Hangul,
        >= '\u0400' and <= '\u04FF' => TextScript.Cyrillic,
        (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '\u00C0' and <= '\u024F') => TextScript.Latin,
        _ => TextScript.Other,
    };

    /// <summary>
    /// Returns the expected script families for a language code.
    /// </summary>
    /// <param name="langCode">Language code such as <c>en-US</c> or <c>zh-CN</c>.</param>
    /// <returns>Language script family.</returns>
    public static IReadOnlySet<TextScript> ScriptsFor(string langCode)
    {
        // Only the first two characters count, so "zh-CN" and "zh-TW" map alike; any unlisted
        // code, including one shorter than two characters, falls back to Latin.
        var primary = langCode.Length >= 2 ? langCode[..2] : langCode;
        return primary.ToLowerInvariant() switch
        {
            "zh" => new HashSet<TextScript> { TextScript.Han },
            "ja" => new HashSet<TextScript> { TextScript.Han, TextScript.Kana },
            "ko" => new HashSet<TextScript> { TextScript.Hangul },
            "ru" => new HashSet<TextScript> { TextScript.Cyrillic },
            _ => new HashSet<TextScript> { TextScript.Latin },
        };
    }

    /// <summary>
    /// Detects whether text is already in a target language and not only in the source language.
    /// </summary>
    /// <param name="text">Input text.</param>
    /// <param name="sourceScripts">Scripts expected from the configured source language.</param>
    /// <param name="targetScripts">Scripts expected from the configured target language.</param>
    /// <returns><c>true</c> when target-script characters dominate.</returns>
    public static bool IsAlreadyTargetLanguage(
        string text,
        IReadOnlySet<TextScript> sourceScripts,
        IReadOnlySet<TextScript> targetScripts)
    {
        // Overlapping script sets give no usable signal, so the answer is always false rather than
        // a guess.
        if (string.IsNullOrWhiteSpace(text) || sourceScripts.Overlaps(targetScripts))
        {
            return false;
        }

        var targetCount = 0;
        var sourceCount = 0;
        foreach (var c in text)
        {
            var script = Classify(c);
            // Digits, punctuation, spaces and unlisted scripts are neutral and count for neither
            // side.
            if (script == TextScript.Other)
            {
                continue;
            }
            // Target is tested first, so a script in both sets would count as target; the overlap
            // check above keeps that from happening.
            if (targetScripts.Contains(script))
            {
                targetCount++;
            }
            else if (sourceScripts.Contains(script))
            {
                // Scripts in neither set are ignored, so Hangul inside en-to-ru text moves neither
                // count.
                sourceCount++;
            }
        }
        // Needs a strict majority: "Hello 世界" with source zh and target en gives 5 target against
        // 2 source, so true; a tie is false.
        return targetCount > 0 && targetCount > sourceCount;
    }

    /// <summary>
    /// Detects whether text is already in a target language from language codes.
    /// </summary>
    /// <param name="text">Input text.</param>
    /// <param name="sourceLang">Configured source language code.</param>
    /// <param name="targetLang">Configured target language code.</param>
    /// <returns><c>true</c> when target-script characters dominate.</returns>
    public static bool IsAlreadyTargetLanguage(string text, string sourceLang, string targetLang) =>
        IsAlreadyTargetLanguage(text, ScriptsFor(sourceLang), ScriptsFor(targetLang));
}
