/*
 * Re-points bindings at a new list of committed rects. Each display parent is looked up by
 * equality against the committed rects. A binding is kept only if every row maps to exactly one
 * committed object, none used twice within the binding and none claimed by another binding.
 * Bindings that fail any check are dropped, so the result can be shorter than the input. Surviving
 * bindings keep their input order.
 */
namespace TransLens.Modules.Reflow;

internal static class SentenceReflowLayoutBindingRebinder
{
    public static IReadOnlyList<SentenceReflowLayoutBinding> Rebind(
        IReadOnlyList<SentenceReflowLayoutBinding> bindings,
        IReadOnlyList<TextRect> committedParents)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        ArgumentNullException.ThrowIfNull(committedParents);

        // Groups committed rects under the dictionary's default equality for TextRect. Equal
        // duplicates land in one bucket, and a bucket of two or more makes any display parent that
        // equals them fail.
        Dictionary<TextRect, List<TextRect>> byPrototype = new();
        foreach (TextRect committedParent in committedParents)
        {
            if (committedParent is null)
                continue;
            if (!byPrototype.TryGetValue(committedParent, out List<TextRect>? matchingCommits))
            {
                matchingCommits = [];
                byPrototype.Add(committedParent, matchingCommits);
            }
            matchingCommits.Add(committedParent);
        }

        List<RebindCandidate> candidates = new(bindings.Count);
        foreach (SentenceReflowLayoutBinding binding in bindings)
        {
            if (binding is null || binding.Parent is null || binding.LayoutPlan is null
                || binding.DisplayParents is null || binding.DisplayParents.Count == 0)
            {
                continue;
            }

            // Each display parent must still identify exactly one
            // committed rect, and no committed rect may be used twice.
            List<TextRect> displayCandidates = new(binding.DisplayParents.Count);
            // Reference comparison, so claims are counted per committed object even when two
            // objects compare equal.
            HashSet<TextRect> displayReferences = new(
                ReferenceEqualityComparer.Instance);
            bool allExactlyOnce = true;
            foreach (TextRect displayParent in binding.DisplayParents)
            {
                if (displayParent is null
                    || !byPrototype.TryGetValue(displayParent,
                        out List<TextRect>? matches)
                    || matches.Count != 1
                    || !displayReferences.Add(matches[0]))
                {
                    allExactlyOnce = false;
                    break;
                }
                displayCandidates.Add(matches[0]);
            }
            if (!allExactlyOnce)
                continue;

            // A single-row binding whose Parent is its display row takes the
            // committed rect as Parent; otherwise Parent is kept as is.
            TextRect parent = binding.DisplayParents.Count == 1
                && ReferenceEquals(binding.Parent, binding.DisplayParents[0])
                    ? displayCandidates[0]
                    : binding.Parent;
            // The candidate records which committed objects it claims, for the cross-binding
            // conflict check below.
            candidates.Add(new RebindCandidate(
                new SentenceReflowLayoutBinding(
                    parent,
                    binding.LayoutPlan,
                    Array.AsReadOnly(displayCandidates.ToArray())),
                displayReferences));
        }

        // Counts, across all candidates, how many claim each committed object.
        Dictionary<TextRect, int> claimCounts = new(
            ReferenceEqualityComparer.Instance);
        foreach (RebindCandidate candidate in candidates)
        {
            foreach (TextRect claimedParent in candidate.ClaimedParents)
            {
                claimCounts[claimedParent] =
                    claimCounts.GetValueOrDefault(claimedParent) + 1;
            }
        }

        // If two candidates claim the same committed rect they are
        // ambiguous and neither is safe to write back.
        return candidates
            .Where(candidate => candidate.ClaimedParents.All(
                parent => claimCounts[parent] == 1))
            .Select(candidate => candidate.Binding)
            .ToArray();
    }

    /// <summary>
    /// Holds a rebuilt binding together with the committed objects it took.
    /// </summary>
    private sealed record RebindCandidate(
        SentenceReflowLayoutBinding Binding,
        IReadOnlySet<TextRect> ClaimedParents);
}
