/*
 * Keeps source-to-translation pairs in memory and answers lookups in three steps: an exact entry
 * in cache, then an earlier fuzzy hit remembered in nearCache, then a scan of cache through
 * CacheMatchPolicy.TryFindBest. The scan result is added to nearCache so the same source skips the
 * scan next time. Contains and the diagnostics methods share TryContainsCore, and only the
 * diagnostics path records which cached key a fuzzy hit came from, in a lazily created origin map.
 * Get reads the same two dictionaries without matching and returns an empty string on a miss.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PropertyTools.DataAnnotations;
using TransLens;

namespace TransLens.Modules.Cache;

public class CacheParam : IPluginParam
{
    /// <summary>
    /// Set between 0 and 1 and shown as a percentage with two decimals (P2); the default 0.9 lets a
    /// fuzzy hit differ by at most 10% of the longer text.
    /// </summary>
    [Category("SettingsViewModel|CacheParam")]
    [Slidable(0, 1, 0.01, 0.1, true, 0.01)]
    [FormatString("P2")]
    public double FuzzyMatchThreshold { get; set; } = 0.9;
}

public class InMemoryCache(
    ILogger<InMemoryCache> logger,
    IOptionsSnapshot<CacheParam> options)
    : ICacheModule, ICacheMatchDiagnostics
{
    private readonly ConcurrentDictionary<string, string> cache = new();

    /// <summary>
    /// Fuzzy results keyed by the queried source; entries are only added with TryAdd, never
    /// overwritten, so the first value stored for a source is the one served.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> nearCache = new();
    private readonly ILogger<InMemoryCache> logger = logger;
    /// <summary>
    /// Read once at construction, so the configured threshold is the one this snapshot held when
    /// the instance was made.
    /// </summary>
    private readonly CacheParam options = options.Value;

    /// <summary>
    /// Invoked right before a fuzzy hit is written to nearCache, so race tests
    /// are deterministic. Production never sets it.
    /// </summary>
    internal Action<string>? BeforeNearCacheWriteForTests { get; set; }

    /// <summary>
    /// Simulates a nearCache entry with no origin record.
    /// </summary>
    internal bool TrySeedNearCacheForTests(string src, string value)
    {
        return nearCache.TryAdd(src, value);
    }

    public bool Contains(
        string src,
        double? fuzzyMatchThreshold = null,
        string? fuzzyNamespace = null,
        bool rejectGrowingText = true)
    {
        return TryContainsCore(
            src,
            fuzzyMatchThreshold,
            fuzzyNamespace,
            rejectGrowingText,
            recordDiagnostics: false,
            out _,
            out _);
    }

    bool ICacheMatchDiagnostics.TryContainsWithMatch(
        string src,
        double? fuzzyMatchThreshold,
        string? fuzzyNamespace,
        bool rejectGrowingText,
        out CacheMatch match,
        out bool isExact)
    {
        return TryContainsCore(
            src,
            fuzzyMatchThreshold,
            fuzzyNamespace,
            rejectGrowingText,
            recordDiagnostics: true,
            out match,
            out isExact);
    }

    private bool TryContainsCore(
        string src,
        double? fuzzyMatchThreshold,
        string? fuzzyNamespace,
        bool rejectGrowingText,
        bool recordDiagnostics,
        out CacheMatch match,
        out bool isExact)
    {
        if (cache.TryGetValue(src, out var exactCached))
        {
            match = new CacheMatch(src, exactCached, 0, src.Length, 1.0d);
            isExact = true;
            return true;
        }

        // A per-call threshold overrides the configured one.
        var threshold = fuzzyMatchThreshold ?? options.FuzzyMatchThreshold;
        // Only a threshold equal to 1.0 counts as exact-only here; TryFindBest clamps anything
        // higher to 1.0 and also finds nothing.
        var isExactOnly = Math.Abs(threshold - 1.0d) < double.Epsilon;

        // Exact-only callers skip nearCache so they never receive a fuzzy hit stored by an earlier
        // call.
        if (!isExactOnly && nearCache.TryGetValue(src, out var nearCached))
        {
            isExact = false;
            // Without diagnostics, or when no origin was recorded, the hit carries an empty key
            // and distance -1 because its source is unknown.
            match = recordDiagnostics && TryReadOrigin(src, out var recorded)
                ? recorded
                : new CacheMatch(string.Empty, nearCached, -1, 0, 0.0d);
            return true;
        }

        match = default;
        isExact = false;
        if (cache.IsEmpty || isExactOnly)
        {
            return false;
        }

        var startTime = DateTime.UtcNow;
        // The live dictionary is scanned; enumerating a ConcurrentDictionary while others write
        // does not throw but may miss or include concurrent changes.
        if (!CacheMatchPolicy.TryFindBest(
            cache,
            src,
            fuzzyNamespace,
            threshold,
            rejectGrowingText,
            out var found))
        {
            return false;
        }

        logger.LogDebug(
            "Fuzzy cache hit {Source} -> {CachedSource} [{Elapsed}]",
            src,
            found.Key,
            DateTime.UtcNow - startTime);

        // Test hook between the scan and the write so a race on the same source can be forced.
        BeforeNearCacheWriteForTests?.Invoke(src);
        if (nearCache.TryAdd(src, found.Value))
        {
            // Only the writer that won nearCache records the origin; otherwise
            // the winner is re-read.
            if (recordDiagnostics)
            {
                RecordOrigin(src, found);
            }

            match = found;
            return true;
        }

        // Another caller stored a value for this source after this scan; its value is served
        // instead of this result.
        match = ResolveNearCacheWinner(src, found, recordDiagnostics);
        return true;
    }

    private CacheMatch ResolveNearCacheWinner(string src, CacheMatch loser, bool recordDiagnostics)
    {
        // Uses this caller's own value if the entry cannot be read.
        var winning = nearCache.TryGetValue(src, out var resolved) ? resolved : loser.Value;
        // The recorded origin is returned only if it is bound to the value actually stored;
        // otherwise it describes another result.
        if (recordDiagnostics
            && TryReadOrigin(src, out var recorded)
            && string.Equals(recorded.Value, winning, StringComparison.Ordinal))
        {
            return recorded;
        }

        // Without an origin bound to the winning value the source of the hit is unknown.
        return new CacheMatch(string.Empty, winning, -1, 0, 0.0d);
    }

    bool ICacheMatchDiagnostics.TryGetWithMatch(
        string src,
        out CacheMatch match,
        out bool isExact)
    {
        if (cache.TryGetValue(src, out var exact))
        {
            match = new CacheMatch(src, exact, 0, src.Length, 1.0d);
            isExact = true;
            return true;
        }

        isExact = false;
        if (!nearCache.TryGetValue(src, out var nearCached))
        {
            match = default;
            return false;
        }

        // Same rule as ResolveNearCacheWinner: the origin is used only when its value equals what
        // nearCache holds.
        match = TryReadOrigin(src, out var recorded)
            && string.Equals(recorded.Value, nearCached, StringComparison.Ordinal)
            ? recorded
            : new CacheMatch(string.Empty, nearCached, -1, 0, 0.0d);
        return true;
    }

    private bool TryReadOrigin(string src, out CacheMatch match)
    {
        // The volatile read pairs with the CompareExchange in RecordOrigin so a published map is
        // seen fully built.
        var map = Volatile.Read(ref nearCacheOrigins);
        if (map is not null)
        {
            return map.TryGetValue(src, out match);
        }

        match = default;
        return false;
    }

    private void RecordOrigin(string src, CacheMatch found)
    {
        var map = Volatile.Read(ref nearCacheOrigins);
        if (map is null)
        {
            var candidate = new ConcurrentDictionary<string, CacheMatch>();
            // If another thread published a map first, that map is used and this candidate is
            // dropped, so every origin lands in one map.
            map = Interlocked.CompareExchange(ref nearCacheOrigins, candidate, null) ?? candidate;
        }

        // Past 4096 origins new hits are not recorded and later read back with an empty key.
        if (map.Count < 4096)
        {
            map.TryAdd(src, found);
        }
    }

    /// <summary>
    /// Null until the first fuzzy hit found on the diagnostics path.
    /// </summary>
    private ConcurrentDictionary<string, CacheMatch>? nearCacheOrigins;

    public void AddRange(IEnumerable<(string Src, string Dst)> pairs)
    {
        foreach (var (src, dst) in pairs)
        {
            // A later pair replaces the earlier translation for the same source.
            cache.AddOrUpdate(src, dst, (_, _) => dst);
        }
    }

    public string Get(string src)
    {
        if (cache.TryGetValue(src, out var cached))
        {
            return cached;
        }

        if (nearCache.TryGetValue(src, out var nearCached))
        {
            return nearCached;
        }

        return string.Empty;
    }
}
