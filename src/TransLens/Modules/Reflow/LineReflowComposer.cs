using System.Globalization;
using System.Text;

namespace TransLens.Modules.Reflow;

/// <summary>
/// Deterministic composer: tokenize → bounded scale candidates → single-pass greedy layout →
/// audit. Tries each candidate at the slot widths, then again with the last line extended.
/// </summary>
public static class LineReflowComposer
{
    private const string NoStartChars = "。，、！？；：）」』〉》”’…‥·ー%％!?,.;:)]}";
    private const string NoEndChars = "（「『〈《“‘([{";

    public static ReflowPlan Compose(
        string translated,
        IReadOnlyList<double> slotWidths,
        double fontSize,
        IReflowTextMeasurer measurer,
        ReflowOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(measurer);
        options ??= ReflowOptions.Default;
        options.Validate();

        if (string.IsNullOrWhiteSpace(translated) || slotWidths.Count == 0 ||
            !double.IsFinite(fontSize) || fontSize <= 0)
        {
            return new ReflowPlan(
                ReflowOutcome.FallbackWholeBox,
                Array.Empty<ReflowLine>(),
                1, false, 1);
        }

        foreach (var width in slotWidths)
        {
            if (!double.IsFinite(width) || width <= 0)
            {
                return new ReflowPlan(
                    ReflowOutcome.FallbackWholeBox,
                    Array.Empty<ReflowLine>(),
                    1, false, 1);
            }
        }

        var atoms = Tokenize(translated);
        // Example: MinFontScale 0.7 and FontScaleStep 0.1 give 3 steps, so the scales tried are
        // 1.0, 0.9, 0.8 and 0.7. The clamp caps the count at 40 attempts per pass however small
        // the step is.
        var steps = (int)Math.Ceiling((1.0 - options.MinFontScale) / options.FontScaleStep);
        steps = Math.Clamp(steps, 0, 40);

        // Layouts within the slot widths first; extend the last line only if nothing fits at any size.
        foreach (var extend in new[] { false, true })
        {
            var previousScale = double.NaN;
            for (var step = 0; step <= steps; step++)
            {
                // The final step is pinned to MinFontScale because the stepped value can stop
                // short of it. Example: MinFontScale 0.55, step 0.1 gives 5 steps; step 4 yields
                // 0.6, step 5 yields exactly 0.55.
                var scale = step == steps ? options.MinFontScale : Math.Max(options.MinFontScale, 1 - (step * options.FontScaleStep));
                // Max clamping can repeat the minimum scale on consecutive steps; skipping it
                // avoids laying out the same size twice.
                if (scale == previousScale) continue;
                previousScale = scale;

                var lines = TryLayout(atoms, slotWidths, fontSize * scale, measurer, options, extend);
                if (lines is not null)
                {
                    var outcome = extend
                        ? ReflowOutcome.SingleLineFallback
                        : scale < 0.999_999_999 ? ReflowOutcome.ReflowedScaled : ReflowOutcome.ReflowedAtCurrentSize;
                    return new ReflowPlan(outcome, lines, scale, extend, extend ? options.LastLineExtendFactor : 1);
                }
            }
        }

        return new ReflowPlan(
            ReflowOutcome.FallbackWholeBox,
            Array.Empty<ReflowLine>(),
            1, false, 1);
    }

    private static IReadOnlyList<ReflowLine>? TryLayout(
        IReadOnlyList<string> atoms,
        IReadOnlyList<double> slotWidths,
        double fontSize,
        IReflowTextMeasurer measurer,
        ReflowOptions options,
        bool extendLastLine)
    {
        // Try using fewer lines (down to 1); a multi-line layout whose last line is a short
        // orphan is rejected in favour of the next smaller line count.
        for (var lineCount = slotWidths.Count; lineCount >= 1; lineCount--)
        {
            var lines = FillLines(atoms, slotWidths, lineCount, fontSize, measurer, options, extendLastLine);
            if (lines is null) continue;
            var last = lines[^1];
            // Whitespace is not counted, so a last line of "ok." counts as 3 visible graphemes and
            // is an orphan when OrphanMaxChars is 3 or more. A single-line layout is never
            // rejected this way.
            if (lineCount > 1 && VisibleGraphemeCount(last) <= options.OrphanMaxChars)
            {
                continue;
            }

            // >=1 line fits. Pad unused slots with empty lines for mask cleanup.
            var result = new List<ReflowLine>(slotWidths.Count);
            foreach (var line in lines)
            {
                result.Add(new ReflowLine(line, false));
            }
            // The result always has one entry per slot; the padding entries carry true, unlike the
            // text lines.
            for (var i = lines.Count; i < slotWidths.Count; i++)
            {
                result.Add(new ReflowLine(string.Empty, true));
            }
            return result;
        }
        return null;
    }

    /// <summary>
    /// Greedy fill. Non-last lines aim for their share of the total text width (their cap scaled
    /// by total width / total cap) so the block stays balanced, but keep filling up to their cap
    /// when stopping would leave more than the remaining lines can hold. Every line is finally
    /// re-measured and rejected if it exceeds its cap.
    /// </summary>
    private static List<string>? FillLines(
        IReadOnlyList<string> atoms,
        IReadOnlyList<double> slotWidths,
        int lineCount,
        double fontSize,
        IReflowTextMeasurer measurer,
        ReflowOptions options,
        bool extendLastLine)
    {
        var widths = new double[atoms.Count];
        var total = 0.0;
        for (var i = 0; i < atoms.Count; i++)
        {
            widths[i] = measurer.MeasureWidth(atoms[i], fontSize);
            if (!double.IsFinite(widths[i]) || widths[i] < 0) return null;
            total += widths[i];
        }

        var caps = new double[lineCount];
        var totalCap = 0.0;
        for (var i = 0; i < lineCount; i++)
        {
            caps[i] = slotWidths[i] * (extendLastLine && i == lineCount - 1 ? options.LastLineExtendFactor : 1);
            totalCap += caps[i];
        }

        // Honest infeasibility: not enough total width even at this size.
        if (total > totalCap) return null;
        // This ratio is at most 1, since the check above rejects any layout where the total
        // exceeds the total cap. Example: text 300 wide over caps 200+200 gives 0.75, so each
        // non-last line aims for 150.
        var uniformScale = total / totalCap;

        var result = new List<string>(lineCount);
        var atomIndex = 0;

        // Recomputed from the start on each call, which is quadratic in atom count; it relies on
        // atomIndex only ever having moved past atoms whose widths are in the array.
        double PlacedWidth()
        {
            var sum = 0.0;
            for (var i = 0; i < atomIndex; i++) sum += widths[i];
            return sum;
        }

        for (var line = 0; line < lineCount; line++)
        {
            var builder = new StringBuilder();
            var width = 0.0;
            var target = caps[line] * uniformScale;
            var isLast = line == lineCount - 1;

            while (atomIndex < atoms.Count)
            {
                var atom = atoms[atomIndex];
                var atomWidth = widths[atomIndex];

                // Leading spaces of a fresh wrapped line.
                if (builder.Length == 0 && string.IsNullOrWhiteSpace(atom))
                {
                    atomIndex++;
                    continue;
                }

                // The line's cap is always respected.
                if (width + atomWidth > caps[line] + 0.000_000_001) break;

                // Non-last lines stop at their target width, unless that would strand the rest:
                // then keep filling up to the slot bound instead.
                if (!isLast && width >= target - 0.000_000_001 && builder.Length > 0)
                {
                    // Leading whitespace atoms that were skipped still count as placed here, so
                    // the remaining width can be a little lower than the width still to be laid
                    // out.
                    var remaining = total - PlacedWidth();
                    var restCap = 0.0;
                    for (var i = line + 1; i < lineCount; i++) restCap += caps[i];
                    if (remaining <= restCap + 0.000_000_001) break;
                }

                builder.Append(atom);
                width += atomWidth;
                atomIndex++;
            }

            // An opening bracket or quote may not end a line: move it down to the next one.
            while (builder.Length > 0 && NoEndChars.Contains(builder[^1]) && atomIndex > 0
                && atoms[atomIndex - 1].Length == 1 && builder[^1] == atoms[atomIndex - 1][0])
            {
                builder.Length -= 1;
                atomIndex--;
                width -= widths[atomIndex];
            }

            // Closing punctuation may not start a line: pull it up, or give up if it doesn't fit.
            while (atomIndex < atoms.Count && atoms[atomIndex].Length == 1
                && NoStartChars.Contains(atoms[atomIndex][0]))
            {
                var w = widths[atomIndex];
                // Pulling the mark up may exceed the cap; rather than starting the next line with
                // it, the whole line count is rejected and the caller tries another.
                if (width + w > caps[line] + 0.000_000_001) return null;
                builder.Append(atoms[atomIndex]);
                width += w;
                atomIndex++;
            }

            // Trim trailing spaces from this line.
            while (builder.Length > 0 && char.IsWhiteSpace(builder[^1]))
            {
                builder.Length -= 1;
            }

            // Zero progress: nothing could be placed on this line.
            if (builder.Length == 0 && atomIndex < atoms.Count) return null;

            result.Add(builder.ToString());
            if (atomIndex >= atoms.Count) break;
        }

        // Any remainder means the greedy couldn't place everything at this size.
        if (atomIndex < atoms.Count) return null;
        // Trailing empty lines are acceptable, just drop them.
        while (result.Count > 0 && result[^1].Length == 0) result.RemoveAt(result.Count - 1);
        if (result.Count == 0) return null;

        // Summed atom widths can differ from the width of the joined string because of kerning and
        // shaping, so each final line is measured as a whole against its cap.
        for (var i = 0; i < result.Count; i++)
        {
            var lineWidth = measurer.MeasureWidth(result[i], fontSize);
            if (!double.IsFinite(lineWidth) || lineWidth < 0 || lineWidth > caps[i] + 0.000_000_001)
            {
                return null;
            }
        }
        return result;
    }

    internal static IReadOnlyList<string> Tokenize(string text)
    {
        var elements = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            elements.Add((string)enumerator.Current);
        }
        var atoms = new List<string>();
        var index = 0;
        while (index < elements.Count)
        {
            // Words of non-CJK letters, digits and URL-like symbols stay together.
            if (IsWordElement(elements, index))
            {
                var builder = new StringBuilder();
                // Consecutive word elements merge into one atom, so a URL or "e-mail" is never
                // split across lines, however long.
                for (; index < elements.Count && IsWordElement(elements, index); index++)
                {
                    builder.Append(elements[index]);
                }
                atoms.Add(builder.ToString());
                continue;
            }
            if (IsWhitespaceElement(elements[index]))
            {
                var builder = new StringBuilder();
                for (; index < elements.Count && IsWhitespaceElement(elements[index]); index++)
                {
                    builder.Append(elements[index]);
                }
                atoms.Add(builder.ToString());
                continue;
            }
            atoms.Add(elements[index]);
            index++;
        }
        return atoms;
    }

    /// <summary>Non-CJK letters (accented forms such as e + U+0301 stay one element), ASCII digits and URL-like symbols.</summary>
    private static bool IsWordElement(List<string> elements, int index)
    {
        var element = elements[index];
        var c = element[0];
        if (char.IsLetter(c) && !IsCjk(c)) return true;
        if (char.IsAsciiDigit(c)) return true;
        // The length check keeps these symbols from matching when they begin a multi-character
        // grapheme cluster.
        if (element.Length == 1 && "#%&'+-./:=?@_~".IndexOf(c) >= 0) return true;
        // Typographic apostrophe between letters only ("Player’s").
        if (element.Length == 1 && c == '\u2019' && index > 0 && index + 1 < elements.Count
            && char.IsLetter(elements[index - 1][0]) && !IsCjk(elements[index - 1][0])
            && char.IsLetter(elements[index + 1][0]) && !IsCjk(elements[index + 1][0]))
        {
            return true;
        }
        return false;
    }

    private static bool IsWhitespaceElement(string element) => element.Length > 0 && char.IsWhiteSpace(element[0]);

    /// <summary>
    /// Only BMP ranges are checked since the test takes one char, so supplementary-plane ideographs
    /// count as neither CJK nor, via IsLetter on a surrogate, letters.
    /// </summary>
    private static bool IsCjk(char c)
        => c is >= '\u4E00' and <= '\u9FFF' or >= '\u3040' and <= '\u30FF'
            or >= '\u3400' and <= '\u4DBF' or >= '\uAC00' and <= '\uD7AF' or >= '\u3000' and <= '\u303F'
            or >= '\uFF00' and <= '\uFFEF';

    private static int VisibleGraphemeCount(string text)
    {
        var count = 0;
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            if (!char.IsWhiteSpace(((string)enumerator.Current)[0])) count++;
        }
        return count;
    }
}
