/*
 * Estimates how far a frame's content shifted vertically between two equally sized BGRA frames.
 * ExtractBgraFeatures reduces each frame to per-strip columns of luma gradients. Estimate,
 * EstimateBgra and EstimateOccupiedRegions all end in EstimateCore, which tries every displacement
 * within a search radius, scores each with ScoreDisplacement and classifies the best peak. The
 * frame is split into 8 vertical strips by 8 horizontal bands, and region masks index these 64
 * cells band-major, as band × 8 + strip.
 */
namespace TransLens;

/// <summary>
/// Estimates global vertical frame displacement from deterministic grayscale gradient projections.
/// The estimator is pure: it has no shared state, I/O, clock, or captured capability.
/// </summary>
public static class VerticalFrameDisplacementEstimator
{
    /// <summary>
    /// Strips cut the width and bands cut the height, giving 64 scoring regions. Each strip row is
    /// the average of 8 evenly spaced pixels.
    /// </summary>
    private const int StripCount = 8;
    private const int BandCount = 8;
    private const int SamplesPerStrip = 8;
    /// <summary>
    /// A region whose correlation denominator is at or below this value is treated as flat and
    /// skipped.
    /// </summary>
    private const double MinimumSignalEnergy = 0.000001;
    /// <summary>
    /// A rigid match needs a best score of 0.72 and a peak at least 0.08 above any displacement
    /// more than two rows away. A motion-only claim needs 0.65 and a 0.08 lead over zero
    /// displacement.
    /// </summary>
    private const double MinimumExactScore = 0.72;
    private const double MinimumExactPeakMargin = 0.08;
    private const double MinimumMotionScore = 0.65;
    private const double MinimumMotionGain = 0.08;
    /// <summary>
    /// A region counts as aligned when its own correlation reaches 0.7. The next two constants are
    /// the shares of valid regions that must be aligned for a moving or a stationary claim.
    /// </summary>
    private const double MinimumRegionAlignmentScore = 0.7;
    private const double MinimumMovingRegionAgreement = 0.6;
    private const double MinimumStationaryRegionAgreement = 0.98;
    /// <summary>
    /// With a mask, the aligned regions must number at least 6 and span at least 2 strips and 3
    /// bands. HasDistributedSelection applies the same counts to the selected regions.
    /// </summary>
    private const int MinimumMaskedSupportingRegions = 6;
    private const int MinimumMaskedSupportingStrips = 2;
    private const int MinimumMaskedSupportingBands = 3;

    /// <summary>
    /// EstimateOccupiedRegions rejects any mask of another length.
    /// </summary>
    public static int RegionMaskLength => StripCount * BandCount;

    /// <summary>
    /// The buffer geometry is checked before any pixel is read. The frame size is stored with the
    /// projection so that Estimate can reject two feature sets that do not match.
    /// </summary>
    public static VerticalFrameFeatures ExtractBgraFeatures(
        System.ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride)
    {
        ValidateFrame(pixels, width, height, stride, nameof(pixels));
        return new VerticalFrameFeatures(
            width,
            height,
            StripCount,
            BuildGradientProjection(pixels, width, height, stride));
    }

    public static VerticalFrameDisplacementEstimate EstimateBgra(
        System.ReadOnlySpan<byte> previousPixels,
        System.ReadOnlySpan<byte> currentPixels,
        int width,
        int height,
        int stride,
        int? maximumDisplacement = null)
    {
        // Both buffers share one width, height and stride, and no region mask is applied.
        var previousFeatures = ExtractBgraFeatures(previousPixels, width, height, stride);
        var currentFeatures = ExtractBgraFeatures(currentPixels, width, height, stride);
        return Estimate(previousFeatures, currentFeatures, maximumDisplacement);
    }

    /// <summary>
    /// Estimates motion from caller-provided features. The features must have been extracted at the
    /// intended crop and stride; this method cannot observe uninitialized padding outside those features.
    /// </summary>
    public static VerticalFrameDisplacementEstimate Estimate(
        VerticalFrameFeatures previousFeatures,
        VerticalFrameFeatures currentFeatures,
        int? maximumDisplacement = null)
    {
        ValidateFeatureGeometry(previousFeatures, currentFeatures);
        // A default span is empty, and ScoreDisplacement reads an empty mask as every region
        // selected. Without a mask, no spread of supporting regions is demanded.
        return EstimateCore(
            previousFeatures,
            currentFeatures,
            regionMask: default,
            requireDistributedSupport: false,
            maximumDisplacement);
    }

    /// <summary>
    /// Estimates motion while considering only the row-major sampled regions whose caller-provided mask
    /// entry is true. Regions with little signal energy remain invalid inside that mask and produce
    /// neither a rigid-alignment nor a motion claim.
    /// </summary>
    public static VerticalFrameDisplacementEstimate EstimateOccupiedRegions(
        VerticalFrameFeatures previousFeatures,
        VerticalFrameFeatures currentFeatures,
        System.ReadOnlySpan<bool> regionMask,
        int? maximumDisplacement = null)
    {
        ValidateFeatureGeometry(previousFeatures, currentFeatures);
        if (regionMask.Length != RegionMaskLength)
        {
            throw new System.ArgumentException(
                "The region mask must contain one row-major entry for every sampled region.",
                nameof(regionMask));
        }

        // A mask that already spans enough regions, strips and bands is used as given. A sparser mask
        // is grown by one neighboring region, and by two if that is still not enough.
        if (HasDistributedSelection(regionMask))
        {
            return EstimateCore(
                previousFeatures,
                currentFeatures,
                regionMask,
                requireDistributedSupport: true,
                maximumDisplacement);
        }

        System.Span<bool> restoredRegionMask = stackalloc bool[RegionMaskLength];
        // Both expansions start from the caller's mask, so the radius-2 pass replaces the radius-1
        // result rather than growing it. Example: with only band 0, strip 0 set, radius 1 gives 4
        // regions in 2 bands, which is too few; radius 2 gives 9 regions over 3 strips and 3
        // bands, which passes.
        ExpandRegionMask(regionMask, restoredRegionMask, radius: 1);
        if (!HasDistributedSelection(restoredRegionMask))
        {
            ExpandRegionMask(regionMask, restoredRegionMask, radius: 2);
        }

        // The grown mask is used even if radius 2 still falls short, and the support check on
        // aligned regions then decides. An all-false mask stays all false, yields no valid region
        // and ends as InsufficientEvidence, unless the two projections are identical.
        return EstimateCore(
            previousFeatures,
            currentFeatures,
            restoredRegionMask,
            requireDistributedSupport: true,
            maximumDisplacement);
    }

    private static VerticalFrameDisplacementEstimate EstimateCore(
        VerticalFrameFeatures previousFeatures,
        VerticalFrameFeatures currentFeatures,
        System.ReadOnlySpan<bool> regionMask,
        bool requireDistributedSupport,
        int? maximumDisplacement)
    {
        var previous = previousFeatures.GradientProjection;
        var current = currentFeatures.GradientProjection;
        // Identical projections return a perfect zero-displacement match at once. This shortcut
        // reports all 64 regions as valid, whatever the mask.
        if (previous.SequenceEqual(current))
        {
            return new VerticalFrameDisplacementEstimate(
                VerticalFrameDisplacementKind.RigidAlignment,
                VerticalDisplacement: 0,
                Confidence: 1,
                BestScore: 1,
                ZeroScore: 1,
                MarginOverNonZero: 1,
                ValidRegionCount: RegionMaskLength);
        }

        int height = previousFeatures.Height;
        // Example with no caller value: a height of 500 gives round(40) = 40, and a height of 1080
        // gives 86, which is capped at 64. A height of 50 gives 4, which is raised to 8.
        int searchRadius = maximumDisplacement ?? System.Math.Clamp(
            (int)System.Math.Round(height * 0.08),
            SamplesPerStrip,
            RegionMaskLength);
        // A caller's value is clamped as well, so 0 or a negative value becomes 1. The cap of
        // (height − 8)/2 keeps room for scoring rows after the margins are reserved on both sides.
        searchRadius = System.Math.Clamp(searchRadius, 1, System.Math.Max(1, (height - SamplesPerStrip) / 2));

        int bestDisplacement = 0;
        double bestScore = double.NegativeInfinity;
        double zeroScore = double.NegativeInfinity;
        int bestValidRegions = 0;
        int bestPositiveAlignedRegions = 0;
        int bestPositiveStrips = 0;
        int bestPositiveBands = 0;
        // Every displacement's score is kept for the second pass, which measures how isolated the
        // best peak is.
        var scores = new double[searchRadius * 2 + 1];

        for (int displacement = -searchRadius; displacement <= searchRadius; displacement++)
        {
            // A score at displacement d compares current row y with previous row y − d. A positive
            // d therefore means the pattern sits d rows lower in the current frame.
            var score = ScoreDisplacement(
                previous,
                current,
                height,
                searchRadius,
                displacement,
                regionMask,
                out var validRegions,
                out var alignedRegions,
                out var supportingStrips,
                out var supportingBands);
            scores[displacement + searchRadius] = score;
            if (displacement == 0)
            {
                zeroScore = score;
            }

            // The comparison is strict, so when scores tie, the first and most negative
            // displacement wins.
            if (score > bestScore)
            {
                bestScore = score;
                bestDisplacement = displacement;
                bestValidRegions = validRegions;
                bestPositiveAlignedRegions = alignedRegions;
                bestPositiveStrips = supportingStrips;
                bestPositiveBands = supportingBands;
            }
        }

        double competingScore = double.NegativeInfinity;
        for (int displacement = -searchRadius; displacement <= searchRadius; displacement++)
        {
            // Scores within two rows of the best belong to the same peak and do not count as
            // competitors.
            if (System.Math.Abs(displacement - bestDisplacement) > 2)
            {
                competingScore = System.Math.Max(competingScore, scores[displacement + searchRadius]);
            }
        }
        // If no displacement lies more than two rows away, for example a radius of 1, the margin
        // defaults to 1.
        double margin = double.IsFinite(competingScore) ? bestScore - competingScore : 1;
        // This happens when every displacement scored −∞, meaning no region had enough signal at
        // any shift.
        if (!double.IsFinite(bestScore) || bestValidRegions == 0)
        {
            return new VerticalFrameDisplacementEstimate(
                VerticalFrameDisplacementKind.InsufficientEvidence,
                VerticalDisplacement: 0,
                Confidence: 0,
                bestScore,
                zeroScore,
                margin,
                bestPositiveAlignedRegions);
        }

        // This is the share of valid regions at the best displacement that individually reached
        // 0.7.
        double regionAgreement = (double)bestPositiveAlignedRegions / bestValidRegions;
        bool hasDistributedSelectionSupport = !requireDistributedSupport
            || (bestPositiveAlignedRegions >= MinimumMaskedSupportingRegions
                && CountBits(bestPositiveStrips) >= MinimumMaskedSupportingStrips
                && CountBits(bestPositiveBands) >= MinimumMaskedSupportingBands);
        VerticalFrameDisplacementKind classification;
        if (bestDisplacement == 0 && bestScore >= MinimumExactScore)
        {
            // A stationary claim needs a high score and nearly every valid sampled region agreeing at
            // zero displacement. When a mask is in use, the agreeing regions must also span enough
            // strips and bands of the selection.
            classification = hasDistributedSelectionSupport
                && regionAgreement >= MinimumStationaryRegionAgreement
                ? VerticalFrameDisplacementKind.RigidAlignment
                : VerticalFrameDisplacementKind.LocalOrMixedMotion;
        }
        else if (bestScore >= MinimumExactScore
            && margin >= MinimumExactPeakMargin
            && (!requireDistributedSupport || bestScore - zeroScore >= MinimumMotionGain)
            && hasDistributedSelectionSupport
            && regionAgreement >= MinimumMovingRegionAgreement)
        {
            // This branch is reached only with a non-zero best displacement, because a zero peak
            // of 0.72 or more takes the first branch. Example without a mask: best is +5 with
            // 0.85, zero scores 0.40, the strongest competitor scores 0.70, and 5 of 8 valid
            // regions are aligned. The margin of 0.15 and agreement of 0.625 pass, so a shift of 5
            // is reported.
            classification = VerticalFrameDisplacementKind.RigidAlignment;
        }
        else if (bestDisplacement != 0
            && bestScore >= MinimumMotionScore
            && bestScore - zeroScore >= MinimumExactPeakMargin
            && hasDistributedSelectionSupport
            && regionAgreement >= MinimumMovingRegionAgreement)
        {
            // A weaker or less isolated peak that still clearly beats zero is labelled as motion.
            // Its displacement is reported as 0, because only RigidAlignment carries a shift.
            classification = VerticalFrameDisplacementKind.VerticalMotionOnly;
        }
        else if (zeroScore >= MinimumMotionScore)
        {
            // No shift is trusted, yet the frame still largely matches itself in place.
            classification = VerticalFrameDisplacementKind.LocalOrMixedMotion;
        }
        else
        {
            classification = VerticalFrameDisplacementKind.InsufficientEvidence;
        }

        // Region scores are correlations in [−1, 1], so clamping maps a negative best score to
        // zero confidence.
        return new VerticalFrameDisplacementEstimate(
            classification,
            classification == VerticalFrameDisplacementKind.RigidAlignment ? bestDisplacement : 0,
            System.Math.Clamp(bestScore, 0, 1),
            bestScore,
            zeroScore,
            margin,
            bestPositiveAlignedRegions);
    }

    private static void ValidateFeatureGeometry(
        VerticalFrameFeatures previousFeatures,
        VerticalFrameFeatures currentFeatures)
    {
        System.ArgumentNullException.ThrowIfNull(previousFeatures);
        System.ArgumentNullException.ThrowIfNull(currentFeatures);
        // Both feature sets must also use this class's 8 strips, since the projection is indexed
        // by strip × height.
        if (previousFeatures.Width != currentFeatures.Width
            || previousFeatures.Height != currentFeatures.Height
            || previousFeatures.StripCount != currentFeatures.StripCount
            || previousFeatures.StripCount != StripCount)
        {
            throw new System.ArgumentException("Frame feature geometries must match.", nameof(currentFeatures));
        }
    }

    private static double[] BuildGradientProjection(
        System.ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride)
    {
        // The projection layout is strip-major: each strip owns height consecutive entries.
        var sampledLuma = new double[StripCount * height];
        for (int strip = 0; strip < StripCount; strip++)
        {
            // With integer division, a width of 800 gives strips of 100 pixels, and any remainder
            // pixels go to later strips.
            int x0 = strip * width / StripCount;
            int x1 = (strip + 1) * width / StripCount;
            int span = System.Math.Max(1, x1 - x0);
            for (int y = 0; y < height; y++)
            {
                int sum = 0;
                for (int sample = 0; sample < SamplesPerStrip; sample++)
                {
                    // Samples fall at (2·sample + 1)/16 of the strip span. For a span of 100, the
                    // offsets are 6, 18, 31 and so on, up to 93.
                    long numerator = (long)(2 * sample + 1) * span;
                    int sampleX = x0 + (int)(numerator / (StripCount * 2L));
                    sampleX = System.Math.Min(sampleX, x1 - 1);
                    int offset = y * stride + sampleX * 4;
                    // BGRA order puts red at +2, green at +1 and blue at +0. The weights sum to
                    // 256, so the shifted result stays within 0–255.
                    sum += (pixels[offset + 2] * 77 + pixels[offset + 1] * 150 + pixels[offset] * 29) >> 8;
                }
                sampledLuma[strip * height + y] = sum / (double)SamplesPerStrip;
            }
        }

        // Interior central differences; the first and last rows intentionally stay zero.
        var gradient = new double[sampledLuma.Length];
        for (int strip = 0; strip < StripCount; strip++)
        {
            int projectionOffset = strip * height;
            for (int y = 1; y < height - 1; y++)
            {
                // Example: luma rows of 10, 20 and 40 give the middle row a gradient of 30. A
                // uniform area gives zero.
                gradient[projectionOffset + y] = sampledLuma[projectionOffset + y + 1]
                    - sampledLuma[projectionOffset + y - 1];
            }
        }

        return gradient;
    }

    /// <summary>
    /// Returns the median correlation over the selected regions that have enough signal. The out
    /// values describe the aligned regions at this displacement.
    /// </summary>
    private static double ScoreDisplacement(
        System.ReadOnlySpan<double> previous,
        System.ReadOnlySpan<double> current,
        int height,
        int searchRadius,
        int displacement,
        System.ReadOnlySpan<bool> regionMask,
        out int validRegions,
        out int alignedRegions,
        out int supportingStrips,
        out int supportingBands)
    {
        System.Span<double> scores = stackalloc double[RegionMaskLength];
        validRegions = 0;
        alignedRegions = 0;
        supportingStrips = 0;
        supportingBands = 0;
        for (int strip = 0; strip < StripCount; strip++)
        {
            int projectionOffset = strip * height;
            for (int band = 0; band < BandCount; band++)
            {
                int maskIndex = band * StripCount + strip;
                if (!regionMask.IsEmpty && !regionMask[maskIndex])
                {
                    continue;
                }

                // Every region uses the same row window at every displacement, so scores stay
                // comparable. The margin of radius + 2 keeps each shifted index between row 2 and
                // row height − 3, which avoids the zeroed first and last gradient rows.
                int start = System.Math.Max(band * height / BandCount, searchRadius + 2);
                int end = System.Math.Min((band + 1) * height / BandCount, height - searchRadius - 2);
                int count = end - start;
                // Example: a height of 200 with radius 16 gives band 0 rows 18–24, which is only 7
                // rows, so that band is skipped.
                if (count < SamplesPerStrip)
                {
                    continue;
                }

                double previousMean = 0, currentMean = 0;
                for (int row = start; row < end; row++)
                {
                    previousMean += previous[projectionOffset + row - displacement];
                    currentMean += current[projectionOffset + row];
                }
                previousMean /= count;
                currentMean /= count;

                double product = 0, previousEnergy = 0, currentEnergy = 0;
                for (int row = start; row < end; row++)
                {
                    double p = previous[projectionOffset + row - displacement] - previousMean;
                    double c = current[projectionOffset + row] - currentMean;
                    product += p * c;
                    previousEnergy += p * p;
                    currentEnergy += c * c;
                }

                // This is a Pearson correlation of the mean-removed gradients. A flat region has
                // near-zero energy and is left out, so it neither aligns nor counts as valid.
                double denominator = System.Math.Sqrt(previousEnergy * currentEnergy);
                if (denominator <= MinimumSignalEnergy)
                {
                    continue;
                }

                double score = product / denominator;
                scores[validRegions++] = score;
                // The strip and band bit sets record how widely the aligned regions are spread.
                if (score >= MinimumRegionAlignmentScore)
                {
                    alignedRegions++;
                    supportingStrips |= 1 << strip;
                    supportingBands |= 1 << band;
                }
            }
        }

        if (validRegions == 0)
        {
            // Returning −∞ ensures that EstimateCore never picks this displacement as best.
            return double.NegativeInfinity;
        }
        System.Span<double> sortedScores = scores[..validRegions];
        sortedScores.Sort();
        int middle = validRegions / 2;
        // Example: the sorted scores 0.2, 0.8, 0.9 and 0.95 give (0.8 + 0.9)/2 = 0.85. A single
        // low outlier barely moves a median.
        return (validRegions & 1) == 0
            ? (sortedScores[middle - 1] + sortedScores[middle]) / 2
            : sortedScores[middle];
    }

    private static int CountBits(int value)
    {
        int count = 0;
        while (value != 0)
        {
            count += value & 1;
            // The unsigned shift drains the value even when the sign bit is set, so the loop
            // always ends.
            value >>>= 1;
        }
        return count;
    }

    /// <summary>
    /// Example: a mask covering all 8 regions of one band fails, because it spans only 1 band.
    /// After expansion by radius 1 it spans 3 bands and passes.
    /// </summary>
    private static bool HasDistributedSelection(System.ReadOnlySpan<bool> regionMask)
    {
        int count = 0, strips = 0, bands = 0;
        for (int band = 0; band < BandCount; band++)
        {
            for (int strip = 0; strip < StripCount; strip++)
            {
                if (!regionMask[band * StripCount + strip])
                {
                    continue;
                }

                count++;
                strips |= 1 << strip;
                bands |= 1 << band;
            }
        }

        return count >= MinimumMaskedSupportingRegions
            && CountBits(strips) >= MinimumMaskedSupportingStrips
            && CountBits(bands) >= MinimumMaskedSupportingBands;
    }

    /// <summary>
    /// Each set source region sets the square of regions within radius of it, clipped at the grid
    /// edges.
    /// </summary>
    private static void ExpandRegionMask(
        System.ReadOnlySpan<bool> source,
        System.Span<bool> destination,
        int radius)
    {
        // The destination is cleared first, so output from an earlier call cannot survive into
        // this one.
        destination.Clear();
        for (int sourceBand = 0; sourceBand < BandCount; sourceBand++)
        {
            for (int sourceStrip = 0; sourceStrip < StripCount; sourceStrip++)
            {
                if (!source[sourceBand * StripCount + sourceStrip])
                {
                    continue;
                }

                int firstBand = System.Math.Max(0, sourceBand - radius);
                int lastBand = System.Math.Min(BandCount - 1, sourceBand + radius);
                int firstStrip = System.Math.Max(0, sourceStrip - radius);
                int lastStrip = System.Math.Min(StripCount - 1, sourceStrip + radius);
                for (int band = firstBand; band <= lastBand; band++)
                {
                    for (int strip = firstStrip; strip <= lastStrip; strip++)
                    {
                        destination[band * StripCount + strip] = true;
                    }
                }
            }
        }
    }

    private static void ValidateFrame(
        System.ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        string parameterName)
    {
        // The stride must cover a full row, and checked throws if width × 4 overflows. The buffer
        // only needs to reach the end of the last row's pixels, with no trailing padding. Example:
        // a width of 100, a height of 2 and a stride of 416 need 816 bytes.
        if (width <= 0
            || height <= 0
            || stride < checked(width * 4)
            || (long)(height - 1) * stride + width * 4L > pixels.Length)
        {
            throw new System.ArgumentException("The BGRA frame geometry is invalid.", parameterName);
        }
    }
}
