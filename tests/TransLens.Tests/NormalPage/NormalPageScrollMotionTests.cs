/*
 * NormalPageScrollMotionTracker (scrolling, settling and the single recognition permit) and the
 * scroll coordinator that feeds it vertical shifts measured between captured frames.
 */
using TransLens.Modules.Main;

namespace TransLens.Tests.NormalPage;

/// <summary>
/// Drives NormalPageScrollMotionTracker with frames that have a number, a timestamp in
/// milliseconds, a size, a motion flag and a vertical shift, and checks how it goes from scrolling
/// through settling to a single recognition permit. Another test checks how an abandoned lease
/// returns to pending and how new scrolling voids a lease. The last test feeds
/// NormalPageScrollCoordinator vertical features of frames scrolled by a known number of rows, and
/// checks that a measured shift becomes the Scrolling state.
/// </summary>
public class NormalPageScrollMotionTests
{
    /// <summary>
    /// The quiet time that must pass after the last scrolling frame before the page counts as
    /// stable.
    /// </summary>
    private const int SettleMs = 300;

    [Fact]
    public void ScrollHidesOnceThenSettlesIntoOnePermit()
    {
        var tracker = new NormalPageScrollMotionTracker(SettleMs);
        // The first frame only sets the baseline, so it invalidates nothing.
        Assert.False(tracker.ObserveFrame(1, 1000, 800, 600, false, 0).ShouldInvalidateWork);

        var start = tracker.ObserveFrame(2, 1100, 800, 600, true, -40);
        Assert.Equal(NormalPageScrollMotionState.Scrolling, start.State);
        Assert.True(start.ShouldHideOverlay && start.ShouldInvalidateWork && start.CanApplyViewportTranslation);
        // Continued scrolling keeps the same generation and does not hide or invalidate again.
        var still = tracker.ObserveFrame(3, 1200, 800, 600, true, -40);
        Assert.False(still.ShouldHideOverlay || still.ShouldInvalidateWork);
        Assert.Equal(start.Generation, still.Generation);

        // 1499 − 1200 = 299, which is under 300, so the page is still settling and no permit is
        // given.
        var settling = tracker.ObserveFrame(4, 1499, 800, 600, false, 0);
        Assert.Equal(NormalPageScrollMotionState.Settling, settling.State);
        Assert.True(settling.ShouldDeferRecognition);
        Assert.False(tracker.TryAcquireRecognitionPermit(4, settling.Generation, out _));

        // 1500 − 1200 = 300 reaches the settle time, so the page is Stable.
        var settled = tracker.ObserveFrame(5, 1500, 800, 600, false, 0);
        Assert.Equal(NormalPageScrollMotionState.Stable, settled.State);
        Assert.True(settled.ShouldRecognizeLatestFrame);
        // A permit is only granted for the latest frame, here frame 5.
        Assert.False(tracker.TryAcquireRecognitionPermit(4, settled.Generation, out _));
        Assert.True(tracker.TryAcquireRecognitionPermit(5, settled.Generation, out var lease));
        // Only one permit can be outstanding at a time.
        Assert.False(tracker.TryAcquireRecognitionPermit(5, settled.Generation, out _));
        Assert.True(tracker.TryCompleteRecognition(lease!));
        // Once recognition completes, later stable frames do not ask for another recognition.
        Assert.False(tracker.ObserveFrame(6, 1600, 800, 600, false, 0).ShouldRecognizeLatestFrame);
    }

    [Fact]
    public void AbandonedPermitIsPendingAgainButScrollingVoidsIt()
    {
        var tracker = new NormalPageScrollMotionTracker(SettleMs);
        tracker.ObserveFrame(1, 0, 800, 600, false, 0);
        // Going from 800×600 to 1024×768 invalidates work and asks for recognition without any
        // scrolling.
        var resized = tracker.ObserveFrame(2, 10, 1024, 768, false, 0);
        Assert.True(resized.ShouldInvalidateWork && resized.ShouldRecognizeLatestFrame);

        Assert.True(tracker.TryAcquireRecognitionPermit(2, resized.Generation, out var lease));
        Assert.True(tracker.TryAbandonRecognition(lease!));
        Assert.True(tracker.TryAcquireRecognitionPermit(2, resized.Generation, out lease));

        // A scrolling frame voids the reacquired lease, so completing it fails.
        tracker.ObserveFrame(3, 20, 1024, 768, true, 30);
        Assert.False(tracker.TryCompleteRecognition(lease!));
    }

    [Fact]
    public void CoordinatorTreatsMeasuredVerticalShiftAsScrolling()
    {
        var coordinator = new NormalPageScrollCoordinator(SettleMs);
        var first = coordinator.ObserveAcceptedFrame(1, 0, NormalPageTestFrames.Page(0), default);
        var same = coordinator.ObserveAcceptedFrame(2, 50, NormalPageTestFrames.Page(0), default);
        // Identical features align rigidly, which leaves the state Stable.
        Assert.Equal(VerticalFrameDisplacementKind.RigidAlignment, same.Estimate.Kind);
        Assert.Equal(NormalPageScrollMotionState.Stable, same.Decision.State);
        Assert.False(first.Decision.ShouldInvalidateWork || same.Decision.ShouldInvalidateWork);

        var scrolled = coordinator.ObserveAcceptedFrame(3, 100, NormalPageTestFrames.Page(12), default);
        // Page(12) moves the content up by 12 rows, which is measured as −12.
        Assert.Equal(-12, scrolled.Estimate.VerticalDisplacement);
        Assert.Equal(NormalPageScrollMotionState.Scrolling, scrolled.Decision.State);
        Assert.True(scrolled.Decision.ShouldInvalidateWork);
    }
}
