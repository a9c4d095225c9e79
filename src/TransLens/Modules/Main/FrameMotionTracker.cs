/*
 * Compares each frame's block signature with the previous one to find changed blocks. A block that
 * changed in at least two of the last three frames is marked as persistent motion. Analyze must be
 * called once per frame, in order. It returns a snapshot whose ratios and helpers skip
 * persistent-motion blocks, so steady movement does not count as a page change. Reset clears the
 * history, and so does a change in signature length.
 */
namespace TransLens.Modules.Main;

internal sealed class FrameMotionTracker
{
    private const int MotionHistoryLength = 3;
    private const int PersistentMotionFrames = 2;

    private long[]? _previousSignature;
    private readonly Queue<bool[]> _motionHistory = new();

    public FrameMotionSnapshot Analyze(ReadOnlySpan<long> currentSignature)
    {
        // The span is copied because the array is kept as the baseline for the next frame.
        var signature = currentSignature.ToArray();
        var changed = new bool[signature.Length];

        if (_previousSignature is { } previous && previous.Length == signature.Length)
        {
            for (var index = 0; index < signature.Length; index++)
                changed[index] = previous[index] != signature[index];
        }
        else
        {
            // A first frame or a length change has nothing to compare against, so the history
            // restarts and every block reads as unchanged.
            _motionHistory.Clear();
        }

        _motionHistory.Enqueue(changed);
        while (_motionHistory.Count > MotionHistoryLength)
            _motionHistory.Dequeue();

        var persistent = new bool[signature.Length];
        // With fewer than two frames of history, no block can be persistent.
        if (_motionHistory.Count >= PersistentMotionFrames)
        {
            for (var index = 0; index < signature.Length; index++)
            {
                // Example: a block that changed in frames 1 and 3 of the last three counts twice,
                // so it is persistent.
                persistent[index] = _motionHistory.Count(frame => frame[index])
                    >= PersistentMotionFrames;
            }
        }

        _previousSignature = signature;
        return new FrameMotionSnapshot(
            signature,
            persistent,
            Ratio(changed),
            Ratio(changed, persistent));
    }

    public void Reset()
    {
        _previousSignature = null;
        _motionHistory.Clear();
    }

    private static double Ratio(ReadOnlySpan<bool> changed)
    {
        if (changed.Length == 0) return 1;
        var count = 0;
        foreach (var item in changed)
        {
            if (item) count++;
        }

        return (double)count / changed.Length;
    }

    private static double Ratio(ReadOnlySpan<bool> changed, ReadOnlySpan<bool> ignored)
    {
        if (changed.Length == 0 || changed.Length != ignored.Length)
            return 1;

        var count = 0;
        var considered = 0;
        for (var index = 0; index < changed.Length; index++)
        {
            if (ignored[index]) continue;
            considered++;
            if (changed[index]) count++;
        }

        // Ignored blocks are left out of both counts; if every block is ignored, the ratio is 0.
        return considered == 0 ? 0 : (double)count / considered;
    }
}

internal readonly record struct FrameMotionSnapshot(
    long[] CurrentSignature,
    bool[] PersistentMotionMask,
    double RawFrameChangeRatio,
    double StableFrameChangeRatio)
{
    public double StableChangeRatioSince(ReadOnlySpan<long> baseline)
    {
        if (baseline.Length == 0 || baseline.Length != CurrentSignature.Length)
            return 1;

        var changed = 0;
        var considered = 0;
        for (var index = 0; index < CurrentSignature.Length; index++)
        {
            if (PersistentMotionMask[index]) continue;
            considered++;
            if (baseline[index] != CurrentSignature[index]) changed++;
        }

        return considered == 0 ? 0 : (double)changed / considered;
    }

    public int[] ChangedBlocksSince(ReadOnlySpan<long> baseline, int maxCount)
    {
        if (baseline.Length == 0 || baseline.Length != CurrentSignature.Length || maxCount <= 0)
            return Array.Empty<int>();

        var changed = new List<int>(Math.Min(maxCount, 8));
        for (var index = 0; index < CurrentSignature.Length; index++)
        {
            if (PersistentMotionMask[index]) continue;
            if (baseline[index] == CurrentSignature[index]) continue;
            changed.Add(index);
            // Scanning stops at maxCount, so the result lists the first changed blocks by index.
            if (changed.Count >= maxCount)
                break;
        }

        return changed.ToArray();
    }

    public double EffectiveFrameChangeRatio(double scrollThreshold, bool preserveGlobalMotion = true)
    {
        // Example: with a threshold of 0.5, a raw ratio of 0.7 is returned as is, so a scroll is
        // not hidden by the mask; a raw ratio of 0.3 returns the stable ratio instead.
        return preserveGlobalMotion && RawFrameChangeRatio >= scrollThreshold
            ? RawFrameChangeRatio
            : StableFrameChangeRatio;
    }
}
