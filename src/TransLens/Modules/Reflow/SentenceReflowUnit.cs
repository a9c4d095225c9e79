/*
 * Provides two token counters used for split decisions: a character-count approximation and a
 * SentencePiece Unigram counter that reads a model file directly. The Unigram counter parses piece
 * scores and the precompiled charsmap from the protobuf model once. For each text it normalizes
 * through the charsmap trie, rewrites spaces as ▁, and runs a Viterbi search for the lowest-cost
 * segmentation. AnalyzePrefixCounts also keeps an alignment from each input character prefix to
 * the normalized string, so cumulative token counts can be reported per input prefix.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Encodings.Web;
using System.Text;
using System.Text.Json;
using TransLens.Modules.Translate;

namespace TransLens.Modules.Reflow;

/// <summary>
/// 近似计数器：每个 UTF-16 字符计为一个 token。
/// </summary>
public sealed class CharacterApproxTokenCounter : ITranslationTokenCounter
{
    public static CharacterApproxTokenCounter Instance { get; } = new();

    /// <summary>
    /// Null and empty both count 0. Otherwise each UTF-16 unit is one token, so a surrogate pair
    /// counts as 2.
    /// </summary>
    public int CountTokens(string text) => string.IsNullOrEmpty(text) ? 0 : text.Length;

    public int[] AnalyzePrefixCounts(string text)
    {
        // 这是测试/极小 fixture 用的近似计数器——不模拟任何真实 tokenizer
        var estimates = new int[(text?.Length ?? 0) + 1];
        // Every prefix estimate equals its length: "abc" gives [0, 1, 2, 3], and null or empty
        // gives [0].
        for (var index = 0; index < estimates.Length; index++)
        {
            estimates[index] = index;
        }
        return estimates;
    }
}

/// <summary>
/// SentencePiece Unigram 模型的纯 .NET 分词器。加载失败/格式未知一律抛出，
/// 决不回退到字符启发。
///
/// 计数流程：charsmap 规范化 → 空格转 ▁ → 前导 ▁ → Viterbi 选最高 log-prob 切分。
/// 未命中任何词表条目的字符按 UTF-8 字节数计 unknown token。
/// 规范化使用 charsmap 状态机的**最长匹配**语义（共享前缀取最长）。
/// </summary>
public sealed class SentencePieceTokenCounter : ITranslationTokenCounter
{
    private const char SpaceSymbol = '▁';

    // 每个 unknown 字节的 Viterbi 代价惩罚。
    private const double UnknownPenaltyPerToken = 100.0;

    /// <summary>
    /// Maps piece text to its score using ordinal comparison, and holds only NORMAL pieces.
    /// </summary>
    private readonly Dictionary<string, float> pieces;
    /// <summary>
    /// The longest piece in UTF-16 units; it bounds the Viterbi inner loop.
    /// </summary>
    private readonly int maxPieceLength;
    // 解码后的只读 double-array trie。
    private readonly uint[] charsmapTrie;
    /// <summary>
    /// Holds the replacement strings addressed by trie leaf values; each one runs until a zero
    /// byte.
    /// </summary>
    private readonly byte[] charsmapBlob;

    private SentencePieceTokenCounter(Dictionary<string, float> pieces, int maxPieceLength,
        uint[] charsmapTrie, byte[] charsmapBlob)
    {
        this.pieces = pieces;
        this.maxPieceLength = maxPieceLength;
        this.charsmapTrie = charsmapTrie;
        this.charsmapBlob = charsmapBlob;
    }

    /// <summary>词表条目数（诊断用）。</summary>
    public int PieceCount => pieces.Count;

    /// <summary>是否载有 precompiled_charsmap 规范化。</summary>
    public bool HasCharsmap => charsmapTrie.Length > 0;

    public static SentencePieceTokenCounter Load(string spmPath)
    {
        // The whole file is read into memory because Parse walks the complete message.
        using var stream = File.OpenRead(spmPath);
        var data = new byte[stream.Length];
        stream.ReadExactly(data);
        return Parse(data);
    }

    public static SentencePieceTokenCounter Parse(ReadOnlySpan<byte> data)
    {
        var pieces = new Dictionary<string, float>(StringComparer.Ordinal);
        var maxPieceLength = 1;
        byte[]? charsmap = null;

        var index = 0;
        while (index < data.Length)
        {
            // A protobuf tag holds the field number in its upper bits and the wire type in its low
            // three bits; tag 0x0A is field 1, wire type 2.
            var tag = ReadVarint(data, ref index);
            var field = (int)(tag >> 3);
            var wireType = (int)(tag & 7);

            if (field == 1 && wireType == 2) // SentencePiece 条目
            {
                var length = (int)ReadVarint(data, ref index);
                // entryEnd bounds the nested message, so unknown sub-fields are skipped without
                // reading past the entry.
                var entryEnd = index + length;
                string? pieceText = null;
                float score = 0f;
                // type starts at 1, so an entry that omits field 3 is treated as NORMAL.
                int type = 1; // NORMAL
                while (index < entryEnd)
                {
                    var entryTag = ReadVarint(data, ref index);
                    var entryField = (int)(entryTag >> 3);
                    var entryWireType = (int)(entryTag & 7);
                    switch (entryField, entryWireType)
                    {
                        case (1, 2): // string piece
                            var pieceLength = (int)ReadVarint(data, ref index);
                            pieceText = Encoding.UTF8.GetString(data.Slice(index, pieceLength));
                            index += pieceLength;
                            break;
                        case (2, 5): // float score (fixed32)
                            score = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(index));
                            index += 4;
                            break;
                        case (3, 0): // SentencePieceType
                            type = (int)ReadVarint(data, ref index);
                            break;
                        default:
                            SkipField(data, ref index, entryWireType);
                            break;
                    }
                }

                // 只有 NORMAL(1) 条目进入词表，其 score 即 log-prob；其余类型一律不进入词表。
                if (pieceText is { Length: > 0 } && type == 1)
                {
                    // If a piece text repeats, the score of its last occurrence is kept.
                    pieces[pieceText] = score;
                    maxPieceLength = Math.Max(maxPieceLength, pieceText.Length);
                }
            }
            else if (field == 3 && wireType == 2) // NormalizerSpec
            {
                var length = (int)ReadVarint(data, ref index);
                var specEnd = index + length;
                while (index < specEnd)
                {
                    var specTag = ReadVarint(data, ref index);
                    var specField = (int)(specTag >> 3);
                    var specWireType = (int)(specTag & 7);
                    if (specField == 2 && specWireType == 2) // precompiled_charsmap
                    {
                        var bytesLength = (int)ReadVarint(data, ref index);
                        // The bytes are copied out of the span because the counter keeps them
                        // after data is gone.
                        charsmap = data.Slice(index, bytesLength).ToArray();
                        index += bytesLength;
                    }
                    else
                    {
                        SkipField(data, ref index, specWireType);
                    }
                }
            }
            else
            {
                SkipField(data, ref index, wireType);
            }
        }

        // With no pieces, every character would fall to the unknown path, so loading fails
        // instead.
        if (pieces.Count == 0)
        {
            throw new InvalidDataException("SentencePiece 词表解析结果为空——文件损坏或格式不符。");
        }

        // 规范化必须按模型的 precompiled_charsmap 执行。没有这张表就停在不可用
        // 状态，决不退回通用 NFKC。
        if (charsmap is null || charsmap.Length < 4)
        {
            throw new InvalidDataException(
                "模型缺少 precompiled_charsmap 规范化表——不得在无官方规范化的情况下计数。");
        }
        // The charsmap is laid out as a little-endian uint32 trie byte size, then the trie as
        // little-endian uint32 units, then the replacement blob. With a size of 8, the trie holds
        // 2 units and the blob starts at byte 12.
        var trieSize = BinaryPrimitives.ReadUInt32LittleEndian(charsmap);
        if (trieSize % 4 != 0 || 4 + trieSize > charsmap.Length)
        {
            throw new InvalidDataException("precompiled_charsmap 结构异常。");
        }
        var trie = new uint[trieSize / 4];
        for (var i = 0; i < trie.Length; i++)
        {
            trie[i] = BinaryPrimitives.ReadUInt32LittleEndian(charsmap.AsSpan(4 + i * 4));
        }
        var normalizedChars = charsmap[(int)(4 + trieSize)..];

        return new SentencePieceTokenCounter(pieces, maxPieceLength, trie, normalizedChars);
    }

    public int CountTokens(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }
        // Text that normalizes to nothing makes Tokenize return the one-entry array [0], so the
        // count is 0.
        var cumulativeTokens = Tokenize(NormalizeFull(text, alignment: null));
        return cumulativeTokens.Length == 0 ? 0 : cumulativeTokens[^1];
    }

    public int[] AnalyzePrefixCounts(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new int[1];
        }

        // alignment[k] receives the normalized length for the first k input characters, or -1 when
        // that prefix has no position.
        var alignment = new int[text.Length + 1];
        var normalized = NormalizeFull(text, alignment);
        var result = new int[text.Length + 1];
        result[0] = 0;
        if (normalized.Length == 0)
        {
            return result;
        }

        var cumulativeTokens = Tokenize(normalized);
        for (var prefixLength = 1; prefixLength <= text.Length; prefixLength++)
        {
            var normalizedPrefixIndex = alignment[prefixLength];
            // Each entry is the token count of the best segmentation of that normalized prefix on
            // its own, which can differ from how the full text segments at that point. A value of
            // -1 marks a prefix with no alignment or no reachable boundary, such as one inside a
            // surrogate pair.
            result[prefixLength] = normalizedPrefixIndex >= 0 &&
                normalizedPrefixIndex < cumulativeTokens.Length
                ? cumulativeTokens[normalizedPrefixIndex] : -1;
        }

        // The full-length entry is set to the exact total, so it always matches CountTokens.
        result[text.Length] = cumulativeTokens[^1];
        return result;
    }

    /// <summary>
    /// Unigram 规范化（字节级）：charsmap 双数组 trie 的**最长匹配**规范化 →
    /// 空格转 ▁ → 剥除前导与多余空格 → 前导 ▁。不执行 Unicode 折叠/整形/零宽处理。
    /// 若传入 <paramref name="alignment"/>，则填入每个输入字符前缀对应的
    /// 规范化串长度（无法对齐处为 -1）。
    /// </summary>
    private string NormalizeFull(string text, int[]? alignment)
    {
        // Normalization works on UTF-8 bytes because the charsmap trie is keyed by bytes.
        var textBytes = Encoding.UTF8.GetBytes(text);
        // UTF-8 字节偏移 → UTF-16 字符偏移；非码点起始字节为 -1。
        var byteToChar = new int[textBytes.Length + 1];
        {
            var bi = 0;
            var ci = 0;
            while (ci < text.Length)
            {
                var step = char.IsHighSurrogate(text[ci]) && ci + 1 < text.Length ? 2 : 1;
                var n = Encoding.UTF8.GetByteCount(text, ci, step);
                for (var k = 0; k < n; k++)
                {
                    // Only the first byte of each code point maps to a character index, so "é" (2
                    // bytes) gives [0, -1, 1]. A surrogate pair's 4 bytes map to one index.
                    byteToChar[bi + k] = k == 0 ? ci : -1;
                }
                bi += n;
                ci += step;
            }
            byteToChar[textBytes.Length] = text.Length;
        }
        var normalized = new List<byte>(textBytes.Length + 16);
        var normPrefixCharIndex = alignment is null ? null : new int[text.Length + 1];
        if (normPrefixCharIndex is not null)
        {
            // An entry left at -1 marks an input prefix that ends inside a single charsmap match
            // or byte sequence.
            Array.Fill(normPrefixCharIndex, -1);
            normPrefixCharIndex[0] = 0;
        }
        var position = 0;
        while (position < textBytes.Length)
        {
            // Matching is greedy from left to right: at each position the longest trie match wins,
            // and a zero length means nothing matched.
            var (replacementLength, replacementStart) = LongestCharsmapMatch(textBytes.AsSpan(position));
            int consumed;
            if (replacementLength > 0)
            {
                // The replacement runs from its start offset in the blob up to the next zero byte.
                var end = Array.IndexOf(charsmapBlob, (byte)0, replacementStart);
                for (var j = replacementStart; j < end; j++)
                {
                    normalized.Add(charsmapBlob[j]);
                }
                consumed = replacementLength;
            }
            else
            {
                var lead = textBytes[position];
                // With no match, one whole UTF-8 sequence is copied, sized by its lead byte (4 for
                // 0xF0 and up, 3 for 0xE0 and up, 2 for 0xC0 and up) and clamped at the end of the
                // input.
                consumed = lead >= 0xF0 ? 4 : lead >= 0xE0 ? 3 : lead >= 0xC0 ? 2 : 1;
                consumed = Math.Min(consumed, textBytes.Length - position);
                for (var j = 0; j < consumed; j++)
                {
                    normalized.Add(textBytes[position + j]);
                }
            }
            position += consumed;
            // Only byte offsets that start a character are recorded, so an input prefix ending in
            // the middle of a multi-character match stays -1.
            if (normPrefixCharIndex is not null && position <= textBytes.Length)
            {
                var ch = byteToChar[position];
                if (ch >= 0)
                {
                    normPrefixCharIndex[ch] = normalized.Count;
                }
            }
        }

        var collapsed = Encoding.UTF8.GetString(normalized.ToArray());

        // 规范化串的 UTF-8 字节偏移 → UTF-16 字符偏移。
        Dictionary<int, int>? collapseToChar = null;
        if (normPrefixCharIndex is not null)
        {
            // Keys are byte offsets at character boundaries of the normalized string; "aé" gives
            // {0:0, 1:1, 3:2}.
            collapseToChar = new Dictionary<int, int> { [0] = 0 };
            var cb = 0;
            var ci = 0;
            while (ci < collapsed.Length)
            {
                var step = char.IsHighSurrogate(collapsed[ci]) && ci + 1 < collapsed.Length ? 2 : 1;
                cb += Encoding.UTF8.GetByteCount(collapsed, ci, step);
                ci += step;
                collapseToChar[cb] = ci;
            }
        }

        // 空格转 ▁ → 剥除前导/多余空格 → 前导 ▁。
        var spaced = new StringBuilder(collapsed.Length + 1);
        // The leading ▁ is always written, so spaced.Length > 1 means some content has already
        // been added.
        spaced.Append(SpaceSymbol);
        // normInternalToSpaced[k] = 规范化串前 k 个 char 映射到 spaced 中的长度
        var normInternalToSpaced = normPrefixCharIndex is null ? null : new int[collapsed.Length + 1];
        if (normInternalToSpaced is not null)
        {
            Array.Fill(normInternalToSpaced, -1);
            normInternalToSpaced[0] = spaced.Length;
        }
        var pendingSpace = false;
        for (var i = 0; i < collapsed.Length; i++)
        {
            var current = collapsed[i];
            if (current == ' ')
            {
                // Only U+0020 after charsmap mapping counts as a space here. Spaces before any
                // content are dropped, and a run of spaces becomes one pending ▁ that is written
                // only before the next non-space, so trailing spaces vanish: " a  b " becomes
                // "▁a▁b".
                pendingSpace = spaced.Length > 1;
            }
            else
            {
                if (pendingSpace)
                {
                    spaced.Append(SpaceSymbol);
                    pendingSpace = false;
                }
                spaced.Append(current);
            }
            if (normInternalToSpaced is not null)
            {
                // A boundary that sits on an unwritten pending space has no fixed position yet, so
                // it is recorded as -1.
                normInternalToSpaced[i + 1] = pendingSpace ? -1 : spaced.Length;
            }
        }

        var normalizedResult = spaced.ToString();
        // Text that normalizes to nothing but spaces gives the empty string, not a lone ▁.
        if (normalizedResult.Length == 1)
        {
            normalizedResult = string.Empty;
        }

        if (alignment is not null && normPrefixCharIndex is not null && collapseToChar is not null &&
            normInternalToSpaced is not null)
        {
            // 把中间规范化长度改写成 spaced 长度；停在尚未写出的 pending ▁ 上的
            // 边界没有可信位置，记为 -1。
            alignment[0] = 0;
            for (var prefixLength = 1; prefixLength <= text.Length; prefixLength++)
            {
                var normPrefixAmount = normPrefixCharIndex[prefixLength];
                if (normPrefixAmount < 0 || !collapseToChar.TryGetValue(normPrefixAmount, out var collapsedCharIndex))
                {
                    alignment[prefixLength] = -1;
                    continue;
                }

                // This chains the three maps: input prefix to normalized bytes, normalized bytes
                // to normalized characters, and normalized characters to spaced length.
                alignment[prefixLength] = normalizedResult.Length == 0 ? 0 : normInternalToSpaced[collapsedCharIndex];
            }
            // The final entry always equals the full normalized length, even when the last
            // boundary was -1 because of trailing spaces.
            alignment[text.Length] = normalizedResult.Length;
        }

        return normalizedResult;
    }

    /// <summary>
    /// charsmap 双数组 trie 的**最长匹配**（非最短匹配）。记录沿路经过的
    /// **每一个**带叶节点并保留最长的那个。
    /// </summary>
    private (int Length, int Start) LongestCharsmapMatch(ReadOnlySpan<byte> key)
    {
        static uint UnitLabel(uint u) => u & 0x800000FFu;
        static uint UnitOffset(uint u) => (u >> 10) << ((int)(u & 0x200) >>> 6);
        static bool UnitHasLeaf(uint u) => ((u >> 8) & 1) == 1;
        static uint UnitValue(uint u) => u & 0x7FFFFFFFu;

        // A (0, 0) result tells the caller that no charsmap entry matches at this position.
        var longest = (Length: 0, Start: 0);
        var nodePos = 0u;
        var unit = charsmapTrie[0];
        nodePos ^= UnitOffset(unit);
        // Each step XORs one input byte into the node position and stops when that unit's label
        // differs from the byte. Every leaf passed on the way records its match length and blob
        // offset, and later leaves replace earlier ones, so the longest match is the one kept.
        for (var i = 0; i < key.Length; i++)
        {
            nodePos ^= key[i];
            unit = charsmapTrie[(int)nodePos];
            if (UnitLabel(unit) != key[i])
            {
                break;
            }
            nodePos ^= UnitOffset(unit);
            if (UnitHasLeaf(unit))
            {
                longest = (i + 1, (int)UnitValue(charsmapTrie[(int)nodePos]));
            }
        }
        return longest;
    }

    /// <summary>
    /// SentencePiece Unigram 的 Viterbi 分词，复杂度 O(n · maxPieceLength)；
    /// 返回到每个 UTF-16 字符位置的累计 token 数。
    /// </summary>
    private int[] Tokenize(string s)
    {
        var n = s.Length;

        // log-prob 可为负；用哨兵区分"有转移"。
        var cost = new double[n + 1];
        // cost is the negative sum of scores, so minimizing it maximizes log-probability. Infinity
        // in cost and -1 in tokenAtPosition mark positions not yet reached.
        var tokenAtPosition = new int[n + 1];
        Array.Fill(cost, double.PositiveInfinity);
        Array.Fill(tokenAtPosition, -1);
        cost[0] = 0;
        tokenAtPosition[0] = 0;

        for (var position = 0; position < n; position++)
        {
            if (double.IsPositiveInfinity(cost[position]))
            {
                continue;
            }

            // 已知词条转移——不在 surrogate 对中间结束。
            var maxEnd = Math.Min(maxPieceLength, n - position);
            for (var length = 1; length <= maxEnd; length++)
            {
                // A piece that ends on a high surrogate would stop between the two halves of a
                // pair, so that length is skipped.
                if (char.IsHighSurrogate(s[position + length - 1]))
                {
                    continue;
                }
                // Each candidate length builds a new substring for the lookup, giving O(n ·
                // maxPieceLength) allocations.
                if (pieces.TryGetValue(s.Substring(position, length), out var score))
                {
                    var candidate = cost[position] - score;
                    // The strict comparison keeps the first path found when two paths have equal
                    // cost.
                    if (candidate < cost[position + length])
                    {
                        cost[position + length] = candidate;
                        tokenAtPosition[position + length] = tokenAtPosition[position] + 1;
                    }
                }
            }

            // Unknown token：每个码点按其 UTF-8 字节数计 token 并计惩罚。
            var step = char.IsHighSurrogate(s[position]) && position + 1 < n ? 2 : 1;
            // The unknown edge advances one code point from every reached position, so every
            // code-point boundary, including n, can be reached and the final count is never -1.
            // For example, an unmatched "€" (3 UTF-8 bytes) adds 3 tokens and 300 to the cost.
            var unknownByteCount = Utf8ByteCount(s, position, step);
            var unknownCost = cost[position] + UnknownPenaltyPerToken * unknownByteCount;
            if (unknownCost < cost[position + step])
            {
                cost[position + step] = unknownCost;
                tokenAtPosition[position + step] = tokenAtPosition[position] + unknownByteCount;
            }
        }

        return tokenAtPosition;
    }

    /// <summary>
    /// 诊断入口——返回与 CountTokens 的 Viterbi 输入完全相同的规范化串
    /// （▁U+2581 表示 token 分隔空格）。
    /// </summary>
    public string NormalizeForDiagnostics(string text)
        => string.IsNullOrEmpty(text) ? string.Empty : NormalizeFull(text, alignment: null);

    /// <summary>
    /// 一个 code point（step 为 2 时为 surrogate 对）或单个 UTF-16 code unit 的
    /// UTF-8 字节数。
    /// </summary>
    private static int Utf8ByteCount(string s, int i, int step)
    {
        // A surrogate pair is one supplementary code point and always takes 4 UTF-8 bytes; a lone
        // surrogate falls through and counts as 3.
        if (step == 2) return 4;
        var c = s[i];
        return c < 0x80 ? 1 : c < 0x800 ? 2 : 3;
    }

    // --- 最小 protobuf 线格式读取（无第三方依赖） ---

    private static ulong ReadVarint(ReadOnlySpan<byte> data, ref int i)
    {
        // Decodes little-endian base-128: the low 7 bits of each byte are added at increasing
        // shifts while the high bit is set. Bytes 0xAC 0x02 decode to 44 + 2·128 = 300.
        ulong result = 0;
        var shift = 0;
        while (true)
        {
            var b = data[i++];
            result |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                return result;
            }
            shift += 7;
        }
    }

    private static void SkipField(ReadOnlySpan<byte> data, ref int i, int wireType)
    {
        // Only wire types 0, 1, 2 and 5 can be skipped; any other wire type throws
        // InvalidDataException and stops the parse.
        switch (wireType)
        {
            case 0: ReadVarint(data, ref i); break;  // varint
            case 1: i += 8; break;                    // 64-bit
            case 2: var len = (int)ReadVarint(data, ref i); i += len; break; // length-delimited
            case 5: i += 4; break;                    // 32-bit
            default: throw new InvalidDataException($"未知 protobuf wire type: {wireType}");
        }
    }
}
