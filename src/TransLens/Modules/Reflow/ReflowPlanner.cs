/*
 * Declares the measuring contract and the option and result records for fitting translated text
 * into a width. The default height estimate splits the text into hard lines, counts how many
 * wrapped lines each needs from its measured width, and multiplies by the font size. ReflowOptions
 * bounds the font shrink loop and the last-line stretch, and Validate rejects values that would
 * stop that loop from ending.
 */
namespace TransLens.Modules.Reflow;

public interface IReflowTextMeasurer
{
    double MeasureWidth(string text, double fontSize);
    /// <summary>
    /// Returns NaN, not an exception, for null text, a non-finite or non-positive size or width, or
    /// a bad measured width. Only CRLF is normalised, so a lone carriage return stays inside a
    /// line. Each hard line counts ceil(width / maxWidth) lines, at least one, so empty lines still
    /// take space. For example, width 250, maxWidth 100 and fontSize 20 gives 3 lines, which is 60.
    /// </summary>
    double MeasureHeight(string text, double fontSize, double maxWidth)
    {
        if (text == null ||
            !double.IsFinite(fontSize) ||
            fontSize <= 0 ||
            !double.IsFinite(maxWidth) ||
            maxWidth <= 0)
        {
            return double.NaN;
        }

        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        var lines = normalized.Split('\n');
        double height = 0;
        foreach (var line in lines)
        {
            var width = MeasureWidth(line, fontSize);
            if (!double.IsFinite(width) || width < 0)
            {
                return double.NaN;
            }

            height += Math.Max(1, Math.Ceiling(width / maxWidth));
        }

        return height * fontSize;
    }
}

public sealed record ReflowLine(string Text, bool IsMask);

public sealed record ReflowPlan(
    ReflowOutcome Outcome,
    IReadOnlyList<ReflowLine> Lines,
    double FontScale,
    bool LastLineExtended,
    double LastLineWidthFactor);

public sealed record ReflowOptions(
    double MinFontScale = 0.75,
    double FontScaleStep = 0.05,
    double LastLineExtendFactor = 1.30,
    int OrphanMaxChars = 2)
{
    public static ReflowOptions Default { get; } = new();

    internal void Validate()
    {
        // Comparisons with NaN are false, so the IsFinite checks are what reject NaN.
        if (FontScaleStep <= 0 || !double.IsFinite(FontScaleStep))
        {
            throw new ArgumentOutOfRangeException(
                nameof(FontScaleStep), FontScaleStep, "字号步长必须为正有限值,否则降级循环无法终止。");
        }

        if (MinFontScale <= 0 || MinFontScale > 1 || !double.IsFinite(MinFontScale))
        {
            throw new ArgumentOutOfRangeException(
                nameof(MinFontScale), MinFontScale, "字号下限必须在 (0,1] 内。");
        }

        // The small tolerance lets a computed value just above 1.30 still pass.
        if (LastLineExtendFactor < 1.0 || LastLineExtendFactor > 1.30 + 1e-9 ||
            !double.IsFinite(LastLineExtendFactor))
        {
            throw new ArgumentOutOfRangeException(
                nameof(LastLineExtendFactor), LastLineExtendFactor, "末行扩展倍率必须在 1.00~1.30 之间。");
        }

        if (OrphanMaxChars < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(OrphanMaxChars), OrphanMaxChars, "孤行阈值必须 ≥ 0。");
        }
    }
}
