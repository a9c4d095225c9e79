/*
 * Checks per-group and per-scalar translation results against a frame translation plan and, if
 * they match, builds an immutable result whose DisplayTexts follow the frame's display-region
 * order. TryCreate requires that results line up by position with the plan, that each replacement
 * keeps its slot's identity, source text, context, geometry and colors, and that the frame's
 * display regions are covered exactly once. The TryWithVisualBaseline overloads all lead to one
 * method, which attaches a visual baseline to a copy of an existing result.
 * NormalPageGroupReflowComposer produces per-slot replacements from a group's translated string
 * through sentence reflow, or from the slots' source text.
 */
using System.Diagnostics.CodeAnalysis;
using TransLens.Modules.Reflow;

namespace TransLens.Modules.Main;

/// <summary>
/// Instances are built only through TryCreate, which leaves VisualBaseline null, and through
/// TryWithVisualBaseline, which copies an existing result.
/// </summary>
internal sealed class NormalPageFrameTranslationResult
{
    private NormalPageFrameTranslationResult(NormalPageFrameTranslationPlan plan,
        IReadOnlyList<NormalPageGroupTranslationResult> groups,
        IReadOnlyList<NormalPageScalarTranslationResult> scalarResults,
        IReadOnlyList<TextRect> displayTexts,
        OnlineTranslationTerminalResult? terminalResult,
        NormalPageVisualBaseline? visualBaseline)
    {
        Plan = plan;
        Groups = groups;
        ScalarResults = scalarResults;
        DisplayTexts = displayTexts;
        OnlineTranslationTerminalResult = terminalResult;
        VisualBaseline = visualBaseline;
    }

    internal NormalPageFrameTranslationPlan Plan { get; }
    /// <summary>
    /// Revision and FrameIdentity are not stored; they are read through the plan's lease each time.
    /// </summary>
    internal NormalPagePlanLease Lease => Plan.Lease;
    public long Revision => Lease.Revision;
    public NormalPageFrameIdentity FrameIdentity => Lease.FrameIdentity;
    public IReadOnlyList<NormalPageGroupTranslationResult> Groups { get; }
    public IReadOnlyList<NormalPageScalarTranslationResult> ScalarResults { get; }
    public IReadOnlyList<TextRect> DisplayTexts { get; }
    public OnlineTranslationTerminalResult? OnlineTranslationTerminalResult { get; }
    public NormalPageVisualBaseline? VisualBaseline { get; }

    /// <summary>
    /// The overloads chain to the fullest one and fill in defaults. The structure signature
    /// defaults to the signature itself, and the source proof, scroll publication and commit
    /// effects default to null.
    /// </summary>
    internal bool TryWithVisualBaseline(IReadOnlyList<long> signature,
        IReadOnlyList<bool> occupiedBlocks,
        int imageWidth,
        int imageHeight,
        [NotNullWhen(true)] out NormalPageFrameTranslationResult? result)
        => TryWithVisualBaseline(signature, signature, occupiedBlocks, imageWidth, imageHeight, out result);

    internal bool TryWithVisualBaseline(IReadOnlyList<long> signature,
        IReadOnlyList<long> structureSignature,
        IReadOnlyList<bool> occupiedBlocks,
        int imageWidth,
        int imageHeight,
        [NotNullWhen(true)] out NormalPageFrameTranslationResult? result)
        => TryWithVisualBaseline(signature, structureSignature, occupiedBlocks,
            imageWidth, imageHeight, null, out result);

    internal bool TryWithVisualBaseline(IReadOnlyList<long> signature,
        IReadOnlyList<long> structureSignature,
        IReadOnlyList<bool> occupiedBlocks,
        int imageWidth,
        int imageHeight,
        NormalPageSourceProof? sourceProof,
        [NotNullWhen(true)] out NormalPageFrameTranslationResult? result)
        => TryWithVisualBaseline(signature, structureSignature, occupiedBlocks,
            imageWidth, imageHeight, sourceProof, null, out result);

    internal bool TryWithVisualBaseline(IReadOnlyList<long> signature,
        IReadOnlyList<long> structureSignature,
        IReadOnlyList<bool> occupiedBlocks,
        int imageWidth,
        int imageHeight,
        NormalPageSourceProof? sourceProof,
        NormalPageScrollRecognitionPublicationLease? scrollRecognitionPublication,
        [NotNullWhen(true)] out NormalPageFrameTranslationResult? result)
        => TryWithVisualBaseline(signature, structureSignature, occupiedBlocks,
            imageWidth, imageHeight, sourceProof, scrollRecognitionPublication,
            null, out result);

    internal bool TryWithVisualBaseline(IReadOnlyList<long> signature,
        IReadOnlyList<long> structureSignature,
        IReadOnlyList<bool> occupiedBlocks,
        int imageWidth,
        int imageHeight,
        NormalPageSourceProof? sourceProof,
        NormalPageScrollRecognitionPublicationLease? scrollRecognitionPublication,
        NormalPageRecognitionCommitEffects? recognitionCommitEffects,
        [NotNullWhen(true)] out NormalPageFrameTranslationResult? result)
    {
        // The out value is cleared first so that any false return leaves it null, as
        // NotNullWhen(true) promises.
        result = null;
        NormalPageVisualBaseline? baseline;
        if (!NormalPageVisualBaseline.TryCreate(signature, structureSignature,
                occupiedBlocks, imageWidth, imageHeight, sourceProof,
                scrollRecognitionPublication, recognitionCommitEffects,
                out baseline))
        {
            return false;
        }
        // The copy reuses this instance's plan and lists, and only the baseline differs; this
        // instance is left unchanged.
        result = new NormalPageFrameTranslationResult(
            Plan, Groups, ScalarResults, DisplayTexts,
            OnlineTranslationTerminalResult, baseline);
        return true;
    }

    /// <summary>
    /// Defaults to no scalar results (an empty array) and no terminal result.
    /// </summary>
    internal static bool TryCreate(NormalPageFrameTranslationPlan plan,
        IReadOnlyList<NormalPageGroupTranslationResult> groups,
        [NotNullWhen(true)] out NormalPageFrameTranslationResult? result)
        => TryCreate(plan, groups, Array.Empty<NormalPageScalarTranslationResult>(), null, out result);

    internal static bool TryCreate(NormalPageFrameTranslationPlan plan,
        IReadOnlyList<NormalPageGroupTranslationResult> groups,
        IReadOnlyList<NormalPageScalarTranslationResult> scalarResults,
        [NotNullWhen(true)] out NormalPageFrameTranslationResult? result)
        => TryCreate(plan, groups, scalarResults, null, out result);

    internal static bool TryCreate(NormalPageFrameTranslationPlan plan,
        IReadOnlyList<NormalPageGroupTranslationResult> groups,
        IReadOnlyList<NormalPageScalarTranslationResult> scalarResults,
        OnlineTranslationTerminalResult? terminalResult,
        [NotNullWhen(true)] out NormalPageFrameTranslationResult? result)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(scalarResults);
        result = null;
        // Results are matched by position: group i must answer plan.Groups[i] and scalar i must
        // answer plan.ScalarRequests[i]. Any count mismatch fails before anything else is checked.
        if (groups.Count != plan.Groups.Count || scalarResults.Count != plan.ScalarRequests.Count) return false;
        var orderedGroups = new NormalPageGroupTranslationResult[groups.Count];
        // The dictionary is keyed by display region identity and shared by groups and scalars, so
        // TryAdd rejects a region that is filled twice anywhere.
        var texts = new Dictionary<NormalPageDisplayRegionIdentity, TextRect>();
        for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            var groupPlan = plan.Groups[groupIndex];
            var group = groups[groupIndex];
            // A group fails if it is null, if it answers another request, or if it does not have
            // exactly one replacement per display slot.
            if (group is null || !groupPlan.RequestIdentity.Equals(group.RequestIdentity) ||
                group.Replacements.Count != groupPlan.DisplaySlots.Count) return false;
            for (var index = 0; index < groupPlan.DisplaySlots.Count; index++)
            {
                var slot = groupPlan.DisplaySlots[index];
                var replacement = group.Replacements[index];
                // Replacement i must carry the identity of slot i and keep that slot's layout.
                if (replacement is null || replacement.Identity != slot.Identity ||
                    !ReplacementPreservesSlot(slot, replacement.Text) ||
                    !texts.TryAdd(replacement.Identity, replacement.Text)) return false;
            }
            orderedGroups[groupIndex] = group;
        }
        var orderedScalars = new NormalPageScalarTranslationResult[scalarResults.Count];
        for (var index = 0; index < scalarResults.Count; index++)
        {
            var request = plan.ScalarRequests[index];
            var scalar = scalarResults[index];
            if (scalar is null || scalar.Replacement is null ||
                scalar.RequestIdentity != request.RequestIdentity ||
                scalar.Replacement.Identity != request.DisplaySlot.Identity ||
                !ReplacementPreservesScalarSlot(request.DisplaySlot, scalar.Replacement.Text, scalar.Outcome) ||
                !texts.TryAdd(scalar.Replacement.Identity, scalar.Replacement.Text)) return false;
            orderedScalars[index] = scalar;
        }
        // Output order follows the frame's DisplayRegions, not the order of groups and scalars,
        // and every region must have a text.
        var displayTexts = new TextRect[plan.Lease.Frame.DisplayRegions.Count];
        for (var index = 0; index < displayTexts.Length; index++)
        {
            var region = plan.Lease.Frame.DisplayRegions[index];
            if (!texts.TryGetValue(region.Identity, out var text)) return false;
            // The empty with makes a separate copy of each text, so the result does not share
            // TextRect instances with the input replacements.
            displayTexts[index] = text with { };
        }
        // Every region was found in texts, so equal counts mean no text is keyed to an identity
        // outside the frame. For example, 3 regions with 4 collected texts fails.
        if (texts.Count != displayTexts.Length) return false;
        result = new NormalPageFrameTranslationResult(plan,
            Array.AsReadOnly(orderedGroups),
            Array.AsReadOnly(orderedScalars),
            Array.AsReadOnly(displayTexts),
            terminalResult, null);
        return true;
    }

    /// <summary>
    /// The translated text must be non-null but may be empty. Source text, context, position, size,
    /// angle and both colors must equal the slot's. Font size may change but must be finite and
    /// positive, and MaxWidth must equal the slot width.
    /// </summary>
    private static bool ReplacementPreservesSlot(NormalPageDisplaySlot slot, TextRect replacement)
        => replacement is not null && replacement.TranslatedText is { } &&
            string.Equals(replacement.SourceText, slot.SourceText, StringComparison.Ordinal) &&
            string.Equals(replacement.Context, slot.Context, StringComparison.Ordinal) &&
            replacement.X == slot.X && replacement.Y == slot.Y &&
            replacement.Width == slot.Width && replacement.Height == slot.Height &&
            replacement.Angle == slot.Angle && replacement.Foreground == slot.Foreground &&
            replacement.Background == slot.Background && double.IsFinite(replacement.FontSize) &&
            replacement.FontSize > 0 && replacement.MaxWidth == slot.Width;

    private static bool ReplacementPreservesScalarSlot(NormalPageDisplaySlot slot, TextRect replacement,
        NormalPageTranslationOutcome outcome)
    {
        // When the exact match fails, the fallback branch checks the same fields except
        // background, which need not match the slot but must be fully transparent (alpha 0). The
        // translation must also be empty and the outcome must be OriginalFallback.
        if (ReplacementPreservesSlot(slot, replacement)) return true;
        // Original-fallback outcomes are transparent. An empty translation means
        // "keep original", not stale/lost source metadata, color, or geometry.
        return outcome == NormalPageTranslationOutcome.OriginalFallback &&
            replacement is not null && replacement.TranslatedText is { Length: 0 } &&
            replacement.Background.A == 0 &&
            string.Equals(replacement.SourceText, slot.SourceText, StringComparison.Ordinal) &&
            string.Equals(replacement.Context, slot.Context, StringComparison.Ordinal) &&
            replacement.X == slot.X && replacement.Y == slot.Y &&
            replacement.Width == slot.Width && replacement.Height == slot.Height &&
            replacement.Angle == slot.Angle && replacement.Foreground == slot.Foreground &&
            double.IsFinite(replacement.FontSize) && replacement.FontSize > 0 &&
            replacement.MaxWidth == slot.Width;
    }
}

/// <summary>
/// Turns a group plan's display slots into TextRects and reflows one translated string across them,
/// so that each slot gets its own replacement.
/// </summary>
internal static class NormalPageGroupReflowComposer
{
    public static bool TryComposeDisplayText(NormalPageGroupTranslationPlan group, string? translated,
        double userFontScale, IReflowTextMeasurer measurer,
        out IReadOnlyList<NormalPageDisplayReplacement> replacements)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(measurer);
        // On failure, replacements is left as an empty list, not null.
        replacements = Array.Empty<NormalPageDisplayReplacement>();
        // Each slot is rebuilt with its source text, geometry, colors, angle and context, and
        // MaxWidth is set to the slot width, which are the fields ReplacementPreservesSlot later
        // compares. The composed list must have one entry per slot because replacements are paired
        // with slots by index.
        if (!SentenceReflowGroupPlanner.TryComposeDisplayText(
                group.DisplaySlots.Select(slot => new TextRect(slot.SourceText, slot.X, slot.Y, slot.Width,
                    slot.Height, slot.FontSize, slot.MultiLine, slot.Foreground, slot.Background)
                {
                    Angle = slot.Angle,
                    MaxWidth = slot.Width,
                    Context = slot.Context
                }).ToArray(),
                translated, userFontScale, measurer, out var composed) ||
            composed.Count != group.DisplaySlots.Count) return false;

        var results = new NormalPageDisplayReplacement[composed.Count];
        for (var index = 0; index < results.Length; index++)
            results[index] = new NormalPageDisplayReplacement(group.DisplaySlots[index].Identity, composed[index]);
        replacements = Array.AsReadOnly(results);
        return true;
    }

    public static IReadOnlyList<NormalPageDisplayReplacement> CreateOriginalTextFallback(
        NormalPageGroupTranslationPlan group)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Each slot gets its own source text as the display text, keyed by the slot identity.
        return Array.AsReadOnly(group.DisplaySlots.Select(slot => new NormalPageDisplayReplacement(
            slot.Identity, slot.CreateTextRect(slot.SourceText))).ToArray());
    }
}
