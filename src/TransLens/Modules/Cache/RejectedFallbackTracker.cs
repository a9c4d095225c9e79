/*
 * Holds fallback text for keys whose translation was rejected, plus a retry schedule deciding how
 * long each fallback is served. SetRejected counts consecutive rejections and picks a delay; once
 * it passes, a lookup drops the fallback and reports a miss so the caller can retry, while the
 * count stays. Otherwise TryLookup returns the exact fallback or the closest one still inside its
 * delay, written back under the queried key with an inherited retry state. With recordOrigins,
 * each write-back records the key it matched and its value, letting Classify report Fuzzy, and
 * every public call runs under diagnosticGate.
 */
using System.Collections.Concurrent;

namespace TransLens.Modules.Cache;

/// <summary>
/// Tracks fallback text for rejected translations together with a retry backoff.
/// Retry states and fallback text share one lock.
/// </summary>
internal sealed class RejectedFallbackTracker
{
    /// <summary>
    /// Cap on the origin map; once reached, new and updated origins are not stored and those
    /// write-backs later classify as Exact.
    /// </summary>
    public const int MaxOriginEntries = 4096;
    /// <summary>
    /// Delays after the 1st, 2nd and 3rd consecutive rejection; later rejections reuse the last
    /// one.
    /// </summary>
    private static readonly TimeSpan[] DefaultRetryDelays =
    [
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60)
    ];

    private readonly bool recordOrigins;
    private readonly TimeProvider timeProvider;
    private readonly TimeSpan[] retryDelays;
    /// <summary>
    /// Guards fallbacks and retryStates together so a key's text and retry time change as one step;
    /// origins are updated outside it.
    /// </summary>
    private readonly object retryStateGate = new();
    private readonly ConcurrentDictionary<string, string> fallbacks =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, RetryState> retryStates =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Null when origins are not recorded, which sends the public methods down the unlocked path.
    /// </summary>
    private readonly object? diagnosticGate;
    /// <summary>
    /// Created on the first recorded origin; stays null when recordOrigins is false.
    /// </summary>
    private ConcurrentDictionary<string, (string MatchedKey, string BoundValue)>? origins;

    public RejectedFallbackTracker(
        bool recordOrigins,
        TimeProvider? timeProvider = null,
        IReadOnlyList<TimeSpan>? retryDelays = null)
    {
        this.recordOrigins = recordOrigins;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        // Copied, so later changes to the caller's list do not affect this tracker.
        this.retryDelays = retryDelays?.ToArray() ?? DefaultRetryDelays.ToArray();
        // An empty list or a zero or negative delay is refused, since delays are indexed from the
        // first and must push RetryAfter into the future.
        if (this.retryDelays.Length == 0
            || this.retryDelays.Any(delay => delay <= TimeSpan.Zero))
        {
            throw new ArgumentOutOfRangeException(nameof(retryDelays));
        }

        // Only trackers that record origins serialize access; otherwise the path
        // stays lock-free.
        diagnosticGate = recordOrigins ? new object() : null;
    }

    /// <summary>
    /// Becomes true after the first origin is recorded.
    /// </summary>
    internal bool HasOriginMap => Volatile.Read(ref origins) is not null;

    internal Action<string>? BeforeWriteBackForTests { get; set; }

    internal Action<string>? AfterWriteBackBeforeOriginForTests { get; set; }

    /// <summary>
    /// Looks up the fallback for a key: the exact entry first, otherwise the closest
    /// active fallback under the cached-match policy, which is then written back.
    /// </summary>
    public bool TryLookup(
        string key,
        string? namespacePrefix,
        double threshold,
        bool rejectGrowingText,
        out CacheMatch match,
        out RejectedFallbackKind kind)
    {
        if (diagnosticGate is null)
        {
            return TryLookupCore(
                key,
                namespacePrefix,
                threshold,
                rejectGrowingText,
                out match,
                out kind);
        }

        lock (diagnosticGate)
        {
            return TryLookupCore(
                key,
                namespacePrefix,
                threshold,
                rejectGrowingText,
                out match,
                out kind);
        }
    }

    private bool TryLookupCore(
        string key,
        string? namespacePrefix,
        double threshold,
        bool rejectGrowingText,
        out CacheMatch match,
        out RejectedFallbackKind kind)
    {
        // A fallback released on this call yields no match at all, not even a fuzzy one, so the
        // caller retries the real translation.
        if (TryReleaseExpiredExactFallback(key))
        {
            match = default;
            kind = RejectedFallbackKind.None;
            return false;
        }

        // Exact entries include earlier fuzzy write-backs; Classify tells them apart through the
        // origin map.
        if (fallbacks.TryGetValue(key, out var exact))
        {
            kind = Classify(key, exact, out var exactMatchedKey);
            match = new CacheMatch(exactMatchedKey, exact, 0, key.Length, 1.0d);
            return true;
        }

        // Only fallbacks still inside their retry delay are candidates, so an expired fallback is
        // not copied onto a new key.
        if (!CacheMatchPolicy.TryFindBest(
            EnumerateActiveFallbacks(),
            key,
            namespacePrefix,
            threshold,
            rejectGrowingText,
            out match))
        {
            kind = RejectedFallbackKind.None;
            return false;
        }

        // ConcurrentDictionary cannot reveal the winning writer. Keep the
        // first-writer-wins fallback value and re-read it.
        BeforeWriteBackForTests?.Invoke(key);
        // Writing back under the queried key makes the next lookup of this key an exact hit.
        if (fallbacks.TryAdd(key, match.Value))
        {
            // The retry state is recorded before the origin so the written-back fallback expires
            // together with the one it matched.
            RecordRetryStateForFuzzyWriteBack(key, match.Key);
            AfterWriteBackBeforeOriginForTests?.Invoke(key);
            RecordOrigin(key, match.Key, match.Value);
            kind = RejectedFallbackKind.Fuzzy;
            return true;
        }

        // Another writer stored a value first; that value is served, and this result is used only
        // if the entry cannot be read.
        var winning = fallbacks.TryGetValue(key, out var resolved) ? resolved : match.Value;
        if (TryGetOrigin(key, out var recorded)
            && string.Equals(recorded.BoundValue, winning, StringComparison.Ordinal))
        {
            kind = RejectedFallbackKind.Fuzzy;
            match = new CacheMatch(recorded.MatchedKey, winning);
            return true;
        }

        // No origin is bound to the winning value, e.g. origins are not recorded or the winner
        // came from SetRejected, so the hit is reported as Unknown with an empty key.
        kind = RejectedFallbackKind.Unknown;
        match = new CacheMatch(string.Empty, winning);
        return true;
    }

    /// <summary>
    /// Gets the stored fallback text for a key without fuzzy matching.
    /// </summary>
    public bool TryGetForApply(
        string key,
        out string value,
        out string matchedKey,
        out RejectedFallbackKind kind)
    {
        if (diagnosticGate is null)
        {
            return TryGetForApplyCore(key, out value, out matchedKey, out kind);
        }

        lock (diagnosticGate)
        {
            return TryGetForApplyCore(key, out value, out matchedKey, out kind);
        }
    }

    private bool TryGetForApplyCore(
        string key,
        out string value,
        out string matchedKey,
        out RejectedFallbackKind kind)
    {
        if (TryReleaseExpiredExactFallback(key))
        {
            value = string.Empty;
            matchedKey = string.Empty;
            kind = RejectedFallbackKind.None;
            return false;
        }

        if (!fallbacks.TryGetValue(key, out var fallback))
        {
            value = string.Empty;
            matchedKey = string.Empty;
            kind = RejectedFallbackKind.None;
            return false;
        }

        value = fallback;
        kind = Classify(key, fallback, out matchedKey);
        return true;
    }

    /// <summary>
    /// Fuzzy only when the recorded origin is still bound to the current value; a stale origin or
    /// none gives Exact with the key itself as the matched key.
    /// </summary>
    private RejectedFallbackKind Classify(string key, string currentValue, out string matchedKey)
    {
        if (TryGetOrigin(key, out var recorded))
        {
            if (string.Equals(recorded.BoundValue, currentValue, StringComparison.Ordinal))
            {
                matchedKey = recorded.MatchedKey;
                return RejectedFallbackKind.Fuzzy;
            }

            matchedKey = key;
            return RejectedFallbackKind.Exact;
        }

        matchedKey = key;
        return RejectedFallbackKind.Exact;
    }

    public void SetRejected(string key, string fallbackText)
    {
        if (diagnosticGate is null)
        {
            SetRejectedCore(key, fallbackText);
            return;
        }

        lock (diagnosticGate)
        {
            SetRejectedCore(key, fallbackText);
        }
    }

    private void SetRejectedCore(string key, string fallbackText)
    {
        int consecutiveRejects;
        lock (retryStateGate)
        {
            // With default delays the 1st reject waits 15 s, the 2nd 30 s, the 3rd 60 s, and the
            // 4th uses index Min(3, 2) = 2, so 60 s again. The count survives release of an
            // expired fallback, so a reject after a retry continues from it.
            consecutiveRejects = retryStates.TryGetValue(key, out var state)
                ? state.ConsecutiveRejects + 1
                : 1;
            var retryAfter = timeProvider.GetUtcNow()
                + retryDelays[Math.Min(consecutiveRejects - 1, retryDelays.Length - 1)];

            // Overwrites any fallback for this key, including a fuzzy write-back.
            fallbacks[key] = fallbackText;
            retryStates[key] = new RetryState(consecutiveRejects, retryAfter);
        }

        // The text now comes straight from a rejection, so any fuzzy origin for the key no longer
        // applies.
        Volatile.Read(ref origins)?.TryRemove(key, out _);
    }

    public void Remove(string key)
    {
        if (diagnosticGate is null)
        {
            RemoveCore(key);
            return;
        }

        lock (diagnosticGate)
        {
            RemoveCore(key);
        }
    }

    private void RemoveCore(string key)
    {
        lock (retryStateGate)
        {
            // Text and retry state go together, so the next rejection of this key starts its count
            // at 1 again.
            fallbacks.TryRemove(key, out _);
            retryStates.TryRemove(key, out _);
        }

        Volatile.Read(ref origins)?.TryRemove(key, out _);
    }

    /// <summary>
    /// Drops the fallback for a key once its retry delay has passed; the retry
    /// state stays.
    /// </summary>
    private bool TryReleaseExpiredExactFallback(string key)
    {
        var now = timeProvider.GetUtcNow();
        // The unlocked pre-check keeps the common case lock-free; the state is read again under
        // the lock because SetRejected may have pushed RetryAfter later in between.
        if (!retryStates.TryGetValue(key, out var retryStateSnapshot) || now < retryStateSnapshot.RetryAfter)
        {
            return false;
        }

        lock (retryStateGate)
        {
            // A failed TryRemove means the fallback was already released or removed, so no release
            // is reported.
            if (!retryStates.TryGetValue(key, out var retryState)
                || timeProvider.GetUtcNow() < retryState.RetryAfter
                || !fallbacks.TryRemove(key, out _))
            {
                return false;
            }
        }

        // The origin is dropped because the key no longer holds the value it was bound to.
        Volatile.Read(ref origins)?.TryRemove(key, out _);
        return true;
    }

    private IEnumerable<KeyValuePair<string, string>> EnumerateActiveFallbacks()
    {
        // One timestamp serves the whole enumeration, which runs lazily inside TryFindBest.
        var now = timeProvider.GetUtcNow();
        foreach (var fallback in fallbacks)
        {
            // A fallback with no retry state counts as active.
            if (!retryStates.TryGetValue(fallback.Key, out var state) || now < state.RetryAfter)
            {
                yield return fallback;
            }
        }
    }

    private void RecordRetryStateForFuzzyWriteBack(string key, string matchedKey)
    {
        // A fuzzy write-back inherits the retry state of the fallback it matched.
        if (retryStates.TryGetValue(matchedKey, out var state))
        {
            // A retry state already held for this key keeps its rejection count, so the count is
            // not reset; if that state has expired, it takes the matched entry's retry time.
            retryStates.AddOrUpdate(key, state, (_, held) => KeepCountUntil(held, state.RetryAfter));
            return;
        }

        // The matched key has no retry state, so the write-back starts as a first rejection with
        // the shortest delay.
        var firstRetry = new RetryState(1, timeProvider.GetUtcNow() + retryDelays[0]);
        retryStates.AddOrUpdate(key, firstRetry, (_, held) => KeepCountUntil(held, firstRetry.RetryAfter));
    }

    /// <summary>
    /// Unexpired state is kept unchanged; expired state keeps its count but takes the new time,
    /// e.g. held (2, past) with a matched RetryAfter T becomes (2, T).
    /// </summary>
    private RetryState KeepCountUntil(RetryState held, DateTimeOffset retryAfter) =>
        timeProvider.GetUtcNow() < held.RetryAfter ? held : held with { RetryAfter = retryAfter };

    private bool TryGetOrigin(
        string key,
        out (string MatchedKey, string BoundValue) recorded)
    {
        // A null map means no origins yet; comparing with true turns the nullable result into
        // false.
        if (Volatile.Read(ref origins)?.TryGetValue(key, out recorded) == true)
        {
            return true;
        }

        recorded = default;
        return false;
    }

    private void RecordOrigin(string key, string matchedKey, string boundValue)
    {
        // Trackers built without recordOrigins never create the map.
        if (!recordOrigins)
        {
            return;
        }

        var map = Volatile.Read(ref origins);
        if (map is null)
        {
            var candidate = new ConcurrentDictionary<string, (string MatchedKey, string BoundValue)>(StringComparer.Ordinal);
            map = Interlocked.CompareExchange(ref origins, candidate, null) ?? candidate;
        }

        if (map.Count < MaxOriginEntries)
        {
            map[key] = (matchedKey, boundValue);
        }
    }

    /// <summary>
    /// ConsecutiveRejects starts at 1; RetryAfter is when the fallback stops being served.
    /// </summary>
    private readonly record struct RetryState(int ConsecutiveRejects, DateTimeOffset RetryAfter);
}
