/*
 * NormalPageSourceConsistencyCoordinator: a recognition stays usable only while the newest
 * accepted frame shows the page where the recognised frame did.
 */
using TransLens.Modules.Main;

namespace TransLens.Tests.NormalPage;

/// <summary>
/// A recognition of frame 1 is completed after frame 2 has been accepted. It is kept when frame 2
/// shows the page where frame 1 did, and rejected for trusted vertical motion when frame 2 is
/// scrolled. Only a kept recognition comes with a proof.
/// </summary>
public class NormalPageSourceConsistencyTests
{
    /// <summary>
    /// Both frames get the same structure values, so only their pixel features differ.
    /// </summary>
    private static readonly long[] Structure = [1, 2, 3, 4];

    /// <summary>
    /// Starts the recognition on frame 1 and accepts frame 2, scrolled by laterScroll rows, before
    /// completing the recognition.
    /// </summary>
    private static (NormalPageSourceConsistencyDecision Decision, NormalPageSourceProof? Proof) Recognize(int laterScroll)
    {
        var coordinator = new NormalPageSourceConsistencyCoordinator();
        Assert.True(coordinator.TryAcceptFrame(1, NormalPageTestFrames.Page(0), Structure, out var frame));
        Assert.True(coordinator.TryBeginRecognition(frame!, out var lease));
        Assert.True(coordinator.TryAcceptFrame(2, NormalPageTestFrames.Page(laterScroll), Structure, out _));
        // The flag array must be as long as the structure array; every flag is false.
        var decision = coordinator.CompleteRecognition(lease!, new bool[Structure.Length], out var proof);
        return (decision, proof);
    }

    [Fact]
    public void UnmovedPageKeepsTheRecognition()
    {
        var (decision, proof) = Recognize(0);
        Assert.Equal(NormalPageSourceConsistencyStatus.Consistent, decision.Status);
        Assert.NotNull(proof);
    }

    [Fact]
    public void ScrolledPageRejectsTheRecognition()
    {
        var (decision, proof) = Recognize(12);
        Assert.Equal(new NormalPageSourceConsistencyDecision(
            NormalPageSourceConsistencyStatus.Rejected, NormalPageSourceConsistencyReason.TrustedVerticalMotion), decision);
        Assert.Null(proof);
    }
}
