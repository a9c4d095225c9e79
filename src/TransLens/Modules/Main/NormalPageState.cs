/*
 * Holds the tokens and messages that the normal-page frame translation module hands out and takes
 * back. Each stamp, lease, claim and accepted frame records the issuing
 * NormalPageFrameTranslationModule and generation or sequence numbers that are fixed at
 * construction. Only the Claimed flags and the Drained and commit fields of NormalPageUiDrainLease
 * have setters, and nothing here sets them. Span inputs are copied into private arrays, so each
 * token keeps its own snapshot. NormalPageUiCommit and NormalPageUiCommand are records built
 * mostly through static factories, each of which fills in the flag and field mix for one kind.
 */
using System;
using System.Collections.Generic;

namespace TransLens.Modules.Main;

/// <summary>
/// Ties an owner, generation and source sequence to the recognition epoch it was taken in.
/// AcceptedFrame stays null when the constructor leaves it out.
/// </summary>
internal sealed class NormalPageSourceFrameStamp
{
    internal NormalPageSourceFrameStamp(
        NormalPageFrameTranslationModule owner,
        long generation,
        long sequence,
        long recognitionEpoch,
        NormalPageAcceptedSourceFrame? acceptedFrame = null)
    {
        Owner = owner;
        Generation = generation;
        Sequence = sequence;
        RecognitionEpoch = recognitionEpoch;
        AcceptedFrame = acceptedFrame;
    }

    internal NormalPageFrameTranslationModule Owner { get; }

    internal long Generation { get; }

    internal long Sequence { get; }

    internal long RecognitionEpoch { get; }

    public NormalPageAcceptedSourceFrame? AcceptedFrame { get; }

    /// <summary>
    /// Starts false and is the only member that can change after construction.
    /// </summary>
    internal bool Claimed { get; set; }
}

/// <summary>
/// Carries the same owner, generation and sequence as a source stamp, but no recognition epoch or
/// accepted frame.
/// </summary>
internal sealed class NormalPageCaptureLease
{
    internal NormalPageCaptureLease(
        NormalPageFrameTranslationModule owner,
        long generation,
        long sequence)
    {
        Owner = owner;
        Generation = generation;
        Sequence = sequence;
    }

    internal NormalPageFrameTranslationModule Owner { get; }

    internal long Generation { get; }

    internal long Sequence { get; }

    internal bool Claimed { get; set; }
}

/// <summary>
/// Keeps the block and structure signatures together with the sequence and timestamp at which the
/// frame was accepted.
/// </summary>
internal sealed class NormalPageAcceptedSourceFrame
{
    private readonly long[] blockSignature;
    private readonly long[] structureSignature;

    internal NormalPageAcceptedSourceFrame(
        NormalPageFrameTranslationModule owner,
        long generation,
        long sequence,
        long acceptedTimestamp,
        ReadOnlySpan<long> blockSignature,
        ReadOnlySpan<long> structureSignature)
    {
        Owner = owner;
        Generation = generation;
        Sequence = sequence;
        AcceptedTimestamp = acceptedTimestamp;
        // ToArray copies each span, so later writes to the caller's buffer cannot alter the stored
        // signatures. An empty span gives an empty array.
        this.blockSignature = blockSignature.ToArray();
        this.structureSignature = structureSignature.ToArray();
    }

    internal NormalPageFrameTranslationModule Owner { get; }

    internal long Generation { get; }

    public long Sequence { get; }

    public long AcceptedTimestamp { get; }

    /// <summary>
    /// Returned as read-only spans over the private arrays, so callers can read the signatures but
    /// cannot write into them.
    /// </summary>
    public ReadOnlySpan<long> BlockSignature => blockSignature;

    public ReadOnlySpan<long> StructureSignature => structureSignature;
}

/// <summary>
/// Records both a generation and a recognition generation. Unlike the stamp and the recognition
/// lease, its accepted frame is non-nullable.
/// </summary>
internal sealed class NormalPageAcceptedSourceFrameClaim
{
    internal NormalPageAcceptedSourceFrameClaim(
        NormalPageFrameTranslationModule owner,
        long generation,
        long recognitionGeneration,
        NormalPageAcceptedSourceFrame acceptedFrame)
    {
        Owner = owner;
        Generation = generation;
        RecognitionGeneration = recognitionGeneration;
        AcceptedFrame = acceptedFrame;
    }

    internal NormalPageFrameTranslationModule Owner { get; }

    internal long Generation { get; }

    internal long RecognitionGeneration { get; }

    internal NormalPageAcceptedSourceFrame AcceptedFrame { get; }

    internal bool Claimed { get; set; }
}

/// <summary>
/// Has no owner and no Claimed flag, so every value is fixed once it is built.
/// </summary>
internal sealed class NormalPageRecognitionLease
{
    internal NormalPageRecognitionLease(
        long sourceSequence,
        long recognitionEpoch,
        NormalPageAcceptedSourceFrame? acceptedFrame)
    {
        SourceSequence = sourceSequence;
        RecognitionEpoch = recognitionEpoch;
        AcceptedFrame = acceptedFrame;
    }

    internal long SourceSequence { get; }

    public long RecognitionEpoch { get; }

    public NormalPageAcceptedSourceFrame? AcceptedFrame { get; }
}

/// <summary>
/// Bundles a revision number with the recognized frame and the plan lease issued for it.
/// </summary>
internal sealed class NormalPageFrameObservation
{
    public NormalPageFrameObservation(
        long revision,
        NormalPageRecognizedFrame frame,
        NormalPagePlanLease planLease)
    {
        Revision = revision;
        Frame = frame;
        PlanLease = planLease;
    }

    public long Revision { get; }

    public NormalPageRecognizedFrame Frame { get; }

    internal NormalPagePlanLease PlanLease { get; }
}

/// <summary>
/// Snapshots what a translation plan was built from: the frame, its identity, the recognition lease
/// and which blocks were occupied.
/// </summary>
internal sealed class NormalPagePlanLease
{
    private readonly bool[] occupiedBlocks;

    public NormalPagePlanLease(
        NormalPageFrameTranslationModule owner,
        long revision,
        NormalPageRecognizedFrame frame,
        NormalPageRecognitionLease recognitionLease,
        ReadOnlySpan<bool> occupiedBlocks,
        bool validateSourceFreshness)
    {
        // The occupied-block flags are copied, so the lease keeps the layout it was given even if
        // the caller reuses its span.
        this.occupiedBlocks = occupiedBlocks.ToArray();
        Owner = owner;
        Revision = revision;
        Frame = frame;
        // Identity is read once here and stored. Later reads of FrameIdentity do not go back
        // through Frame.
        FrameIdentity = frame.Identity;
        RecognitionLease = recognitionLease;
        ValidateSourceFreshness = validateSourceFreshness;
    }

    internal NormalPageFrameTranslationModule Owner { get; }

    internal long Revision { get; }

    internal NormalPageRecognizedFrame Frame { get; }

    internal NormalPageFrameIdentity FrameIdentity { get; }

    internal NormalPageRecognitionLease RecognitionLease { get; }

    internal ReadOnlySpan<bool> OccupiedBlocks => occupiedBlocks;

    internal bool ValidateSourceFreshness { get; }

    /// <summary>
    /// These two values are read through RecognitionLease on every access instead of being copied
    /// at construction.
    /// </summary>
    internal long SourceSequence => RecognitionLease.SourceSequence;

    internal long RecognitionEpoch => RecognitionLease.RecognitionEpoch;
}

/// <summary>
/// Pairs an owner and generation with a snapshot of the plan. The settable members below record how
/// a drain of UI work ended.
/// </summary>
internal sealed class NormalPageUiDrainLease
{
    internal NormalPageUiDrainLease(
        NormalPageFrameTranslationModule owner,
        long generation,
        NormalPageFrameTranslationPlan planSnapshot)
    {
        Owner = owner;
        Generation = generation;
        PlanSnapshot = planSnapshot;
    }

    internal NormalPageFrameTranslationModule Owner { get; }

    internal long Generation { get; }

    internal NormalPageFrameTranslationPlan PlanSnapshot { get; }

    /// <summary>
    /// All of these start at their defaults (false, zero, null or the enum's default) until outside
    /// code sets them.
    /// </summary>
    internal bool Drained { get; set; }

    internal NormalPageUiCommitKind CommitKind { get; set; }

    internal long CommitSequence { get; set; }

    internal NormalPageUiCommit DrainedCommit { get; set; }

    internal bool CommitAuthorized { get; set; }

    internal bool CommitApplied { get; set; }
}

/// <summary>
/// InvalidationGeneration and VisibleDisplayVersion default to -1 and FreshClear to null. Only the
/// FilterStale and Hide factories set them.
/// </summary>
internal sealed record NormalPageUiCommit(
    NormalPageUiCommitKind Kind,
    long Sequence,
    IReadOnlyList<TextRect> DisplayTexts,
    NormalPageFrameTranslationPlan Plan,
    NormalPageVisualBaseline VisualBaseline,
    bool ClearDisplay,
    NormalPageDisplayQuality Quality = default,
    long InvalidationGeneration = -1,
    NormalPageFreshClear FreshClear = null,
    long VisibleDisplayVersion = -1)
{
    /// <summary>
    /// One shared instance with sequence 0, no texts, a null plan and baseline, and ClearDisplay
    /// false.
    /// </summary>
    public static NormalPageUiCommit None { get; } = new(
        NormalPageUiCommitKind.None,
        0,
        Array.Empty<TextRect>(),
        null,
        null,
        false);

    /// <summary>
    /// The null-conditional gives null for commits that carry no plan, such as None, Hide and
    /// FilterStale.
    /// </summary>
    internal NormalPagePlanLease PlanLease => Plan?.Lease;

    /// <summary>
    /// Carries no texts, plan or baseline, so only the clear flag and the optional fresh-clear
    /// payload describe what to do.
    /// </summary>
    internal static NormalPageUiCommit Hide(
        long sequence,
        bool clearDisplay,
        NormalPageFreshClear freshClear = null) =>
        new(
            NormalPageUiCommitKind.Hide,
            sequence,
            Array.Empty<TextRect>(),
            null,
            null,
            clearDisplay,
            FreshClear: freshClear);

    /// <summary>
    /// Copies texts, plan and baseline from the result and works out Quality from that same result.
    /// ClearDisplay is always false here.
    /// </summary>
    internal static NormalPageUiCommit Publish(
        long sequence,
        NormalPageFrameTranslationResult result) =>
        new(
            NormalPageUiCommitKind.Publish,
            sequence,
            result.DisplayTexts,
            result.Plan,
            result.VisualBaseline,
            false,
            NormalPageDisplayArbiter.ComputeQuality(result));

    /// <summary>
    /// Carries only the surviving texts with their quality and version numbers. Plan and baseline
    /// stay null.
    /// </summary>
    internal static NormalPageUiCommit FilterStale(
        long sequence,
        IReadOnlyList<TextRect> freshTexts,
        NormalPageDisplayQuality quality,
        long invalidationGeneration,
        long visibleDisplayVersion) =>
        new(
            NormalPageUiCommitKind.FilterStale,
            sequence,
            freshTexts,
            null,
            null,
            false,
            quality,
            invalidationGeneration,
            VisibleDisplayVersion: visibleDisplayVersion);
}

/// <summary>
/// Like NormalPageUiCommit, but it holds the whole translation result instead of its unpacked
/// parts.
/// </summary>
internal sealed record NormalPageUiCommand(
    NormalPageUiCommandKind Kind,
    long Sequence,
    bool HideDisplay,
    bool ClearDisplay,
    NormalPageFrameTranslationResult Result,
    IReadOnlyList<TextRect> FreshTexts = null,
    long InvalidationGeneration = -1,
    NormalPageFreshClear FreshClear = null,
    long VisibleDisplayVersion = -1)
{
    /// <summary>
    /// Leaves Result null and passes the fresh texts along with both version numbers. Neither flag
    /// is set.
    /// </summary>
    internal static NormalPageUiCommand FilterStale(
        long sequence,
        IReadOnlyList<TextRect> freshTexts,
        long invalidationGeneration,
        long visibleDisplayVersion) =>
        new(
            NormalPageUiCommandKind.FilterStale,
            sequence,
            HideDisplay: false,
            ClearDisplay: false,
            null,
            freshTexts,
            invalidationGeneration,
            VisibleDisplayVersion: visibleDisplayVersion);

    /// <summary>
    /// Sets only the result. FreshTexts, FreshClear and both version numbers keep their defaults.
    /// </summary>
    internal static NormalPageUiCommand Publish(
        long sequence,
        NormalPageFrameTranslationResult result) =>
        new(
            NormalPageUiCommandKind.Publish,
            sequence,
            HideDisplay: false,
            ClearDisplay: false,
            result);

    /// <summary>
    /// Uses the Invalidate kind with both hide and clear set. It differs from a plain Invalidate
    /// only by carrying the fresh-clear payload.
    /// </summary>
    internal static NormalPageUiCommand CreateFreshClear(
        long sequence,
        NormalPageFreshClear freshClear) =>
        new(
            NormalPageUiCommandKind.Invalidate,
            sequence,
            HideDisplay: true,
            ClearDisplay: true,
            Result: null,
            FreshTexts: null,
            FreshClear: freshClear);

    /// <summary>
    /// ClearDisplay defaults to false, so a caller that passes only a sequence and a hide flag
    /// leaves the display contents in place.
    /// </summary>
    internal static NormalPageUiCommand Invalidate(
        long sequence,
        bool hideDisplay,
        bool clearDisplay = false) =>
        new(NormalPageUiCommandKind.Invalidate, sequence, hideDisplay, clearDisplay, null);
}
