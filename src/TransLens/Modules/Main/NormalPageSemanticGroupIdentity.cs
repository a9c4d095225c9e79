/*
 * Gathers a source text, its layout lines and its display regions under an identity whose equality
 * compares a string by value. The constructor keeps the list references it is given without
 * copying them, so if the caller later changes a mutable list, the change shows through these
 * read-only properties.
 */
using System.Collections.Generic;

namespace TransLens.Modules.Main;

internal readonly record struct NormalPageSemanticGroupIdentity(string Value);

internal sealed class NormalPageSemanticGroup
{
    public NormalPageSemanticGroup(
        NormalPageSemanticGroupIdentity identity,
        int sourceBindingIndex,
        string sourceText,
        IReadOnlyList<OcrLayoutLine> lines,
        IReadOnlyList<NormalPageDisplayRegionIdentity> displayRegionIdentities,
        IReadOnlyList<NormalPageDisplayRegion> displayRegions)
    {
        Identity = identity;
        SourceBindingIndex = sourceBindingIndex;
        SourceText = sourceText;
        Lines = lines;
        DisplayRegionIdentities = displayRegionIdentities;
        DisplayRegions = displayRegions;
    }

    public NormalPageSemanticGroupIdentity Identity { get; }
    internal int SourceBindingIndex { get; }
    public string SourceText { get; }
    public IReadOnlyList<OcrLayoutLine> Lines { get; }
    /// <summary>
    /// The region identities and the regions are passed in separately, and nothing here checks that
    /// they match each region's own Identity, so the caller must keep them consistent.
    /// </summary>
    public IReadOnlyList<NormalPageDisplayRegionIdentity> DisplayRegionIdentities { get; }
    internal IReadOnlyList<NormalPageDisplayRegion> DisplayRegions { get; }
}
