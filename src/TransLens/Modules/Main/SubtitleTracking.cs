/*
 * Decides, cycle by cycle, which vertical band of the frame to scan for subtitles, and gates
 * translation results on whether the recognized text has changed. SubtitleTrackingPolicy holds no
 * state: the caller builds a search band from hint areas, asks PlanScan what to scan, runs
 * recognition on that region, then passes the hits to ApplyScanResult to get the next immutable
 * SubtitleTrackingState. Band coordinates are fractions of the frame, with 1 as the far edge.
 * TranslationGenerationGate bumps a counter whenever the text fingerprint changes, so CanCommit
 * rejects results begun under an older generation. NormalPageTranslationSchedulingPolicy parses a
 * translator name string.
 */
namespace TransLens.Modules.Main;

/// <summary>Whether the subtitle band is still being searched or has been locked.</summary>
internal enum SubtitleTrackingMode
{
    /// <summary>Scanning the search band for subtitles.</summary>
    Searching,
    /// <summary>A subtitle region is locked and scanned alone.</summary>
    Locked,
}

/// <summary>
/// One recognized text line, measured vertically; FindBestCluster keeps a hit only if its Center
/// lies inside the search band.
/// </summary>
internal readonly record struct SubtitleHit(double Top, double Height, int TextLength)
{
    public double Bottom => Top + Height;
    public double Center => Top + (Height / 2);
}

/// <summary>
/// MissStreak counts consecutive locked scans that found no cluster. EmptySearchCount counts
/// consecutive fruitless searches and drives SkipCyclesRemaining. ScansSinceVerify counts scans
/// since the last wide scan.
/// </summary>
internal sealed record SubtitleTrackingState(
    SubtitleTrackingMode Mode,
    SubtitleRegion LockedRegion,
    int MissStreak,
    int EmptySearchCount,
    int SkipCyclesRemaining,
    int ScansSinceVerify)
{
    /// <summary>
    /// Searching with a default locked region; ApplyScanResult also returns this after
    /// MaxMissStreak misses, which drops the lock.
    /// </summary>
    public static SubtitleTrackingState Initial { get; } = new(
        SubtitleTrackingMode.Searching,
        default,
        MissStreak: 0,
        EmptySearchCount: 0,
        SkipCyclesRemaining: 0,
        ScansSinceVerify: 0);
}

/// <summary>
/// Skip means nothing is scanned this cycle. IsWideScan marks a scan of the whole search band,
/// which resets ScansSinceVerify.
/// </summary>
internal readonly record struct SubtitleScanPlan(
    bool Skip,
    bool IsWideScan,
    SubtitleRegion Region);

internal static class SubtitleTrackingPolicy
{
    /// <summary>
    /// Six consecutive misses while locked reset tracking to Initial.
    /// </summary>
    public const int MaxMissStreak = 6;
    /// <summary>
    /// Once locked, every 48th scan re-checks the whole search band; NextSearchDelay also reuses
    /// this value as a threshold.
    /// </summary>
    public const int VerifyInterval = 48;

    private const double ClusterGap = 0.035;
    private const double MaxClusterHeight = 0.16;
    private const double DefaultBandX = 0.15;
    private const double DefaultBandY = 0.48;
    private const double DefaultBandWidth = 0.60;
    private const double DefaultBandHeight = 0.48;
    private const double SearchPaddingAbove = 0.04;
    private const double SearchPaddingBelow = 0.10;
    private const double RecoveryBandY = 0.25;
    private const double RecoveryBandBottom = 0.96;
    private const double MinLockHeight = 0.12;
    private const double HorizontalGap = 0.06;

    /// <summary>
    /// Takes the horizontal union of the non-empty hints. Vertically the top is padded up by 0.04
    /// but never lies below 0.48, and the bottom is padded down by 0.10 but is never above 0.96. A
    /// single hint spanning 0.70–0.85 gives top min(0.48, 0.66)=0.48 and bottom max(0.96,
    /// 0.95)=0.96.
    /// </summary>
    public static SubtitleRegion BuildSearchBand(IEnumerable<SubtitleRegion> hintAreas)
    {
        double? left = null;
        double? right = null;
        double? top = null;
        double? bottom = null;

        foreach (var area in hintAreas)
        {
            if (area.IsEmpty)
            {
                continue;
            }

            left = Math.Min(left ?? area.X, area.X);
            right = Math.Max(right ?? area.X + area.Width, area.X + area.Width);
            top = Math.Min(top ?? area.Y, area.Y);
            bottom = Math.Max(bottom ?? area.Bottom, area.Bottom);
        }

        // All four bounds are set together, so checking left alone tells whether any non-empty
        // hint was seen.
        if (!left.HasValue)
        {
            return new SubtitleRegion(DefaultBandX, DefaultBandY, DefaultBandWidth, DefaultBandHeight).Clamp();
        }

        var resolvedTop = Math.Min(DefaultBandY, Math.Max(0, top!.Value - SearchPaddingAbove));
        var resolvedBottom = Math.Max(RecoveryBandBottom, Math.Min(1, bottom!.Value + SearchPaddingBelow));
        return new SubtitleRegion(
            left.Value,
            resolvedTop,
            right!.Value - left.Value,
            resolvedBottom - resolvedTop).Clamp();
    }

    /// <summary>
    /// Keeps the band's horizontal extent and stretches it vertically to cover at least 0.25–0.96.
    /// </summary>
    public static SubtitleRegion BuildRecoverySearchBand(SubtitleRegion searchBand)
    {
        if (searchBand.IsEmpty)
        {
            return new SubtitleRegion(DefaultBandX, RecoveryBandY, DefaultBandWidth, RecoveryBandBottom - RecoveryBandY).Clamp();
        }

        var top = Math.Min(searchBand.Y, RecoveryBandY);
        var bottom = Math.Max(searchBand.Bottom, RecoveryBandBottom);
        return new SubtitleRegion(searchBand.X, top, searchBand.Width, bottom - top).Clamp();
    }

    /// <summary>
    /// While locked, only the locked region is scanned until ScansSinceVerify reaches 48; then one
    /// wide scan runs. While searching, every cycle is a wide scan unless skip cycles remain.
    /// </summary>
    public static SubtitleScanPlan PlanScan(SubtitleTrackingState state, SubtitleRegion searchBand)
    {
        if (state.Mode == SubtitleTrackingMode.Locked)
        {
            return state.ScansSinceVerify >= VerifyInterval
                ? new SubtitleScanPlan(false, true, searchBand)
                : new SubtitleScanPlan(false, false, state.LockedRegion);
        }

        return state.SkipCyclesRemaining <= 0
            ? new SubtitleScanPlan(false, true, searchBand)
            : new SubtitleScanPlan(true, false, default);
    }

    public static SubtitleTrackingState ApplyScanResult(
        SubtitleTrackingState state,
        SubtitleScanPlan plan,
        IReadOnlyList<SubtitleHit> hits,
        SubtitleRegion searchBand)
    {
        if (plan.Skip)
        {
            return state with
            {
                SkipCyclesRemaining = Math.Max(0, state.SkipCyclesRemaining - 1)
            };
        }

        // Hits are filtered against the search band even on a narrow locked scan, and any cluster
        // found rebuilds the lock band around it.
        var cluster = FindBestCluster(hits, searchBand);
        if (cluster.HasValue)
        {
            var (top, bottom) = cluster.Value;
            return new SubtitleTrackingState(
                SubtitleTrackingMode.Locked,
                BuildLockBand(top, bottom, searchBand),
                MissStreak: 0,
                EmptySearchCount: 0,
                SkipCyclesRemaining: 0,
                ScansSinceVerify: plan.IsWideScan ? 0 : state.ScansSinceVerify + 1);
        }

        // A miss while locked keeps the old region until the streak reaches the limit.
        if (state.Mode == SubtitleTrackingMode.Locked)
        {
            var missStreak = state.MissStreak + 1;
            return missStreak >= MaxMissStreak
                ? SubtitleTrackingState.Initial
                : state with
                {
                    MissStreak = missStreak,
                    ScansSinceVerify = plan.IsWideScan ? 0 : state.ScansSinceVerify + 1
                };
        }

        // A miss while searching lengthens the pause before the next search.
        var emptySearchCount = state.EmptySearchCount + 1;
        return state with
        {
            EmptySearchCount = emptySearchCount,
            SkipCyclesRemaining = NextSearchDelay(emptySearchCount)
        };
    }

    /// <summary>
    /// Counts 1–24 give no pause, 25–48 skip one cycle, and anything higher skips three; after 30
    /// empty searches, each search is followed by one skipped cycle.
    /// </summary>
    private static int NextSearchDelay(int emptySearchCount)
    {
        return emptySearchCount switch
        {
            <= 24 => 0,
            <= VerifyInterval => 1,
            _ => 3
        };
    }

    /// <summary>
    /// Runs the same cluster selection as ApplyScanResult but changes no tracking state.
    /// </summary>
    public static SubtitleRegion? SelectSubtitleRegion(
        IReadOnlyList<SubtitleHit> hits,
        SubtitleRegion searchBand)
    {
        var cluster = FindBestCluster(hits, searchBand);
        return cluster is { } c
            ? BuildLockBand(c.Top, c.Bottom, searchBand)
            : null;
    }

    /// <summary>
    /// Sorts the usable hits by Top and grows clusters greedily. The next hit joins if its top is
    /// within 0.035 of the cluster bottom and the cluster stays at most 0.16 tall. Example: hits at
    /// 0.80–0.84 and 0.86–0.90 have a gap of 0.02 and span 0.10, so they form one cluster.
    /// </summary>
    private static (double Top, double Bottom)? FindBestCluster(
        IReadOnlyList<SubtitleHit> hits,
        SubtitleRegion searchBand)
    {
        var candidates = hits
            .Where(h => h.TextLength > 0 && h.Height > 0)
            .Where(h => h.Center >= searchBand.Y && h.Center <= searchBand.Bottom)
            .OrderBy(h => h.Top)
            .ToArray();

        if (candidates.Length == 0)
        {
            return null;
        }

        (double Top, double Bottom, int TextLength, int HitCount, double MaxHeight, double Score)? best = null;

        var clusterTop = candidates[0].Top;
        var clusterBottom = candidates[0].Bottom;
        var clusterTextLength = candidates[0].TextLength;
        var clusterHitCount = 1;
        var clusterMaxHeight = candidates[0].Height;

        // Running to index == Length lets the final pass score and flush the last open cluster.
        for (var index = 1; index <= candidates.Length; index++)
        {
            var continuesCluster = index < candidates.Length &&
                candidates[index].Top - clusterBottom <= ClusterGap &&
                Math.Max(clusterBottom, candidates[index].Bottom) - clusterTop <= MaxClusterHeight;

            if (continuesCluster)
            {
                clusterBottom = Math.Max(clusterBottom, candidates[index].Bottom);
                clusterTextLength += candidates[index].TextLength;
                clusterHitCount++;
                clusterMaxHeight = Math.Max(clusterMaxHeight, candidates[index].Height);
                continue;
            }

            var score = ScoreCluster(clusterTop, clusterBottom, clusterTextLength, clusterHitCount, clusterMaxHeight, searchBand);
            // Scores within 0.001 of each other count as equal, and the lower cluster, the one
            // with the larger Bottom, wins.
            if (!best.HasValue ||
                score > best.Value.Score ||
                (Math.Abs(score - best.Value.Score) < 0.001 && clusterBottom > best.Value.Bottom))
            {
                best = (clusterTop, clusterBottom, clusterTextLength, clusterHitCount, clusterMaxHeight, score);
            }

            // The hit that broke the cluster starts the next one.
            if (index < candidates.Length)
            {
                clusterTop = candidates[index].Top;
                clusterBottom = candidates[index].Bottom;
                clusterTextLength = candidates[index].TextLength;
                clusterHitCount = 1;
                clusterMaxHeight = candidates[index].Height;
            }
        }

        return best is { } b ? (b.Top, b.Bottom) : null;
    }

    /// <summary>
    /// Rewards text length (capped at 90 chars, up to 67.5 points) and up to two hits (36 points).
    /// Penalizes distance from a preferred center, centers above the preferred minimum, and tall
    /// lines or clusters. For a band at Y 0.48 with height 0.48, the preferred center is min(0.88,
    /// 0.7392)=0.7392, the allowed range runs 0.6336–0.8592, and beyond that each unit costs 520.
    /// </summary>
    private static double ScoreCluster(
        double top,
        double bottom,
        int textLength,
        int hitCount,
        double maxHeight,
        SubtitleRegion searchBand)
    {
        var center = (top + bottom) / 2d;
        var preferredCenter = Math.Min(searchBand.Bottom - 0.08, searchBand.Y + searchBand.Height * 0.54);
        // RecoveryBandY here acts as a quarter of the band height; the allowed range extends at
        // least MinLockHeight below the preferred center.
        var preferredMaxCenter = Math.Min(searchBand.Bottom, preferredCenter + Math.Max(MinLockHeight, searchBand.Height * RecoveryBandY));
        var preferredMinCenter = searchBand.Y + searchBand.Height * 0.32;
        var height = bottom - top;

        var score = 0d;
        score += Math.Min(textLength, 90) * 0.75;
        score += Math.Min(hitCount, 2) * 18;
        score -= Math.Abs(center - preferredCenter) * 260;
        if (center < preferredMinCenter)
        {
            score -= 60;
        }
        if (center > preferredMaxCenter)
        {
            score -= (center - preferredMaxCenter) * 520;
        }
        if (maxHeight > 0.07)
        {
            score -= (maxHeight - 0.07) * 700;
        }
        if (height > 0.22)
        {
            score -= 80 + (height - 0.22) * 400;
        }

        return score;
    }

    /// <summary>
    /// Pads above by at least 0.05 (or one line height) and below by at least 0.03 (or half a
    /// line), spanning the search band's width. A band shorter than 0.12 is re-centered to exactly
    /// 0.12. Example: a line at 0.85–0.87 pads to 0.80–0.90, whose 0.10 height is too short, so it
    /// becomes 0.79–0.91.
    /// </summary>
    private static SubtitleRegion BuildLockBand(double top, double bottom, SubtitleRegion searchBand)
    {
        var lineHeight = bottom - top;
        var resolvedTop = top - Math.Max(lineHeight, 0.05);
        var resolvedBottom = bottom + Math.Max(lineHeight * 0.5, 0.03);
        if (resolvedBottom - resolvedTop < MinLockHeight)
        {
            var center = (resolvedTop + resolvedBottom) / 2d;
            // HorizontalGap (0.06) serves here as half of the minimum lock height.
            resolvedTop = center - HorizontalGap;
            resolvedBottom = center + HorizontalGap;
        }

        return new SubtitleRegion(
            searchBand.X,
            resolvedTop,
            searchBand.Width,
            resolvedBottom - resolvedTop).Clamp();
    }

    /// <summary>
    /// Sorts the items by left edge and splits them wherever a left edge lies more than 0.06 past
    /// the running maximum right edge. Returns the group with the widest span, taking the earliest
    /// on ties. Zero or one item is returned unchanged.
    /// </summary>
    public static IReadOnlyList<T> SelectHorizontalMainCluster<T>(
        IReadOnlyList<T> items,
        Func<T, double> left,
        Func<T, double> right)
    {
        if (items.Count <= 1)
        {
            return items;
        }

        var ordered = items.OrderBy(left).ToArray();
        var clusters = new List<List<T>>();
        var current = new List<T> { ordered[0] };
        var currentRight = right(ordered[0]);

        for (var index = 1; index < ordered.Length; index++)
        {
            if (left(ordered[index]) - currentRight > HorizontalGap)
            {
                clusters.Add(current);
                current = [];
            }

            current.Add(ordered[index]);
            currentRight = Math.Max(currentRight, right(ordered[index]));
        }

        clusters.Add(current);
        return clusters
            .OrderByDescending(c => c.Max(right) - c.Min(left))
            .First();
    }
}

internal sealed class TranslationGenerationGate
{
    /// <summary>
    /// Geometry is rounded to multiples of 8, so small jitter leaves the fingerprint unchanged: X
    /// 99 gives 12 and X 100 gives 12.5, which rounds to 13.
    /// </summary>
    private const double GeometryQuantum = 8;

    private readonly object sync = new();
    private string? currentFingerprint;
    private long currentGeneration;

    public long CurrentGeneration
    {
        get
        {
            lock (sync)
            {
                return currentGeneration;
            }
        }
    }

    /// <summary>
    /// The fingerprint is built outside the lock, and only the compare-and-bump step is serialized;
    /// equal fingerprints return the same generation.
    /// </summary>
    public long Observe(IEnumerable<TransLens.TextRect> texts)
    {
        var fingerprint = BuildFingerprint(texts);
        lock (sync)
        {
            if (!string.Equals(currentFingerprint, fingerprint, StringComparison.Ordinal))
            {
                currentFingerprint = fingerprint;
                currentGeneration++;
            }

            return currentGeneration;
        }
    }

    /// <summary>
    /// True only if no change or Reset happened since the generation was obtained.
    /// </summary>
    public bool CanCommit(long generation)
    {
        lock (sync)
        {
            return generation == currentGeneration;
        }
    }

    /// <summary>
    /// A built fingerprint is never null, so the next Observe always bumps the generation again,
    /// even for identical text.
    /// </summary>
    public void Reset()
    {
        lock (sync)
        {
            currentFingerprint = null;
            currentGeneration++;
        }
    }

    /// <summary>
    /// Sorts by raw Y then X, and writes each trimmed text followed by its quantized box. Control
    /// separators divide the fields from the records.
    /// </summary>
    private static string BuildFingerprint(IEnumerable<TransLens.TextRect> texts)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var text in texts.OrderBy(text => text.Y).ThenBy(text => text.X))
        {
            builder
                .Append(text.SourceText.Trim())
                .Append('\u001F')
                .Append(Quantize(text.X))
                .Append(',')
                .Append(Quantize(text.Y))
                .Append(',')
                .Append(Quantize(text.Width))
                .Append(',')
                .Append(Quantize(text.Height))
                .Append('\u001E');
        }

        return builder.ToString();
    }

    private static long Quantize(double value)
    {
        if (!double.IsFinite(value))
        {
            // NaN or an infinite value maps to a single sentinel, so such boxes still compare
            // equal across calls.
            return long.MinValue;
        }

        return (long)Math.Round(value / GeometryQuantum, MidpointRounding.AwayFromZero);
    }
}

internal static class NormalPageTranslationSchedulingPolicy
{
    private const string TranslatorPrefix = "LLMTranslator: ";
    private const string AutoSourceSuffix = "|source:auto";

    /// <summary>
    /// 翻译器名形如 <c>"LLMTranslator: provider/model|source:auto"</c>（source hint 可选）。
    /// 只有 LLM provider/model 形式的翻译器可以使用 latest plan 调度；Qwen-MT 模型除外。
    /// </summary>
    public static bool CanUseLatestPlanScheduling(string translatorName)
    {
        if (string.IsNullOrWhiteSpace(translatorName) ||
            !translatorName.StartsWith(TranslatorPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var modelAndOptions = translatorName.Substring(TranslatorPrefix.Length);
        // Only one trailing auto-source suffix is removed; any other option left after it fails
        // the pipe check below.
        if (modelAndOptions.EndsWith(AutoSourceSuffix, StringComparison.Ordinal))
        {
            modelAndOptions = modelAndOptions[..^AutoSourceSuffix.Length];
        }

        if (modelAndOptions.Contains('|', StringComparison.Ordinal))
        {
            return false;
        }

        var slashIndex = modelAndOptions.IndexOf('/');
        // Requires exactly one slash that is neither first nor last, so "LLMTranslator:
        // p/m|source:auto" reduces to provider "p" and model "m".
        if (slashIndex <= 0 ||
            slashIndex != modelAndOptions.LastIndexOf('/') ||
            slashIndex == modelAndOptions.Length - 1)
        {
            return false;
        }

        var provider = modelAndOptions[..slashIndex];
        var model = modelAndOptions[(slashIndex + 1)..];
        // Leading or trailing spaces on either part reject the name rather than being trimmed
        // away.
        if (string.IsNullOrWhiteSpace(provider) ||
            string.IsNullOrWhiteSpace(model) ||
            !string.Equals(provider, provider.Trim(), StringComparison.Ordinal) ||
            !string.Equals(model, model.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        // The comparison ignores case, so "QWEN-MT-Plus" is also rejected.
        return !model.Equals("qwen-mt", StringComparison.OrdinalIgnoreCase) &&
               !model.StartsWith("qwen-mt-", StringComparison.OrdinalIgnoreCase);
    }
}
