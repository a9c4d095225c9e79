/*
 * Decides which display texts get a translation from the older per-source cache after a display
 * commit. RouteAfterDisplayCommit rebinds the pre-commit layout bindings onto the committed texts.
 * From that same rebound list it then fills texts that lost their binding, and returns both
 * results together. The cache is reached only through the contains and get callbacks, keyed by
 * source text. Texts that already carry a translation are never overwritten, and unchanged texts
 * pass through as the same instances.
 */
using System.Collections.ObjectModel;

namespace TransLens.Modules.Reflow;

/// <summary>
/// 显示提交后得到的文本与重绑定结果——两者由同一次提交产生，
/// 决不允许缓存与 binding 基于不同的快照。
/// </summary>
internal sealed record SentenceReflowPostCommitRoute(
    IReadOnlyList<TextRect> Texts,
    IReadOnlyList<SentenceReflowLayoutBinding> Bindings);

internal static class SentenceReflowCacheRoutingPolicy
{
    public static SentenceReflowPostCommitRoute RouteAfterDisplayCommit(
        IReadOnlyList<TextRect> committedTexts,
        IReadOnlyList<SentenceReflowLayoutBinding> preCommitBindings,
        Func<string, bool> contains,
        Func<string, string> get)
    {
        ArgumentNullException.ThrowIfNull(committedTexts);
        ArgumentNullException.ThrowIfNull(preCommitBindings);
        ArgumentNullException.ThrowIfNull(contains);
        ArgumentNullException.ThrowIfNull(get);

        // Rebinding must come first, because the dropped-text fill needs the post-commit bindings
        // to know which parents are still held.
        var rebound = SentenceReflowLayoutBindingRebinder.Rebind(preCommitBindings, committedTexts);
        var routedTexts = ApplyLegacyCacheToDroppedBindings(committedTexts, preCommitBindings,
            rebound, contains, get);
        return new SentenceReflowPostCommitRoute(routedTexts, rebound);
    }

    public static IReadOnlyList<TextRect> ApplyLegacyCacheToUnbound(
        IReadOnlyList<TextRect> texts,
        IReadOnlyList<SentenceReflowLayoutBinding> bindings,
        Func<string, bool> contains, Func<string, string> get)
    {
        ArgumentNullException.ThrowIfNull(texts);
        ArgumentNullException.ThrowIfNull(bindings);
        ArgumentNullException.ThrowIfNull(contains);
        ArgumentNullException.ThrowIfNull(get);

        // Membership here is by reference, so an unbound text that only equals a bound one in
        // value still receives the cache fill.
        var boundParents = new HashSet<TextRect>(
            bindings.SelectMany(binding => binding.DisplayParents),
            ReferenceEqualityComparer.Instance);
        // The with expression makes a new TextRect carrying the cached translation; the input list
        // and its items are left unchanged.
        return Array.AsReadOnly(texts
            .Select(text => text is { TranslatedText: null }
                            && !boundParents.Contains(text)
                            && contains(text.SourceText)
                ? text with { TranslatedText = get(text.SourceText) }
                : text)
            .ToArray());
    }

    /// <summary>
    /// 提交前曾被绑定、重绑定后不再被任何 binding 持有且仍无译文的 display parent，
    /// 若旧缓存中有其源文本的译文则补上。只填译文，不改源文本。
    /// </summary>
    private static ReadOnlyCollection<TextRect> ApplyLegacyCacheToDroppedBindings(
        IReadOnlyList<TextRect> committedTexts,
        IReadOnlyList<SentenceReflowLayoutBinding> preCommitBindings,
        IReadOnlyList<SentenceReflowLayoutBinding> postCommitBindings,
        Func<string, bool> contains, Func<string, string> get)
    {
        // This set uses TextRect's default equality rather than references. Committed texts that
        // equal an old parent in value therefore count as previously bound even when they are new
        // instances. Null bindings and null parents are skipped.
        var previouslyBoundValues = new HashSet<TextRect>();
        foreach (var binding in preCommitBindings)
        {
            if (binding?.DisplayParents is null)
            {
                continue;
            }
            foreach (var parent in binding.DisplayParents)
            {
                if (parent is not null)
                {
                    previouslyBoundValues.Add(parent);
                }
            }
        }

        // Texts still held by any rebound binding are excluded by reference identity.
        var retainedReferences = new HashSet<TextRect>(
            postCommitBindings.SelectMany(binding => binding.DisplayParents),
            ReferenceEqualityComparer.Instance);
        return Array.AsReadOnly(committedTexts
            .Select(text => text is { TranslatedText: null }
                && !retainedReferences.Contains(text)
                && previouslyBoundValues.Contains(text)
                && contains(text.SourceText)
                    ? text with { TranslatedText = get(text.SourceText) }
                    : text)
            .ToArray());
    }
}
