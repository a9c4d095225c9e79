/*
 * Retries at the desktop boundary only when the translator does not own compensation.
 */
namespace TransLens.Modules.Translate;

internal static class TranslationRetryOwnershipPolicy
{
    public static bool ShouldRetryAtDesktopBoundary(bool translatorOwnsCompensation) => !translatorOwnsCompensation;
}
