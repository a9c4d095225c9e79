/*
 * Adds a short scene instruction to each text's Context before translation and, in fast scene
 * mode, also reshapes the source before translation and checks the translated text afterwards.
 * Before translation, fast mode normalizes each source text, drops the ones that come out empty
 * and passes the rest through SceneTextComposer. After translation, fast mode passes each
 * translation through TranslationOutputGuard. Both passes read the same option values, captured
 * once in the constructor.
 */
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TransLens;

namespace TransLens.Modules.Translate;

public class CustomTranslationFilterModule : IFilterModule
{
    private const string VideoSubtitlePrompt = "VIDEO_SUBTITLE_FAST: Translate as a concise spoken subtitle. Output only the target-language translation. Do not reason, explain, add notes, or give alternatives. Preserve names, numbers, units, and punctuation. Keep it natural and close in length.";
    private const string GameDialoguePrompt = "GAME_DIALOGUE_FAST: Translate as concise game dialogue/subtitle. Output only the target-language translation. Do not reason, explain, add notes, or give alternatives. Preserve character names, item names, controls, numbers, placeholders, and tone.";
    private readonly CustomTranslationParam options;
    private readonly LanguageOptions languages;
    private readonly SceneTextComposer sceneTextComposer;

    public CustomTranslationFilterModule(
    IOptionsSnapshot<CustomTranslationParam> options,
    IOptionsSnapshot<LanguageOptions> languageOptions)
    {
        this.options = options.Value;
        languages = languageOptions.Value;
        sceneTextComposer = new SceneTextComposer();
    }

    public double Priority => FilterPriority.SceneTranslationQualityFilter;

    public async IAsyncEnumerable<TextRect> ExecutePreTranslate(IAsyncEnumerable<TextRect> texts, FilterContext context)
    {
        // Only Video and Game scenes get a prompt; for any other scene, items keep their existing
        // Context.
        var prompt = options.SceneMode switch
        {
            TranslationScenario.Video => VideoSubtitlePrompt,
            TranslationScenario.Game => GameDialoguePrompt,
            _ => null,
        };

        // Outside fast mode, items are forwarded one at a time as they arrive, with no buffering.
        if (!options.IsFastScene)
        {
            await foreach (var item in texts.ConfigureAwait(false))
            {
                yield return prompt == null
                    ? item
                    : item with { Context = AppendPrompt(item.Context, prompt) };
            }
            yield break;
        }

        // Fast mode reads the whole input stream first because Compose takes a complete list, so
        // nothing is yielded until the source stream ends.
        var textsList = new List<TextRect>();
        await foreach (var item in texts.ConfigureAwait(false))
        {
            var normalized = TranslationTextNormalizer.NormalizeSceneSource(item.SourceText);
            // Items whose normalized source is empty are dropped, not forwarded.
            if (normalized.Length > 0)
            {
                textsList.Add(item with { SourceText = normalized });
            }
        }

        foreach (var item in sceneTextComposer.Compose(textsList, context, options))
        {
            yield return prompt == null
                ? item
                : item with { Context = AppendPrompt(item.Context, prompt) };
        }
    }

    public async IAsyncEnumerable<TextRect> ExecutePostTranslate(IAsyncEnumerable<TextRect> texts, FilterContext context)
    {
        await foreach (var item in texts.ConfigureAwait(false))
        {
            // Items with no translation, and every item outside fast mode, pass through unchanged.
            if (!options.IsFastScene || item.TranslatedText == null)
            {
                yield return item;
                continue;
            }

            var result = TranslationOutputGuard.Guard(
                item.SourceText,
                item.TranslatedText,
                options.SceneMode,
                languages.IsSourceAutoDetect ? null : languages.Source,
                languages.Target);
            // Only the Text of the guard result is kept.
            yield return item with { TranslatedText = result.Text };
        }
    }

    private static string AppendPrompt(string context, string prompt)
    {
        // Example: Context "Scene A" becomes "Scene A", a newline, then the prompt; a null or
        // whitespace Context becomes just the prompt.
        return string.IsNullOrWhiteSpace(context) ? prompt : context + Environment.NewLine + prompt;
    }
}
