/*
 * Drops OCR text rects before translation when they are judged not to be in the configured source
 * language, and passes them through unchanged after translation. The on/off flag and source
 * language are read once from the options snapshot in the constructor. Each rect is then checked
 * by the admission policy, which receives a detector that returns up to three language codes at
 * 0.8 minimum confidence.
 */
using Microsoft.Extensions.Options;
using TransLens.ComponentModel;

namespace TransLens.Modules.Translate;

/// <summary>
/// Rejects pre-translate rects that are definitely not the configured OCR source language.
/// </summary>
public sealed class FixedSourceLanguageFilter : IFilterModule
{
    private readonly bool active;
    private readonly string sourceLanguage;

    public FixedSourceLanguageFilter(IOptionsSnapshot<TargetSettings> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Captured at construction, so settings that change later do not affect this instance.
        active = FixedSourceLanguageAdmissionPolicy.IsEnabled(options.Value);
        sourceLanguage = options.Value.Language.Source;
    }

    public double Priority => FilterPriority.FixedSourceLanguageFilter;

    public async IAsyncEnumerable<TextRect> ExecutePreTranslate(IAsyncEnumerable<TextRect> texts, FilterContext context)
    {
        await foreach (TextRect rect in texts.ConfigureAwait(false))
        {
            // When the filter is inactive, every rect passes without running detection.
            if (!active ||
                FixedSourceLanguageAdmissionPolicy.ShouldAdmit(
                    sourceLanguage,
                    rect.SourceText,
                    DetectLanguageCodes))
            {
                yield return rect;
            }
        }
    }

    public IAsyncEnumerable<TextRect> ExecutePostTranslate(IAsyncEnumerable<TextRect> texts, FilterContext context) =>
        texts;

    private static IReadOnlyList<string> DetectLanguageCodes(string text)
    {
        try
        {
            // Caller sees an empty list instead of an exception if the detector fails.
            return ProcessLanguageDetector.PredictLanguageCodes(text, count: 3, minimumConfidence: 0.8f);
        }
        catch
        {
            return [];
        }
    }
}
