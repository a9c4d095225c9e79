/*
 * Runs one normal-page translation pipeline under a single lock by handing out tokens stage by
 * stage: a capture lease becomes an accepted source frame, a frame, stamp or claim starts a
 * recognition lease, an observed recognition yields a revisioned plan lease, and plans are then
 * prepared, activated for the UI and fed results. Results, filters and invalidations go into a
 * bounded UI command queue. One drain lease at a time folds that queue into a single commit, which
 * callers then authorize or apply through a callback and finalize, in that order. Capture and
 * recognition generations, source sequence, revision, drain and invalidation generations and the
 * visible display version only ever increase, so tokens issued before a bump fail their next
 * check. Reset, Close and the invalidate methods bump these counters and queue hides.
 */
using System.Diagnostics.CodeAnalysis;
using TransLens.Modules.Reflow;
using TransLens.Modules.Translate;

namespace TransLens.Modules.Main;

internal sealed class NormalPageFrameTranslationModule
{
    /// <summary>
    /// Queue bound: when the queue already holds this many commands and a new one cannot be merged
    /// or coalesced, FailClosedUiQueueLocked empties the queue and leaves a single hide-and-clear
    /// invalidate in its place.
    /// </summary>
    private const int MaxPendingUiCommandCount = 64;
    /// <summary>
    /// Every field below is read and written only inside lock(sync). The caller callbacks
    /// (authorize, applyFilter, publish, clear) also run inside this lock, so they must not call
    /// back into this module from another thread and wait on it.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Ordered UI commands waiting for a drain. A new Publish replaces a trailing Publish, a new
    /// FilterStale replaces a trailing FilterStale, and consecutive invalidates merge, so the list
    /// holds at most one of each run.
    /// </summary>
    private readonly List<NormalPageUiCommand> pendingUiCommands = [];

    /// <summary>
    /// Set by Reset and cleared by Close; while false, capture, accept, stamp and claim calls are
    /// refused and CanUseLeaseLocked rejects every plan lease.
    /// </summary>
    private bool active = true;
    /// <summary>
    /// Bumped only by InvalidateCaptureLocked (Reset and Close). Capture leases, accepted frames
    /// and claims carry the value they were created under and are rejected once it moves.
    /// </summary>
    private long captureGeneration;
    /// <summary>
    /// Bumped by InvalidateWorkLocked, which also runs when a new recognition begins; stamps and
    /// claims created under an older value can no longer start recognition.
    /// </summary>
    private long recognitionGeneration;
    /// <summary>
    /// Newest capture lease number; only the lease whose sequence equals it can be accepted, so
    /// starting a second capture voids the first.
    /// </summary>
    private long latestCaptureSequence;
    /// <summary>
    /// Newest source stamp number, taken by every stamp and by TryBeginRecognition with an accepted
    /// frame. A stamp can begin recognition and a recognition lease can be observed only while
    /// their sequence still equals this value.
    /// </summary>
    private long latestSourceSequence;
    /// <summary>
    /// Plan leases are usable only while their revision equals this. Example: an observation takes
    /// revision 5; a later InvalidateWorkLocked moves it to 6 and that plan lease fails
    /// CanUseLeaseLocked from then on.
    /// </summary>
    private long currentRevision;
    /// <summary>
    /// Most recent accepted frame with signatures; frame-based stamp, claim and recognition calls
    /// require the exact object held here. Set to null by a signature-less accept and by capture
    /// invalidation.
    /// </summary>
    private NormalPageAcceptedSourceFrame? latestAcceptedSourceFrame;
    /// <summary>
    /// Accepted frame behind the recognition currently running, read by HasActiveWorkSourceChanged;
    /// null for work started without a frame and after any work invalidation.
    /// </summary>
    private NormalPageAcceptedSourceFrame? activeWorkSourceFrame;
    /// <summary>
    /// The one recognition lease allowed to observe; cleared when it observes successfully and on
    /// work invalidation.
    /// </summary>
    private NormalPageRecognitionLease? latestRecognition;
    /// <summary>
    /// The one plan lease CanUseLeaseLocked accepts; each successful observation replaces it.
    /// </summary>
    private NormalPagePlanLease? currentPlanLease;
    /// <summary>
    /// Plan chosen by TryPreparePlan. Results, authorization and publish all require their plan to
    /// still be this object.
    /// </summary>
    private NormalPageFrameTranslationPlan? currentPreparedPlan;
    /// <summary>
    /// Plan whose results may reach the screen, valid only together with uiEnabled; the drain
    /// checks it for every queued result.
    /// </summary>
    private NormalPageFrameTranslationPlan? activeUiPlan;
    /// <summary>
    /// At most one drain lease exists at a time; methods taking a drain lease refuse any lease that
    /// is not this object.
    /// </summary>
    private NormalPageUiDrainLease? activeUiDrain;
    /// <summary>
    /// Every enqueue attempt takes the next number here, including attempts that merge, coalesce or
    /// fail closed, so sequences in the queue increase but may skip values.
    /// </summary>
    private long uiCommandSequence;
    /// <summary>
    /// Bumped for each new drain lease and by the legacy fallback; TryDrainUi rejects a lease whose
    /// generation differs.
    /// </summary>
    private long uiDrainGeneration;
    /// <summary>
    /// Advanced whenever a hiding or clearing invalidate, a fresh clear, a fail-closed reset or a
    /// legacy fallback happens. FilterStale commands record the value at creation and are rejected
    /// at apply or finalize once it has moved.
    /// </summary>
    private long uiInvalidationGeneration;
    /// <summary>
    /// When true, observations queue non-hiding invalidates and queued results for activeUiPlan can
    /// be drained into a publish.
    /// </summary>
    private bool uiEnabled;
    private bool closed;
    /// <summary>
    /// Whether a frame-owned publish is believed to be on screen. Together with shownDisplay it
    /// decides whether TryEnqueueResult runs display arbitration.
    /// </summary>
    private bool displayCurrentlyShown;
    private IReadOnlyList<TextRect>? shownDisplay;
    /// <summary>
    /// Quality of shownDisplay as computed by NormalPageDisplayArbiter when that result was
    /// enqueued; incoming results are compared against it, and filter commits carry it.
    /// </summary>
    private NormalPageDisplayQuality shownQuality;
    /// <summary>
    /// Private copy of what is on screen from either path, frame-owned publish or legacy note; null
    /// when nothing is visible. It is the input to local stale filtering.
    /// </summary>
    private IReadOnlyList<TextRect>? visibleDisplay;
    /// <summary>
    /// Bumped on every ReplaceVisibleDisplayLocked call, even null to null, so a FilterStale
    /// command built against an older snapshot can be detected.
    /// </summary>
    private long visibleDisplayVersion;
    /// <summary>
    /// Display that was shown before the current one; a new result equivalent to it is counted as
    /// superseded instead of being published.
    /// </summary>
    private IReadOnlyList<TextRect>? previousShownDisplay;
    /// <summary>
    /// Count of results that TryEnqueueResult accepted but dropped because arbitration or the
    /// previous-display check rejected them.
    /// </summary>
    private long supersededResultCount;

    /// <summary>
    /// Private so instances come only from CreateForScenario.
    /// </summary>
    private NormalPageFrameTranslationModule()
    {
    }

    internal int PendingUiCommandCount
    {
        get
        {
            lock (sync)
            {
                return pendingUiCommands.Count;
            }
        }
    }

    internal long SupersededResultCount
    {
        get
        {
            lock (sync)
            {
                return supersededResultCount;
            }
        }
    }

    /// <summary>
    /// True only while a frame-owned publish is marked shown and its display snapshot is still
    /// retained; hides and capture invalidation clear one or both.
    /// </summary>
    internal bool HasShownDisplaySnapshot
    {
        get
        {
            lock (sync)
            {
                return displayCurrentlyShown && shownDisplay is not null;
            }
        }
    }

    /// <summary>
    /// Returns null for every scenario other than NormalPage, so callers treat null as "this module
    /// does not apply".
    /// </summary>
    public static NormalPageFrameTranslationModule? CreateForScenario(
        TranslationScenario scenario)
    {
        return scenario == TranslationScenario.NormalPage
            ? new NormalPageFrameTranslationModule()
            : null;
    }

    /// <summary>
    /// Issues a stamp with no accepted frame. Taking a new source sequence means any earlier
    /// unclaimed stamp can no longer begin recognition.
    /// </summary>
    public bool TryStampSourceFrame(
        long recognitionEpoch,
        out NormalPageSourceFrameStamp? stamp)
    {
        lock (sync)
        {
            if (closed || !active)
            {
                stamp = null;
                return false;
            }

            // checked makes overflow throw OverflowException rather than wrap around, so sequence
            // equality checks cannot match an old number again.
            var sourceSequence = checked(latestSourceSequence + 1);
            latestSourceSequence = sourceSequence;
            stamp = new NormalPageSourceFrameStamp(
                this,
                recognitionGeneration,
                sourceSequence,
                recognitionEpoch);
            return true;
        }
    }

    /// <summary>
    /// Stamp bound to an accepted frame; the frame must belong to this module, come from the
    /// current capture generation and still be the latest accepted frame.
    /// </summary>
    public bool TryStampSourceFrame(
        NormalPageAcceptedSourceFrame acceptedFrame,
        long recognitionEpoch,
        out NormalPageSourceFrameStamp? stamp)
    {
        ArgumentNullException.ThrowIfNull(acceptedFrame);

        lock (sync)
        {
            if (closed
                || !active
                || !ReferenceEquals(acceptedFrame.Owner, this)
                || acceptedFrame.Generation != captureGeneration
                || !ReferenceEquals(latestAcceptedSourceFrame, acceptedFrame))
            {
                stamp = null;
                return false;
            }

            var sourceSequence = checked(latestSourceSequence + 1);
            latestSourceSequence = sourceSequence;
            stamp = new NormalPageSourceFrameStamp(
                this,
                recognitionGeneration,
                sourceSequence,
                recognitionEpoch,
                acceptedFrame);
            return true;
        }
    }

    /// <summary>
    /// Claims the latest accepted frame without taking a source sequence. The claim records both
    /// generations and can later be turned into a stamp once through the claim overload.
    /// </summary>
    public bool TryClaimAcceptedSourceFrame(
        NormalPageAcceptedSourceFrame acceptedFrame,
        out NormalPageAcceptedSourceFrameClaim? claim)
    {
        ArgumentNullException.ThrowIfNull(acceptedFrame);

        lock (sync)
        {
            if (closed
                || !active
                || !ReferenceEquals(acceptedFrame.Owner, this)
                || acceptedFrame.Generation != captureGeneration
                || !ReferenceEquals(latestAcceptedSourceFrame, acceptedFrame))
            {
                claim = null;
                return false;
            }

            claim = new NormalPageAcceptedSourceFrameClaim(
                this,
                captureGeneration,
                recognitionGeneration,
                acceptedFrame);
            return true;
        }
    }

    /// <summary>
    /// Unlike the frame overload, this does not require the claimed frame to still be the latest
    /// accepted one. A claim survives newer accepts within the same capture generation but fails
    /// after any capture or work invalidation, or a second use.
    /// </summary>
    public bool TryStampSourceFrame(
        NormalPageAcceptedSourceFrameClaim claim,
        long recognitionEpoch,
        out NormalPageSourceFrameStamp? stamp)
    {
        ArgumentNullException.ThrowIfNull(claim);

        lock (sync)
        {
            if (closed
                || !active
                || !ReferenceEquals(claim.Owner, this)
                || claim.Generation != captureGeneration
                || claim.RecognitionGeneration != recognitionGeneration
                || claim.AcceptedFrame.Generation != captureGeneration
                || claim.Claimed)
            {
                stamp = null;
                return false;
            }

            // Marked before the stamp is created so a repeated call with the same claim fails the
            // Claimed check.
            claim.Claimed = true;
            var sourceSequence = checked(latestSourceSequence + 1);
            latestSourceSequence = sourceSequence;
            stamp = new NormalPageSourceFrameStamp(
                this,
                recognitionGeneration,
                sourceSequence,
                recognitionEpoch,
                claim.AcceptedFrame);
            return true;
        }
    }

    /// <summary>
    /// The stamp must be the newest issued (sequence equal to latestSourceSequence), from the
    /// current recognition generation, unclaimed, and any frame it carries must be from the current
    /// capture generation.
    /// </summary>
    public bool TryBeginRecognition(
        NormalPageSourceFrameStamp sourceStamp,
        out NormalPageRecognitionLease? lease)
    {
        ArgumentNullException.ThrowIfNull(sourceStamp);

        lock (sync)
        {
            if (closed
                || !ReferenceEquals(sourceStamp.Owner, this)
                || sourceStamp.Generation != recognitionGeneration
                || sourceStamp.Sequence != latestSourceSequence
                || (sourceStamp.AcceptedFrame is not null
                    && sourceStamp.AcceptedFrame.Generation != captureGeneration)
                || sourceStamp.Claimed)
            {
                lease = null;
                return false;
            }

            // Claimed is set before starting so the same stamp cannot start a second recognition.
            sourceStamp.Claimed = true;
            return BeginRecognitionLocked(
                sourceStamp.Sequence,
                sourceStamp.RecognitionEpoch,
                sourceStamp.AcceptedFrame,
                out lease);
        }
    }

    /// <summary>
    /// Stamps and begins recognition in one step: it takes a new source sequence directly, voiding
    /// any stamp issued earlier.
    /// </summary>
    public bool TryBeginRecognition(
        NormalPageAcceptedSourceFrame acceptedFrame,
        long recognitionEpoch,
        out NormalPageRecognitionLease? lease)
    {
        ArgumentNullException.ThrowIfNull(acceptedFrame);

        lock (sync)
        {
            if (closed
                || !active
                || !ReferenceEquals(acceptedFrame.Owner, this)
                || acceptedFrame.Generation != captureGeneration
                || !ReferenceEquals(latestAcceptedSourceFrame, acceptedFrame))
            {
                lease = null;
                return false;
            }

            var sourceSequence = checked(latestSourceSequence + 1);
            latestSourceSequence = sourceSequence;
            return BeginRecognitionLocked(
                sourceSequence,
                recognitionEpoch,
                acceptedFrame,
                out lease);
        }
    }

    /// <summary>
    /// Starting recognition runs InvalidateLocked, which bumps the recognition generation and
    /// revision and drops the plan lease and prepared plan. So work from the previous screenshot
    /// becomes stale, and if the UI was on, a non-hiding invalidate is queued.
    /// </summary>
    private bool BeginRecognitionLocked(
        long sourceSequence,
        long recognitionEpoch,
        NormalPageAcceptedSourceFrame? acceptedFrame,
        out NormalPageRecognitionLease? lease)
    {
        // A newer screenshot owns the current visual revision until its work completes.
        InvalidateLocked(hideDisplay: false);
        lease = new NormalPageRecognitionLease(
            sourceSequence,
            recognitionEpoch,
            acceptedFrame);
        // Assigned after InvalidateLocked because InvalidateWorkLocked nulls both fields; in the
        // other order the new lease would be wiped at once.
        activeWorkSourceFrame = acceptedFrame;
        latestRecognition = lease;
        return true;
    }

    /// <summary>
    /// Returns false when the current work has no accepted frame, which includes work started from
    /// a frame-less stamp and the time after any work invalidation. Otherwise it returns what
    /// ShouldSuppress reports for the frame's structure signature against the current one.
    /// </summary>
    public bool HasActiveWorkSourceChanged(
        ReadOnlySpan<long> currentSignature,
        ReadOnlySpan<bool> occupiedBlocks)
    {
        lock (sync)
        {
            var acceptedFrame = activeWorkSourceFrame;
            return acceptedFrame is not null
                && OverlayTextBlockChangePolicy.ShouldSuppress(
                    acceptedFrame.StructureSignature,
                    currentSignature,
                    occupiedBlocks);
        }
    }

    /// <summary>
    /// Observes without occupied blocks and without source freshness validation, so the plan lease
    /// never rechecks the accepted source.
    /// </summary>
    public bool TryObserve(
        NormalPageRecognitionLease lease,
        NormalPageRecognizedFrame frame,
        out NormalPageFrameObservation? observation)
    {
        return TryObserveCore(
            lease,
            frame,
            ReadOnlySpan<bool>.Empty,
            validateAgainstLatestAcceptedFrame: false,
            out observation);
    }

    /// <summary>
    /// Observes with freshness validation: the observation fails if the latest accepted frame
    /// changed, and the plan lease keeps validating on every later use.
    /// </summary>
    public bool TryObserve(
        NormalPageRecognitionLease lease,
        NormalPageRecognizedFrame frame,
        ReadOnlySpan<bool> occupiedBlocks,
        out NormalPageFrameObservation? observation)
    {
        return TryObserveCore(
            lease,
            frame,
            occupiedBlocks,
            validateAgainstLatestAcceptedFrame: true,
            out observation);
    }

    /// <summary>
    /// The caller's source proof must name the lease's own accepted frame by sequence; a lease
    /// without an accepted frame fails. The freshness check against the latest accepted frame is
    /// then skipped.
    /// </summary>
    public bool TryObserveSourceValidated(
        NormalPageRecognitionLease lease,
        NormalPageRecognizedFrame frame,
        ReadOnlySpan<bool> occupiedBlocks,
        NormalPageSourceProof sourceProof,
        out NormalPageFrameObservation? observation)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(sourceProof);

        var acceptedFrame = lease.AcceptedFrame;
        // Read outside the lock; TryObserveCore repeats the lease checks under the lock.
        if (acceptedFrame is null
            || acceptedFrame.Sequence != sourceProof.SourceFrame.SourceSequence)
        {
            observation = null;
            return false;
        }

        return TryObserveCore(
            lease,
            frame,
            occupiedBlocks,
            validateAgainstLatestAcceptedFrame: false,
            out observation);
    }

    /// <summary>
    /// Succeeds only for the current recognition lease whose frame has the same epoch and
    /// references this very lease. On success the lease is consumed, a new revision and plan lease
    /// replace the old ones, and an enabled UI drops its active plan and queues a non-hiding
    /// invalidate.
    /// </summary>
    private bool TryObserveCore(
        NormalPageRecognitionLease lease,
        NormalPageRecognizedFrame frame,
        ReadOnlySpan<bool> occupiedBlocks,
        bool validateAgainstLatestAcceptedFrame,
        out NormalPageFrameObservation? observation)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(frame);

        lock (sync)
        {
            if (!CanObserveLocked(lease)
                || frame.RecognitionEpoch != lease.RecognitionEpoch
                || !ReferenceEquals(frame.SourceLease, lease)
                || (validateAgainstLatestAcceptedFrame
                    && RecognitionSourceChangedLocked(
                        lease,
                        occupiedBlocks,
                        frame.DisplayRegions.Count > 0)))
            {
                observation = null;
                return false;
            }

            // Clearing this makes a second observation with the same lease fail CanObserveLocked.
            latestRecognition = null;
            // Example: currentRevision 8 becomes 9; the observation and its plan lease both carry
            // 9, and any earlier plan lease carrying 8 stops validating.
            var revision = checked(currentRevision + 1);
            currentRevision = revision;
            var planLease = new NormalPagePlanLease(
                this,
                revision,
                frame,
                lease,
                occupiedBlocks,
                validateAgainstLatestAcceptedFrame);
            // Results of the old active plan no longer match the new revision, so the UI plan is
            // dropped while the display stays up until a new plan is activated.
            if (uiEnabled)
            {
                activeUiPlan = null;
                EnqueueUiInvalidationLocked(hideDisplay: false);
            }
            currentPlanLease = planLease;

            observation = new NormalPageFrameObservation(
                revision,
                frame,
                planLease);
            return true;
        }
    }

    private bool RecognitionSourceChangedLocked(
        NormalPageRecognitionLease lease,
        ReadOnlySpan<bool> occupiedBlocks,
        bool hasRecognizedText)
    {
        return AcceptedSourceChangedLocked(
            lease.AcceptedFrame,
            occupiedBlocks,
            hasRecognizedText);
    }

    /// <summary>
    /// Returns false when there is no source frame, no latest accepted frame, or the two are the
    /// same object. When the signatures are empty or any length differs from occupiedBlocks, only
    /// the presence of recognized text decides. Otherwise a change is a differing capture
    /// generation or any occupied-block change. Example: 16-block signatures with an 8-entry
    /// occupiedBlocks span report a change only if the frame recognized text.
    /// </summary>
    private bool AcceptedSourceChangedLocked(
        NormalPageAcceptedSourceFrame? sourceFrame,
        ReadOnlySpan<bool> occupiedBlocks,
        bool hasRecognizedText)
    {
        if (sourceFrame is null
            || latestAcceptedSourceFrame is not { } acceptedFrame
            || ReferenceEquals(sourceFrame, acceptedFrame))
        {
            return false;
        }

        if (sourceFrame.StructureSignature.Length == 0
            || sourceFrame.StructureSignature.Length != acceptedFrame.StructureSignature.Length
            || sourceFrame.StructureSignature.Length != occupiedBlocks.Length)
        {
            return hasRecognizedText;
        }

        return sourceFrame.Generation != acceptedFrame.Generation
            || OverlayTextBlockChangePolicy.HasAnyOccupiedChange(
                sourceFrame.StructureSignature,
                acceptedFrame.StructureSignature,
                occupiedBlocks);
    }

    /// <summary>
    /// Only leases created with validation recheck the source. Because CanUseLeaseLocked calls
    /// this, a later accepted frame that differs in occupied blocks makes such a plan unusable at
    /// its next check.
    /// </summary>
    private bool PlanSourceChangedLocked(NormalPagePlanLease lease)
    {
        return lease.ValidateSourceFreshness
            && AcceptedSourceChangedLocked(
                lease.RecognitionLease.AcceptedFrame,
                lease.OccupiedBlocks,
                lease.Frame.DisplayRegions.Count > 0);
    }

    /// <summary>
    /// Checks the observation, projects the plan without holding the lock, then checks again. Other
    /// threads can invalidate while TryProject runs, and the second check drops the created plan in
    /// that case.
    /// </summary>
    public bool TryCreateTranslationPlan(
        NormalPageFrameObservation observation,
        IReadOnlyList<SentenceReflowLayoutBinding> sourceBindings,
        IReadOnlyList<SentenceReflowTranslationPlan> legacyPlans,
        [NotNullWhen(true)] out NormalPageFrameTranslationPlan? plan)
    {
        ArgumentNullException.ThrowIfNull(observation);
        ArgumentNullException.ThrowIfNull(sourceBindings);
        ArgumentNullException.ThrowIfNull(legacyPlans);

        plan = null;
        lock (sync)
        {
            if (!CanUseObservationLocked(observation))
            {
                return false;
            }
        }

        if (!NormalPageFrameTranslationPlan.TryProject(
            observation,
            sourceBindings,
            legacyPlans,
            out var createdPlan))
        {
            return false;
        }

        lock (sync)
        {
            if (!CanUseObservationLocked(observation))
            {
                return false;
            }

            plan = createdPlan!;
            return true;
        }
    }

    /// <summary>
    /// Maps each failing stage to a status. The status is Stale when the observation or lease is no
    /// longer current, and Unavailable when it is still current but projection failed, the plan is
    /// incomplete or whole-frame ownership failed. A usable takeover plan yields Ready if it has
    /// work and Empty if not. The plan is returned only with Ready or Empty.
    /// </summary>
    public NormalPageTakeoverStatus PrepareTranslationTakeover(
        NormalPageFrameObservation observation,
        IReadOnlyList<SentenceReflowLayoutBinding> sourceBindings,
        IReadOnlyList<SentenceReflowTranslationPlan> legacyPlans,
        string scalarCachePrefix,
        [NotNullWhen(true)] out NormalPageFrameTranslationPlan? plan)
    {
        ArgumentNullException.ThrowIfNull(observation);
        ArgumentNullException.ThrowIfNull(sourceBindings);
        ArgumentNullException.ThrowIfNull(legacyPlans);
        ArgumentNullException.ThrowIfNull(scalarCachePrefix);

        plan = null;
        if (!TryCreateTranslationPlan(
                observation,
                sourceBindings,
                legacyPlans,
                out var sourcePlan))
        {
            // Rechecked under the lock to tell a stale observation from a projection that simply
            // could not be made.
            lock (sync)
            {
                return CanUseObservationLocked(observation)
                    ? NormalPageTakeoverStatus.Unavailable
                    : NormalPageTakeoverStatus.Stale;
            }
        }

        if (!sourcePlan.IsComplete)
        {
            lock (sync)
            {
                return CanUseLeaseLocked(sourcePlan.Lease)
                    ? NormalPageTakeoverStatus.Unavailable
                    : NormalPageTakeoverStatus.Stale;
            }
        }

        if (!NormalPageFrameTranslationPlan.TryOwnWholeFrame(
                sourcePlan,
                scalarCachePrefix,
                out var takeoverPlan))
        {
            lock (sync)
            {
                return CanUseLeaseLocked(sourcePlan.Lease)
                    ? NormalPageTakeoverStatus.Unavailable
                    : NormalPageTakeoverStatus.Stale;
            }
        }

        // The takeover plan's lease is checked last, since ownership was computed without the
        // lock.
        lock (sync)
        {
            if (!CanUseLeaseLocked(takeoverPlan.Lease))
            {
                return NormalPageTakeoverStatus.Stale;
            }

            plan = takeoverPlan;
            return takeoverPlan.HasWork
                ? NormalPageTakeoverStatus.Ready
                : NormalPageTakeoverStatus.Empty;
        }
    }

    /// <summary>
    /// Prepares a whole-frame plan with work whose lease is still current. If another plan holds
    /// the UI, a hide-and-clear is queued and the UI is disabled first. Preparation is refused if
    /// that queue attempt failed closed.
    /// </summary>
    public bool TryPreparePlan(NormalPageFrameTranslationPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        lock (sync)
        {
            if (!plan.OwnsWholeFrame
                || !plan.HasWork
                || !CanUseLeaseLocked(plan.Lease))
            {
                return false;
            }

            var activeUiPlan = this.activeUiPlan;
            if (activeUiPlan is not null && !ReferenceEquals(activeUiPlan, plan))
            {
                // On false, FailClosedUiQueueLocked has already disabled the UI and queued its own
                // hide-and-clear.
                if (!EnqueueUiInvalidationLocked(
                        hideDisplay: true,
                        clearDisplay: true))
                {
                    return false;
                }

                uiEnabled = false;
                this.activeUiPlan = null;
            }

            currentPreparedPlan = plan;
            return true;
        }
    }

    /// <summary>
    /// Matches on recognition epoch as well as lease validity, so a prepared plan from another
    /// epoch reports false.
    /// </summary>
    public bool HasCurrentPreparedPlan(long recognitionEpoch)
    {
        lock (sync)
        {
            var current = currentPreparedPlan;
            return current is not null
                && current.RecognitionEpoch == recognitionEpoch
                && CanUseLeaseLocked(current.Lease);
        }
    }

    /// <summary>
    /// Only the currently prepared plan with a usable lease can be abandoned. If it was also the UI
    /// plan, the UI is disabled and a hide-and-clear is queued so its display comes down.
    /// </summary>
    public bool TryAbandonPreparedPlan(NormalPageFrameTranslationPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        lock (sync)
        {
            if (!ReferenceEquals(currentPreparedPlan, plan) || !CanUseLeaseLocked(plan.Lease))
            {
                return false;
            }

            currentPreparedPlan = null;
            if (ReferenceEquals(activeUiPlan, plan))
            {
                uiEnabled = false;
                activeUiPlan = null;
                EnqueueUiInvalidationLocked(
                    hideDisplay: true,
                    clearDisplay: true);
            }
            return true;
        }
    }

    public bool CanUsePreparedPlan(NormalPageFrameTranslationPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        lock (sync)
        {
            return ReferenceEquals(currentPreparedPlan, plan)
                && CanUseLeaseLocked(plan.Lease);
        }
    }

    public bool CanUsePlan(NormalPageFrameTranslationPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        lock (sync)
        {
            return CanUseLeaseLocked(plan.Lease);
        }
    }

    /// <summary>
    /// True only when the UI is on and its plan's lease still validates; a newer observation or
    /// invalidation turns it false without touching uiEnabled.
    /// </summary>
    public bool HasActiveUiPlan
    {
        get
        {
            lock (sync)
            {
                return uiEnabled
                    && activeUiPlan is { } plan
                    && CanUseLeaseLocked(plan.Lease);
            }
        }
    }

    public bool CanObserve(NormalPageRecognitionLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);

        lock (sync)
        {
            return CanObserveLocked(lease);
        }
    }

    /// <summary>
    /// The plan must be the prepared, whole-frame plan with work. If queueing the invalidate fails
    /// closed, FailClosedUiQueueLocked sees activeUiPlan equal to the prepared plan, clears both
    /// and disables the UI, and false is returned.
    /// </summary>
    public bool TryActivateUi(NormalPageFrameTranslationPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        lock (sync)
        {
            // The activation decision and queued command share one critical section.
            if (!plan.OwnsWholeFrame
                || !plan.HasWork
                || !ReferenceEquals(currentPreparedPlan, plan)
                || !CanUseLeaseLocked(plan.Lease))
            {
                return false;
            }

            uiEnabled = true;
            activeUiPlan = plan;
            return EnqueueUiInvalidationLocked(hideDisplay: false);
        }
    }

    /// <summary>
    /// With the UI already off, it queues only when a hide is requested, and clearDisplay alone is
    /// ignored. With the UI on, it queues an invalidate with the given flags, even both false,
    /// before disabling.
    /// </summary>
    public void DeactivateUi(bool hideDisplay, bool clearDisplay = false)
    {
        lock (sync)
        {
            if (!uiEnabled)
            {
                if (hideDisplay)
                {
                    EnqueueUiInvalidationLocked(
                        hideDisplay: true,
                        clearDisplay);
                }
                return;
            }

            EnqueueUiInvalidationLocked(hideDisplay, clearDisplay);
            uiEnabled = false;
            activeUiPlan = null;
        }
    }

    /// <summary>
    /// Hands the screen to the legacy path. It drops every queued command, releases their scroll
    /// publications, cancels the active drain, invalidates work and resets frame-owned shown state.
    /// visibleDisplay and its version are left unchanged.
    /// </summary>
    public void DeactivateUiForLegacyFallback()
    {
        lock (sync)
        {
            // Legacy successor publishes are direct UI transfers. Abandoning a
            // queued frame-owned continuation is deliberate and race-safe.
            foreach (var command in pendingUiCommands)
            {
                AbandonScrollRecognitionPublication(command);
            }
            pendingUiCommands.Clear();
            // The drained commit of the cancelled drain was never finalized, so its scroll
            // publication is released here too.
            AbandonScrollRecognitionPublication(activeUiDrain?.DrainedCommit);
            activeUiDrain = null;
            // Bumping the drain generation and nulling activeUiDrain make the cancelled lease fail
            // every later drain, apply and finalize check.
            uiDrainGeneration = checked(uiDrainGeneration + 1);
            InvalidateWorkLocked();
            // Moving the invalidation generation makes any FilterStale commit drained earlier fail
            // at apply and finalize.
            AdvanceUiInvalidationGenerationLocked();
            uiEnabled = false;
            activeUiPlan = null;
            displayCurrentlyShown = false;
            shownDisplay = null;
            shownQuality = default;
            previousShownDisplay = null;
        }
    }

    /// <summary>
    /// Throws on null despite the nullable parameter; an empty list records that nothing is
    /// visible.
    /// </summary>
    public void NoteLegacyVisibleDisplay(
        IReadOnlyList<TextRect>? displayTexts)
    {
        ArgumentNullException.ThrowIfNull(displayTexts);

        lock (sync)
        {
            ReplaceVisibleDisplayLocked(displayTexts);
        }
    }

    /// <summary>
    /// Stores a copy made by ToArray, so later changes to the caller's list do not alter the
    /// snapshot. Null or empty input stores null. Example: version 3 and an empty list give null
    /// and version 4, and a filter captured at version 3 no longer matches.
    /// </summary>
    private void ReplaceVisibleDisplayLocked(
        IReadOnlyList<TextRect>? displayTexts)
    {
        visibleDisplay = displayTexts is { Count: > 0 }
            ? displayTexts.ToArray()
            : null;
        visibleDisplayVersion = checked(visibleDisplayVersion + 1);
    }

    internal long VisibleDisplayVersion
    {
        get
        {
            lock (sync)
            {
                return visibleDisplayVersion;
            }
        }
    }

    /// <summary>
    /// The authorize callback runs inside the lock, so the authority decision and the queued
    /// invalidate cannot be split by another thread. When it returns false nothing changes. With
    /// the UI off, a hide or a clear alone is enough to queue an invalidate.
    /// </summary>
    public bool TryDeactivateUi(
        bool hideDisplay,
        bool clearDisplay,
        Func<bool> authorize)
    {
        ArgumentNullException.ThrowIfNull(authorize);

        lock (sync)
        {
            if (!authorize())
            {
                return false;
            }

            // Legacy shutdown callers establish authority before invalidating
            // the frame-owned channel in this same critical section.
            if (!uiEnabled)
            {
                if (hideDisplay || clearDisplay)
                {
                    EnqueueUiInvalidationLocked(hideDisplay, clearDisplay);
                }
                return true;
            }

            EnqueueUiInvalidationLocked(hideDisplay, clearDisplay);
            uiEnabled = false;
            activeUiPlan = null;
            return true;
        }
    }

    /// <summary>
    /// Queues a fresh clear, advancing the invalidation generation and disabling the UI. The
    /// sequence is taken before the capacity check, so a full queue fails closed under that number
    /// and false is returned.
    /// </summary>
    public bool TryEnqueueFreshClear(
        NormalPageFreshClear freshClear)
    {
        ArgumentNullException.ThrowIfNull(freshClear);

        lock (sync)
        {
            if (closed || !active)
            {
                return false;
            }

            var sequence = checked(uiCommandSequence + 1);
            uiCommandSequence = sequence;
            if (pendingUiCommands.Count >= MaxPendingUiCommandCount)
            {
                FailClosedUiQueueLocked(sequence);
                return false;
            }

            AdvanceUiInvalidationGenerationLocked();
            pendingUiCommands.Add(
                NormalPageUiCommand.CreateFreshClear(sequence, freshClear));
            uiEnabled = false;
            activeUiPlan = null;
            return true;
        }
    }

    /// <summary>
    /// Accepts a result only for the enabled, active and prepared plan with a usable lease, and
    /// only when it has one display text per recognized region. Results dropped by arbitration
    /// still return true but are counted as superseded and their plan is retired.
    /// </summary>
    public bool TryEnqueueResult(
        NormalPageFrameTranslationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        lock (sync)
        {
            if (!uiEnabled
                || !ReferenceEquals(activeUiPlan, result.Plan)
                || !ReferenceEquals(currentPreparedPlan, result.Plan)
                || !CanUseLeaseLocked(result.Lease)
                || result.DisplayTexts.Count != result.Lease.Frame.DisplayRegions.Count)
            {
                return false;
            }

            // Equivalent revalidation and queueing share one critical section.
            // A lower-quality revalidation cannot make an already checked plan
            // stale and cause the current result to be discarded before it builds
            // its queued publish command below. A display that a queued hide is about to take
            // down is no reason to skip this result.
            if (displayCurrentlyShown && shownDisplay is { } currentShownDisplay
                && !pendingUiCommands.Exists(command => command.HideDisplay))
            {
                var incomingQuality = NormalPageDisplayArbiter.ComputeQuality(result);
                var decision = NormalPageDisplayArbiter.Decide(
                    currentShownDisplay,
                    shownQuality,
                    result.DisplayTexts,
                    incomingQuality);
                // Any decision other than Publish drops the result: its scroll publication is
                // released and its plan leaves the prepared and active slots, which disables the
                // UI without queueing a hide.
                if (decision != NormalPageDisplayArbitration.Publish)
                {
                    supersededResultCount = checked(supersededResultCount + 1);
                    AbandonScrollRecognitionPublication(result);
                    RetireSupersededResultLocked(result.Plan);
                    return true;
                }

                // A result equivalent to the display shown before the current one is dropped the
                // same way.
                if (previousShownDisplay is { } previousDisplay
                    && NormalPageDisplayArbiter.AreDisplaysEquivalent(
                        previousDisplay,
                        result.DisplayTexts))
                {
                    supersededResultCount = checked(supersededResultCount + 1);
                    AbandonScrollRecognitionPublication(result);
                    RetireSupersededResultLocked(result.Plan);
                    return true;
                }
            }

            // The sequence is consumed even when the command then replaces a trailing publish.
            var sequence = checked(uiCommandSequence + 1);
            uiCommandSequence = sequence;
            var publish = NormalPageUiCommand.Publish(sequence, result);
            // Only a trailing Publish is replaced, and the replaced result's scroll publication is
            // released. With an invalidate after it, both stay queued and the drain decides the
            // order. Example: [Publish r1] plus r2 gives [Publish r2], while [Publish r1,
            // Invalidate] plus r2 gives three commands.
            if (pendingUiCommands.Count > 0
                && pendingUiCommands[^1].Kind == NormalPageUiCommandKind.Publish)
            {
                AbandonScrollRecognitionPublication(pendingUiCommands[^1].Result);
                pendingUiCommands[^1] = publish;
                return true;
            }

            if (pendingUiCommands.Count >= MaxPendingUiCommandCount)
            {
                FailClosedUiQueueLocked(sequence);
                return false;
            }

            pendingUiCommands.Add(publish);
            return true;
        }
    }

    /// <summary>
    /// Asks the freshness policy which visible boxes are still fresh and queues a FilterStale with
    /// only those. The command records the invalidation generation and visible version, so a later
    /// display change voids it. Example: 5 visible boxes with 3 fresh queue a 3-box filter, and 5
    /// fresh boxes queue nothing.
    /// </summary>
    public bool TryQueueLocalStaleFilter(
        ReadOnlySpan<long> baselineStructure,
        ReadOnlySpan<long> currentStructure,
        int imageWidth,
        int imageHeight,
        int gridRows,
        int gridCols)
    {
        lock (sync)
        {
            var current = visibleDisplay;
            // Nothing visible means nothing to filter, and no sequence is consumed.
            if (current is not { Count: > 0 })
            {
                return false;
            }

            var freshTexts = NormalPageLocalFreshnessPolicy.SelectFreshBoxes(
                current,
                baselineStructure,
                currentStructure,
                imageWidth,
                imageHeight,
                gridRows,
                gridCols);
            // Queues only when at least one box was dropped.
            if (freshTexts.Count >= current.Count)
            {
                return false;
            }

            var sequence = checked(uiCommandSequence + 1);
            uiCommandSequence = sequence;
            var command = NormalPageUiCommand.FilterStale(
                sequence,
                freshTexts,
                uiInvalidationGeneration,
                visibleDisplayVersion);
            // A newer filter replaces a trailing one, since both filter the same visible snapshot
            // or the older one is already outdated.
            if (pendingUiCommands.Count > 0
                && pendingUiCommands[^1].Kind == NormalPageUiCommandKind.FilterStale)
            {
                pendingUiCommands[^1] = command;
                return true;
            }

            if (pendingUiCommands.Count >= MaxPendingUiCommandCount)
            {
                FailClosedUiQueueLocked(sequence);
                return false;
            }

            pendingUiCommands.Add(command);
            return true;
        }
    }

    /// <summary>
    /// Grants one drain at a time and only when commands are waiting. The lease snapshots
    /// activeUiPlan, which finalize and abandon use as the plan when the commit carries none.
    /// </summary>
    public bool TryAcquireUiDrain(
        [NotNullWhen(true)] out NormalPageUiDrainLease? lease)
    {
        lock (sync)
        {
            if (activeUiDrain is not null || pendingUiCommands.Count == 0)
            {
                lease = null;
                return false;
            }

            var drainGeneration = checked(uiDrainGeneration + 1);
            uiDrainGeneration = drainGeneration;
            lease = new NormalPageUiDrainLease(
                this,
                drainGeneration,
                activeUiPlan);
            activeUiDrain = lease;
            return true;
        }
    }

    /// <summary>
    /// Folds the whole queue, oldest first, into one commit. A hiding invalidate sets Hide. A
    /// non-hiding invalidate turns a pending Publish into Hide if a hide was seen, or None. A
    /// filter applies only before any hide or publish and against the current visible version. A
    /// still-usable result becomes Publish, even after a Hide. Example: [Invalidate(hide), Publish
    /// r] gives Publish r, and [Publish r, Invalidate] gives None.
    /// </summary>
    public bool TryDrainUi(
        NormalPageUiDrainLease lease,
        out NormalPageUiCommit commit)
    {
        ArgumentNullException.ThrowIfNull(lease);

        lock (sync)
        {
            if (!ReferenceEquals(lease.Owner, this)
                || !ReferenceEquals(activeUiDrain, lease)
                || lease.Generation != uiDrainGeneration
                || lease.Drained)
            {
                commit = NormalPageUiCommit.None;
                return false;
            }

            var currentCommit = NormalPageUiCommit.None;
            var hideDisplay = false;
            var clearDisplay = false;
            foreach (var command in pendingUiCommands)
            {
                if (command.Kind == NormalPageUiCommandKind.Invalidate)
                {
                    // clearDisplay accumulates over the pass, so a Hide built later carries any
                    // clear seen earlier.
                    clearDisplay |= command.ClearDisplay;
                    if (command.HideDisplay)
                    {
                        hideDisplay = true;
                        currentCommit = NormalPageUiCommit.Hide(
                            command.Sequence,
                            clearDisplay,
                            command.FreshClear);
                        continue;
                    }

                    if (currentCommit.Kind == NormalPageUiCommitKind.Publish)
                    {
                        currentCommit = hideDisplay
                            ? NormalPageUiCommit.Hide(
                                command.Sequence,
                                clearDisplay,
                                command.FreshClear)
                            : NormalPageUiCommit.None;
                    }
                    continue;
                }

                if (command.Kind == NormalPageUiCommandKind.FilterStale)
                {
                    if (currentCommit.Kind != NormalPageUiCommitKind.Publish
                        && !hideDisplay
                        && command.VisibleDisplayVersion == visibleDisplayVersion
                        && command.FreshTexts is { } freshTexts)
                    {
                        currentCommit = NormalPageUiCommit.FilterStale(
                            command.Sequence,
                            freshTexts,
                            shownQuality,
                            command.InvalidationGeneration,
                            command.VisibleDisplayVersion);
                    }
                    continue;
                }

                // Results are rechecked here because the plan or lease may have gone stale after
                // the result was queued; a stale one leaves the previous commit in place.
                if (command.Result is { } result
                    && uiEnabled
                    && ReferenceEquals(activeUiPlan, result.Plan)
                    && CanUseLeaseLocked(result.Lease))
                {
                    currentCommit = NormalPageUiCommit.Publish(
                        command.Sequence,
                        result);
                }
            }

            // Only the winning commit keeps its scroll publication; every other queued command's
            // publication is abandoned below.
            var scrollRecognitionLease = currentCommit.VisualBaseline?.ScrollRecognitionPublication
                ?? currentCommit.FreshClear?.ScrollRecognitionPublication;
            foreach (var command in pendingUiCommands)
            {
                var commandLease = command.Result?.VisualBaseline?.ScrollRecognitionPublication
                    ?? command.FreshClear?.ScrollRecognitionPublication;
                if (commandLease is not null && commandLease != scrollRecognitionLease)
                {
                    commandLease.TryAbandon();
                }
            }

            // The queue is emptied and the lease records this exact commit, so later steps accept
            // only the same object with the same kind and sequence.
            pendingUiCommands.Clear();
            lease.Drained = true;
            lease.CommitKind = currentCommit.Kind;
            lease.CommitSequence = currentCommit.Sequence;
            lease.DrainedCommit = currentCommit;
            commit = currentCommit;
            return true;
        }
    }

    /// <summary>
    /// Authorizes None and plain Hide outright, and Publish only while its plan is still enabled,
    /// active, prepared and usable. Fresh-clear hides and filters are never authorized here; they
    /// go through their own apply methods. The outcome is stored on the lease for finalize.
    /// </summary>
    public bool TryAuthorizeUiCommit(
        NormalPageUiDrainLease lease,
        NormalPageUiCommit commit)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(commit);

        lock (sync)
        {
            if (!ReferenceEquals(lease.Owner, this)
                || !ReferenceEquals(activeUiDrain, lease)
                || !lease.Drained
                || !ReferenceEquals(lease.DrainedCommit, commit)
                || lease.CommitKind != commit.Kind
                || lease.CommitSequence != commit.Sequence)
            {
                return false;
            }

            var authorized = commit.Kind == NormalPageUiCommitKind.None
                || (commit.Kind == NormalPageUiCommitKind.Hide
                    && commit.FreshClear is null)
                || (commit.Kind == NormalPageUiCommitKind.Publish
                    && commit.Plan is { } plan
                    && uiEnabled
                    && ReferenceEquals(activeUiPlan, plan)
                    && ReferenceEquals(currentPreparedPlan, plan)
                    && CanUseLeaseLocked(plan.Lease));
            lease.CommitAuthorized = authorized;
            return authorized;
        }
    }

    public bool TryApplyAuthorizedUiFilter(
        NormalPageUiDrainLease lease,
        NormalPageUiCommit commit,
        Func<bool> applyFilter)
    {
        return TryApplyAuthorizedUiFilter(
            lease,
            commit,
            applyFilter,
            out _);
    }

    /// <summary>
    /// Returns false if the drain, commit, visible display or invalidation generation no longer
    /// match. If the visible snapshot changed after the drain, the commit counts as authorized and
    /// applied without calling applyFilter, and the superseded flag is set. Otherwise applyFilter
    /// runs in the lock and, on success, becomes the new visible display.
    /// </summary>
    public bool TryApplyAuthorizedUiFilter(
        NormalPageUiDrainLease lease,
        NormalPageUiCommit commit,
        Func<bool> applyFilter,
        out bool supersededByNewerSnapshot)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(commit);
        ArgumentNullException.ThrowIfNull(applyFilter);
        supersededByNewerSnapshot = false;

        lock (sync)
        {
            if (!ReferenceEquals(lease.Owner, this)
                || !ReferenceEquals(activeUiDrain, lease)
                || !lease.Drained
                || !ReferenceEquals(lease.DrainedCommit, commit)
                || lease.CommitKind != NormalPageUiCommitKind.FilterStale
                || commit.Kind != NormalPageUiCommitKind.FilterStale
                || lease.CommitSequence != commit.Sequence
                || visibleDisplay is null
                || commit.InvalidationGeneration != uiInvalidationGeneration)
            {
                return false;
            }

            if (commit.VisibleDisplayVersion != visibleDisplayVersion)
            {
                lease.CommitAuthorized = true;
                lease.CommitApplied = true;
                supersededByNewerSnapshot = true;
                return true;
            }

            lease.CommitAuthorized = true;
            // True is returned even when applyFilter fails; the failure is recorded on the lease
            // and finalize uses it.
            var applied = applyFilter();
            lease.CommitApplied = applied;
            if (applied)
            {
                ReplaceVisibleDisplayLocked(commit.DisplayTexts);
                if (displayCurrentlyShown)
                {
                    // The shown snapshot follows the filter only while a frame-owned publish is on
                    // screen, keeping later arbitration aligned with what is displayed.
                    shownDisplay = commit.DisplayTexts;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Rechecks the plan under the lock and runs the publish callback there. On success the prior
    /// display moves to previousShownDisplay and the commit's display and quality become the shown
    /// and visible state.
    /// </summary>
    public bool TryApplyAuthorizedUiPublish(
        NormalPageUiDrainLease lease,
        NormalPageUiCommit commit,
        Func<bool> publish)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(commit);
        ArgumentNullException.ThrowIfNull(publish);

        lock (sync)
        {
            if (!ReferenceEquals(lease.Owner, this)
                || !ReferenceEquals(activeUiDrain, lease)
                || !lease.Drained
                || !ReferenceEquals(lease.DrainedCommit, commit)
                || lease.CommitKind != NormalPageUiCommitKind.Publish
                || commit.Kind != NormalPageUiCommitKind.Publish
                || lease.CommitSequence != commit.Sequence
                || commit.Plan is not { } plan
                || !uiEnabled
                || !ReferenceEquals(activeUiPlan, plan)
                || !ReferenceEquals(currentPreparedPlan, plan)
                || !CanUseLeaseLocked(plan.Lease))
            {
                return false;
            }

            lease.CommitAuthorized = true;
            lease.CommitApplied = publish();
            if (lease.CommitApplied)
            {
                previousShownDisplay = shownDisplay;
                shownDisplay = commit.DisplayTexts;
                shownQuality = commit.Quality;
                displayCurrentlyShown = true;
                ReplaceVisibleDisplayLocked(commit.DisplayTexts);
            }
            return true;
        }
    }

    /// <summary>
    /// Applies a fresh-clear Hide through the caller's callback. The callback result becomes
    /// CommitApplied, which finalize requires before treating the clear as current.
    /// </summary>
    public bool TryApplyAuthorizedUiFreshClear(
        NormalPageUiDrainLease lease,
        NormalPageUiCommit commit,
        Func<bool> clear)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(commit);
        ArgumentNullException.ThrowIfNull(clear);

        lock (sync)
        {
            if (!ReferenceEquals(lease.Owner, this)
                || !ReferenceEquals(activeUiDrain, lease)
                || !lease.Drained
                || !ReferenceEquals(lease.DrainedCommit, commit)
                || lease.CommitKind != NormalPageUiCommitKind.Hide
                || commit.Kind != NormalPageUiCommitKind.Hide
                || commit.FreshClear is null
                || lease.CommitSequence != commit.Sequence)
            {
                return false;
            }

            lease.CommitAuthorized = true;
            lease.CommitApplied = clear();
            return true;
        }
    }

    /// <summary>
    /// Closes the drain. remainsCurrent requires the commit to have been authorized and, where
    /// relevant, applied and not overtaken by a newer invalidation or plan. The publish and display
    /// state are updated from that, and reschedule reports whether commands arrived during the
    /// drain.
    /// </summary>
    public bool TryFinalizeUiCommit(
        NormalPageUiDrainLease lease,
        NormalPageUiCommit commit,
        out bool remainsCurrent,
        out bool reschedule)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(commit);

        lock (sync)
        {
            if (!ReferenceEquals(lease.Owner, this)
                || !ReferenceEquals(activeUiDrain, lease)
                || !lease.Drained
                || !ReferenceEquals(lease.DrainedCommit, commit)
                || lease.CommitKind != commit.Kind
                || lease.CommitSequence != commit.Sequence)
            {
                remainsCurrent = false;
                reschedule = false;
                return false;
            }

            // The plan is taken from the commit, or from the lease snapshot when the commit has
            // none.
            var releasedPublish = commit.Kind == NormalPageUiCommitKind.Publish
                ? commit.Plan ?? lease.PlanSnapshot
                : null;
            remainsCurrent = lease.CommitAuthorized
                && (commit.FreshClear is null || lease.CommitApplied)
                && (commit.Kind != NormalPageUiCommitKind.FilterStale
                    || (lease.CommitApplied
                        && commit.InvalidationGeneration == uiInvalidationGeneration))
                && (commit.Kind == NormalPageUiCommitKind.Publish
                    ? lease.CommitApplied
                        && releasedPublish is { } publishedPlan
                        && uiEnabled
                        && ReferenceEquals(activeUiPlan, publishedPlan)
                        && ReferenceEquals(currentPreparedPlan, publishedPlan)
                        && CanUseLeaseLocked(publishedPlan.Lease)
                    : true);
            if (commit.Kind == NormalPageUiCommitKind.Publish
                && releasedPublish is { } releasedPlan)
            {
                // A publish that is still current consumes the prepared slot. The plan stays
                // active, but further results for it fail the prepared check.
                if (remainsCurrent)
                {
                    currentPreparedPlan = null;
                }
                else
                {
                    var releasedCurrentPlan = ReferenceEquals(
                        currentPreparedPlan,
                        releasedPlan);
                    var releasedActivePlan = ReferenceEquals(
                        activeUiPlan,
                        releasedPlan);
                    if (releasedCurrentPlan)
                    {
                        currentPreparedPlan = null;
                    }
                    if (releasedActivePlan)
                    {
                        uiEnabled = false;
                        activeUiPlan = null;
                    }
                    // A publish that did not stick leaves its plan in neither slot, and a
                    // hide-and-clear is queued so its partial display is taken down.
                    if (releasedCurrentPlan || releasedActivePlan)
                    {
                        EnqueueUiInvalidationLocked(
                            hideDisplay: true,
                            clearDisplay: true);
                    }
                }
            }
            // Plain hides always update state, and fresh-clear hides only when the clear was
            // applied. A hide with ClearDisplay also forgets the arbitration snapshots.
            if (commit.Kind == NormalPageUiCommitKind.Hide
                && (commit.FreshClear is null || remainsCurrent))
            {
                displayCurrentlyShown = false;
                ReplaceVisibleDisplayLocked(null);
                if (commit.ClearDisplay)
                {
                    shownDisplay = null;
                    shownQuality = default;
                    previousShownDisplay = null;
                }
            }
            else if ((commit.Kind == NormalPageUiCommitKind.Publish
                    || commit.Kind == NormalPageUiCommitKind.FilterStale)
                && !remainsCurrent)
            {
                displayCurrentlyShown = false;
            }
            activeUiDrain = null;
            reschedule = pendingUiCommands.Count > 0;
            return true;
        }
    }

    /// <summary>
    /// Releases the drain without finalizing. If the abandoned plan is the active UI plan, the UI
    /// is disabled and a hide-and-clear is queued. When the commit plan, the lease snapshot and
    /// activeUiPlan are all null, ReferenceEquals matches and that branch runs too. In both
    /// branches the return value says whether commands now wait.
    /// </summary>
    public bool AbandonUiDrain(NormalPageUiDrainLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);

        lock (sync)
        {
            if (!ReferenceEquals(lease.Owner, this)
                || !ReferenceEquals(activeUiDrain, lease))
            {
                return false;
            }

            activeUiDrain = null;
            // The drained commit is neither applied nor finalized, so its scroll publication is released.
            AbandonScrollRecognitionPublication(lease.DrainedCommit);
            var abandonedPlan = lease.DrainedCommit?.Plan ?? lease.PlanSnapshot;
            if (!ReferenceEquals(activeUiPlan, abandonedPlan))
            {
                return pendingUiCommands.Count > 0;
            }

            if (ReferenceEquals(currentPreparedPlan, abandonedPlan))
            {
                currentPreparedPlan = null;
            }
            uiEnabled = false;
            activeUiPlan = null;
            EnqueueUiInvalidationLocked(
                hideDisplay: true,
                clearDisplay: true);
            return true;
        }
    }

    /// <summary>
    /// Each call takes a new capture sequence, so only the newest capture lease can later be
    /// accepted.
    /// </summary>
    public bool TryBeginCapture(
        out NormalPageCaptureLease? lease)
    {
        lock (sync)
        {
            if (closed || !active)
            {
                lease = null;
                return false;
            }

            var sequence = checked(latestCaptureSequence + 1);
            latestCaptureSequence = sequence;
            lease = new NormalPageCaptureLease(
                this,
                captureGeneration,
                sequence);
            return true;
        }
    }

    /// <summary>
    /// Accepts a frame that has no signatures. It claims the lease and forgets the latest accepted
    /// frame, so frame-based stamps and recognition for the earlier frame fail. Claims already
    /// issued still pass, since they check generations only.
    /// </summary>
    public bool TryAcceptIncomingSourceFrame(
        NormalPageCaptureLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);

        lock (sync)
        {
            if (closed
                || !active
                || !ReferenceEquals(lease.Owner, this)
                || lease.Generation != captureGeneration
                || lease.Sequence != latestCaptureSequence
                || lease.Claimed)
            {
                return false;
            }

            lease.Claimed = true;
            latestAcceptedSourceFrame = null;
            return true;
        }
    }

    /// <summary>
    /// Uses the block signature as the structure signature as well.
    /// </summary>
    public bool TryAcceptIncomingSourceFrame(
        NormalPageCaptureLease lease,
        ReadOnlySpan<long> blockSignature,
        long acceptedTimestamp,
        out NormalPageAcceptedSourceFrame? acceptedFrame)
    {
        return TryAcceptIncomingSourceFrame(
            lease,
            blockSignature,
            blockSignature,
            acceptedTimestamp,
            out acceptedFrame);
    }

    /// <summary>
    /// Empty or mismatched-length signatures are rejected before the lock and leave the lease
    /// unclaimed, so it can still be accepted while it is the newest.
    /// </summary>
    public bool TryAcceptIncomingSourceFrame(
        NormalPageCaptureLease lease,
        ReadOnlySpan<long> blockSignature,
        ReadOnlySpan<long> structureSignature,
        long acceptedTimestamp,
        out NormalPageAcceptedSourceFrame? acceptedFrame)
    {
        ArgumentNullException.ThrowIfNull(lease);
        if (blockSignature.IsEmpty
            || blockSignature.Length != structureSignature.Length)
        {
            acceptedFrame = null;
            return false;
        }

        lock (sync)
        {
            if (closed
                || !active
                || !ReferenceEquals(lease.Owner, this)
                || lease.Generation != captureGeneration
                || lease.Sequence != latestCaptureSequence
                || lease.Claimed)
            {
                acceptedFrame = null;
                return false;
            }

            lease.Claimed = true;
            acceptedFrame = new NormalPageAcceptedSourceFrame(
                this,
                lease.Generation,
                lease.Sequence,
                acceptedTimestamp,
                blockSignature,
                structureSignature);
            latestAcceptedSourceFrame = acceptedFrame;
            return true;
        }
    }

    public void Invalidate()
    {
        lock (sync)
        {
            InvalidateLocked(hideDisplay: true);
        }
    }

    /// <summary>
    /// Takes down whatever is visible without touching work or plans. It returns false when nothing
    /// is visible, and also when the hide-and-clear could not be queued normally and the queue
    /// failed closed.
    /// </summary>
    public bool TryHideStaleDisplayOnly()
    {
        lock (sync)
        {
            if (visibleDisplay is null)
            {
                return false;
            }

            // Successor work must never make the release compare trust this
            // older on-screen translation. Clear comparison state and revoke the
            // visual result; authorization and teardown remain owned by callers.
            displayCurrentlyShown = false;
            shownDisplay = null;
            shownQuality = default;
            previousShownDisplay = null;
            ReplaceVisibleDisplayLocked(null);
            return EnqueueUiInvalidationLocked(
                hideDisplay: true,
                clearDisplay: true);
        }
    }

    /// <summary>
    /// Drops all in-flight work and the UI plan. Only with queueHide is a hide, without clear,
    /// queued; otherwise just the invalidation generation moves, which voids pending filters
    /// without adding a command.
    /// </summary>
    public void InvalidateStaleWork(bool queueHide)
    {
        lock (sync)
        {
            InvalidateWorkLocked();
            uiEnabled = false;
            activeUiPlan = null;
            if (queueHide)
            {
                EnqueueUiInvalidationLocked(true, false);
            }
            else
            {
                // Completed invisible work must not consume a queue slot or
                // invalidate a future commit captured from a hidden frame.
                AdvanceUiInvalidationGenerationLocked();
            }
        }
    }

    /// <summary>
    /// After Close this does nothing. Otherwise it sets active, discards capture state and the
    /// shown and visible displays, invalidates work and queues a hide.
    /// </summary>
    public void Reset(bool active)
    {
        lock (sync)
        {
            if (closed)
            {
                // Final disposal is the only terminal state accepted by this module.
                return;
            }

            this.active = active;
            InvalidateCaptureLocked();
            InvalidateLocked(hideDisplay: true);
        }
    }

    /// <summary>
    /// A second call returns at once. The UI is disabled after the hide is queued, so the queued
    /// invalidate stays for a final drain.
    /// </summary>
    public void Close()
    {
        lock (sync)
        {
            if (closed)
            {
                return;
            }

            closed = true;
            active = false;
            InvalidateCaptureLocked();
            InvalidateLocked(hideDisplay: true);
            uiEnabled = false;
        }
    }

    /// <summary>
    /// A hide is queued only if the UI is on or hideDisplay is asked for; a non-hiding call with
    /// the UI off queues nothing.
    /// </summary>
    private void InvalidateLocked(bool hideDisplay)
    {
        InvalidateWorkLocked();

        if (uiEnabled || hideDisplay)
        {
            activeUiPlan = null;
            EnqueueUiInvalidationLocked(hideDisplay: hideDisplay);
        }
    }

    /// <summary>
    /// The recognition generation bump voids stamps and claims, the revision bump voids plan
    /// leases, and the work slots are emptied. UI enable state is left to callers.
    /// </summary>
    private void InvalidateWorkLocked()
    {
        recognitionGeneration = checked(recognitionGeneration + 1);
        currentRevision = checked(currentRevision + 1);
        latestRecognition = null;
        activeWorkSourceFrame = null;
        currentPlanLease = null;
        currentPreparedPlan = null;
    }

    /// <summary>
    /// Returns false only when the queue was full and failed closed. A sequence is consumed even
    /// when merging. The invalidation generation moves before the command is stored whenever hide
    /// or clear is requested.
    /// </summary>
    private bool EnqueueUiInvalidationLocked(
        bool hideDisplay,
        bool clearDisplay = false)
    {
        var sequence = checked(uiCommandSequence + 1);
        uiCommandSequence = sequence;
        // Consecutive invalidates merge into one command under the newest sequence, with the hide
        // and clear flags OR-ed and a queued fresh clear kept. This keeps a burst of invalidations
        // from filling the queue.
        if (pendingUiCommands.Count > 0
            && pendingUiCommands[^1].Kind == NormalPageUiCommandKind.Invalidate)
        {
            if (hideDisplay || clearDisplay)
            {
                // A single drained command may carry both hide and clear. Once
                // either semantic appears, every existing candidate is stale.
                AdvanceUiInvalidationGenerationLocked();
            }

            var previousCommand = pendingUiCommands[^1];
            pendingUiCommands[^1] = previousCommand with
            {
                Sequence = sequence,
                HideDisplay = previousCommand.HideDisplay || hideDisplay,
                ClearDisplay = previousCommand.ClearDisplay || clearDisplay,
            };
            return true;
        }

        if (pendingUiCommands.Count >= MaxPendingUiCommandCount)
        {
            FailClosedUiQueueLocked(sequence);
            return false;
        }

        if (hideDisplay || clearDisplay)
        {
            AdvanceUiInvalidationGenerationLocked();
        }

        pendingUiCommands.Add(
            NormalPageUiCommand.Invalidate(sequence, hideDisplay, clearDisplay));
        return true;
    }

    /// <summary>
    /// Advances the invalidation generation, releases every queued scroll publication and empties
    /// the queue. It drops the prepared plan only if it is also the UI plan, disables the UI, and
    /// leaves one hide-and-clear carrying the overflowing sequence. Example: 64 queued commands
    /// plus one more attempt give a queue of a single invalidate.
    /// </summary>
    private void FailClosedUiQueueLocked(long sequence)
    {
        AdvanceUiInvalidationGenerationLocked();
        foreach (var command in pendingUiCommands)
        {
            AbandonScrollRecognitionPublication(command);
        }
        pendingUiCommands.Clear();
        if (ReferenceEquals(currentPreparedPlan, activeUiPlan))
        {
            currentPreparedPlan = null;
        }
        uiEnabled = false;
        activeUiPlan = null;
        pendingUiCommands.Add(
            NormalPageUiCommand.Invalidate(
                sequence,
                hideDisplay: true,
                clearDisplay: true));
    }

    private void AdvanceUiInvalidationGenerationLocked()
    {
        uiInvalidationGeneration = checked(uiInvalidationGeneration + 1);
    }

    /// <summary>
    /// Removes a superseded result's plan from the prepared and active slots without queueing
    /// anything, so the current display stays on screen.
    /// </summary>
    private void RetireSupersededResultLocked(
        NormalPageFrameTranslationPlan plan)
    {
        if (ReferenceEquals(currentPreparedPlan, plan))
        {
            currentPreparedPlan = null;
        }
        if (ReferenceEquals(activeUiPlan, plan))
        {
            uiEnabled = false;
            activeUiPlan = null;
        }
    }

    private static void AbandonScrollRecognitionPublication(
        NormalPageFrameTranslationResult? result)
    {
        // The result of TryAbandon is ignored; a publication already settled elsewhere is left as
        // is.
        result?.VisualBaseline?.ScrollRecognitionPublication?.TryAbandon();
    }

    private static void AbandonScrollRecognitionPublication(
        NormalPageUiCommand command)
    {
        // A result's publication is preferred over a fresh clear's when a command carries both.
        var lease = command.Result?.VisualBaseline?.ScrollRecognitionPublication
            ?? command.FreshClear?.ScrollRecognitionPublication;
        if (lease is null)
        {
            return;
        }
        lease.TryAbandon();
    }

    private static void AbandonScrollRecognitionPublication(
        NormalPageUiCommit? commit)
    {
        var lease = commit?.VisualBaseline?.ScrollRecognitionPublication
            ?? commit?.FreshClear?.ScrollRecognitionPublication;
        if (lease is null)
        {
            return;
        }
        lease.TryAbandon();
    }

    /// <summary>
    /// Bumping the capture generation voids capture leases, accepted frames and claims. All
    /// frame-owned and visible display state is forgotten here without queueing a command; callers
    /// queue the hide.
    /// </summary>
    private void InvalidateCaptureLocked()
    {
        captureGeneration = checked(captureGeneration + 1);
        latestAcceptedSourceFrame = null;
        displayCurrentlyShown = false;
        shownDisplay = null;
        shownQuality = default;
        ReplaceVisibleDisplayLocked(null);
        previousShownDisplay = null;
    }

    /// <summary>
    /// The lease must be the latest recognition and no newer stamp may have been issued. Example: a
    /// lease with source sequence 7 fails once a stamp takes sequence 8, even though
    /// latestRecognition still references it.
    /// </summary>
    private bool CanObserveLocked(NormalPageRecognitionLease lease)
    {
        return !closed
            && latestRecognition is { } latest
            && ReferenceEquals(latest, lease)
            && lease.SourceSequence == latestSourceSequence;
    }

    /// <summary>
    /// The observation must match its plan lease field for field: revision, frame object and
    /// identity, epoch and recognition lease. The plan lease itself must also pass
    /// CanUseLeaseLocked.
    /// </summary>
    private bool CanUseObservationLocked(NormalPageFrameObservation observation)
    {
        return observation.Frame is { } frame
            && observation.PlanLease is { } planLease
            && CanUseLeaseLocked(planLease)
            && observation.Revision == planLease.Revision
            && ReferenceEquals(frame, planLease.Frame)
            && frame.Identity == planLease.FrameIdentity
            && frame.RecognitionEpoch == planLease.RecognitionLease.RecognitionEpoch
            && ReferenceEquals(frame.SourceLease, planLease.RecognitionLease);
    }

    /// <summary>
    /// Central plan lease check. The module must be open and active, the lease must be the current
    /// one from this module at the current revision, and a source-validating lease must not see a
    /// changed accepted frame.
    /// </summary>
    private bool CanUseLeaseLocked(NormalPagePlanLease? lease)
    {
        return lease is not null
            && !closed
            && active
            && ReferenceEquals(lease.Owner, this)
            && ReferenceEquals(currentPlanLease, lease)
            && lease.Revision == currentRevision
            && !PlanSourceChangedLocked(lease);
    }
}
