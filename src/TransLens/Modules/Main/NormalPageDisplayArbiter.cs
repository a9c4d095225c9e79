/*
 * Scores a page translation result and decides whether a candidate set of text rectangles should
 * replace the set currently shown. ComputeQuality counts the plan's context groups and the
 * fallbacks in the result. Decide compares the two rectangle lists as order-independent multisets
 * of string keys. It first includes translated text, so an identical display is skipped. It then
 * uses geometry and source text only, so a candidate with the same slots must have strictly better
 * quality to be published. Geometry is quantized to tenths, so tiny floating-point jitter does not
 * count as a change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using TransLens;

namespace TransLens.Modules.Main
{
    /// <summary>
    /// Ordered lexicographically: more context groups wins, then fewer full fallbacks, then fewer
    /// partial fallbacks. For example, (3,0,5) beats (3,1,0), while equal values are not strictly
    /// better.
    /// </summary>
    internal readonly record struct NormalPageDisplayQuality(
        int ContextGroupCount,
        int OriginalFallbackCount,
        int PartialFallbackCount = 0)
    {
        public bool IsStrictlyBetterThan(NormalPageDisplayQuality other)
            => ContextGroupCount > other.ContextGroupCount ||
               (ContextGroupCount == other.ContextGroupCount &&
                (OriginalFallbackCount < other.OriginalFallbackCount ||
                 (OriginalFallbackCount == other.OriginalFallbackCount &&
                  PartialFallbackCount < other.PartialFallbackCount)));
    }

    internal static class NormalPageDisplayArbiter
    {
        /// <summary>
        /// Scale applied before rounding, so positions and sizes compare at a resolution of 0.1.
        /// For example, 12.34 and 12.31 both become 123, and 12.25 becomes 123 because midpoints
        /// round away from zero.
        /// </summary>
        private const double GeometryQuantum = 10.0;

        public static NormalPageDisplayQuality ComputeQuality(
            NormalPageFrameTranslationResult result)
        {
            ArgumentNullException.ThrowIfNull(result);

            // Taken from the plan rather than from the results, so it reflects how many groups
            // were planned regardless of their outcome.
            int contextGroupCount = result.Plan.Groups.Count;
            int fallbackCount = 0;
            int partialFallbackCount = 0;

            foreach (NormalPageGroupTranslationResult groupResult in result.Groups)
            {
                // Every group that fell back, wholly or by unit, counts. A fallback with some
                // partial translation counts as partial, not full.
                if (groupResult.Outcome == NormalPageTranslationOutcome.Translated)
                    continue;

                if (groupResult.HasPartialTranslation)
                    partialFallbackCount++;
                else
                    fallbackCount++;
            }

            // Scalar results have no partial state, so only a whole original fallback is counted,
            // and it goes into the full-fallback count.
            foreach (NormalPageScalarTranslationResult scalarResult in result.ScalarResults)
            {
                if (scalarResult.Outcome == NormalPageTranslationOutcome.OriginalFallback)
                    fallbackCount++;
            }

            return new NormalPageDisplayQuality(
                contextGroupCount,
                fallbackCount,
                partialFallbackCount);
        }

        public static NormalPageDisplayArbitration Decide(
            IReadOnlyList<TextRect> current,
            NormalPageDisplayQuality currentQuality,
            IReadOnlyList<TextRect> candidate,
            NormalPageDisplayQuality candidateQuality)
        {
            ArgumentNullException.ThrowIfNull(current);
            ArgumentNullException.ThrowIfNull(candidate);

            // A candidate whose geometry, source and translations all match is not republished,
            // whatever its quality.
            if (AreDisplaysEquivalent(current, candidate))
                return NormalPageDisplayArbitration.SkipEquivalent;

            // Same slots means the same rectangles and source text, possibly with different
            // translations. If the slots differ, the layout changed and the candidate is published
            // without a quality check.
            bool slotsEquivalent = AreSlotsEquivalent(current, candidate);
            if (slotsEquivalent)
            {
                // With equal quality the candidate is rejected, so a re-translation of the same
                // slots only replaces the display when it improves on the current one.
                if (!candidateQuality.IsStrictlyBetterThan(currentQuality))
                    return NormalPageDisplayArbitration.RejectDowngrade;
            }

            return NormalPageDisplayArbitration.Publish;
        }

        public static bool ShouldPublish(
            IReadOnlyList<TextRect> current,
            NormalPageDisplayQuality currentQuality,
            IReadOnlyList<TextRect> candidate,
            NormalPageDisplayQuality candidateQuality)
            => Decide(current, currentQuality, candidate, candidateQuality)
               == NormalPageDisplayArbitration.Publish;

        public static bool AreDisplaysEquivalent(
            IReadOnlyList<TextRect> current,
            IReadOnlyList<TextRect> candidate)
            => KeyMultisetsEqual(current, candidate, includeTranslation: true);

        public static bool AreSlotsEquivalent(
            IReadOnlyList<TextRect> current,
            IReadOnlyList<TextRect> candidate)
            => KeyMultisetsEqual(current, candidate, includeTranslation: false);

        /// <summary>
        /// Same slot comparison as AreSlotsEquivalent, but against each region's Text. Index
        /// pairing is used only to fill the arrays; sorting makes the result independent of order.
        /// </summary>
        public static bool AreSlotsEquivalentToRegions(
            IReadOnlyList<TextRect> current,
            IReadOnlyList<NormalPageDisplayRegion> regions)
        {
            ArgumentNullException.ThrowIfNull(current);
            ArgumentNullException.ThrowIfNull(regions);

            if (current.Count != regions.Count)
                return false;

            string[] currentKeys = new string[current.Count];
            string[] regionKeys = new string[regions.Count];
            for (int i = 0; i < current.Count; i++)
            {
                currentKeys[i] = BuildKey(current[i], includeTranslation: false);
                regionKeys[i] = BuildKey(regions[i].Text, includeTranslation: false);
            }

            Array.Sort(currentKeys, StringComparer.Ordinal);
            Array.Sort(regionKeys, StringComparer.Ordinal);
            for (int i = 0; i < currentKeys.Length; i++)
            {
                if (!string.Equals(currentKeys[i], regionKeys[i], StringComparison.Ordinal))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Sorting both key arrays ordinally and comparing them pairwise checks multiset equality,
        /// so duplicate rectangles must appear the same number of times on each side. Two empty
        /// lists are equal.
        /// </summary>
        private static bool KeyMultisetsEqual(
            IReadOnlyList<TextRect> left,
            IReadOnlyList<TextRect> right,
            bool includeTranslation)
        {
            if (left.Count != right.Count)
                return false;

            string[] leftKeys = new string[left.Count];
            string[] rightKeys = new string[right.Count];
            for (int i = 0; i < left.Count; i++)
            {
                leftKeys[i] = BuildKey(left[i], includeTranslation);
                rightKeys[i] = BuildKey(right[i], includeTranslation);
            }

            Array.Sort(leftKeys, StringComparer.Ordinal);
            Array.Sort(rightKeys, StringComparer.Ordinal);
            for (int i = 0; i < leftKeys.Length; i++)
            {
                if (!string.Equals(leftKeys[i], rightKeys[i], StringComparison.Ordinal))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// For X=10.04, Y=5, Width=100, Height=20, FontSize=14, Angle=0 and source "ab", this gives
        /// "100|50|1000|200|140|0|2:ab|". A null translation is keyed as empty, so null and ""
        /// compare equal.
        /// </summary>
        private static string BuildKey(TextRect rect, bool includeTranslation)
        {
            var builder = new StringBuilder(64);
            AppendQuantized(builder, rect.X);
            AppendQuantized(builder, rect.Y);
            AppendQuantized(builder, rect.Width);
            AppendQuantized(builder, rect.Height);
            AppendQuantized(builder, rect.FontSize);
            AppendQuantized(builder, rect.Angle);
            AppendString(builder, rect.SourceText);
            if (includeTranslation)
                AppendString(builder, rect.TranslatedText ?? string.Empty);
            return builder.ToString();
        }

        private static void AppendQuantized(StringBuilder builder, double value)
        {
            // Every NaN and infinity maps to the same sentinel, so any two non-finite values
            // compare equal to each other but never equal to a finite value.
            long quantized = double.IsFinite(value)
                ? (long)Math.Round(value * GeometryQuantum, MidpointRounding.AwayFromZero)
                : long.MinValue;
            builder.Append(quantized.ToString(CultureInfo.InvariantCulture));
            builder.Append('|');
        }

        private static void AppendString(StringBuilder builder, string value)
        {
            // The length prefix keeps field boundaries unambiguous even when the text itself
            // contains '|' or ':'.
            builder.Append(value.Length.ToString(CultureInfo.InvariantCulture));
            builder.Append(':');
            builder.Append(value);
            builder.Append('|');
        }
    }
}
