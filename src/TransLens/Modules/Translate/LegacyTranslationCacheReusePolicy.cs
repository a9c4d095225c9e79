/*
 * Decides whether a cached translation can be reused by passing it through the output guard, and
 * reports when the guarded text differs from the normalized cached text. TryReuseAndRewrite writes
 * the guarded text back under the same key in that case, so later lookups return the already
 * guarded form. Rejected entries leave the cache untouched.
 */
namespace TransLens.Modules.Translate;

internal static class LegacyTranslationCacheReusePolicy
{
    /// <summary>
    /// Validates cached output and rewrites accepted entries whose stored text differs from the guarded form.
    /// </summary>
    public static bool TryReuseAndRewrite(
        ICacheModule cache,
        string cacheKey,
        string source,
        string cached,
        TranslationScenario scenario,
        string sourceLanguage,
        string targetLanguage,
        out TranslationGuardResult guarded)
    {
        if (!TryGetReusable(source, cached, scenario, sourceLanguage, targetLanguage, out guarded, out var requiresRewrite))
        {
            return false;
        }
        if (requiresRewrite)
        {
            // Overwrites the entry under cacheKey with the guarded text, so the next lookup of
            // this key compares equal and needs no rewrite.
            cache.AddRange([(cacheKey, guarded.Text)]);
        }
        return true;
    }

    public static bool TryGetReusable(
        string source,
        string cached,
        TranslationScenario scenario,
        string sourceLanguage,
        string targetLanguage,
        out TranslationGuardResult guarded) =>
        TryGetReusable(source, cached, scenario, sourceLanguage, targetLanguage, out guarded, out _);

    public static bool TryGetReusable(
        string source,
        string cached,
        TranslationScenario scenario,
        string sourceLanguage,
        string targetLanguage,
        out TranslationGuardResult guarded,
        out bool requiresRewrite)
    {
        guarded = TranslationOutputGuard.Guard(source, cached, scenario, sourceLanguage, targetLanguage);
        // A blank target counts as Chinese, as do "zh", "zh-..." and "zh_..." codes; the flag only
        // decides whether spaces between Han characters are stripped from the stored form.
        var chineseTarget = string.IsNullOrWhiteSpace(targetLanguage)
            || targetLanguage.Equals("zh", System.StringComparison.OrdinalIgnoreCase)
            || targetLanguage.StartsWith("zh-", System.StringComparison.OrdinalIgnoreCase)
            || targetLanguage.StartsWith("zh_", System.StringComparison.OrdinalIgnoreCase);
        var storedForm = TranslationTextNormalizer.NormalizeTarget(cached, chineseTarget);
        // Compares ordinally against the normalized cached text rather than the raw value, so
        // cached text that differs only by trimming or whitespace the normalizer removes does not
        // trigger a rewrite.
        requiresRewrite = guarded.CanCache && !string.Equals(guarded.Text, storedForm, System.StringComparison.Ordinal);
        return guarded.CanCache;
    }
}
