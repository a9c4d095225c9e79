/*
 * FrameChangePolicy: the per-frame choice between reusing the last OCR, waiting for the page to
 * settle and recognising, with its settle anchor and block change ratio.
 */
using TransLens.Modules.Main;

namespace TransLens.Tests.NormalPage;

public class FrameChangePolicyTests
{
    /// <summary>
    /// Thresholds shared by every call; change values are fractions of blocks, and SettleMs is the
    /// quiet time needed before recognising.
    /// </summary>
    private const double Scroll = 0.6, Meaningful = 0.05, Motion = 0.02;
    private const int SettleMs = 300;

    /// <summary>
    /// The arguments are whether an OCR exists, the change since the previous frame, the change
    /// since the last OCR, and the quiet time in ms.
    /// </summary>
    private static FrameChangeAction Decide(bool hasOcr, double sinceFrame, double sinceOcr, long quietMs) =>
        FrameChangePolicy.Decide(hasOcr, sinceFrame, sinceOcr, quietMs, Scroll, Meaningful, Motion, SettleMs);

    [Fact]
    public void DecideFollowsTheRuleOrder()
    {
        // With no OCR yet the policy recognises at once, whatever the change.
        Assert.Equal(FrameChangeAction.Recognize, Decide(false, 1.0, 1.0, 0));
        // A 0.7 frame change is above Scroll, so the policy waits even after 1000 ms of quiet.
        Assert.Equal(FrameChangeAction.WaitForSettle, Decide(true, 0.7, 0.01, 1000));
        // Changes under Motion and Meaningful reuse the last OCR.
        Assert.Equal(FrameChangeAction.Reuse, Decide(true, 0.03, 0.01, 0));
        // A 0.03 frame change is above Motion, so it still waits despite 1000 ms of quiet.
        Assert.Equal(FrameChangeAction.WaitForSettle, Decide(true, 0.03, 0.2, 1000));
        // The settle bound is inclusive: 299 ms waits and 300 ms recognises.
        Assert.Equal(FrameChangeAction.WaitForSettle, Decide(true, 0.0, 0.2, SettleMs - 1));
        Assert.Equal(FrameChangeAction.Recognize, Decide(true, 0.0, 0.2, SettleMs));
    }

    [Fact]
    public void MeaningfulChangeRestartsTheSettleClock()
    {
        var moving = FrameChangePolicy.DecideNormalPage(true, 0.1, 0.3, 5000, 5100, 1000,
            Scroll, Meaningful, Motion, SettleMs);
        // The 0.1 change is at or above Meaningful, so the anchor moves to 5000; that anchor is
        // fed back in, and at 5400 it is 400 ms old, past SettleMs, so the page is recognised with
        // the anchor kept.
        Assert.Equal(new NormalPageFrameDecision(FrameChangeAction.WaitForSettle, 5000), moving);

        var quiet = FrameChangePolicy.DecideNormalPage(true, 0.0, 0.3, 5400, 5400, moving.LastMeaningfulChangeTimestamp,
            Scroll, Meaningful, Motion, SettleMs);
        Assert.Equal(new NormalPageFrameDecision(FrameChangeAction.Recognize, 5000), quiet);
    }

    [Fact]
    public void UnsafeReuseStartsItsClockAtTheFirstFrame()
    {
        // With no anchor yet (0), the first frame at 500 becomes the anchor; at 800, 300 ms after
        // it, recognition starts.
        Assert.Equal(new NormalPageFrameDecision(FrameChangeAction.WaitForSettle, 500),
            FrameChangePolicy.DecideUnsafeReuse(500, 700, 0, 0.0, Meaningful, SettleMs));
        Assert.Equal(new NormalPageFrameDecision(FrameChangeAction.Recognize, 500),
            FrameChangePolicy.DecideUnsafeReuse(800, 800, 500, 0.0, Meaningful, SettleMs));
    }

    [Fact]
    public void ChangedRatioCountsDifferingBlocks()
    {
        // 2 of 8 blocks differ, giving 0.25.
        Assert.Equal(0.25, FrameChangePolicy.ChangedRatio([1, 2, 3, 4, 5, 6, 7, 8], [1, 2, 0, 4, 5, 0, 7, 8]));
        // Arrays of different lengths count as fully changed, and so do two empty arrays.
        Assert.Equal(1.0, FrameChangePolicy.ChangedRatio([1, 2], [1, 2, 3]));
        Assert.Equal(1.0, FrameChangePolicy.ChangedRatio([], []));
    }
}
