/*
 * Carries checked translation text, a cache flag and a reason.
 */
namespace TransLens.Modules.Translate;

internal readonly record struct TranslationGuardResult(string Text, bool CanCache, string Reason);
