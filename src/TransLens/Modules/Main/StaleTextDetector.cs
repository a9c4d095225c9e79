/*
 * Drops OCR text boxes that stay in the same place with nearly the same content for too long, and
 * passes text that moves or changes. Each box maps to a grid cell by its normalized center. Each
 * cell record holds the last content and when it was first and last seen. State persists across
 * Filter calls, and each call first purges cells not seen for longer than forget.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

namespace TransLens.Modules.Main;

/// <summary>
/// 帮助文字检测器
/// 追踪文字位置 + 内容变化，过滤视频 SRT 的帮助文字
/// 规则：停在同一网格且内容不变 ≥ staleAfter → 丢弃；
///       换词或换格 → 视为字幕放行并重置时间戳
/// </summary>
internal sealed class StaleTextDetector
{
    private sealed class Cell
    {
        public string Content = string.Empty;
        public DateTimeOffset FirstSeen;
        public DateTimeOffset LastSeen;
    }

    /// <summary>
    /// Keyed by grid column and row. Each cell holds one content, so two different texts falling in
    /// one cell keep resetting each other and never go stale.
    /// </summary>
    private readonly Dictionary<(int, int), Cell> cells = [];
    private readonly TimeSpan staleAfter;
    private readonly TimeSpan forget;
    private readonly double cellSize;      // 归一化坐标网格大小
    private readonly double similarity;    // 相似度阈值（0~1，越大越宽松）

    public StaleTextDetector(
        TimeSpan? staleAfter = null,
        TimeSpan? forget = null,
        double cellSize = 0.04,
        double similarity = 0.25)
    {
        this.staleAfter = staleAfter ?? TimeSpan.FromSeconds(8);
        this.forget = forget ?? TimeSpan.FromSeconds(20);
        this.cellSize = cellSize;
        this.similarity = similarity;
    }

    public IReadOnlyList<TextRect> Filter(
        IReadOnlyList<TextRect> texts,
        double imageWidth,
        double imageHeight,
        DateTimeOffset now)
    {
        if (imageWidth <= 0 || imageHeight <= 0)
        {
            // Without a positive size the coordinates cannot be normalized, so everything passes
            // and no state changes.
            return texts;
        }

        // 清理过期记录
        foreach (var key in cells.Where(kv => now - kv.Value.LastSeen > forget).Select(kv => kv.Key).ToArray())
        {
            cells.Remove(key);
        }

        var result = new List<TextRect>(texts.Count);
        foreach (var t in texts)
        {
            // Blank text is always kept and never tracked.
            var content = (t.SourceText ?? string.Empty).Trim();
            if (content.Length == 0)
            {
                result.Add(t);
                continue;
            }

            var key = CellKey(t, imageWidth, imageHeight);
            if (cells.TryGetValue(key, out var cell))
            {
                if (IsSimilar(cell.Content, content))
                {
                    cell.LastSeen = now;
                    // LastSeen still updates while the text is dropped, which keeps the cell
                    // alive. With the 8 s default, text first seen at 0 s passes at 7 s and is
                    // dropped from 8 s on.
                    if (now - cell.FirstSeen >= staleAfter)
                    {
                        continue; // 帮助文字，丢弃
                    }
                }
                else
                {
                    // 内容变化 → 视为新字幕，重置
                    cell.Content = content;
                    cell.FirstSeen = now;
                    cell.LastSeen = now;
                }
            }
            else
            {
                cells[key] = new Cell { Content = content, FirstSeen = now, LastSeen = now };
            }

            result.Add(t);
        }

        return result;
    }

    private (int, int) CellKey(TextRect t, double width, double height)
    {
        // 以文字框中心点定位网格
        double cx = (t.X + t.Width / 2d) / width;
        double cy = (t.Y + t.Height / 2d) / height;
        // For example, a center at 0.5, 0.9 with cellSize 0.04 lands in cell (12, 22).
        return ((int)Math.Floor(cx / cellSize), (int)Math.Floor(cy / cellSize));
    }

    private bool IsSimilar(string a, string b)
    {
        if (string.Equals(a, b, StringComparison.Ordinal))
        {
            return true;
        }

        var maxLen = Math.Max(a.Length, b.Length);
        if (maxLen == 0)
        {
            return true;
        }

        // 长度差距过大直接视为不同内容
        if (Math.Abs(a.Length - b.Length) > maxLen * similarity)
        {
            return false;
        }

        // Edit distance is never below the length gap, so the check above only skips cases that
        // would fail anyway. For example, lengths 10 and 12 at 0.25 allow up to 3 edits.
        var distance = LevenshteinDistance(a, b);
        return (double)distance / maxLen <= similarity;
    }

    private static int LevenshteinDistance(string a, string b)
    {
        int n = a.Length;
        int m = b.Length;
        if (n == 0)
        {
            return m;
        }

        if (m == 0)
        {
            return n;
        }

        // Two rolling rows keep memory proportional to the length of b.
        var prev = new int[m + 1];
        var curr = new int[m + 1];
        for (int j = 0; j <= m; j++)
        {
            prev[j] = j;
        }

        for (int i = 1; i <= n; i++)
        {
            curr[0] = i;
            for (int j = 1; j <= m; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }

            (prev, curr) = (curr, prev);
        }

        // After the last swap, the final computed row sits in prev.
        return prev[m];
    }
}
