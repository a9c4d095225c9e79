/*
 * Tracks page scrolling from a stream of numbered frames and hands out one recognition permit at a
 * time once motion has gone quiet. ObserveFrame moves the tracker between Stable, Scrolling and
 * Settling. Each call returns a snapshot of the state, the generation and the latest accepted
 * sequence, plus flags telling the caller what to hide, invalidate, defer or recognize. The
 * generation rises on Reset, on a frame size change and at the start of a scroll, and leases carry
 * it so that work begun under an older generation cannot complete. A recognition runs as acquire,
 * then complete or abandon, each step under the tracker's lock. The publication lease releases a
 * recognition lease to its owner at most once, and the commit effects apply their result through a
 * callback that finishes at most once.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using TransLens;

namespace TransLens.Modules.Main;

/// <summary>
/// Returned by every ObserveFrame call. Generation and LatestAcceptedFrameSequence are the pair a
/// caller passes back to TryAcquireRecognitionPermit, which refuses any other pair.
/// </summary>
internal readonly record struct NormalPageScrollMotionDecision(
    NormalPageScrollMotionState State,
    bool ShouldHideOverlay,
    bool ShouldInvalidateWork,
    bool CanApplyViewportTranslation,
    bool ShouldDeferRecognition,
    bool ShouldRecognizeLatestFrame,
    int VerticalOffsetPixels,
    long Generation,
    long LatestAcceptedFrameSequence);

/// <summary>
/// settleMilliseconds is the quiet time that must pass after the last trusted motion before the
/// state returns to Stable. It is compared directly against differences of the frame timestamps, so
/// it uses the same units.
/// </summary>
internal sealed class NormalPageScrollMotionTracker(int settleMilliseconds)
{
    /// <summary>
    /// Zero or negative settle times are rejected at construction.
    /// </summary>
    private readonly int settleMilliseconds = settleMilliseconds > 0
        ? settleMilliseconds
        : throw new ArgumentOutOfRangeException(nameof(settleMilliseconds));
    /// <summary>
    /// Guards every mutable field below. Each public method takes it, and the private helpers run
    /// only while it is already held.
    /// </summary>
    private readonly object sync = new();

    private NormalPageScrollMotionState state = NormalPageScrollMotionState.Stable;
    /// <summary>
    /// False after construction or Reset. While false, sequence ordering is not checked and any
    /// sequence is accepted as new.
    /// </summary>
    private bool hasFrameGeometry;
    private int imageWidth;
    private int imageHeight;
    private long generation;
    private long lastMotionTimestamp;
    /// <summary>
    /// Highest sequence taken as new. A permit can be acquired only for exactly this sequence.
    /// </summary>
    private long latestAcceptedFrameSequence;
    private NormalPageScrollRecognitionPermitState recognitionPermitState;
    /// <summary>
    /// The single outstanding lease. Completion and abandonment compare against it by reference, so
    /// a lease from another acquisition is refused.
    /// </summary>
    private NormalPageScrollRecognitionLease? activeRecognitionPermit;

    public void Reset()
    {
        lock (sync)
        {
            // Bumping the generation makes every lease and decision issued before the reset stale.
            // The checked context makes overflow throw instead of wrapping back onto an older
            // generation.
            generation = checked(generation + 1);
            state = NormalPageScrollMotionState.Stable;
            hasFrameGeometry = false;
            imageWidth = 0;
            imageHeight = 0;
            lastMotionTimestamp = 0;
            latestAcceptedFrameSequence = 0;
            // With the permit at None, still frames after a reset do not request recognition. A
            // request appears only after a size change or once a scroll settles.
            recognitionPermitState = NormalPageScrollRecognitionPermitState.None;
            activeRecognitionPermit = null;
        }
    }

    /// <summary>
    /// Grants a lease only while all four hold: the page is stable, a recognition is pending, and
    /// the caller names both the latest accepted sequence and the current generation, as found in
    /// the most recent decision. A superseded frame or a scroll that started in between makes it
    /// fail with a null lease. The generation parameter shadows the field, so the field is read
    /// through this.
    /// </summary>
    public bool TryAcquireRecognitionPermit(long sourceSequence, long generation,
        out NormalPageScrollRecognitionLease? lease)
    {
        lock (sync)
        {
            if (state != NormalPageScrollMotionState.Stable ||
                recognitionPermitState != NormalPageScrollRecognitionPermitState.Pending ||
                sourceSequence != latestAcceptedFrameSequence ||
                generation != this.generation)
            {
                lease = null;
                return false;
            }

            lease = new NormalPageScrollRecognitionLease(
                this,
                sourceSequence,
                generation);
            // Moving to InFlight blocks a second acquisition until this lease is completed or
            // abandoned.
            activeRecognitionPermit = lease;
            recognitionPermitState = NormalPageScrollRecognitionPermitState.InFlight;
            return true;
        }
    }

    /// <summary>
    /// Finishes the active lease and clears the request, so the same frame is not offered for
    /// recognition again. It returns false and changes nothing in any of these cases: motion
    /// resumed, a size change or reset bumped the generation, or another lease replaced this one.
    /// </summary>
    public bool TryCompleteRecognition(NormalPageScrollRecognitionLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);

        lock (sync)
        {
            if (state != NormalPageScrollMotionState.Stable ||
                recognitionPermitState != NormalPageScrollRecognitionPermitState.InFlight ||
                !ReferenceEquals(activeRecognitionPermit, lease) ||
                !ReferenceEquals(lease.Owner, this) ||
                lease.Generation != generation)
            {
                return false;
            }

            activeRecognitionPermit = null;
            recognitionPermitState = NormalPageScrollRecognitionPermitState.None;
            return true;
        }
    }

    /// <summary>
    /// Releases the active lease without a result. Unlike completion, it does not require a stable
    /// state. The request goes back to Pending only if the page is still stable in the same
    /// generation, so the frame can be retried; otherwise nothing is pending.
    /// </summary>
    public bool TryAbandonRecognition(NormalPageScrollRecognitionLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);

        lock (sync)
        {
            if (recognitionPermitState != NormalPageScrollRecognitionPermitState.InFlight ||
                !ReferenceEquals(activeRecognitionPermit, lease) ||
                !ReferenceEquals(lease.Owner, this))
            {
                return false;
            }

            activeRecognitionPermit = null;
            recognitionPermitState = state == NormalPageScrollMotionState.Stable &&
                                     lease.Generation == generation
                ? NormalPageScrollRecognitionPermitState.Pending
                : NormalPageScrollRecognitionPermitState.None;
            return true;
        }
    }

    /// <summary>
    /// Acquires and immediately completes a permit, consuming the pending request for that sequence
    /// and generation without keeping a lease. It returns false if either step fails.
    /// </summary>
    public bool TryAcknowledgeRecognitionStarted(long sourceSequence, long generation) =>
        TryAcquireRecognitionPermit(sourceSequence, generation, out var lease) &&
        TryCompleteRecognition(lease!);

    /// <summary>
    /// observedAtTimestamp lets settling be judged at a later time than the frame was accepted;
    /// when it is null, the accepted timestamp is used.
    /// </summary>
    public NormalPageScrollMotionDecision ObserveFrame(long sourceSequence, long acceptedTimestamp,
        int imageWidth, int imageHeight, bool isTrustedGlobalVerticalMotion, int verticalOffsetPixels,
        long? observedAtTimestamp = null)
    {
        lock (sync)
        {
            return ObserveFrameLocked(
                sourceSequence,
                acceptedTimestamp,
                imageWidth,
                imageHeight,
                isTrustedGlobalVerticalMotion,
                verticalOffsetPixels,
                observedAtTimestamp);
        }
    }

    private NormalPageScrollMotionDecision ObserveFrameLocked(long sourceSequence,
        long acceptedTimestamp, int imageWidth, int imageHeight, bool isTrustedGlobalVerticalMotion,
        int verticalOffsetPixels, long? observedAtTimestamp)
    {
        // Settling is measured at the observation time, while motion is recorded at the accepted
        // time further down.
        long observationTimestamp = observedAtTimestamp ?? acceptedTimestamp;
        // An older frame changes nothing. It reports the current state and keeps recognition
        // deferred while the page is not stable.
        if (hasFrameGeometry && sourceSequence < latestAcceptedFrameSequence)
        {
            return Snapshot(
                shouldDeferRecognition: state != NormalPageScrollMotionState.Stable);
        }

        // Re-observing the latest frame advances only the settle clock, so settling can finish
        // without a new frame arriving.
        if (hasFrameGeometry && sourceSequence == latestAcceptedFrameSequence)
        {
            return AdvanceSettle(observationTimestamp);
        }

        latestAcceptedFrameSequence = sourceSequence;
        // A size change skips the motion check for this frame. It starts a new generation, goes
        // straight to Stable with a pending recognition, and tells the caller to hide the overlay,
        // drop in-flight work and recognize the new frame.
        if (hasFrameGeometry && (imageWidth != this.imageWidth ||
                                 imageHeight != this.imageHeight))
        {
            generation = checked(generation + 1);
            state = NormalPageScrollMotionState.Stable;
            this.imageWidth = imageWidth;
            this.imageHeight = imageHeight;
            lastMotionTimestamp = 0;
            recognitionPermitState = NormalPageScrollRecognitionPermitState.Pending;
            activeRecognitionPermit = null;
            return Snapshot(
                shouldHideOverlay: true,
                shouldInvalidateWork: true,
                shouldRecognizeLatestFrame: true);
        }

        hasFrameGeometry = true;
        this.imageWidth = imageWidth;
        this.imageHeight = imageHeight;

        // Only trusted motion starts or extends a scroll; other new frames fall through to
        // settling.
        if (isTrustedGlobalVerticalMotion)
        {
            // Only the first moving frame of a scroll bumps the generation and asks to hide and
            // invalidate. Later moving frames just push back the start of the quiet period.
            bool scrollStarted = state == NormalPageScrollMotionState.Stable;
            if (scrollStarted)
            {
                generation = checked(generation + 1);
            }

            lastMotionTimestamp = acceptedTimestamp;
            // Any pending or in-flight permit is withdrawn. An in-flight lease then fails to
            // complete, though it can still be abandoned.
            recognitionPermitState = NormalPageScrollRecognitionPermitState.None;
            activeRecognitionPermit = null;
            state = NormalPageScrollMotionState.Scrolling;
            // A zero offset leaves nothing to translate by, so translation is allowed only for a
            // nonzero offset.
            return Snapshot(
                shouldHideOverlay: scrollStarted,
                shouldInvalidateWork: scrollStarted,
                canApplyViewportTranslation: verticalOffsetPixels != 0,
                shouldDeferRecognition: true,
                verticalOffsetPixels: verticalOffsetPixels);
        }

        return AdvanceSettle(observationTimestamp);
    }

    /// <summary>
    /// With settleMilliseconds at 300 and the last motion at 1000, an observation at 1250 leaves
    /// the tracker Settling and deferred. One at 1300 or later returns it to Stable with a pending
    /// recognition. Once Stable, it only reports whether a recognition is still pending.
    /// </summary>
    private NormalPageScrollMotionDecision AdvanceSettle(long observationTimestamp)
    {
        if (state != NormalPageScrollMotionState.Stable)
        {
            bool quietPeriodCompleted =
                observationTimestamp - lastMotionTimestamp >= settleMilliseconds;
            if (quietPeriodCompleted)
            {
                state = NormalPageScrollMotionState.Stable;
                recognitionPermitState = NormalPageScrollRecognitionPermitState.Pending;
                activeRecognitionPermit = null;
                return Snapshot(shouldRecognizeLatestFrame: true);
            }

            state = NormalPageScrollMotionState.Settling;
            return Snapshot(shouldDeferRecognition: true);
        }

        return Snapshot(shouldRecognizeLatestFrame: recognitionPermitState ==
            NormalPageScrollRecognitionPermitState.Pending);
    }

    /// <summary>
    /// Reads state, generation and latest sequence as they stand when it runs, so callers build it
    /// after their changes. All flags default to false and the offset to zero.
    /// </summary>
    private NormalPageScrollMotionDecision Snapshot(
        bool shouldHideOverlay = false,
        bool shouldInvalidateWork = false,
        bool canApplyViewportTranslation = false,
        bool shouldDeferRecognition = false,
        bool shouldRecognizeLatestFrame = false,
        int verticalOffsetPixels = 0) =>
        new(
            state,
            shouldHideOverlay,
            shouldInvalidateWork,
            canApplyViewportTranslation,
            shouldDeferRecognition,
            shouldRecognizeLatestFrame,
            verticalOffsetPixels,
            generation,
            latestAcceptedFrameSequence);
}

/// <summary>
/// Token handed out by TryAcquireRecognitionPermit. The tracker compares it by reference, so a new
/// lease with equal values does not stand in for the issued one.
/// </summary>
internal sealed class NormalPageScrollRecognitionLease
{
    internal NormalPageScrollRecognitionLease(NormalPageScrollMotionTracker owner,
        long sourceSequence, long generation)
    {
        Owner = owner;
        SourceSequence = sourceSequence;
        Generation = generation;
    }

    /// <summary>
    /// Lets the tracker refuse a lease issued by a different tracker.
    /// </summary>
    internal NormalPageScrollMotionTracker Owner { get; }
    public long SourceSequence { get; }
    public long Generation { get; }
}

/// <summary>
/// Wraps a recognition lease so it is released to the owner at most once, whichever of TryComplete
/// or TryAbandon runs first.
/// </summary>
internal sealed class NormalPageScrollRecognitionPublicationLease
{
    private readonly NormalPageScrollCoordinator owner;
    private readonly NormalPageScrollRecognitionLease recognitionLease;
    private readonly object sync = new();
    private bool completed;
    private bool released;

    public NormalPageScrollRecognitionPublicationLease(
        NormalPageScrollCoordinator owner,
        NormalPageScrollRecognitionLease recognitionLease)
    {
        this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
        this.recognitionLease = recognitionLease ??
                                throw new ArgumentNullException(nameof(recognitionLease));
    }

    public long SourceSequence => recognitionLease.SourceSequence;
    public long Generation => recognitionLease.Generation;

    /// <summary>
    /// Tries to complete on the owner and, if that fails, abandons so the lease is not left in
    /// flight. After the first release, the cached outcome is returned without calling the owner
    /// again.
    /// </summary>
    public bool TryComplete()
    {
        lock (sync)
        {
            if (released)
            {
                return completed;
            }

            completed = owner.TryCompleteRecognition(recognitionLease);
            if (!completed)
            {
                owner.TryAbandonRecognition(recognitionLease);
            }
            released = true;
            return completed;
        }
    }

    /// <summary>
    /// Returns false once released, including after a successful TryComplete. Otherwise it abandons
    /// on the owner and reports whether the owner accepted. The lease counts as released even when
    /// the owner refuses.
    /// </summary>
    public bool TryAbandon()
    {
        lock (sync)
        {
            if (released)
            {
                return false;
            }

            bool abandoned = owner.TryAbandonRecognition(recognitionLease);
            released = true;
            return abandoned;
        }
    }
}

/// <summary>
/// Holds the values produced by one recognition and applies them through a caller-supplied action
/// until one application finishes.
/// </summary>
internal sealed class NormalPageRecognitionCommitEffects
{
    private readonly long[]? blockSignature;
    private readonly int[]? immunityChangedBlocks;
    private readonly object sync = new();
    private bool committed;

    public NormalPageRecognitionCommitEffects(
        long? frameHash,
        ReadOnlySpan<long> blockSignature,
        IReadOnlyCollection<int>? immunityChangedBlocks,
        bool slotsEquivalent,
        long recognitionTimestamp)
    {
        FrameHash = frameHash;
        // The span is copied so the values outlive the caller's buffer. An empty span is stored as
        // null, which BlockSignature turns back into an empty span.
        this.blockSignature = blockSignature.IsEmpty
            ? null
            : blockSignature.ToArray();
        // Copied as well; null stays null.
        this.immunityChangedBlocks = immunityChangedBlocks?.ToArray();
        SlotsEquivalent = slotsEquivalent;
        RecognitionTimestamp = recognitionTimestamp;
    }

    public long? FrameHash { get; }
    public ReadOnlySpan<long> BlockSignature => blockSignature;
    public IReadOnlyCollection<int>? ImmunityChangedBlocks => immunityChangedBlocks;
    public bool SlotsEquivalent { get; }
    public long RecognitionTimestamp { get; }

    public bool IsCommitted
    {
        get
        {
            lock (sync)
            {
                return committed;
            }
        }
    }

    /// <summary>
    /// The action runs inside the lock, so concurrent callers wait and only one of them runs it.
    /// committed is set only after the action returns, so if the action throws, a later call runs
    /// it again. Every call that returns reports true, whether this call committed or an earlier
    /// one did.
    /// </summary>
    public bool CommitOnce(Action<NormalPageRecognitionCommitEffects> commit)
    {
        ArgumentNullException.ThrowIfNull(commit);
        lock (sync)
        {
            if (committed)
            {
                return true;
            }
            commit(this);
            committed = true;
            return true;
        }
    }
}

/// <summary>
/// Pairs a frame's displacement estimate with the tracker's decision for that frame.
/// </summary>
internal readonly record struct NormalPageScrollObservation(
    VerticalFrameDisplacementEstimate Estimate,
    NormalPageScrollMotionDecision Decision);
