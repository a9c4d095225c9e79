namespace TransLens.Modules.Reflow;

/// <summary>
/// Decides whether an off-UI display commit may replace a Dynamic Crop row. The display set can
/// change while prepare/model work is running, so row identity alone is not enough.
/// </summary>
internal static class SentenceReflowDisplayCommitPolicy
{
    /// <summary>
    /// Builds a fallback that shows each display parent's source text as its translation. Zero
    /// parents give an empty list, and one or many give copies made with "with", so the live rects
    /// are never mutated.
    /// </summary>
    public static IReadOnlyList<TextRect> CreateOriginalTextFallbackReplacements(
        SentenceReflowLayoutBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        return binding.DisplayParents.Count switch
        {
            0 => Array.Empty<TextRect>(),
            1 => Array.AsReadOnly(new[]
            {
                binding.DisplayParents[0] with
                {
                    TranslatedText = binding.DisplayParents[0].SourceText,
                },
            }),
            _ => Array.AsReadOnly(binding.DisplayParents
                .Select(parent => parent with { TranslatedText = parent.SourceText })
                .ToArray()),
        };
    }

    /// <summary>
    /// Replaces exactly one parent in an already validated merged group. Replacements are produced
    /// by the pending layout plan, never by mutating the live <see cref="TextRect"/>.
    /// </summary>
    public static bool TryReplaceParent(
        IReadOnlyList<TextRect> current,
        TextRect expectedParent,
        IReadOnlyList<TextRect> replacements,
        out IReadOnlyList<TextRect> next)
        => TryReplaceParents(current, [expectedParent], replacements, out next);

    /// <summary>
    /// Replaces exactly the multi-row parent group that was used to build a multi-row layout.
    /// Count and order must still match the enumerated replacement parents.
    /// </summary>
    public static bool TryReplaceParents(
        IReadOnlyList<TextRect> current,
        IReadOnlyList<TextRect> expectedParents,
        IReadOnlyList<TextRect> replacements,
        out IReadOnlyList<TextRect> next)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(expectedParents);
        ArgumentNullException.ThrowIfNull(replacements);
        next = Array.Empty<TextRect>();

        // Empty inputs, null entries or a replacement with null TranslatedText reject the whole
        // commit. In that case next stays an empty list and nothing is replaced.
        if (expectedParents.Count == 0 ||
            replacements.Count == 0 ||
            expectedParents.Any(parent => parent == null) ||
            replacements.Any(rect => rect == null || rect.TranslatedText == null))
        {
            return false;
        }

        // Parents are matched by reference, not by record equality. A parent listed twice, or one
        // that is missing from current or appears there more than once, means the display set
        // changed, so the commit is refused.
        var expected = new HashSet<TextRect>(expectedParents, ReferenceEqualityComparer.Instance);
        if (expected.Count != expectedParents.Count ||
            expected.Any(parent => current.Count(rect => ReferenceEquals(rect, parent)) != 1))
        {
            return false;
        }

        // Only multi-row groups need a one-to-one, in-order match between replacements and
        // parents. A single parent may be replaced by any number of rects.
        if (expectedParents.Count > 1 &&
            (replacements.Count != expectedParents.Count ||
             replacements.Where((replacement, index) =>
                 !PreservesDisplayFrame(expectedParents[index], replacement)).Any()))
        {
            return false;
        }

        // Retained rows keep their order and the replacements are appended after them. For
        // example, current [a,b,c] with expected [b] and replacements [x] gives [a,c,x].
        var retained = current.Where(rect => !expected.Contains(rect));
        next = Array.AsReadOnly(retained.Concat(replacements).ToArray());
        return true;
    }

    /// <summary>
    /// A group result may replace translation text, but it must not move, resize, or otherwise
    /// remap one parent's overlay onto the rectangle of its neighbour.
    /// </summary>
    private static bool PreservesDisplayFrame(TextRect expected, TextRect replacement) =>
        string.Equals(expected.SourceText, replacement.SourceText, StringComparison.Ordinal) &&
        expected.X == replacement.X &&
        expected.Y == replacement.Y &&
        expected.Width == replacement.Width &&
        expected.Height == replacement.Height &&
        expected.Angle == replacement.Angle;
}
