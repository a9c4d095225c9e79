/*
 * Reduces OCR text boxes to what a fast scene translation should show. In Video mode it keeps
 * plausible boxes, prefers light-on-dark subtitle-looking ones, groups them into line clusters,
 * scores each cluster by position, width and font, and returns only the best one as a single
 * merged box widened for overlay. In Game mode it drops long-number ID strings, buckets boxes by
 * the configured scene areas, clusters each bucket and returns one merged box per cluster with
 * median font and colors. Both modes share the greedy clustering and the merge, which expect boxes
 * in reading order.
 */
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using TransLens;

namespace TransLens.Modules.Translate;

internal sealed class SceneTextComposer
{
    /// <summary>
    /// Cap on normalized characters, checked both per box in IsReasonableVideoText and per merged
    /// cluster in ScoreVideoCluster.
    /// </summary>
    private const int MaxVideoClusterChars = 180;

    public IReadOnlyList<TextRect> Compose(
        IReadOnlyList<TextRect> texts,
        FilterContext context,
        CustomTranslationParam options)
    {
        // Empty input, or a scene that is not fast, returns the same list instance unchanged.
        if (texts.Count == 0 || !options.IsFastScene)
        {
            return texts;
        }

        return options.SceneMode switch
        {
            TranslationScenario.Video => ComposeVideo(texts, context),
            TranslationScenario.Game => ComposeGame(texts, context, options),
            _ => texts
        };
    }

    private static IReadOnlyList<TextRect> ComposeVideo(IReadOnlyList<TextRect> texts, FilterContext context)
    {
        var filtered = texts.Where(IsReasonableVideoText).ToArray();
        if (filtered.Length == 0)
        {
            return Array.Empty<TextRect>();
        }

        // The subtitle test is a preference, not a requirement: if no box looks like a subtitle,
        // every plausible box still competes.
        var subtitleLike = filtered.Where(IsLikelyNativeSubtitle).ToArray();
        if (subtitleLike.Length > 0)
        {
            filtered = subtitleLike;
        }

        // Scores can be negative; the highest still wins, and because OrderByDescending is stable,
        // ties go to the earlier cluster in reading order.
        var best = BuildLineClusters(filtered)
            .Select(cluster => new { Cluster = cluster, Score = ScoreVideoCluster(cluster, context) })
            .OrderByDescending(item => item.Score)
            .FirstOrDefault();

        if (best is null)
        {
            return Array.Empty<TextRect>();
        }

        var merged = ConstrainVideoOverlay(MergeTextRects(best.Cluster), context);
        return string.IsNullOrWhiteSpace(merged.SourceText) ? [] : [merged];
    }

    private static IReadOnlyList<TextRect> ComposeGame(
        IReadOnlyList<TextRect> texts,
        FilterContext context,
        CustomTranslationParam options)
    {
        // Filtering before grouping keeps dynamic IDs from joining a cluster and stretching its
        // bounds.
        var stableTexts = texts
            .Where(text => !IsDynamicGameIdentifier(text.SourceText))
            .ToArray();
        var groups = GroupBySceneArea(stableTexts, context, options.GetActiveAreas());
        var result = new List<TextRect>(groups.Count);

        // Keys are area indexes in configured order; boxes outside every area share the key
        // areas.Count, so their clusters come last.
        foreach (var group in groups.OrderBy(static pair => pair.Key).Select(static pair => pair.Value))
        {
            foreach (var cluster in BuildLineClusters(group))
            {
                var merged = MergeGameTextRects(cluster);
                if (!string.IsNullOrWhiteSpace(merged.SourceText))
                {
                    result.Add(merged);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The ID test is a substring match on upper-cased text, so "player id 1234567" is dropped,
    /// while "Score 12345" is kept because it has no keyword.
    /// </summary>
    private static bool IsDynamicGameIdentifier(string? source)
    {
        var normalized = TranslationTextNormalizer.NormalizeSource(source).ToUpperInvariant();
        if (!Regex.IsMatch(normalized, @"\d{5,}", RegexOptions.CultureInvariant))
        {
            return false;
        }

        return normalized.Contains("ID", StringComparison.Ordinal)
            || normalized.Contains("PLAYER", StringComparison.Ordinal)
            || normalized.Contains("プレイヤー", StringComparison.Ordinal)
            || normalized.Contains("玩家", StringComparison.Ordinal)
            || normalized.Contains("编号", StringComparison.Ordinal)
            || normalized.Contains("番号", StringComparison.Ordinal);
    }

    private static TextRect MergeGameTextRects(IReadOnlyList<TextRect> rects)
    {
        var merged = MergeTextRects(rects);
        if (merged == TextRect.Empty)
        {
            return merged;
        }

        var sizes = rects
            .Where(text => !string.IsNullOrWhiteSpace(text.SourceText))
            .Select(text => text.FontSize)
            .Order()
            .ToArray();
        if (sizes.Length == 0)
        {
            return merged;
        }

        // Median example: sizes 12, 14, 20, 30 give (14 + 20) / 2 = 17; sizes 12, 14, 20 give 14.
        // This median replaces the maximum font size that MergeTextRects sets.
        var middle = sizes.Length / 2;
        var medianFontSize = sizes.Length % 2 == 0
            ? (sizes[middle - 1] + sizes[middle]) / 2.0
            : sizes[middle];
        // Colors come from the box whose font is nearest the median, with ties going to the
        // earliest box in the cluster.
        var representative = rects
            .OrderBy(text => Math.Abs(text.FontSize - medianFontSize))
            .First();

        return merged with
        {
            FontSize = medianFontSize,
            Foreground = representative.Foreground,
            Background = representative.Background
        };
    }

    /// <summary>
    /// A box must have 2 to 180 normalized characters, must not be mixed-script noise, must be at
    /// least 20 by 8 with font 8 or more, and must contain a letter or digit.
    /// </summary>
    private static bool IsReasonableVideoText(TextRect text)
    {
        var source = TranslationTextNormalizer.NormalizeSource(text.SourceText);
        if (source.Length < 2 || source.Length > MaxVideoClusterChars)
        {
            return false;
        }

        if (LooksLikeWrongLanguageUiNoise(source))
        {
            return false;
        }

        if (text.Width < 20 || text.Height < 8 || text.FontSize < 8)
        {
            return false;
        }

        return source.Any(char.IsLetterOrDigit);
    }

    /// <summary>
    /// Uses Rec. 709 luma on 0–255 channels, so white text on a black or dark background passes.
    /// </summary>
    private static bool IsLikelyNativeSubtitle(TextRect text)
    {
        var background = Luminance(text.Background);
        var foreground = Luminance(text.Foreground);
        return background < 130 && foreground > 120;
    }

    /// <summary>
    /// Greedy: each box in Y-then-X order is tested only against the last cluster; a box that fails
    /// starts a new cluster, and earlier clusters are never revisited.
    /// </summary>
    private static List<List<TextRect>> BuildLineClusters(IReadOnlyList<TextRect> texts)
    {
        var clusters = new List<List<TextRect>>();
        foreach (var text in texts.OrderBy(t => t.Y).ThenBy(t => t.X))
        {
            var cluster = clusters.Count == 0 ? null : clusters[^1];
            if (cluster is null || !CanJoinCluster(cluster, text))
            {
                clusters.Add([text]);
                continue;
            }

            cluster.Add(text);
        }

        return clusters;
    }

    private static bool CanJoinCluster(IReadOnlyList<TextRect> cluster, TextRect text)
    {
        var clusterBottom = cluster.Max(t => t.Y + t.Height);
        var tallestHeight = Math.Max(cluster.Max(t => t.Height), text.Height);
        // The allowed gap is 0.55 times the tallest height, clamped to 12–44. A tallest height of
        // 30 gives 16.5, 10 gives 12, and 100 gives 44.
        var maxLineGap = Math.Max(12, Math.Min(44, tallestHeight * 0.55));
        var verticalClose = text.Y <= clusterBottom + maxLineGap;
        if (!verticalClose)
        {
            return false;
        }

        return HasHorizontalAffinity(cluster, text);
    }

    private static bool HasHorizontalAffinity(IReadOnlyList<TextRect> cluster, TextRect text)
    {
        var left = cluster.Min(t => t.X);
        var right = cluster.Max(t => t.X + t.Width);
        var clusterWidth = Math.Max(1, right - left);
        var textLeft = text.X;
        var textRight = text.X + text.Width;
        var textWidth = Math.Max(1, text.Width);
        var overlap = Math.Min(right, textRight) - Math.Max(left, textLeft);
        // Overlap must be at least 20% of the narrower width. For a cluster spanning 0–200 and
        // text spanning 150–250, the overlap is 50, which meets the limit of 20, so the text
        // joins.
        if (overlap >= Math.Min(clusterWidth, textWidth) * 0.20)
        {
            return true;
        }

        var clusterCenter = (left + right) / 2.0;
        var textCenter = (textLeft + textRight) / 2.0;
        var centerDelta = Math.Abs(clusterCenter - textCenter);
        // Fallback for centered lines: a cluster center of 100 and a text center of 170 differ by
        // 70, which is within max(80, 0.35 × 200), so the text joins.
        return centerDelta <= Math.Max(80, Math.Max(clusterWidth, textWidth) * 0.35);
    }

    private static TextRect ConstrainVideoOverlay(TextRect text, FilterContext context)
    {
        if (context.ImageSize.Width <= 0 || text.Width <= 0)
        {
            return text;
        }

        // The width runs to the right image edge less a 12 px margin, capped at 72% of the image,
        // and never below the box width. With an image width of 1000, X of 400 and width of 200,
        // the result is min(588, 720) = 588.
        var availableWidth = Math.Max(text.Width, context.ImageSize.Width - Math.Max(0, text.X) - 12);
        var maxReasonableWidth = Math.Max(text.Width, context.ImageSize.Width * 0.72);
        var targetWidth = Math.Min(availableWidth, maxReasonableWidth);
        return text with
        {
            MultiLine = true,
            MaxWidth = Math.Max(1, targetWidth)
        };
    }

    /// <summary>
    /// Rewards width up to 0.8 of the image, up to three subtitle-like boxes and boxes in general,
    /// and fonts up to 48. Penalizes distance from 74% of the height, falls off steeply below 84%,
    /// and penalizes more than three boxes, tall clusters, huge fonts and digit-heavy text. A
    /// center at 0.90 loses 0.16 × 260 + 0.06 × 650 = 80.6.
    /// </summary>
    private static double ScoreVideoCluster(IReadOnlyList<TextRect> cluster, FilterContext context)
    {
        var merged = MergeTextRects(cluster);
        var source = TranslationTextNormalizer.NormalizeSource(merged.SourceText);
        if (source.Length == 0 || source.Length > MaxVideoClusterChars)
        {
            return 0;
        }

        var imageHeight = context.ImageSize.Height;
        // Without an image height the cluster is treated as mid-screen (0.5).
        var verticalRatio = imageHeight > 0 ? (merged.Y + merged.Height / 2.0) / imageHeight : 0.5;
        var widthRatio = context.ImageSize.Width > 0 ? merged.Width / context.ImageSize.Width : 0;
        var heightRatio = imageHeight > 0 ? merged.Height / imageHeight : 0;
        var fontRatio = imageHeight > 0 ? merged.FontSize / imageHeight : 0;
        var nativeSubtitleCount = cluster.Count(IsLikelyNativeSubtitle);

        double score = 0;
        score += Math.Clamp(widthRatio, 0, 0.8) * 28;
        score += Math.Min(nativeSubtitleCount, 3) * 35;
        score += Math.Min(cluster.Count, 3) * 10;
        score += Math.Min(merged.FontSize, 48) * 0.5;
        score -= Math.Abs(verticalRatio - 0.74) * 260;
        if (verticalRatio > 0.84)
        {
            score -= (verticalRatio - 0.84) * 650;
        }

        if (cluster.Count > 3)
        {
            score -= (cluster.Count - 3) * 30;
        }

        if (heightRatio > 0.18)
        {
            score -= 100 + (heightRatio - 0.18) * 350;
        }

        if (fontRatio > 0.07)
        {
            score -= (fontRatio - 0.07) * 1200;
        }

        // "Episode 12345" has 13 characters, so its limit is max(4, 4) = 4; five digits exceed
        // that and cost 40.
        if (source.Count(char.IsDigit) > Math.Max(4, source.Length / 3))
        {
            score -= 40;
        }

        return score;
    }

    private static Dictionary<int, List<TextRect>> GroupBySceneArea(
        IReadOnlyList<TextRect> texts,
        FilterContext context,
        IReadOnlyList<SceneTranslationArea> areas)
    {
        // With no areas or no known image size, every box lands in one group under key 0.
        if (areas.Count == 0 || context.ImageSize.Width <= 0 || context.ImageSize.Height <= 0)
        {
            return new Dictionary<int, List<TextRect>> { [0] = texts.ToList() };
        }

        var result = new Dictionary<int, List<TextRect>>();
        foreach (var text in texts)
        {
            var index = FindAreaIndex(text, context, areas);
            if (!result.TryGetValue(index, out var list))
            {
                list = [];
                result[index] = list;
            }

            list.Add(text);
        }

        return result;
    }

    /// <summary>
    /// Areas are fractions of the image after Clamp, and a box belongs to the first area containing
    /// its center, with edges inclusive. A box in no area gets areas.Count.
    /// </summary>
    private static int FindAreaIndex(TextRect text, FilterContext context, IReadOnlyList<SceneTranslationArea> areas)
    {
        var centerX = text.X + text.Width / 2.0;
        var centerY = text.Y + text.Height / 2.0;

        for (var i = 0; i < areas.Count; i++)
        {
            var area = areas[i].Clamp();
            var left = area.X * context.ImageSize.Width;
            var top = area.Y * context.ImageSize.Height;
            var right = left + area.Width * context.ImageSize.Width;
            var bottom = top + area.Height * context.ImageSize.Height;
            if (centerX >= left && centerX <= right && centerY >= top && centerY <= bottom)
            {
                return i;
            }
        }

        return areas.Count;
    }

    /// <summary>
    /// Whitespace-only boxes are ignored. Bounds are the union, the font is the largest, and the
    /// other properties, such as colors, are copied from the topmost-leftmost box. The result is
    /// TextRect.Empty when nothing remains.
    /// </summary>
    private static TextRect MergeTextRects(IReadOnlyList<TextRect> rects)
    {
        var ordered = rects
            .Where(t => !string.IsNullOrWhiteSpace(t.SourceText))
            .OrderBy(t => t.Y)
            .ThenBy(t => t.X)
            .ToArray();
        if (ordered.Length == 0)
        {
            return TextRect.Empty;
        }

        var mergedSource = JoinSourceLines(ordered.Select(t => t.SourceText));
        var minX = ordered.Min(t => t.X);
        var minY = ordered.Min(t => t.Y);
        var maxX = ordered.Max(t => t.X + t.Width);
        var maxY = ordered.Max(t => t.Y + t.Height);
        var first = ordered[0];
        return first with
        {
            SourceText = mergedSource,
            X = minX,
            Y = minY,
            Width = Math.Max(1, maxX - minX),
            Height = Math.Max(1, maxY - minY),
            FontSize = ordered.Max(t => t.FontSize),
            MultiLine = ordered.Length > 1 || mergedSource.Contains('\n'),
            MaxWidth = Math.Max(1, maxX - minX)
        };
    }

    /// <summary>
    /// Each line is normalized and empty ones are skipped. Lines are joined with a space, except
    /// that a trailing hyphen is removed and the next line is attached directly.
    /// </summary>
    private static string JoinSourceLines(IEnumerable<string> lines)
    {
        var builder = new StringBuilder();
        foreach (var normalized in lines.Select(TranslationTextNormalizer.NormalizeSource).Where(static s => s.Length > 0))
        {
            if (builder.Length == 0)
            {
                builder.Append(normalized);
                continue;
            }

            // OCR line wrapping: keep hyphen join tight ("Light-" + "ing" → "Lighting").
            if (builder[^1] == '-')
            {
                builder.Length--;
                builder.Append(normalized);
            }
            else
            {
                builder.Append(' ').Append(normalized);
            }
        }

        return TranslationTextNormalizer.NormalizeSource(builder.ToString());
    }

    /// <summary>
    /// Any CJK character together with any ASCII letter counts as noise, as in "设置 Settings". Pure
    /// CJK counts only with four or more CJK characters plus a digit, so "第1集" is kept.
    /// </summary>
    private static bool LooksLikeWrongLanguageUiNoise(string source)
    {
        var cjk = source.Count(IsCjk);
        if (cjk == 0)
        {
            return false;
        }

        if (source.Count(IsLatinLetter) > 0)
        {
            return true;
        }

        return cjk >= 4 && source.Any(char.IsDigit);
    }

    private static bool IsCjk(char ch)
    {
        // Covers only the CJK Unified Ideographs block; kana and Hangul do not count.
        return ch >= 0x4E00 && ch <= 0x9FFF;
    }

    private static bool IsLatinLetter(char ch)
    {
        return ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
    }

    private static double Luminance(Color color)
    {
        return 0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B;
    }
}
