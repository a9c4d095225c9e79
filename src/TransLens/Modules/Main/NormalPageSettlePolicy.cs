/*
 * Stateless rules for normal-page frames: whether to reuse earlier OCR text, wait for the page to
 * settle, or recognize again, and when to hide a stale overlay. Change is measured as the fraction
 * of block hashes that differ (ChangedRatio) and compared against caller-supplied thresholds.
 * DecideNormalPage and DecideUnsafeReuse first fix a settle anchor timestamp and the time elapsed
 * since it. They then pick an action and return the anchor alongside it.
 */
#nullable enable

using System;

namespace TransLens.Modules.Main;

internal enum FrameChangeAction
{
    Reuse,
    WaitForSettle,
    Recognize
}

internal static class FrameChangePolicy
{
    public static bool CanReuseMatchingFrameHash(
        bool hasPreviousOcrFrameHash,
        long currentFrameHash,
        long previousOcrFrameHash,
        bool canShowReusedTexts) =>
        hasPreviousOcrFrameHash &&
        currentFrameHash == previousOcrFrameHash &&
        canShowReusedTexts;

    /// <summary>
    /// Moves the settle start to now only when the last frame-to-frame change was meaningful;
    /// smaller changes leave the quiet period running.
    /// </summary>
    public static long UpdateSettleTimestamp(long previousTimestamp, long currentTimestamp,
        double previousFrameChangeRatio, double meaningfulChangeThreshold) =>
        previousFrameChangeRatio >= meaningfulChangeThreshold
            ? currentTimestamp
            : previousTimestamp;

    /// <summary>
    /// Both ratios must reach the threshold: the page must be changing now and must also differ
    /// from what was last recognized.
    /// </summary>
    public static bool ShouldHideStaleOverlay(bool hasPreviousOcr,
        double previousFrameChangeRatio, double sinceLastOcrChangeRatio,
        double immediateHideThreshold) =>
        hasPreviousOcr &&
        previousFrameChangeRatio >= immediateHideThreshold &&
        sinceLastOcrChangeRatio >= immediateHideThreshold;

    /// <summary>
    /// Defers hiding while the pointer moved within the quiet window, unless the change reaches the
    /// unconditional threshold. For example, a pointer move at 1000, now at 1100 and a quiet window
    /// of 250 give 100 &lt; 250, so hiding is deferred. A pointer timestamp or quiet window of zero
    /// or less turns the deferral off, and a pointer time later than now does not defer.
    /// </summary>
    public static bool ShouldDeferStaleHideForPointerActivity(long lastPointerMoveTimestamp,
        long currentTimestamp, int pointerQuietMilliseconds, double frameChangeRatio,
        double unconditionalHideThreshold) =>
        lastPointerMoveTimestamp > 0 &&
        pointerQuietMilliseconds > 0 &&
        currentTimestamp >= lastPointerMoveTimestamp &&
        currentTimestamp - lastPointerMoveTimestamp < pointerQuietMilliseconds &&
        frameChangeRatio < unconditionalHideThreshold;

    public static NormalPageFrameDecision DecideNormalPage(
        bool hasPreviousOcr,
        double previousFrameChangeRatio,
        double sinceLastOcrChangeRatio,
        long acceptedFrameTimestamp,
        long currentTimestamp,
        long lastMeaningfulChangeTimestamp,
        double scrollThreshold,
        double meaningfulChangeThreshold,
        double motionThreshold,
        int settleMilliseconds)
    {
        // Example: a meaningful threshold of 0.05, a previous ratio of 0.2, the last change at 900
        // and the frame accepted at 1000 give an anchor of 1000, so at 1200 there have been 200 ms
        // of quiet. Max keeps the anchor from moving backwards when timestamps arrive out of
        // order.
        long settleAnchor = previousFrameChangeRatio >= meaningfulChangeThreshold
            // The settle period starts with the state that caused it, not with an older sample,
            // so the first motion-free frame is not immediately due.
            ? Math.Max(lastMeaningfulChangeTimestamp, acceptedFrameTimestamp)
            : lastMeaningfulChangeTimestamp;
        // A current time at or before the anchor counts as zero elapsed rather than a negative
        // value.
        long millisecondsSinceLastMotion = currentTimestamp > settleAnchor
            ? currentTimestamp - settleAnchor
            : 0;
        var action = Decide(
            hasPreviousOcr,
            previousFrameChangeRatio,
            sinceLastOcrChangeRatio,
            millisecondsSinceLastMotion,
            scrollThreshold,
            meaningfulChangeThreshold,
            motionThreshold,
            settleMilliseconds);
        return new NormalPageFrameDecision(action, settleAnchor);
    }

    public static NormalPageFrameDecision DecideUnsafeReuse(
        long acceptedFrameTimestamp,
        long currentTimestamp,
        long lastUnsafeChangeTimestamp,
        double rawFrameChangeRatio,
        double meaningfulChangeThreshold,
        int settleMilliseconds)
    {
        // Only a genuine change (or the first one) resets the settle period.
        long settleAnchor = lastUnsafeChangeTimestamp;
        // An anchor of zero or less means no change has been seen yet. Example: anchor 0, frame
        // accepted at 500 and settle 300 give a wait at 700 (200 ms) and recognition at 800.
        if (settleAnchor <= 0 || rawFrameChangeRatio >= meaningfulChangeThreshold)
        {
            settleAnchor = Math.Max(settleAnchor, acceptedFrameTimestamp);
        }

        long millisecondsSinceLastChange = currentTimestamp > settleAnchor
            ? currentTimestamp - settleAnchor
            : 0;
        var action = millisecondsSinceLastChange >= settleMilliseconds
            ? FrameChangeAction.Recognize
            : FrameChangeAction.WaitForSettle;
        return new NormalPageFrameDecision(action, settleAnchor);
    }

    /// <summary>
    /// Compares block hashes position by position, so 2 of 8 differing gives 0.25. An empty
    /// previous signature or a length mismatch reports a full change of 1.0.
    /// </summary>
    public static double ChangedRatio(ReadOnlySpan<long> previous, ReadOnlySpan<long> current)
    {
        if (previous.Length == 0 || previous.Length != current.Length)
        {
            return 1.0;
        }

        int changedBlocks = 0;
        for (int index = 0; index < current.Length; index++)
        {
            if (previous[index] != current[index])
            {
                changedBlocks++;
            }
        }
        return (double)changedBlocks / current.Length;
    }

    /// <summary>
    /// The checks run in order and the first match wins. Without earlier OCR there is nothing to
    /// reuse, so the frame is recognized.
    /// </summary>
    public static FrameChangeAction Decide(
        bool hasPreviousOcr,
        double previousFrameChangeRatio,
        double sinceLastOcrChangeRatio,
        long millisecondsSinceLastMotion,
        double scrollThreshold,
        double meaningfulChangeThreshold,
        double motionThreshold,
        int settleMilliseconds)
    {
        if (!hasPreviousOcr)
        {
            return FrameChangeAction.Recognize;
        }

        // The first frame of a transition can be captured before the page has
        // finished painting text. Never turn that incomplete content into OCR text.
        if (previousFrameChangeRatio >= scrollThreshold)
        {
            return FrameChangeAction.WaitForSettle;
        }

        // Reached only below the scroll threshold, so a large transition waits even when its
        // content matches the last OCR.
        if (sinceLastOcrChangeRatio < meaningfulChangeThreshold)
        {
            return FrameChangeAction.Reuse;
        }

        // A meaningful change is recognized only when the last frame change is below the motion
        // threshold and the settle time has fully passed.
        return previousFrameChangeRatio >= motionThreshold ||
               millisecondsSinceLastMotion < settleMilliseconds
            ? FrameChangeAction.WaitForSettle
            : FrameChangeAction.Recognize;
    }
}
