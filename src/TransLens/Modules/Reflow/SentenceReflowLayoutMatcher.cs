/*
 * Binds OCR recognition items that carry a layout of two or more lines to the current parent rects
 * that show them. Each recognized display rect must match exactly one current rect. A match needs
 * equal source text, no translation yet, valid geometry and agreement within 0.01 on X, Y, Width,
 * Height and Angle. Rects taken by an earlier item are not offered to later ones, so item order
 * decides which item wins a rect. Items with any unmatched or ambiguous row are skipped.
 */
using TransLens;

namespace TransLens.Modules.Reflow;

internal static class SentenceReflowLayoutMatcher
{
    /// <summary>
    /// Absolute tolerance applied separately to each position, size and angle value.
    /// </summary>
    private const double GeometryTolerance = 0.01;

    public static IReadOnlyList<SentenceReflowLayoutBinding> Match(
        OcrRecognitionBatch recognitionBatch,
        IReadOnlyList<TextRect> currentParents)
    {
        ArgumentNullException.ThrowIfNull(recognitionBatch);
        ArgumentNullException.ThrowIfNull(currentParents);

        // Shared across items, so one current rect is bound to at most one item.
        bool[] used = new bool[currentParents.Count];
        List<SentenceReflowLayoutBinding> bindings = [];
        foreach (OcrRecognitionItem item in recognitionBatch.Items)
        {
            OcrTextLayoutPlan? layoutPlan = item.LayoutPlan;
            if (layoutPlan is null || layoutPlan.Lines.Count < 2)
                continue;

            List<int> matchedIndexes = new(item.DisplayTextRects.Count);
            List<TextRect> displayParents = new(item.DisplayTextRects.Count);
            bool allMatch = true;
            foreach (TextRect recognizedDisplayRect in item.DisplayTextRects)
            {
                int matchedIndex = -1;
                // Skips rects already taken by earlier items or by earlier rows of this item.
                // Finding a second candidate resets the index to -1, so an ambiguous row counts as
                // unmatched and fails the item.
                for (int i = 0; i < currentParents.Count; i++)
                {
                    if (used[i] || matchedIndexes.Contains(i))
                        continue;
                    if (!Matches(recognizedDisplayRect, currentParents[i]))
                        continue;
                    if (matchedIndex >= 0)
                    {
                        matchedIndex = -1;
                        break;
                    }
                    matchedIndex = i;
                }

                if (matchedIndex < 0)
                {
                    allMatch = false;
                    break;
                }
                matchedIndexes.Add(matchedIndex);
                displayParents.Add(currentParents[matchedIndex]);
            }

            // Rects are marked used only after every row of the item matched, so a partial match
            // takes nothing from later items.
            if (!allMatch || displayParents.Count == 0)
                continue;
            foreach (int index in matchedIndexes)
                used[index] = true;

            // A single matched rect that equals the recognized rect is used as
            // the Parent. Otherwise the recognized rect is copied and inherits
            // colors and context from the first matched current rect.
            TextRect displayParent;
            if (displayParents.Count == 1 && Matches(item.TextRect, displayParents[0]))
            {
                displayParent = displayParents[0];
            }
            else
            {
                // The empty with-expression makes a shallow copy, so setting colors and context
                // below leaves item.TextRect unchanged.
                displayParent = item.TextRect with
                {
                };
                displayParent.Foreground = displayParents[0].Foreground;
                displayParent.Background = displayParents[0].Background;
                displayParent.Context = displayParents[0].Context;
            }

            bindings.Add(new SentenceReflowLayoutBinding(
                displayParent,
                layoutPlan,
                Array.AsReadOnly(displayParents.ToArray())));
        }
        return bindings.AsReadOnly();
    }

    /// <summary>
    /// Not symmetric: only the current rect must be untranslated, so rects that already have a
    /// translation are never bound again.
    /// </summary>
    private static bool Matches(TextRect recognized, TextRect current)
    {
        return string.Equals(
                recognized.SourceText, current.SourceText,
                StringComparison.Ordinal)
            && current.TranslatedText is null
            && IsValidGeometry(recognized)
            && IsValidGeometry(current)
            && NearlyEqual(recognized.X, current.X)
            && NearlyEqual(recognized.Y, current.Y)
            && NearlyEqual(recognized.Width, current.Width)
            && NearlyEqual(recognized.Height, current.Height)
            && NearlyEqual(recognized.Angle, current.Angle);
    }

    /// <summary>
    /// Rejects NaN or infinite values and non-positive width or height before any tolerance
    /// comparison.
    /// </summary>
    private static bool IsValidGeometry(TextRect rect)
    {
        return double.IsFinite(rect.X)
            && double.IsFinite(rect.Y)
            && double.IsFinite(rect.Width)
            && double.IsFinite(rect.Height)
            && double.IsFinite(rect.Angle)
            && rect.Width > 0
            && rect.Height > 0;
    }

    private static bool NearlyEqual(double left, double right) =>
        Math.Abs(left - right) <= GeometryTolerance;
}
