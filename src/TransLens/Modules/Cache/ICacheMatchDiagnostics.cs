/*
 * The cache's diagnostics view: the same lookups as ICacheModule, also telling which cached entry
 * matched and how closely; and the kinds of origin a rejected-translation fallback can have.
 */
namespace TransLens.Modules.Cache;

/// <summary>Cache lookups that report the matched entry.</summary>
internal interface ICacheMatchDiagnostics
{
    /// <summary>As <see cref="ICacheModule.Contains"/>, with the match and whether it was exact.</summary>
    bool TryContainsWithMatch(
        string src,
        double? fuzzyMatchThreshold,
        string? fuzzyNamespace,
        bool rejectGrowingText,
        out CacheMatch match,
        out bool isExact);

    /// <summary>Reads an exact or already resolved fuzzy entry, with its match.</summary>
    bool TryGetWithMatch(string src, out CacheMatch match, out bool isExact);
}

/// <summary>Where a rejected-translation fallback came from.</summary>
internal enum RejectedFallbackKind
{
    None,
    Exact,
    Fuzzy,
    Unknown,
}
