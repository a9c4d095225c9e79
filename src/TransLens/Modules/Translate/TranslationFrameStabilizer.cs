/*
 * Carries translations from earlier regions onto freshly recognized ones whose boxes overlap
 * heavily and whose source text differs only by small recognition noise. Each current region
 * without a translation is scored against every earlier translated region, and the best match
 * lends its TranslatedText. An optional observer hears of each adoption together with a running
 * count of how often that earlier region was taken during the call. Matching normalizes both
 * texts, requires identical number tokens and caps the edit distance by length.
 */
using System.Text.RegularExpressions;

namespace TransLens.Modules.Translate;

internal static partial class TranslationFrameStabilizer
{
    /// <summary>
    /// Fraction of the smaller box that the intersection must cover; 0.70 means at least 70
    /// percent.
    /// </summary>
    private const double MinSpatialOverlap = 0.70;

    public static IReadOnlyList<TextRect> PrepareFreshRecognition(
        IEnumerable<TextRect> currentTexts,
        IReadOnlyCollection<TextRect> translatedTexts,
        bool requiresUntranslatedLayoutMatch,
        ICarryForwardObserver? observer = null)
    {
        // When an untranslated layout match is required, nothing is carried forward and the
        // regions come back unchanged in a new array.
        if (!requiresUntranslatedLayoutMatch)
        {
            return CarryForward(currentTexts, translatedTexts, observer);
        }

        return currentTexts.ToArray();
    }

    public static IReadOnlyList<TextRect> CarryForward(
        IEnumerable<TextRect> currentTexts,
        IReadOnlyCollection<TextRect> translatedTexts,
        ICarryForwardObserver? observer = null)
    {
        // Only earlier regions with non-blank translations can lend text; with none, every current
        // region is returned as is.
        var previous = translatedTexts
            .Where(t => !string.IsNullOrWhiteSpace(t.TranslatedText))
            .ToArray();
        if (previous.Length == 0)
        {
            return currentTexts.ToArray();
        }

        // Counts are kept per earlier region only when an observer is present, and they span the
        // whole call, so several current regions adopting one donor raise its count.
        int[]? adoptionCounts = observer is null ? null : new int[previous.Length];
        return currentTexts
            .Select(current =>
            {
                if (!string.IsNullOrWhiteSpace(current.TranslatedText))
                {
                    return current;
                }

                TextRect? best = null;
                var bestScore = double.MinValue;
                var bestIndex = -1;
                var bestOverlap = 0.0;
                var bestEditDistance = -1;
                for (var i = 0; i < previous.Length; i++)
                {
                    var candidate = previous[i];
                    var overlap = SpatialOverlap(current, candidate);
                    if (overlap < MinSpatialOverlap
                        || !AreMinorOcrVariants(current.SourceText, candidate.SourceText, out var editDistance))
                    {
                        continue;
                    }

                    // Example: overlap 0.90 with 2 edits scores 0.80 and beats overlap 0.92 with 3
                    // edits at 0.77; on equal scores the first candidate stays because the
                    // comparison is strict.
                    var score = overlap - (editDistance * 0.05);
                    if (score > bestScore)
                    {
                        best = candidate;
                        bestScore = score;
                        bestIndex = i;
                        bestOverlap = overlap;
                        bestEditDistance = editDistance;
                    }
                }

                if (best is null)
                {
                    return current;
                }

                var adopted = current with
                {
                    TranslatedText = best.TranslatedText,
                };
                if (observer is not null && adoptionCounts is not null)
                {
                    adoptionCounts[bestIndex]++;
                    observer.OnCandidateAdopted(
                        current,
                        best,
                        adopted.TranslatedText,
                        bestOverlap,
                        bestEditDistance,
                        true,
                        adoptionCounts[bestIndex]);
                }
                return adopted;
            })
            .ToArray();

        static bool AreMinorOcrVariants(string current, string previous, out int editDistance)
        {
            var left = TranslationTextNormalizer.NormalizeSource(current).ToUpperInvariant();
            var right = TranslationTextNormalizer.NormalizeSource(previous).ToUpperInvariant();
            editDistance = int.MaxValue;
            // Texts shorter than three characters after normalization never match, and digit
            // groups must appear identically and in the same order, so a changed number blocks
            // reuse.
            if (left.Length < 3
                || right.Length < 3
                || !NumberTokens(left).SequenceEqual(NumberTokens(right)))
            {
                return false;
            }

            // Allows one edit per 30 characters of the longer text, rounded up and clamped to
            // 1..3: lengths up to 30 allow 1, 31 to 60 allow 2, and 61 or more allow 3.
            var maximumDistance = Math.Clamp((Math.Max(left.Length, right.Length) + 29) / 30, 1, 3);
            editDistance = BoundedEditDistance(left, right, maximumDistance);
            return editDistance <= maximumDistance;
        }

        static IEnumerable<string> NumberTokens(string text) =>
            NumberTokenRegex().Matches(text).Select(m => m.Value);

        static double SpatialOverlap(TextRect left, TextRect right)
        {
            var leftArea = left.Width * left.Height;
            var rightArea = right.Width * right.Height;
            // Boxes with no area count as no overlap, which also keeps the division below from
            // dividing by zero.
            if (leftArea <= 0 || rightArea <= 0)
            {
                return 0;
            }

            var width = Math.Max(0, Math.Min(left.X + left.Width, right.X + right.Width) - Math.Max(left.X, right.X));
            var height = Math.Max(0, Math.Min(left.Y + left.Height, right.Y + right.Height) - Math.Max(left.Y, right.Y));
            // Measured against the smaller box, so a small box lying fully inside a larger one
            // scores 1.
            return (width * height) / Math.Min(leftArea, rightArea);
        }

        static int BoundedEditDistance(string left, string right, int maxDistance)
        {
            // A length gap above the bound already needs more edits than allowed, so bound plus
            // one is returned without filling the table.
            if (Math.Abs(left.Length - right.Length) > maxDistance)
            {
                return maxDistance + 1;
            }

            // Two-row edit table: previous holds row i-1 and current row i, and the arrays swap
            // after each row.
            var previous = Enumerable.Range(0, right.Length + 1).ToArray();
            var current = new int[right.Length + 1];
            for (var i = 1; i <= left.Length; i++)
            {
                current[0] = i;
                var rowMinimum = current[0];
                for (var j = 1; j <= right.Length; j++)
                {
                    var substitution = left[i - 1] == right[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + substitution);
                    rowMinimum = Math.Min(rowMinimum, current[j]);
                }
                // When every cell in a row exceeds the bound, later rows cannot fall below it, so
                // the search stops early with bound plus one.
                if (rowMinimum > maxDistance)
                {
                    return maxDistance + 1;
                }
                (previous, current) = (current, previous);
            }
            return previous[right.Length];
        }
    }

    /// <summary>
    /// Matches digit runs joined by dots or commas, so "1,234.5" is a single token.
    /// </summary>
    [GeneratedRegex(@"\d+(?:[.,]\d+)*")]
    private static partial Regex NumberTokenRegex();
}
