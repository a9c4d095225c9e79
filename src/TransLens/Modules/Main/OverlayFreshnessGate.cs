/*
 * Decides whether overlay text produced by a recognition pass may still be shown after the page
 * may have changed. OverlayFreshnessGate keeps an epoch counter and a suppressed flag under one
 * lock. A pass saves the epoch from BeginRecognition, any invalidation advances it, and the commit
 * and publish methods compare the saved value, so results from an older epoch are dropped. When
 * the gate is disabled, as ForScenario makes it for every scenario but NormalPage, the checks
 * pass, nothing is suppressed, and TryApplySuppressed hides nothing. The static coordinators join
 * the gate with TranslationGenerationGate and the normal page module: on a scroll decision or a
 * changed text block they suppress the overlay, invalidate the module's stale work and reset the
 * translation gate.
 */
using TransLens.Modules.Translate;

namespace TransLens.Modules.Main;

internal sealed class OverlayFreshnessGate
{
    private readonly bool enabled;
    private readonly object sync = new();
    /// <summary>
    /// Only ever increments; a pass that captured an earlier value can no longer commit or publish.
    /// </summary>
    private long epoch;
    /// <summary>
    /// Cleared only by a fresh publish with a current epoch (TryMarkFresh, TryPublishFresh) or by
    /// Reset(false).
    /// </summary>
    private bool suppressed;

    public OverlayFreshnessGate(bool enabled) => this.enabled = enabled;

    public static OverlayFreshnessGate ForScenario(TranslationScenario scenario) =>
        new(scenario == TranslationScenario.NormalPage);

    public bool IsEnabled => enabled;

    /// <summary>
    /// Reads without advancing; the caller keeps the value and passes it back to CanCommit or one
    /// of the Try methods.
    /// </summary>
    public long BeginRecognition()
    {
        lock (sync)
        {
            return epoch;
        }
    }

    /// <summary>
    /// This overload bumps the epoch even when already suppressed, so every call cancels in-flight
    /// passes; it returns only whether suppression is new.
    /// </summary>
    public bool TrySuppress() => TrySuppress(advanceEpochWhenAlreadySuppressed: true, out _);

    /// <summary>
    /// Example: suppressed false and epoch 4 gives epoch 5, returns true. Called again with false
    /// gives epoch 5 and epochAdvanced false, returns false; called with true gives epoch 6, still
    /// returns false.
    /// </summary>
    public bool TrySuppress(bool advanceEpochWhenAlreadySuppressed, out bool epochAdvanced)
    {
        if (!enabled)
        {
            epochAdvanced = false;
            return false;
        }

        lock (sync)
        {
            var becameSuppressed = !suppressed;
            suppressed = true;
            epochAdvanced = becameSuppressed || advanceEpochWhenAlreadySuppressed;
            if (epochAdvanced)
            {
                epoch++;
            }

            return becameSuppressed;
        }
    }

    public bool CanCommit(long recognitionEpoch)
    {
        if (!enabled)
        {
            return true;
        }

        lock (sync)
        {
            // Compares only; a matching epoch does not lift suppression here.
            return recognitionEpoch == epoch;
        }
    }

    public bool TryMarkFresh(long recognitionEpoch)
    {
        if (!enabled)
        {
            return true;
        }

        lock (sync)
        {
            if (recognitionEpoch != epoch)
            {
                return false;
            }

            // A matching epoch means no invalidation happened since the pass began, so its result
            // is current and the overlay may show again.
            suppressed = false;
            return true;
        }
    }

    public bool TryPublishFresh(long recognitionEpoch, Action publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        if (!enabled)
        {
            publish();
            return true;
        }

        // The publish callback runs inside the lock, so other threads wait on the gate until it
        // returns. Because the lock is reentrant, publish may call back into the gate on the same
        // thread and bump the epoch; the recheck then returns false and leaves suppression set,
        // even though publish already ran.
        lock (sync)
        {
            if (recognitionEpoch != epoch)
            {
                return false;
            }

            var published = epoch;
            publish();
            if (epoch != published)
            {
                return false;
            }

            suppressed = false;
            return true;
        }
    }

    public bool TryPublishReuse(long recognitionEpoch, Action publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        if (!enabled)
        {
            publish();
            return true;
        }

        lock (sync)
        {
            // Reuse is refused while suppressed, unlike a fresh publish, and a successful reuse
            // never clears suppression.
            if (recognitionEpoch != epoch || suppressed)
            {
                return false;
            }

            var published = epoch;
            publish();
            // False means the epoch moved during publish, which has already run at this point.
            return epoch == published;
        }
    }

    /// <summary>
    /// The hide callback runs under the lock only while suppressed, so a concurrent fresh publish
    /// cannot interleave with it.
    /// </summary>
    public bool TryApplySuppressed(Action hide)
    {
        ArgumentNullException.ThrowIfNull(hide);
        if (!enabled)
        {
            return false;
        }

        lock (sync)
        {
            if (!suppressed)
            {
                return false;
            }

            hide();
            return true;
        }
    }

    public bool CanShowReusedTexts
    {
        get
        {
            if (!enabled)
            {
                return true;
            }

            lock (sync)
            {
                return !suppressed;
            }
        }
    }

    /// <summary>
    /// Always bumps the epoch so passes already in flight cannot commit; the argument chooses
    /// whether the overlay stays hidden until a fresh pass publishes.
    /// </summary>
    public void Reset(bool suppressUntilFreshRecognition)
    {
        if (!enabled)
        {
            return;
        }

        lock (sync)
        {
            epoch++;
            suppressed = suppressUntilFreshRecognition;
        }
    }
}

internal static class StaleOverlaySuppressionCoordinator
{
    /// <summary>
    /// Suppress first so the epoch advances before the module is told, with the flag saying whether
    /// suppression is new; a null module is skipped, and the translation gate is reset last.
    /// </summary>
    public static bool Invalidate(
        OverlayFreshnessGate freshnessGate,
        TranslationGenerationGate translationGate,
        NormalPageFrameTranslationModule? normalPageModule)
    {
        ArgumentNullException.ThrowIfNull(freshnessGate);
        ArgumentNullException.ThrowIfNull(translationGate);

        var becameSuppressed = freshnessGate.TrySuppress();
        normalPageModule?.InvalidateStaleWork(becameSuppressed);
        translationGate.Reset();
        return becameSuppressed;
    }
}

internal static class NormalPageScrollSuppressionCoordinator
{
    /// <summary>
    /// The frame overloads unpack Sequence and AcceptedTimestamp; overloads without a mask pass
    /// default, an empty span.
    /// </summary>
    public static NormalPageScrollObservation ObserveAcceptedFrame(
        NormalPageScrollCoordinator coordinator,
        NormalPageFrameTranslationModule? module,
        NormalPageAcceptedSourceFrame acceptedFrame,
        VerticalFrameFeatures features,
        bool workAlreadyInvalidatedForFrame,
        OverlayFreshnessGate freshnessGate,
        TranslationGenerationGate translationGate)
    {
        ArgumentNullException.ThrowIfNull(acceptedFrame);
        return ObserveAcceptedFrame(
            coordinator,
            module,
            acceptedFrame.Sequence,
            acceptedFrame.AcceptedTimestamp,
            features,
            default,
            workAlreadyInvalidatedForFrame,
            freshnessGate,
            translationGate);
    }

    public static NormalPageScrollObservation ObserveAcceptedFrame(
        NormalPageScrollCoordinator coordinator,
        NormalPageFrameTranslationModule? module,
        NormalPageAcceptedSourceFrame acceptedFrame,
        VerticalFrameFeatures features,
        ReadOnlySpan<bool> regionMask,
        bool workAlreadyInvalidatedForFrame,
        OverlayFreshnessGate freshnessGate,
        TranslationGenerationGate translationGate)
    {
        ArgumentNullException.ThrowIfNull(acceptedFrame);
        return ObserveAcceptedFrame(
            coordinator,
            module,
            acceptedFrame.Sequence,
            acceptedFrame.AcceptedTimestamp,
            features,
            regionMask,
            workAlreadyInvalidatedForFrame,
            freshnessGate,
            translationGate);
    }

    public static NormalPageScrollObservation ObserveAcceptedFrame(
        NormalPageScrollCoordinator coordinator,
        NormalPageFrameTranslationModule? module,
        long sourceSequence,
        long acceptedTimestamp,
        VerticalFrameFeatures features,
        bool workAlreadyInvalidatedForFrame,
        OverlayFreshnessGate freshnessGate,
        TranslationGenerationGate translationGate) =>
        ObserveAcceptedFrame(
            coordinator,
            module,
            sourceSequence,
            acceptedTimestamp,
            features,
            default,
            workAlreadyInvalidatedForFrame,
            freshnessGate,
            translationGate);

    public static NormalPageScrollObservation ObserveAcceptedFrame(
        NormalPageScrollCoordinator coordinator,
        NormalPageFrameTranslationModule? module,
        long sourceSequence,
        long acceptedTimestamp,
        VerticalFrameFeatures features,
        ReadOnlySpan<bool> regionMask,
        bool workAlreadyInvalidatedForFrame,
        OverlayFreshnessGate freshnessGate,
        TranslationGenerationGate translationGate)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(features);
        ArgumentNullException.ThrowIfNull(freshnessGate);
        ArgumentNullException.ThrowIfNull(translationGate);

        var observation = coordinator.ObserveAcceptedFrame(sourceSequence, acceptedTimestamp, features, regionMask);
        // The flag prevents a second invalidation for the same frame, which would bump the epoch
        // again because the parameterless TrySuppress always advances it.
        if (observation.Decision.ShouldInvalidateWork && !workAlreadyInvalidatedForFrame)
        {
            StaleOverlaySuppressionCoordinator.Invalidate(freshnessGate, translationGate, module);
        }

        return observation;
    }
}

internal static class NormalPageCaptureAcceptanceCoordinator
{
    /// <summary>
    /// Passes the same signatures as both content and structure signatures.
    /// </summary>
    public static bool TryAccept(
        NormalPageFrameTranslationModule module,
        NormalPageCaptureLease captureLease,
        ReadOnlySpan<long> currentSignature,
        long acceptedTimestamp,
        bool suppressionEnabled,
        ReadOnlySpan<long> baselineSignature,
        ReadOnlySpan<bool> occupiedBlocks,
        OverlayFreshnessGate freshnessGate,
        TranslationGenerationGate translationGate,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out NormalPageAcceptedSourceFrame? acceptedFrame,
        out bool becameSuppressed,
        bool deferSuppressionForPointerActivity = false,
        bool deferSuppressionToMotionValidation = false) =>
        TryAccept(
            module,
            captureLease,
            currentSignature,
            currentSignature,
            acceptedTimestamp,
            suppressionEnabled,
            baselineSignature,
            baselineSignature,
            occupiedBlocks,
            freshnessGate,
            translationGate,
            out acceptedFrame,
            out becameSuppressed,
            deferSuppressionForPointerActivity,
            deferSuppressionToMotionValidation);

    public static bool TryAccept(
        NormalPageFrameTranslationModule module,
        NormalPageCaptureLease captureLease,
        ReadOnlySpan<long> currentSignature,
        ReadOnlySpan<long> currentStructureSignature,
        long acceptedTimestamp,
        bool suppressionEnabled,
        ReadOnlySpan<long> baselineSignature,
        ReadOnlySpan<long> baselineStructureSignature,
        ReadOnlySpan<bool> occupiedBlocks,
        OverlayFreshnessGate freshnessGate,
        TranslationGenerationGate translationGate,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out NormalPageAcceptedSourceFrame? acceptedFrame,
        out bool becameSuppressed,
        bool deferSuppressionForPointerActivity = false,
        bool deferSuppressionToMotionValidation = false)
    {
        ArgumentNullException.ThrowIfNull(module);
        ArgumentNullException.ThrowIfNull(captureLease);
        ArgumentNullException.ThrowIfNull(freshnessGate);
        ArgumentNullException.ThrowIfNull(translationGate);

        becameSuppressed = false;
        // A rejected frame leaves the gate untouched, with acceptedFrame null and becameSuppressed
        // false.
        if (!module.TryAcceptIncomingSourceFrame(
                captureLease,
                currentSignature,
                currentStructureSignature,
                acceptedTimestamp,
                out var frame))
        {
            acceptedFrame = null;
            return false;
        }

        acceptedFrame = frame;
        // Suppression needs the feature enabled, no deferral, a non-empty baseline structure
        // signature, and a change in any occupied block. A grid-length mismatch also counts as a
        // change, because HasAnyOccupiedChange returns true for it.
        if (suppressionEnabled &&
            !deferSuppressionForPointerActivity &&
            !deferSuppressionToMotionValidation &&
            !baselineStructureSignature.IsEmpty &&
            OverlayTextBlockChangePolicy.HasAnyOccupiedChange(
                baselineStructureSignature,
                frame.StructureSignature,
                occupiedBlocks))
        {
            // Passing false means a frame seen while already suppressed leaves the epoch and the
            // module alone. Only a first suppression advances the epoch and triggers invalidation;
            // a disabled gate reports neither.
            becameSuppressed = freshnessGate.TrySuppress(false, out var epochAdvanced);
            if (epochAdvanced)
            {
                module.InvalidateStaleWork(becameSuppressed);
                translationGate.Reset();
            }
        }

        return true;
    }
}
