/*
 * Runs language identification with one lazily loaded fastText detector shared by the whole
 * process, routes every prediction through a single lock, and returns normalized, lowercase
 * language codes.
 */
using Panlingo.LanguageIdentification.FastText;

namespace TransLens;

/// <summary>Detects languages with a shared fastText model.</summary>
public static class ProcessLanguageDetector
{
    private static readonly object FastTextGate = new();
    private static FastTextDetector? sharedFastText;

    public static IReadOnlyList<string> PredictLanguageCodes(string text, int count, float minimumConfidence)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        // Rejects NaN, infinity and values outside 0 to 1 before taking the lock.
        if (!float.IsFinite(minimumConfidence) || minimumConfidence < 0f || minimumConfidence > 1f)
            throw new ArgumentOutOfRangeException(nameof(minimumConfidence));
        lock (FastTextGate)
        {
            // Labels ending in an underscore normalize to empty and are dropped, so fewer than
            // count codes may be returned.
            return [.. GetSharedFastText()
                .Predict(text, count, minimumConfidence)
                .Select(prediction => NormalizeLabel(prediction.Label))
                .Where(code => code.Length > 0)];
        }
    }

    private static FastTextDetector GetSharedFastText()
    {
        // Runs only inside the caller's lock, so the model loads at most once; if loading throws,
        // the field stays null and the next call retries.
        if (sharedFastText == null)
        {
            var detector = new FastTextDetector();
            detector.LoadDefaultModel();
            sharedFastText = detector;
        }
        return sharedFastText;
    }

    private static string NormalizeLabel(string label)
    {
        // Keeps the text after the last underscore, lowercased: "x_AB" becomes "ab"; labels
        // without an underscore are only lowercased.
        var separator = label.LastIndexOf('_');
        return (separator >= 0 ? label[(separator + 1)..] : label).ToLowerInvariant();
    }
}
