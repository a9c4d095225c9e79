/*
 * Stand-in for Panlingo.LanguageIdentification.FastText (native fastText with its language-ID model,
 * not served here). It hands on to the served SearchPioneer.Lingua detector and gives its results in
 * fastText's label form ("__label__en"), best first.
 */
using Lingua;

namespace Panlingo.LanguageIdentification.FastText;

/// <summary>One predicted language and its probability.</summary>
public sealed record FastTextPrediction(string Label, float Probability);

/// <summary>Language identification with the fastText calling shape.</summary>
public sealed class FastTextDetector
{
    private LanguageDetector? detector;

    /// <summary>Loads the built-in language models (the trigram ones only, which load in seconds).</summary>
    public void LoadDefaultModel() =>
        detector = LanguageDetectorBuilder.FromAllLanguages().WithLowAccuracyMode().Build();

    /// <summary>Returns at most <paramref name="count"/> languages whose probability reaches <paramref name="threshold"/>.</summary>
    public IEnumerable<FastTextPrediction> Predict(string text, int count, float threshold)
    {
        var loaded = detector ?? throw new InvalidOperationException("LoadDefaultModel must be called first.");
        return loaded.ComputeLanguageConfidenceValues(text)
            .Where(pair => pair.Value > 0 && pair.Value >= threshold)
            .Take(count)
            .Select(pair => new FastTextPrediction(
                "__label__" + pair.Key.IsoCode6391().ToString().ToLowerInvariant(), (float)pair.Value))
            .ToList();
    }
}
