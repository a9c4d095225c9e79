/*
 * Turns on stale-text filtering and the legacy OCR buffer only for the video scenario.
 */
#nullable enable

using TransLens.Modules.Translate;

namespace TransLens.Modules.Main;

internal static class SceneTemporalFilterPolicy
{
    public static bool ShouldFilterStaleText(TranslationScenario scenario)
        => scenario == TranslationScenario.Video;

    public static bool ShouldUseLegacyOcrBuffer(TranslationScenario scenario)
        => scenario == TranslationScenario.Video;
}
