/*
 * Fits one translated string into one display slot. It tries font scales from 1.0 down to 0.75 in
 * 0.05 steps and, at each scale, line counts from one up to as many lines as fit, with at most 32.
 * The first layout whose joined text fits the slot's inner area wins. The inner area is the slot
 * size minus 8 in each dimension.
 */
using System.Windows;
using TransLens.Modules.Reflow;

namespace TransLens.Modules.Main;

internal static class NormalPageScalarDisplayComposer
{
    /// <summary>
    /// Taken off both width and height; for example, a 100×40 slot leaves 92×32 for text.
    /// </summary>
    private const double DisplayChrome = 8d;
    private const double MinimumFontScale = 0.75d;
    private const double FontScaleStep = 0.05d;
    private const int MaximumLineCount = 32;
    private static readonly ReflowOptions FixedFontOptions = new(1, FontScaleStep, 1, 0);

    public static bool TryCompose(NormalPageDisplaySlot slot, string text, IReflowTextMeasurer measurer,
        out TextRect? displayText)
    {
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(measurer);
        displayText = null;
        var width = slot.Width - DisplayChrome;
        var height = slot.Height - DisplayChrome;
        var originalFontSize = slot.FontSize;
        if (string.IsNullOrWhiteSpace(text) || !HasValidGeometry(slot) ||
            !double.IsFinite(originalFontSize) || originalFontSize <= 0 ||
            width <= 0 || height <= 0) return false;

        var lowestScale = MinimumFontScale;
        var steps = (int)Math.Ceiling((1d - lowestScale) / FontScaleStep);
        // The loop is inclusive, so step 0 tries the original font size before any reduction.
        for (var step = 0; step <= steps; step++)
        {
            // Repeated subtraction may not land exactly on 0.75, so the
            // terminal candidate uses the minimum scale explicitly.
            var scale = step == steps
                ? lowestScale
                : Math.Max(lowestScale, 1d - step * FontScaleStep);
            var fontSize = originalFontSize * scale;
            // One line of "M" sets the line height at this font size. A non-finite or non-positive
            // measurement aborts the whole attempt instead of trying a smaller size.
            var lineHeight = measurer.MeasureHeight("M", fontSize, width);
            if (!double.IsFinite(lineHeight) || lineHeight <= 0) return false;
            // The small tolerance keeps exact fits whole: a height of 32 with a line height of 16
            // should give 2 rows, not 1. If not even one row fits, a smaller font is tried.
            var rows = Math.Floor(height / lineHeight + 0.000000001d);
            if (!double.IsFinite(rows) || rows < 1) continue;
            var maximumLines = Math.Min(MaximumLineCount, (int)rows);
            // Fewer lines are tried first, and every line is given the full inner width.
            for (var lineCount = 1; lineCount <= maximumLines; lineCount++)
            {
                var plan = LineReflowComposer.Compose(text,
                    Enumerable.Repeat(width, lineCount).ToArray(), fontSize, measurer, FixedFontOptions);
                if (plan.Outcome == ReflowOutcome.FallbackWholeBox) continue;
                // Mask lines are dropped and only real text lines are joined with explicit
                // newlines.
                var lines = plan.Lines.Where(line => !line.IsMask).Select(line => line.Text).ToArray();
                if (lines.Length == 0) continue;
                var composed = string.Join("\n", lines);
                var measuredHeight = measurer.MeasureHeight(composed, fontSize, width);
                // The joined text is measured again and must fit the inner height within the same
                // tolerance.
                if (!double.IsFinite(measuredHeight) || measuredHeight < 0 ||
                    measuredHeight > height + 0.000000001d) continue;
                // The result keeps the slot's layout but uses the chosen font size, and MultiLine
                // is set false because the line breaks are already in the text.
                displayText = slot.CreateTextRect(composed) with { FontSize = fontSize, MultiLine = false };
                return true;
            }
        }
        // Nothing fit even at the minimum scale, so displayText stays null.
        return false;
    }

    private static bool HasValidGeometry(NormalPageDisplaySlot slot)
        => double.IsFinite(slot.X) && double.IsFinite(slot.Y) && double.IsFinite(slot.Width) &&
            double.IsFinite(slot.Height) && double.IsFinite(slot.FontSize) &&
            double.IsFinite(slot.Angle) && slot.Width > 0 &&
            slot.Height > 0 && slot.FontSize > 0;
}
