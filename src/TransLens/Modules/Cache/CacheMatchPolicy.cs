/*
 * Finds the closest cached key to a query by case-insensitive edit distance, for callers holding
 * key/value pairs and a similarity threshold between 0 and 1. TryFindBest strips an optional
 * namespace prefix from the query and each candidate. It discards candidates by prefix, growth,
 * digit content and length gap before running BoundedEditDistance, whose cap shrinks as better
 * matches turn up. A hit comes back as a CacheMatch with the key, value, distance, longer length
 * and a score of one minus distance over that length. A threshold of 1.0 means exact only, and
 * TryFindBest then returns false at once.
 */
using System.Text.RegularExpressions;

namespace TransLens.Modules.Cache;

/// <summary>
/// Record of one hit; EditDistance -1 and MaxLength 0 are the defaults left when a caller builds
/// one without distance data.
/// </summary>
internal readonly record struct CacheMatch(
    string Key,
    string Value,
    int EditDistance = -1,
    int MaxLength = 0,
    double MatchScore = 0);

internal static partial class CacheMatchPolicy
{
    public static double ResolveSceneThreshold(
        bool isFastSceneMode,
        double fastSceneThreshold)
    {
        // Outside fast scene mode the threshold is 1.0, which TryFindBest treats as exact-only and
        // rejects before scanning.
        return isFastSceneMode ? fastSceneThreshold : 1.0d;
    }

    // Scans entries (namespaced keys) for the closest match within the threshold,
    // keeping the first entry with the lowest EditDistance. Entries whose digit
    // sequences differ from the query are never matched: a wrong number is a
    // visible defect. No match when none reach the threshold.
    public static bool TryFindBest(
        IEnumerable<KeyValuePair<string, string>> entries,
        string queryKey,
        string? namespacePrefix,
        double threshold,
        bool rejectGrowingText,
        out CacheMatch match)
    {
        match = default;
        // Out-of-range thresholds are clamped, so 1.5 becomes 1.0 (no fuzzy search) and -0.2
        // becomes 0.
        threshold = Math.Clamp(threshold, 0d, 1d);
        if (threshold >= 1.0d || string.IsNullOrEmpty(queryKey))
        {
            return false;
        }

        var query = StripNamespace(queryKey, namespacePrefix);
        if (query.Length == 0)
        {
            return false;
        }

        // Numbers are compared as whole tokens: "1,234.5" is one match, so "Lv 12" never matches
        // "Lv 13" or "Lv 1.2".
        var queryNumbers = NumberPattern().Matches(query).Select(m => m.Value).ToArray();
        // int.MaxValue means no match yet, and the return value tests for it.
        var bestDistance = int.MaxValue;
        foreach (var (key, value) in entries)
        {
            if (namespacePrefix is not null && !key.StartsWith(namespacePrefix, StringComparison.Ordinal))
            {
                continue;
            }

            var candidate = StripNamespace(key, namespacePrefix);
            // With rejectGrowingText, a shorter entry that is a case-insensitive prefix of the
            // query is skipped, e.g. cached "Hello" for query "Hello there", so partial text does
            // not stand in for text that has grown.
            if (candidate.Length == 0
                || (rejectGrowingText
                    && query.Length > candidate.Length
                    && query.StartsWith(candidate, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // SequenceEqual needs the same numbers in the same order and count.
            if (!NumberPattern().Matches(candidate).Select(m => m.Value).SequenceEqual(queryNumbers))
            {
                continue;
            }

            var maxLength = Math.Max(query.Length, candidate.Length);
            // Edits allowed are floor((1 - threshold) * longer length); the 1e-9 absorbs float
            // error: at 0.9 and length 20, (1 - 0.9) * 20 computes just under 2 and would floor to
            // 1 without it. At 0.9 any longer length below 10 gives 0, so short texts never match
            // fuzzily.
            var maxDistance = (int)Math.Floor((1.0d - threshold) * maxLength + 1.0E-9);
            // The length gap is a lower bound on the distance, so this rejects cheaply before the
            // table is built.
            if (maxDistance < 1 || Math.Abs(query.Length - candidate.Length) > maxDistance)
            {
                continue;
            }

            // Capping at bestDistance - 1 lets the table stop early for anything not strictly
            // better; a tie then returns bestDistance and fails the < test below, so the first
            // entry at a given distance is kept.
            var distance = BoundedEditDistance(
                query,
                candidate,
                Math.Min(maxDistance, bestDistance - 1));
            if (distance > maxDistance)
            {
                continue;
            }

            if (distance < bestDistance)
            {
                // Score example: distance 2 over a longer length of 20 gives 0.9.
                match = new CacheMatch(
                    key,
                    value,
                    distance,
                    maxLength,
                    maxLength == 0 ? 0.0d : 1.0d - ((double)distance / maxLength));
                bestDistance = distance;
                // A distance of zero cannot be beaten, so scanning stops.
                if (distance == 0)
                {
                    break;
                }
            }
        }

        return bestDistance != int.MaxValue;
    }

    private static string StripNamespace(string key, string? namespacePrefix)
    {
        // Keys without the prefix are returned whole; TryFindBest has already skipped such
        // candidates, so only the query can arrive here unprefixed.
        return namespacePrefix is not null && key.StartsWith(namespacePrefix, StringComparison.Ordinal)
            ? key[namespacePrefix.Length..]
            : key;
    }

    /// <summary>
    /// Levenshtein distance kept in two rows; returns maxDistance + 1 as soon as the answer must
    /// exceed maxDistance, so callers only compare against the cap.
    /// </summary>
    private static int BoundedEditDistance(string left, string right, int maxDistance)
    {
        if (maxDistance < 0 || Math.Abs(left.Length - right.Length) > maxDistance)
        {
            return maxDistance + 1;
        }

        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        var current = new int[right.Length + 1];
        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            var rowMinimum = current[0];
            for (var j = 1; j <= right.Length; j++)
            {
                var substitutionCost =
                    char.ToUpperInvariant(left[i - 1]) == char.ToUpperInvariant(right[j - 1])
                        ? 0
                        : 1;
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + substitutionCost);
                rowMinimum = Math.Min(rowMinimum, current[j]);
            }

            // Row minima never decrease from one row to the next, so once a whole row exceeds the
            // cap the final cell will too.
            if (rowMinimum > maxDistance)
            {
                return maxDistance + 1;
            }

            (previous, current) = (current, previous);
        }

        // After the last swap the finished row sits in previous; for an empty left string the loop
        // never runs and the result is right.Length.
        return previous[right.Length];
    }

    [GeneratedRegex(@"\d+(?:[.,]\d+)*")]
    private static partial Regex NumberPattern();
}
