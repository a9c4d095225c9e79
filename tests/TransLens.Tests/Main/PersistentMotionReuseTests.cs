/*
 * Text reuse under persistent motion: the reuse mask keeps the occupied blocks that are unchanged
 * or only moving, and the reuse plan keeps the shown texts lying entirely in those blocks.
 */
using System.Drawing;
using TransLens.Modules.Main;

namespace TransLens.Tests.Main;

public class PersistentMotionReuseTests
{
    private static TextRect Text(string source, double x, double y) =>
        new(source, x, y, 40, 40, 12, false, Color.White, Color.Black);

    [Fact]
    public void UnchangedAndMovingBlocksKeepTheirTextsAChangedBlockOrAResizeDoesNot()
    {
        // 2×2 grid over 100×100: block 0 unchanged, block 1 a video, block 2 changed, block 3 empty.
        long[] previous = [1, 2, 3, 4];
        long[] current = [1, 9, 8, 4];
        bool[] occupied = [true, true, true, false];
        bool[] motion = [false, true, false, false];

        Assert.True(OverlayTextBlockChangePolicy.TryBuildPersistentMotionReuseMask(
            previous, current, occupied, motion, 100, 100, 100, 100, out var safe));
        Assert.Equal([true, true, false, false], safe);
        Assert.True(PersistentMotionTextReusePlan.TryCreate(safe, 100, 100, 2, 2, out var plan));
        Assert.True(plan!.TrySelectSafeTexts([Text("a", 5, 5), Text("b", 55, 5), Text("c", 5, 55)], out var selected));
        Assert.Equal(["a", "b"], selected.Select(t => t.SourceText));

        Assert.False(OverlayTextBlockChangePolicy.TryBuildPersistentMotionReuseMask(
            previous, current, occupied, motion, 100, 100, 120, 100, out safe));
        Assert.Empty(safe);
    }
}
