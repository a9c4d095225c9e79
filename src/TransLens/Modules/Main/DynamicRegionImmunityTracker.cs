/*
 * Tracks screen blocks that are exempt from change detection because they kept changing while
 * recognition still matched what is displayed. NoteRecognition grants or renews immunity with a
 * timestamp, and the Revoke methods withdraw it. Entries expire after the time-to-live.
 * ChangedRatioExcludingImmune and GetImmuneMask let callers ignore immune blocks when judging
 * whether the frame changed. Every method that takes a time removes expired entries first.
 */
namespace TransLens.Modules.Main;

internal sealed class DynamicRegionImmunityTracker
{
    private readonly int _maxDynamicBlocks;
    private readonly long _ttlMilliseconds;
    /// <summary>
    /// Maps a block index to the time it was last confirmed immune; expiry is measured from that
    /// value.
    /// </summary>
    private readonly Dictionary<int, long> _immuneBlocks = new();

    public DynamicRegionImmunityTracker(int maxDynamicBlocks = 2, long ttlMilliseconds = 30_000)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxDynamicBlocks);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ttlMilliseconds);
        _maxDynamicBlocks = maxDynamicBlocks;
        _ttlMilliseconds = ttlMilliseconds;
    }

    public int Count => _immuneBlocks.Count;
    public IReadOnlyCollection<int> ImmuneBlocks => _immuneBlocks.Keys;

    public bool IsImmune(int blockIndex) => _immuneBlocks.ContainsKey(blockIndex);

    public void NoteRecognition(
        IReadOnlyCollection<int> changedSinceOcrBlocks,
        bool resultEquivalentToDisplay,
        long now)
    {
        ArgumentNullException.ThrowIfNull(changedSinceOcrBlocks);
        PruneExpired(now);

        if (!resultEquivalentToDisplay)
        {
            // A result that differs from the display disproves every immunity, so all of them are
            // dropped.
            _immuneBlocks.Clear();
            return;
        }

        // Equivalence is the proof. Renew already immune regions immediately,
        // including regions which returned to their pre-overlay snapshot.
        if (_immuneBlocks.Count > 0)
        {
            foreach (var block in _immuneBlocks.Keys.ToArray())
                _immuneBlocks[block] = now;
        }

        // The changed-block allowance remains bounded through one recognition.
        if (changedSinceOcrBlocks.Count > 0 && changedSinceOcrBlocks.Count <= _maxDynamicBlocks)
        {
            foreach (var block in changedSinceOcrBlocks)
            {
                if (block >= 0)
                    _immuneBlocks[block] = now;
            }
        }
    }

    public void RevokeOnLargeMotion(IReadOnlyCollection<int> changedBlocks)
    {
        ArgumentNullException.ThrowIfNull(changedBlocks);
        if (_immuneBlocks.Count == 0) return;

        foreach (var block in changedBlocks)
            _immuneBlocks.Remove(block);
    }

    public void RevokeAll() => _immuneBlocks.Clear();

    public void RevokeBlocks(IEnumerable<int> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        if (_immuneBlocks.Count == 0) return;

        foreach (var block in blocks)
            _immuneBlocks.Remove(block);
    }

    public double ChangedRatioExcludingImmune(
        ReadOnlySpan<long> baseline,
        ReadOnlySpan<long> current,
        ReadOnlySpan<bool> persistentMotionMask,
        long now)
    {
        PruneExpired(now);
        if (baseline.Length == 0 || baseline.Length != current.Length)
            return 1;

        // A mask of a different length is ignored, not rejected.
        var useMotionMask = persistentMotionMask.Length == baseline.Length;
        var changed = 0;
        var considered = 0;
        for (var index = 0; index < baseline.Length; index++)
        {
            if (useMotionMask && persistentMotionMask[index]) continue;
            if (_immuneBlocks.ContainsKey(index)) continue;

            considered++;
            if (baseline[index] != current[index]) changed++;
        }

        // Example: of 10 blocks, 2 are immune and 1 is masked, so 7 are considered; if 2 of those
        // differ, the ratio is 2/7. If every block is excluded the ratio is 0, while mismatched
        // lengths give 1.
        return considered == 0 ? 0 : (double)changed / considered;
    }

    public bool[] GetImmuneMask(int blockCount, long now)
    {
        PruneExpired(now);
        if (blockCount <= 0) return Array.Empty<bool>();

        var mask = new bool[blockCount];
        foreach (var block in _immuneBlocks.Keys)
        {
            // The unsigned cast skips both negative and out-of-range indices with one comparison.
            if ((uint)block < (uint)blockCount)
                mask[block] = true;
        }

        return mask;
    }

    public void PruneExpired(long now)
    {
        if (_immuneBlocks.Count == 0) return;

        List<int>? expired = null;
        foreach (var (block, lastSeen) in _immuneBlocks)
        {
            // An entry expires once now is at least the time-to-live past its last renewal, for
            // example 30000 ms later with the default.
            if (now - lastSeen < _ttlMilliseconds) continue;
            (expired ??= new()).Add(block);
        }

        if (expired is null) return;
        foreach (var block in expired)
            _immuneBlocks.Remove(block);
    }
}
