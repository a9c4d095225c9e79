/*
 * The hand-over of captured frames to the single dispatch worker: the newest frame wins, and a
 * worker that could not be started does not keep later frames from being dispatched.
 */
using TransLens.Modules.Capture;

namespace TransLens.Tests.Capture;

public class LatestFrameDispatchCoordinatorTests
{
    [Fact]
    public void FrameWhoseWorkerCouldNotStartIsDiscarded_AndTheNextFrameStartsAWorker()
    {
        var frames = new LatestFrameDispatchCoordinator<object>();
        var first = new object();
        Assert.True(frames.TrySubmit(first, out var start, out _));
        Assert.True(start);

        Assert.Same(first, frames.DiscardPending(first));

        var second = new object();
        Assert.True(frames.TrySubmit(second, out start, out var replaced));
        Assert.True(start);
        Assert.Null(replaced);
        Assert.True(frames.TryTake(out var taken));
        Assert.Same(second, taken);
    }
}
