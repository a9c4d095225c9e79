/*
 * Cuts a sentence whose token count is above an engine's safe target into consecutive chunks that
 * each fit that target, and never cuts inside a protected region. Each round either accepts the
 * remainder as the last chunk or finds one cut in it. The token counter's cheap per-prefix
 * estimates filter the candidates, and a capped number of exact counts confirms them. Protected
 * regions come in whole-sentence coordinates and are re-sliced against the remainder through the
 * running consumed offset. Any failure returns false with empty chunks instead of a partial split.
 */
using System.Globalization;
using TransLens.Modules.Translate;

namespace TransLens.Modules.Reflow;

/// <summary>
/// 超限句子唯一允许的内部切分。先按 source-side protected spans 锁定不可切的
/// 区域——URL/email/code/技术 token 不在其内部切分。
/// 切点依次来自：全角分号 → 分号加空格 → 全角冒号 → 冒号加空格 → 破折号 →
/// 全角逗号/顿号 → 逗号加空格 → whitespace → grapheme boundary。
/// 每个 chunk 的 token 计数必须落在 SafeTokenTarget 内。
/// </summary>
public static class SentencePresplitter
{
    // 切点前至少保留的 UTF-16 字符数，防止切出极短 prefix。
    private const int MinPrefixChars = 12;

    // chunk 数上限；超出上限表示切分走了病态路径。
    private const int MaxChunks = 64;
    private const int MaxVerifyRetries = 8;

    /// <summary>
    /// A null or empty sentence succeeds with zero chunks. A sentence whose protected regions
    /// cannot be scanned fails before any cutting is tried.
    /// </summary>
    public static bool TrySplit(string sentence, EngineUnitCapability capability, out IReadOnlyList<string> chunks)
    {
        ArgumentNullException.ThrowIfNull(capability);
        chunks = Array.Empty<string>();
        if (string.IsNullOrEmpty(sentence))
        {
            return true;
        }
        if (!ProtectedRegionScanner.TryScan(sentence, out var regions))
        {
            return false;
        }
        if (!TrySplit(sentence, capability, regions, out var result))
        {
            return false;
        }
        chunks = result;
        return true;
    }

    internal static bool TrySplit(string sentence, EngineUnitCapability capability,
        IReadOnlyList<(int Start, int End)> protectedRegions, out IReadOnlyList<string> chunks)
    {
        ArgumentNullException.ThrowIfNull(capability);
        ArgumentNullException.ThrowIfNull(protectedRegions);
        chunks = Array.Empty<string>();
        if (string.IsNullOrEmpty(sentence))
        {
            return true;
        }

        var counter = capability.TokenCounter;
        var result = new List<string>();
        var remaining = sentence;
        var consumedLength = 0;

        // Each round only moves a prefix of remaining into result, so joining the chunks always
        // reproduces the sentence exactly.
        while (true)
        {
            // This check runs before the remainder can be accepted, so at most 64 chunks are
            // returned; needing a 65th counts as failure.
            if (result.Count >= MaxChunks)
            {
                return false;
            }
            if (counter.CountTokens(remaining) <= capability.SafeTokenTarget)
            {
                result.Add(remaining);
                chunks = result;
                return true;
            }

            var prefixEstimate = counter.AnalyzePrefixCounts(remaining);
            // Cut indexes are relative to remaining, so the regions are shifted by consumedLength
            // into the same coordinates.
            var regions = ProtectedRegionScanner.SliceRegions(protectedRegions, consumedLength, remaining.Length);
            var cutIndex = FindCut(remaining, capability.SafeTokenTarget, prefixEstimate, regions, counter);
            // A cut at 0 or at the end would not shrink remaining and the loop would never end, so
            // it is treated as failure.
            if (cutIndex <= 0 || cutIndex >= remaining.Length)
            {
                return false;
            }

            result.Add(remaining[..cutIndex]);
            remaining = remaining[cutIndex..];
            consumedLength += cutIndex;
        }
    }

    /// <summary>
    /// Tiers are tried in priority order. An index i is a valid cut when text[i-1] is one of Chars,
    /// so the punctuation ends the prefix. RequireSpace tiers also need whitespace at text[i],
    /// which then starts the next chunk: "x, y" is cut after the comma, but "3,5" never is.
    /// </summary>
    private static readonly (string Chars, bool RequireSpace)[] Tiers =
    [
        ("；", false), (";", true),
        ("：", false), (":", true),
        ("—–―", false),
        ("，、", false), (",", true),
    ];

    private static int FindCut(string text, int tokenBudget, int[] prefixEstimate,
        IReadOnlyList<(int Start, int End)> regions, ITranslationTokenCounter counter)
    {
        for (var tier = 0; tier < Tiers.Length; tier++)
        {
            var (chars, requireSpace) = Tiers[tier];
            // When a tier returns 0 (no candidate, or its retries are used up), the next tier is
            // tried instead of failing.
            var found = FindVerifiedCandidate(text, tokenBudget, prefixEstimate, regions, counter,
                i => chars.Contains(text[i - 1]) && (!requireSpace || (i < text.Length && char.IsWhiteSpace(text[i]))));
            if (found > 0)
            {
                return found;
            }
        }

        // 标点都不可用时按空白切分，verify 次数同样封顶。
        var whitespace = FindVerifiedCandidate(text, tokenBudget, prefixEstimate, regions, counter,
            i => char.IsWhiteSpace(text[i - 1]) && (i >= text.Length || !char.IsWhiteSpace(text[i])));
        // The whitespace rule accepts i only where a whitespace run ends, so trailing spaces stay
        // with the prefix. Grapheme cutting runs only if this also finds nothing.
        if (whitespace > 0)
        {
            return whitespace;
        }

        return FindGraphemeCut(text, tokenBudget, prefixEstimate, regions, counter);
    }

    private static int FindVerifiedCandidate(string text, int tokenBudget, int[] prefixEstimate,
        IReadOnlyList<(int Start, int End)> regions, ITranslationTokenCounter counter,
        Func<int, bool> isValidCut)
    {
        var verifyCount = 0;
        // The scan goes right to left, so the longest acceptable prefix wins. It stops at
        // MinPrefixChars, so no prefix is shorter than 12 characters.
        for (var i = text.Length - 1; i >= MinPrefixChars; i--)
        {
            if (!isValidCut(i))
            {
                continue;
            }
            // prefixEstimate is indexed by prefix length. A negative entry marks a position the
            // counter could not align, and that position is never used.
            var estimate = prefixEstimate[i];
            if (estimate < 0 || estimate > tokenBudget)
            {
                continue;
            }
            if (ProtectedRegionScanner.IsInsideProtected(regions, i))
            {
                continue;
            }
            // Only candidates that pass the cheap filters use up a retry, so each tier does at
            // most 8 exact counts.
            if (++verifyCount > MaxVerifyRetries)
            {
                // 病态切点结构不继续消耗——该层不可安全切。
                return 0;
            }
            // The estimate is only a pre-filter; this exact count of the prefix makes the
            // decision.
            if (counter.CountTokens(text[..i]) <= tokenBudget)
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>
    /// 最后手段：无法在任何自然切点安全切分时，按 grapheme boundary 从右到左
    /// verify（verify 次数按 MaxVerifyRetries 封顶），首个 safe prefix 即为结果。
    /// </summary>
    private static int FindGraphemeCut(string text, int tokenBudget, int[] prefixEstimate,
        IReadOnlyList<(int Start, int End)> regions, ITranslationTokenCounter counter)
    {
        // Text element starts are cut points that never split a surrogate pair or combining
        // sequence. Only starts at index 12 or later are kept, so index 0 is never a candidate.
        var candidates = new List<int>();
        var iterator = StringInfo.GetTextElementEnumerator(text);
        while (iterator.MoveNext())
        {
            var elementIndex = iterator.ElementIndex;
            if (elementIndex >= MinPrefixChars)
            {
                candidates.Add(elementIndex);
            }
        }

        var verifyCount = 0;
        // This search uses the same right-to-left order, the same filters and the same 8-count cap
        // as the punctuation tiers.
        for (var candidateIndex = candidates.Count - 1; candidateIndex >= 0; candidateIndex--)
        {
            var cutIndex = candidates[candidateIndex];
            var estimate = prefixEstimate[cutIndex];
            if (estimate < 0 || estimate > tokenBudget)
            {
                continue;
            }
            if (ProtectedRegionScanner.IsInsideProtected(regions, cutIndex))
            {
                continue;
            }
            if (++verifyCount > MaxVerifyRetries)
            {
                return 0;
            }
            if (counter.CountTokens(text[..cutIndex]) <= tokenBudget)
            {
                return cutIndex;
            }
        }

        return 0;
    }
}
