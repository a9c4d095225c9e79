/*
 * Compares per-cell signatures of a frame grid, looking only at cells under recognized text, to
 * judge whether the overlay is still valid. BuildOccupiedMask marks which cells of a rows-by-cols
 * grid are covered by text boxes. ShouldSuppress tests what fraction of those cells changed, and
 * HasAnyOccupiedChange tests whether any did. ExcludePersistentMotion and
 * TryBuildPersistentMotionReuseMask drop or tolerate cells with ongoing motion. Masks are
 * row-major, indexed y * cols + x.
 */
using System.Runtime.CompilerServices;
using TransLens;

namespace TransLens.Modules.Main;

internal static class OverlayTextBlockChangePolicy
{
    public static bool[] BuildOccupiedMask(
        IEnumerable<TextRect> texts,
        int imageWidth,
        int imageHeight,
        int rows,
        int cols)
    {
        // Bad dimensions give an empty array rather than an all-false grid; compared against
        // non-empty signatures, HasAnyOccupiedChange then reports a change.
        if (imageWidth <= 0 || imageHeight <= 0 || rows <= 0 || cols <= 0)
        {
            return [];
        }

        var mask = new bool[rows * cols];
        foreach (var text in texts)
        {
            var box = text.GetRotatedBoundingBox();
            // Boxes with non-finite or non-positive geometry mark no cells.
            if (!double.IsFinite(box.X) ||
                !double.IsFinite(box.Y) ||
                !double.IsFinite(box.Width) ||
                !double.IsFinite(box.Height) ||
                box.Width <= 0 ||
                box.Height <= 0)
            {
                continue;
            }

            // Clamping puts boxes that reach past the image onto the edge cells. Example: width
            // 1000, 10 cols, X 250 maps to floor(2.5) = 2.
            var left = Math.Clamp((int)Math.Floor(box.X * cols / imageWidth), 0, cols - 1);
            var top = Math.Clamp((int)Math.Floor(box.Y * rows / imageHeight), 0, rows - 1);
            // Stepping one ulp below the edge keeps a box that ends exactly on a cell line out of
            // the next cell. For example, Right 300 maps to column 2, not 3.
            var exclusiveRight = Math.BitDecrement(box.Right);
            var exclusiveBottom = Math.BitDecrement(box.Bottom);
            var right = Math.Clamp((int)Math.Floor(exclusiveRight * cols / imageWidth), 0, cols - 1);
            var bottom = Math.Clamp((int)Math.Floor(exclusiveBottom * rows / imageHeight), 0, rows - 1);
            if (right < left || bottom < top)
            {
                continue;
            }

            for (var y = top; y <= bottom; y++)
            {
                for (var x = left; x <= right; x++)
                {
                    mask[y * cols + x] = true;
                }
            }
        }

        return mask;
    }

    public static bool ShouldSuppress(
        ReadOnlySpan<long> previous,
        ReadOnlySpan<long> current,
        ReadOnlySpan<bool> occupiedBlocks,
        double changedOccupiedRatio = 0.5,
        int minimumChangedBlocks = 1)
    {
        // Any invalid input means no suppression, the opposite of HasAnyOccupiedChange, which
        // treats bad input as a change.
        if (previous.Length == 0 ||
            previous.Length != current.Length ||
            previous.Length != occupiedBlocks.Length ||
            !double.IsFinite(changedOccupiedRatio) ||
            changedOccupiedRatio <= 0 ||
            changedOccupiedRatio > 1 ||
            minimumChangedBlocks <= 0)
        {
            return false;
        }

        var occupied = 0;
        var changed = 0;
        for (var i = 0; i < occupiedBlocks.Length; i++)
        {
            if (!occupiedBlocks[i])
            {
                continue;
            }

            occupied++;
            if (previous[i] != current[i])
            {
                changed++;
            }
        }

        // Example: 4 occupied cells and 2 changed gives 0.5, which meets the default ratio; 1
        // changed gives 0.25 and fails. No occupied cells never suppresses.
        return changed >= minimumChangedBlocks &&
               occupied > 0 &&
               (double)changed / occupied >= changedOccupiedRatio;
    }

    public static bool HasAnyOccupiedChange(
        ReadOnlySpan<long> previous,
        ReadOnlySpan<long> current,
        ReadOnlySpan<bool> occupiedBlocks)
    {
        // Empty or mismatched arrays count as changed, so a comparison that cannot be made leans
        // toward suppressing.
        if (previous.Length == 0 ||
            previous.Length != current.Length ||
            previous.Length != occupiedBlocks.Length)
        {
            return true;
        }

        for (var i = 0; i < occupiedBlocks.Length; i++)
        {
            if (occupiedBlocks[i] && previous[i] != current[i])
            {
                return true;
            }
        }

        return false;
    }

    public static bool[] ExcludePersistentMotion(
        ReadOnlySpan<bool> occupiedBlocks,
        ReadOnlySpan<bool> persistentMotionBlocks)
    {
        // Empty or mismatched input gives an empty mask rather than the occupied mask unchanged.
        if (occupiedBlocks.Length == 0 || occupiedBlocks.Length != persistentMotionBlocks.Length)
        {
            return [];
        }

        var result = new bool[occupiedBlocks.Length];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = occupiedBlocks[i] && !persistentMotionBlocks[i];
        }

        return result;
    }

    public static bool TryBuildPersistentMotionReuseMask(
        ReadOnlySpan<long> previous,
        ReadOnlySpan<long> current,
        ReadOnlySpan<bool> occupiedBlocks,
        ReadOnlySpan<bool> persistentMotionBlocks,
        int previousImageWidth,
        int previousImageHeight,
        int currentImageWidth,
        int currentImageHeight,
        out bool[] reuseOccupiedBlocks)
    {
        // Set first so every false return leaves an empty array.
        reuseOccupiedBlocks = [];
        // A resized frame or grids that do not line up give no reuse: block indices would not
        // name the same part of the image.
        if (previousImageWidth <= 0 ||
            previousImageHeight <= 0 ||
            previousImageWidth != currentImageWidth ||
            previousImageHeight != currentImageHeight ||
            previous.Length == 0 ||
            previous.Length != current.Length ||
            previous.Length != occupiedBlocks.Length ||
            previous.Length != persistentMotionBlocks.Length)
        {
            return false;
        }

        // An occupied block is safe when it did not change, or when it changes only because of
        // persistent motion (a video area, an animation) under the text.
        var mask = new bool[occupiedBlocks.Length];
        var any = false;
        for (var i = 0; i < mask.Length; i++)
        {
            // Example: an occupied cell that changed and is moving is reusable; one that changed
            // without motion is not; an unoccupied cell never is.
            mask[i] = occupiedBlocks[i] && (previous[i] == current[i] || persistentMotionBlocks[i]);
            any |= mask[i];
        }

        // With no reusable cell there is nothing to reuse, so the result is false and the out
        // array stays empty.
        if (!any)
        {
            return false;
        }

        reuseOccupiedBlocks = mask;
        return true;
    }

}
