using System.Collections.Generic;
using Microsoft.Extensions.Options;
using TransLens.Abstractions;

namespace TransLens.Modules.Translate;

/// <summary>
/// Removes a recognized block when its source language is already the requested target language.
/// </summary>
public sealed class SameLanguageFilter : IFilterModule
{
    private readonly IReadOnlySet<TextScript> sourceScripts;
    private readonly IReadOnlySet<TextScript> targetScripts;
    private readonly bool active;

    /// <summary>
    /// Creates a filter from the current source and target language settings.
    /// </summary>
    /// <param name="langOptions">Current language options.</param>
    public SameLanguageFilter(IOptionsSnapshot<LanguageOptions> langOptions)
    {
        // Script sets come from the options snapshot at construction, so one instance keeps the
        // languages it was built with.
        sourceScripts = TargetLanguageDetector.ScriptsFor(langOptions.Value.Source);
        targetScripts = TargetLanguageDetector.ScriptsFor(langOptions.Value.Target);
        // Disabled when the source is auto-detected or both languages share a script (zh and ja
        // both hold Han), since script counts cannot tell them apart.
        active = !langOptions.Value.IsSourceAutoDetect && !sourceScripts.Overlaps(targetScripts);
    }

    /// <summary>
    /// Filter ordering priority.
    /// </summary>
    public double Priority => FilterPriority.SameLanguageFilter;

    /// <summary>
    /// Removes blocks already in the target language before translation models receive them.
    /// </summary>
    /// <param name="texts">Candidate text regions.</param>
    /// <param name="context">Per-frame translation context.</param>
    /// <returns>Text regions that still require translation.</returns>
    public async IAsyncEnumerable<TextRect> ExecutePreTranslate(IAsyncEnumerable<TextRect> texts, FilterContext context)
    {
        await foreach (var text in texts.ConfigureAwait(false))
        {
            // Blocks that already carry a translation always pass, so only untranslated text can
            // be dropped.
            if (active && text.TranslatedText is null
                && TargetLanguageDetector.IsAlreadyTargetLanguage(text.SourceText, sourceScripts, targetScripts))
            {
                continue;
            }
            yield return text;
        }
    }

    /// <summary>
    /// Leaves translated text regions unchanged.
    /// </summary>
    public IAsyncEnumerable<TextRect> ExecutePostTranslate(IAsyncEnumerable<TextRect> texts, FilterContext context) => texts;
}
