using System.Collections.Generic;
using System.Linq;

namespace TransLens.Modules.Reflow;

/// <summary>
/// 句子分段器。
/// <para/>
/// 纯确定性的切分函数:同一输入永远给出同一切分,无 word break、无状态。切分在原文 UTF-16 字符
/// 坐标上进行,<see cref="SentenceSpan"/> 的非重叠并集精确等于 <c>text</c> 全串
/// ——空白、换行、制表符原样保留,绝不 trim/NFC/normalize/改写,保证 1 : 1 教学对齐。
/// <para/>
/// 参考 Unicode sentence break 的简化子集:终止符集合 {!、.、?、…、。、！、？};
/// 闭合引号/括号贴在句末;CJK 句号不需要后随空白;拉丁句点接已知缩写或单个大写字母时不切分。
/// 用已有的 <c>ProtectedRegionScanner</c> 保护行内代码/URL/文件路径,
/// 使其内部的句点不参与切分。
/// </summary>
public static class SentenceSegmenter
{
    /// <summary>一个句子在原文中的 UTF-16 字符区间。</summary>
    /// <param name="Start">起始索引(含)。</param>
    /// <param name="Length">长度;长度为 0 不会被产出(非空区间)。</param>
    public readonly record struct SentenceSpan(int Start, int Length)
    {
        /// <summary>这个区间在原文中的子串。</summary>
        public string Slice(string text) => text.Substring(Start, Length);
    }

    /// <summary>
    /// Entries are compared after the trailing period is trimmed, so dotted forms like "e.g" and
    /// "u.s" keep only their inner dots; matching ignores case, so "No" and "NO" also suppress a
    /// split.
    /// </summary>
    private static readonly HashSet<string> KnownAbbreviations = new(StringComparer.OrdinalIgnoreCase)
    {
        "mr", "mrs", "ms", "dr", "prof", "sr", "jr", "st", "vs", "etc", "cf", "al", "inc",
        "ltd", "co", "corp", "dept", "no", "fig", "vol", "ver", "rev", "approx", "min", "max",
        "e.g", "i.e", "a.m", "p.m", "u.s", "u.k", "u.n", "ph.d", "b.a", "m.a",
    };

    /// <summary>终止符之后可紧贴的闭合引号 / 括号:都算进本句尾部。</summary>
    private const string TrailingClosers = "\"'”’»)]}）」』〉》";

    /// <summary>把文本切成句子区间。</summary>
    /// <param name="text">要切分的全文。</param>
    /// <returns>
    /// 句子区间的非重叠并集精确等于 <paramref name="text"/> 全串:空文本 / 纯空白串 / 单次空白
    /// 都不得触发额外切分,末尾残段会以最后一个区间的形式给出。
    /// </returns>
    public static IReadOnlyList<SentenceSpan> Segment(string text)
        => Segment(text, []);

    /// <summary>
    /// Protected regions must be sorted by start and non-overlapping, because the lookup is a
    /// binary search; an empty list protects nothing.
    /// </summary>
    internal static IReadOnlyList<SentenceSpan> Segment(
        string text,
        IReadOnlyList<(int Start, int End)> protectedRegions)
    {
        // Both null and empty give zero spans, so the rule that the spans cover the whole text
        // holds trivially.
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        var result = new List<SentenceSpan>();
        int sentenceStart = 0;
        int i = 0;
        while (i < text.Length)
        {
            // A terminator splits only if it is unprotected and passes the boundary rules;
            // anything else stays inside the current sentence.
            if (!IsTerminator(text[i])
                || IsProtectedCharacter(protectedRegions, i)
                || !IsBoundary(text, i, protectedRegions))
            {
                i++;
                continue;
            }

            // 当前字符是终止符且是一个候选边界:先吃掉同串的额外终止符(... / !!! / ?)。
            int end = i;
            // This repeats the terminator scan from IsBoundary so the span's end matches the
            // boundary decision, e.g. "Wait...! Go" gives "Wait...! " as the first span.
            while (end + 1 < text.Length
                && IsTerminator(text[end + 1])
                && !IsProtectedCharacter(protectedRegions, end + 1))
            {
                end++;
            }

            // 然后吃掉贴在句末的闭合引号 / 括号。
            while (end + 1 < text.Length
                && TrailingClosers.Contains(text[end + 1])
                && !IsProtectedCharacter(protectedRegions, end + 1))
            {
                end++;
            }

            // 最后吃掉句末连续空白,保持并集精确:空白进入本句。
            while (end + 1 < text.Length
                && char.IsWhiteSpace(text[end + 1])
                && !IsProtectedCharacter(protectedRegions, end + 1))
            {
                end++;
            }

            // Spans are contiguous: each starts at the previous end + 1, so their lengths sum to
            // text.Length.
            result.Add(new SentenceSpan(sentenceStart, end - sentenceStart + 1));
            sentenceStart = end + 1;
            i = sentenceStart;
        }

        // Text after the last boundary, or the whole text when there is no boundary, becomes the
        // final span; it is never empty here.
        if (sentenceStart < text.Length)
        {
            result.Add(new SentenceSpan(sentenceStart, text.Length - sentenceStart));
        }

        return result;
    }

    // Sentence terminators: ! . ? … 。 ！ ？
    private static bool IsTerminator(char c) => c is '!' or '.' or '?' or '…' or '。' or '！' or '？';

    /// <summary>
    /// 判定第 <paramref name="index"/> 处的终止符是否是一个真正的句子边界。
    /// </summary>
    private static bool IsBoundary(
        string text,
        int index,
        IReadOnlyList<(int Start, int End)> protectedRegions)
    {
        char terminator = text[index];
        // CJK 句号 / 感叹 / 问号:紧跟就是终止,不要求后随空白。
        if (terminator is '。' or '！' or '？')
        {
            return true;
        }

        // 先吃掉同串的额外终止符(... / !!! / ?):它们共同构成一个终止符串。
        int termEnd = index;
        while (termEnd + 1 < text.Length
            && IsTerminator(text[termEnd + 1])
            && !IsProtectedCharacter(protectedRegions, termEnd + 1))
        {
            termEnd++;
        }

        // 再吃掉可能的闭合引号 / 括号,它们不会改变终止符串的"后随空白"判定。
        int afterCloser = termEnd + 1;
        while (afterCloser < text.Length
            && TrailingClosers.Contains(text[afterCloser])
            && !IsProtectedCharacter(protectedRegions, afterCloser))
        {
            afterCloser++;
        }

        // 终止符串后必须是空白(或文本末尾)才能算一次句子边界。
        if (afterCloser < text.Length && !char.IsWhiteSpace(text[afterCloser]))
        {
            return false;
        }

        // 感叹 / 问号:终止符串后随空白即边界。
        if (terminator is '!' or '?' or '…')
        {
            return true;
        }

        // 此处 terminator 只能是 '.',按"拉丁句号"规则判定:向前取紧贴句点的字母数字 / 点号串。
        int wordEnd = index;
        int wordStart = wordEnd;
        // The backward scan takes dots as well, so in "e.g." the word before the final dot is
        // "e.g".
        while (wordStart > 0 && (char.IsLetterOrDigit(text[wordStart - 1]) || text[wordStart - 1] == '.'))
        {
            wordStart--;
        }

        // TrimEnd removes a doubled dot such as "etc.." ending in "etc", so it still matches; an
        // empty word (as in " .") never matches and the dot splits.
        string word = text[wordStart..wordEnd].TrimEnd('.');

        // 1) 单字母大写缩写(E. Coli 中的 E):不切分。
        if (word.Length == 1
            && char.IsLetter(word[0])
            && char.IsUpper(word[0]))
        {
            return false;
        }

        // 2) 已知缩写:Mr. / e.g. / U.S. 等。
        if (KnownAbbreviations.Contains(word))
        {
            return false;
        }

        return true;
    }

    /// <summary>位置 <paramref name="index"/> 是否落在任一 protected region 内。</summary>
    private static bool IsProtectedCharacter(IReadOnlyList<(int Start, int End)> regions, int index)
    {
        // protected region 通常很少,二分查找只为了处理大型文本的常数项;逻辑上与线性扫描等价。
        int lo = 0;
        int hi = regions.Count - 1;
        while (lo <= hi)
        {
            // Each region is read as (Start, End), the end exclusive, so the search compares
            // index against that value directly.
            int mid = (lo + hi) / 2;
            (int start, int end) = regions[mid];
            if (index < start)
            {
                hi = mid - 1;
            }
            else if (index >= end)
            {
                lo = mid + 1;
            }
            else
            {
                return true;
            }
        }

        return false;
    }
}
