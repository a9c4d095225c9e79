/*
 * Widens each recognized text block so it may grow rightward, up to the nearest other block on the
 * same line or to the image's right edge. Before translation the whole stream is buffered, because
 * every block is compared against all the others. After translation the texts pass through
 * unchanged. WordRect is one recognized word, the input of OcrTextMerger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TransLens.Modules.Ocr;

public class OcrCommonFilter : IFilterModule
{
    public double Priority => FilterPriority.OcrCommonFilter;

    public async IAsyncEnumerable<TextRect> ExecutePreTranslate(IAsyncEnumerable<TextRect> texts, FilterContext context)
    {
        // Buffering into an array lets each block find its neighbours by index and skip itself;
        // the comparison is quadratic in the block count.
        var textArray = await texts.ToArrayAsync().ConfigureAwait(false);

        // 判断同一行(上下位置接近)的两个单词，最大宽度取 原宽度和最近可用距离 的最大值
        for (var i = 0; i < textArray.Length; i++)
        {
            var r = textArray[i].GetRotatedBoundingBox();

            // A neighbour counts only when its vertical span strictly overlaps r and it begins
            // right of r's right edge; for example, r at X=100 with Width=50 and nearest neighbour
            // Left=230 gives 230, and with no neighbour the image width is used.
            var minLeft = (from other in textArray.Select(other => other.GetRotatedBoundingBox())
                              .Where((other, idx) => idx != i)
                              .Where(other => other.Top < r.Bottom && other.Bottom > r.Top && other.Left > r.Right)
                           select other.Left)
                    .DefaultIfEmpty(context.ImageSize.Width)
                    .Min();

            // Math.Max keeps the original width whenever the free distance is smaller, for example
            // when a block already reaches past the image edge.
            yield return textArray[i] with
            {
                MaxWidth = Math.Max(r.Width, minLeft - r.X)
            };
        }
    }
    public IAsyncEnumerable<TextRect> ExecutePostTranslate(IAsyncEnumerable<TextRect> texts, FilterContext context) => texts;

}
/// <summary>
/// Right and Bottom are derived as X plus Width and Y plus Height. Line numbers the OCR line that
/// holds the word.
/// </summary>
record WordRect(string Text, double X, double Y, double Width, double Height, int Line = 0)
{
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
}
