/*
 * Holds a rows×cols grid over an image that marks which blocks are safe, and picks the texts whose
 * rotated bounding boxes lie entirely in safe blocks. TryCreate validates the grid and copies it.
 * TrySelectSafeTexts maps each box to a block range and checks every block in that range. One bad
 * text fails the whole selection rather than being skipped.
 */
using System;
using System.Collections.Generic;

namespace TransLens.Modules.Main;

sealed class PersistentMotionTextReusePlan
{
    private const int MaxBlockCount = 4_096;
    private const int MaxTextCount = 1_000;

    private readonly bool[] safeBlocks;
    private readonly int imageWidth;
    private readonly int imageHeight;
    private readonly int rows;
    private readonly int cols;

    private PersistentMotionTextReusePlan(
        bool[] safeBlocks,
        int imageWidth,
        int imageHeight,
        int rows,
        int cols)
    {
        this.safeBlocks = safeBlocks;
        this.imageWidth = imageWidth;
        this.imageHeight = imageHeight;
        this.rows = rows;
        this.cols = cols;
    }

    public static bool TryCreate(
        ReadOnlySpan<bool> safeBlocks,
        int imageWidth,
        int imageHeight,
        int rows,
        int cols,
        out PersistentMotionTextReusePlan? plan)
    {
        plan = null;
        // Testing rows against MaxBlockCount / cols caps the grid at 4,096 blocks without
        // computing rows*cols first, so the product cannot overflow; with 64 cols, rows may be at
        // most 64. A grid with no safe block is rejected.
        if (imageWidth <= 0 || imageHeight <= 0 || rows <= 0 || cols <= 0 || rows > MaxBlockCount / cols || safeBlocks.Length != rows * cols || safeBlocks.IndexOf(true) < 0)
            return false;

        // Copying the span keeps later changes to the caller's buffer out of the plan.
        plan = new PersistentMotionTextReusePlan(safeBlocks.ToArray(), imageWidth, imageHeight, rows, cols);
        return true;
    }

    public bool TrySelectSafeTexts(IEnumerable<TextRect> texts, out TextRect[] selected)
    {
        ArgumentNullException.ThrowIfNull(texts);

        selected = Array.Empty<TextRect>();
        var result = new List<TextRect>();
        var count = 0;
        foreach (var text in texts)
        {
            // A null entry or a 1,001st text aborts the whole call, leaving selected empty.
            if (text is null || ++count > MaxTextCount)
                return false;

            var bounds = text.GetRotatedBoundingBox();
            // Boxes that leave the image, are non-finite or have no area also abort the whole
            // call.
            if (!TryGetBlockRange(
                    bounds,
                    out var left,
                    out var top,
                    out var right,
                    out var bottom))
            {
                return false;
            }

            var safe = true;
            for (var row = top; row <= bottom && safe; row++)
            {
                for (var col = left; col <= right; col++)
                {
                    // Blocks are stored row-major, so block (row, col) sits at row * cols + col.
                    if (!safeBlocks[row * cols + col])
                    {
                        safe = false;
                        break;
                    }
                }
            }

            if (safe)
                result.Add(text);
        }

        // Valid input in which no text qualifies still reports false.
        if (result.Count == 0)
            return false;

        selected = result.ToArray();
        return true;
    }

    private bool TryGetBlockRange(
        RectInfo bounds,
        out int left,
        out int top,
        out int right,
        out int bottom)
    {
        left = top = right = bottom = 0;
        if (!double.IsFinite(bounds.X) || !double.IsFinite(bounds.Y) ||
            !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height) ||
            bounds.Width <= 0 || bounds.Height <= 0 ||
            bounds.Left < 0 || bounds.Top < 0 ||
            bounds.Right > imageWidth || bounds.Bottom > imageHeight)
        {
            return false;
        }

        // Stepping one double below the right and bottom edges keeps a box that ends on a block
        // boundary out of the next block. With width 100 and 4 cols, Right 50 gives 50*4/100 = 2,
        // but just under 50 floors to block 1. Right = 100 lands in block 3 instead of 4.
        var largestRight = Math.BitDecrement(bounds.Right);
        var largestBottom = Math.BitDecrement(bounds.Bottom);
        left = (int)Math.Floor(bounds.Left * cols / imageWidth);
        top = (int)Math.Floor(bounds.Top * rows / imageHeight);
        right = (int)Math.Floor(largestRight * cols / imageWidth);
        bottom = (int)Math.Floor(largestBottom * rows / imageHeight);
        // Rechecks the range after floating-point rounding, so the index used above stays inside
        // the grid.
        return left >= 0 && top >= 0 &&
            right >= left && bottom >= top &&
            right < cols && bottom < rows;
    }
}
