/*
 * Produces a 64-bit signature for a rectangular block of a 4-byte-per-pixel BGRA image.
 * ComputeBgraGrid splits the block into a square grid of cells, reads four brightness samples from
 * each cell and passes them to Compute. Compute marks each sample as at or above the mean, or
 * below it. Up to 64 samples become bits directly; more are folded into an FNV-style hash. No
 * state is shared between calls.
 */
namespace TransLens;

/// <summary>Cheap structural signatures for image blocks.</summary>
public static class BlockStructureSignature
{
    public static long ComputeBgraGrid(
        ReadOnlySpan<byte> pixels, int imageWidth, int imageHeight, int stride,
        int blockX, int blockY, int blockWidth, int blockHeight, int samplesPerAxis)
    {
        // The samplesPerAxis limit of 16 gives at most 16×16×4 = 1024 samples, which is exactly
        // the most Compute accepts.
        if (imageWidth <= 0 || imageHeight <= 0 || stride < checked(imageWidth * 4)
            || blockX < 0 || blockY < 0 || blockWidth <= 0 || blockHeight <= 0
            || (long)blockX + blockWidth > imageWidth || (long)blockY + blockHeight > imageHeight
            || samplesPerAxis is <= 0 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(blockWidth));
        }
        // The last row needs only imageWidth×4 bytes, not a full stride: for height 2, stride 16
        // and width 3 the buffer needs 16 + 12 = 28 bytes.
        if ((long)(imageHeight - 1) * stride + (long)imageWidth * 4 > pixels.Length)
            throw new ArgumentException("Pixel buffer is smaller than the declared image.", nameof(pixels));

        // Each grid cell adds four samples, so the stack buffer is at most 1024 bytes.
        Span<byte> luminances = stackalloc byte[samplesPerAxis * samplesPerAxis * 4];
        var count = 0;
        for (var row = 0; row < samplesPerAxis; row++)
        {
            var top = blockY + (int)((long)row * blockHeight / samplesPerAxis);
            var bottom = blockY + (int)((long)(row + 1) * blockHeight / samplesPerAxis);
            // This keeps every cell at least one pixel tall when the block is smaller than the
            // grid. With blockHeight 3 and 4 samples per axis, row 0 computes top 0 and bottom 0,
            // and bottom is raised to 1.
            bottom = Math.Max(top + 1, bottom);
            for (var column = 0; column < samplesPerAxis; column++)
            {
                var left = blockX + (int)((long)column * blockWidth / samplesPerAxis);
                var right = blockX + (int)((long)(column + 1) * blockWidth / samplesPerAxis);
                right = Math.Max(left + 1, right);
                var subWidth = right - left;
                var subHeight = bottom - top;
                for (var subRow = 0; subRow < 2; subRow++)
                {
                    // Samples sit at the quarter and three-quarter points of the cell: a subHeight
                    // of 8 gives offsets 2 and 6.
                    var y = top + (int)((long)(2 * subRow + 1) * subHeight / 4);
                    y = Math.Min(y, blockY + blockHeight - 1);
                    for (var subColumn = 0; subColumn < 2; subColumn++)
                    {
                        var x = left + (int)((long)(2 * subColumn + 1) * subWidth / 4);
                        x = Math.Min(x, blockX + blockWidth - 1);
                        var index = y * stride + x * 4;
                        var blue = pixels[index];
                        var green = pixels[index + 1];
                        var red = pixels[index + 2];
                        // Rec.601 integer approximation: fast and stable across identical framebuffer contents.
                        luminances[count++] = (byte)((red * 77 + green * 150 + blue * 29) >> 8);
                    }
                }
            }
        }
        return Compute(luminances[..count]);
    }

    /// <summary>
    /// Low-resolution structure bits. The caller supplies luminance samples from a
    /// fixed grid, so equal framebuffer pixels produce an exactly equal signature.
    /// Up to 64 samples, average-hash bits are returned directly; beyond that, FNV folding
    /// extends it up to a 1,024-sample ceiling.
    /// </summary>
    public static long Compute(ReadOnlySpan<byte> luminanceSamples)
    {
        if (luminanceSamples.IsEmpty || luminanceSamples.Length > 1024)
            throw new ArgumentOutOfRangeException(nameof(luminanceSamples));
        var sum = 0;
        foreach (var value in luminanceSamples) sum += value;
        // Integer division truncates the mean. The sum fits in an int, since at most 1024×255 is
        // added.
        var average = sum / luminanceSamples.Length;
        if (luminanceSamples.Length <= 64)
        {
            var bits = 0UL;
            for (var i = 0; i < luminanceSamples.Length; i++)
                if (luminanceSamples[i] >= average) bits |= 1UL << i;
            return unchecked((long)bits);
        }

        const ulong offset64 = 14695981039346656037;
        const ulong prime64 = 1099511628211;
        // Seeding with the length makes equal bit patterns of different lengths hash differently.
        var hash = (offset64 ^ (uint)luminanceSamples.Length) * prime64;
        foreach (var value in luminanceSamples)
            hash = (hash ^ (value >= average ? 1UL : 0UL)) * prime64;
        return unchecked((long)hash);
    }
}
