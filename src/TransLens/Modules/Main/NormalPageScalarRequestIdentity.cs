namespace TransLens.Modules.Main;

/// <summary>
/// A background request identity that deliberately excludes cancellation state,
/// completion sources, diagnostics, timing, and visible replacement text.
/// </summary>
internal sealed record NormalPageScalarRequestIdentity(
    NormalPageDisplayRegionIdentity DisplayRegionIdentity,
    string SourceText,
    string Context,
    string CacheKey);

/// <summary>
/// Background-only plan for one ordinary-page scalar translation.
/// It never carries the caller's cancellation source or completion source.
/// </summary>
internal sealed class NormalPageScalarTranslationPlan
{
    /// <summary>
    /// Stores the arguments as given without null checks; CacheKey is kept separately from the one
    /// inside requestIdentity and nothing here checks that they match.
    /// </summary>
    public NormalPageScalarTranslationPlan(
        NormalPageScalarRequestIdentity requestIdentity,
        NormalPageDisplaySlot displaySlot,
        string cacheKey)
    {
        RequestIdentity = requestIdentity;
        DisplaySlot = displaySlot;
        CacheKey = cacheKey;
    }

    public NormalPageScalarRequestIdentity RequestIdentity { get; }

    public NormalPageDisplaySlot DisplaySlot { get; }

    /// <summary>
    /// Source text and context come from the display slot, not from the request identity, so the
    /// slot decides what is actually translated.
    /// </summary>
    public string SourceText => DisplaySlot.SourceText;

    public string Context => DisplaySlot.Context;

    public string CacheKey { get; }
}
