/*
 * Enables sentence reflow only when the feature is on, the scenario is a normal page, and both a
 * layout provider and engine capability are present.
 */
#nullable enable

using TransLens.Modules.Translate;

namespace TransLens.Modules.Main;

internal static class SentenceReflowActivationPolicy
{
    public static bool ShouldUse(
        bool isFeatureEnabled,
        TranslationScenario scenario,
        bool hasLayoutProvider,
        bool hasEngineCapability)
        => isFeatureEnabled &&
           scenario == TranslationScenario.NormalPage &&
           hasLayoutProvider &&
           hasEngineCapability;
}
