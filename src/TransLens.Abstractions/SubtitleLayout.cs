/*
 * Maps one recognized text string back to the geometric sub-lines it was joined from. Each
 * OcrLayoutLine carries a line's bounds, font size, angle and the slice of the parent string it
 * covers. OcrTextLayoutPlan checks the whole set once, when it is constructed, and then exposes
 * the lines read-only.
 */
using System.Collections.Generic;

namespace TransLens;

/// <summary>
/// 建模 OCR 先前将分离子行合并的原因。
/// </summary>
/// <param name="TextStart">零基拼接文本位置。</param>
/// <param name="TextLength">拼接文本中此行的长度。</param>
public readonly record struct OcrLayoutLine(
    RectInfo Bounds,
    double FontSize,
    double Angle,
    int TextStart,
    int TextLength);

/// <summary>
/// 覆盖层子行分割精确进度。
/// </summary>
public sealed class OcrTextLayoutPlan
{
    /// <summary>
    /// 创建从拼接宿主序列映射回几何子行的布局计划。
    /// </summary>
    public OcrTextLayoutPlan(string sourceText, IEnumerable<OcrLayoutLine> lines)
    {
        ArgumentNullException.ThrowIfNull(sourceText);
        ArgumentNullException.ThrowIfNull(lines);

        // The input is enumerated only once, so the checks below and the stored Lines see the same
        // items.
        var ownedLines = lines.ToArray();
        if (ownedLines.Length == 0)
        {
            throw new ArgumentException("布局计划必须至少包含一个子行。", nameof(lines));
        }

        int nextStart = 0;
        foreach (var line in ownedLines)
        {
            if (!double.IsFinite(line.Bounds.X)
                || !double.IsFinite(line.Bounds.Y)
                || !double.IsFinite(line.Bounds.Width)
                || !double.IsFinite(line.Bounds.Height)
                || line.Bounds.Width <= 0
                || line.Bounds.Height <= 0
                || !double.IsFinite(line.FontSize)
                || line.FontSize <= 0
                || !double.IsFinite(line.Angle))
            {
                throw new ArgumentException("布局行必须包含有限且有效的几何数据。", nameof(lines));
            }

            // Spans must be in text order, must not overlap, may leave gaps, and must fit inside
            // the string. Comparing against Length − TextLength avoids overflowing TextStart +
            // TextLength. Example with a 10-character text: (0,4) then (4,3) passes, but a
            // following (6,2) fails because it starts before 7.
            if (line.TextStart < nextStart
                || line.TextLength <= 0
                || line.TextStart > sourceText.Length - line.TextLength)
            {
                throw new ArgumentException("布局行的文本区间必须有序、非重叠并位于父文本内。", nameof(lines));
            }

            nextStart = line.TextStart + line.TextLength;
        }

        SourceText = sourceText;
        // Wrapping the private array keeps callers from altering the validated lines.
        Lines = Array.AsReadOnly(ownedLines);
    }

    /// <summary>
    /// 生成精确布局边界的父级识别文本。
    /// </summary>
    public string SourceText { get; }

    /// <summary>
    /// 宿主序列和文本中的连续几何子行间距。
    /// </summary>
    public IReadOnlyList<OcrLayoutLine> Lines { get; }
}
