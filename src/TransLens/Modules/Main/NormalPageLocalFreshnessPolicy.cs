/*
 * Judges whether recognized text boxes are still current by comparing a baseline and a current
 * structure signature laid over the image as a rows×cols grid of cells. TryGetCellRange maps a
 * box's rotated bounding box to an inclusive range of cells. IsBoxLocallyStale calls a box stale
 * if any cell it covers changed or if the inputs do not fit together. SelectFreshBoxes and
 * CountStaleBoxes apply that test to a list of boxes.
 */
using System.Runtime.CompilerServices;

namespace TransLens.Modules.Main;

internal static class NormalPageLocalFreshnessPolicy
{
    public static bool TryGetCellRange(TextRect box, int imageWidth, int imageHeight, int rows, int cols,
        out int left, out int top, out int right, out int bottom)
    {
        ArgumentNullException.ThrowIfNull(box);
        left = top = right = bottom = 0;
        // Invalid image or grid sizes fail, with all four outputs at zero.
        if (imageWidth <= 0 || imageHeight <= 0 || rows <= 0 || cols <= 0) return false;

        var rect = box.GetRotatedBoundingBox();
        if (!double.IsFinite(rect.X) || !double.IsFinite(rect.Y) ||
            !double.IsFinite(rect.Width) || !double.IsFinite(rect.Height) ||
            rect.Width <= 0 || rect.Height <= 0) return false;
        // Example: X = 250, image width 1000, 10 columns gives 2.5, so the left cell is 2.
        left = Math.Clamp((int)Math.Floor(rect.X * cols / imageWidth), 0, cols - 1);
        top = Math.Clamp((int)Math.Floor(rect.Y * rows / imageHeight), 0, rows - 1);
        // Stepping the exclusive right and bottom edges just inside keeps a box that ends exactly
        // on a cell border out of the next cell. For example, a box from 0 to 100 in a 1000-wide
        // image with 10 columns stays in column 0 instead of reaching column 1.
        var safeRight = Math.BitDecrement(rect.Right);
        var safeBottom = Math.BitDecrement(rect.Bottom);
        right = Math.Clamp((int)Math.Floor(safeRight * cols / imageWidth), 0, cols - 1);
        bottom = Math.Clamp((int)Math.Floor(safeBottom * rows / imageHeight), 0, rows - 1);
        return right >= left && bottom >= top;
    }

    public static bool IsBoxLocallyStale(TextRect box, ReadOnlySpan<long> baselineStructure,
        ReadOnlySpan<long> currentStructure, int imageWidth, int imageHeight, int rows, int cols)
    {
        // Mismatched signature lengths, a grid size that differs from the signature length, or a
        // box that cannot be mapped all count as stale, never as fresh.
        if (baselineStructure.Length == 0 ||
            baselineStructure.Length != currentStructure.Length ||
            baselineStructure.Length != rows * cols ||
            !TryGetCellRange(box, imageWidth, imageHeight, rows, cols, out var left, out var top,
                out var right, out var bottom)) return true;

        for (var yy = top; yy <= bottom; yy++)
        for (var xx = left; xx <= right; xx++)
        {
            // Signatures are stored row by row, with cols entries per row.
            var index = yy * cols + xx;
            if (baselineStructure[index] != currentStructure[index]) return true;
        }
        return false;
    }

    public static IReadOnlyList<TextRect> SelectFreshBoxes(IReadOnlyList<TextRect> boxes,
        ReadOnlySpan<long> baselineStructure, ReadOnlySpan<long> currentStructure,
        int imageWidth, int imageHeight, int rows, int cols)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        // When the inputs do not fit together, no box is fresh, so an empty list is returned.
        if (baselineStructure.Length == 0 ||
            baselineStructure.Length != currentStructure.Length ||
            baselineStructure.Length != rows * cols ||
            imageWidth <= 0 || imageHeight <= 0) return Array.Empty<TextRect>();

        var fresh = new List<TextRect>(boxes.Count);
        foreach (var box in boxes)
            if (box is not null && !IsBoxLocallyStale(box, baselineStructure, currentStructure,
                    imageWidth, imageHeight, rows, cols)) fresh.Add(box);
        return fresh;
    }

    public static int CountStaleBoxes(IReadOnlyList<TextRect> boxes,
        ReadOnlySpan<long> baselineStructure, ReadOnlySpan<long> currentStructure,
        int imageWidth, int imageHeight, int rows, int cols)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        var stale = 0;
        foreach (var box in boxes)
            if (box is null || IsBoxLocallyStale(box, baselineStructure, currentStructure,
                    imageWidth, imageHeight, rows, cols)) stale++;
        return stale;
    }
}
