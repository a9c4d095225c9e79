/*
 * Builds a per-frame translation plan. It matches sentence-reflow plans against the semantic
 * groups of an observed frame, then covers every remaining display region with a per-region scalar
 * request. TryProject snapshots the bindings and legacy plans under count and character limits. It
 * indexes bindings by reference and keeps only legacy plans whose binding is claimed by exactly
 * one plan and whose layout, text, units and context agree with that binding's semantic group.
 * TryOwnWholeFrame then takes such a projected plan, rejects overlapping slots, and adds scalar
 * requests until every display region of the leased frame is accounted for. The lease supplies
 * revision, epoch, frame identity and the frame itself.
 */
using System.Diagnostics.CodeAnalysis;
using TransLens.Modules.Reflow;
using TransLens.Modules.Translate;

namespace TransLens.Modules.Main;

internal sealed class NormalPageFrameTranslationPlan
{
    /// <summary>
    /// Caps both the binding snapshot and the legacy plan snapshot separately.
    /// </summary>
    private const int MaxLegacyPlanCount = 500;
    /// <summary>
    /// Limit on units summed across all legacy plans, not per plan.
    /// </summary>
    private const int MaxTranslationUnitCount = 4_000;
    /// <summary>
    /// Character budget of 524,288. TryPrepareLegacyPlans counts contexts, units and cache keys
    /// against it; TryOwnWholeFrame counts scalar cache keys and contexts against a fresh budget.
    /// </summary>
    private const int MaxPlanCharacters = 512 * 1_024;

    private NormalPageFrameTranslationPlan(
        NormalPagePlanLease lease,
        IReadOnlyList<NormalPageGroupTranslationPlan> groups,
        IReadOnlyList<NormalPageScalarTranslationPlan> scalarRequests,
        int legacyPlanCount,
        int semanticGroupCount)
    {
        Lease = lease;
        Groups = groups;
        ScalarRequests = scalarRequests;
        LegacyPlanCount = legacyPlanCount;
        SemanticGroupCount = semanticGroupCount;
    }

    internal NormalPagePlanLease Lease { get; }

    public long Revision => Lease.Revision;

    public long RecognitionEpoch => Lease.RecognitionEpoch;

    public NormalPageFrameIdentity FrameIdentity => Lease.FrameIdentity;

    public IReadOnlyList<NormalPageGroupTranslationPlan> Groups { get; }

    public IReadOnlyList<NormalPageScalarTranslationPlan> ScalarRequests { get; }

    public int LegacyPlanCount { get; }

    public int SemanticGroupCount { get; }

    public bool HasWork => Groups.Count > 0 || ScalarRequests.Count > 0;

    /// <summary>
    /// True only when no legacy plan and no semantic group was dropped. For example, 3 legacy
    /// plans, 3 semantic groups and 3 groups gives true; if one plan fails matching, 2 groups gives
    /// false.
    /// </summary>
    public bool IsComplete => Groups.Count == LegacyPlanCount && Groups.Count == SemanticGroupCount;

    /// <summary>
    /// A count check only: two groups with 2 and 1 slots plus 4 scalar requests owns a frame of 7
    /// regions. Region identities are checked in TryOwnWholeFrame, not here.
    /// </summary>
    public bool OwnsWholeFrame =>
        Groups.Sum(group => group.DisplaySlots.Count) + ScalarRequests.Count
        == Lease.Frame.DisplayRegions.Count;

    /// <summary>
    /// Returns false only for structural problems in the inputs: limits exceeded, null or duplicate
    /// bindings, bad semantic indexes, or invalid legacy plans. Legacy plans that merely fail to
    /// match their group are left out, and the projection still succeeds; IsComplete then reports
    /// the shortfall.
    /// </summary>
    internal static bool TryProject(
        NormalPageFrameObservation observation,
        IReadOnlyList<SentenceReflowLayoutBinding> sourceBindings,
        IReadOnlyList<SentenceReflowTranslationPlan> legacyPlans,
        [NotNullWhen(true)] out NormalPageFrameTranslationPlan? plan)
    {
        plan = null;
        if (!TrySnapshotList(sourceBindings, MaxLegacyPlanCount, out SentenceReflowLayoutBinding[] bindingSnapshot)
            || !TryPrepareLegacyPlans(legacyPlans, out PreparedLegacyPlan[] legacySnapshot))
        {
            return false;
        }

        // Reference equality keeps two distinct binding objects apart even if they compare equal
        // by value. A null or repeated reference rejects the whole projection.
        var bindingIndexes = new Dictionary<SentenceReflowLayoutBinding, int>(
            ReferenceEqualityComparer.Instance);
        for (int index = 0; index < bindingSnapshot.Length; index++)
        {
            SentenceReflowLayoutBinding binding = bindingSnapshot[index];
            if (binding == null || !bindingIndexes.TryAdd(binding, index))
            {
                return false;
            }
        }

        var semanticByBinding = new NormalPageSemanticGroup?[bindingSnapshot.Length];
        foreach (NormalPageSemanticGroup semanticGroup in observation.Frame.SemanticGroups)
        {
            // The uint cast turns a negative SourceBindingIndex into a large value, so one
            // comparison rejects both negatives and indexes past the snapshot. Two groups claiming
            // one binding also fail.
            if ((uint)semanticGroup.SourceBindingIndex >= (uint)semanticByBinding.Length
                || semanticByBinding[semanticGroup.SourceBindingIndex] != null)
            {
                return false;
            }

            semanticByBinding[semanticGroup.SourceBindingIndex] = semanticGroup;
        }

        // Counts legacy plans per binding. Plans whose binding is not in the snapshot are not
        // counted and are skipped later.
        var legacyCountByBinding = new int[bindingSnapshot.Length];
        foreach (PreparedLegacyPlan legacyPlan in legacySnapshot)
        {
            if (bindingIndexes.TryGetValue(legacyPlan.Binding, out int bindingIndex))
            {
                legacyCountByBinding[bindingIndex]++;
            }
        }

        var groups = new NormalPageGroupTranslationPlan[legacySnapshot.Length];
        int groupCount = 0;
        foreach (PreparedLegacyPlan legacyPlan in legacySnapshot)
        {
            // A binding referenced by two or more legacy plans is ambiguous, so none of those
            // plans becomes a group.
            if (!bindingIndexes.TryGetValue(legacyPlan.Binding, out int bindingIndex)
                || legacyCountByBinding[bindingIndex] != 1)
            {
                continue;
            }

            NormalPageSemanticGroup? semanticGroup = semanticByBinding[bindingIndex];
            // The group must exist for this binding, match its layout and display parents, and
            // have units that concatenate exactly to its source text.
            if (semanticGroup == null
                || !BindingMatchesSemanticGroup(legacyPlan.Binding, semanticGroup)
                || !string.Equals(legacyPlan.Binding.Parent!.SourceText, semanticGroup.SourceText, StringComparison.Ordinal)
                || !UnitsCoverSource(legacyPlan.Units, semanticGroup.SourceText))
            {
                continue;
            }

            var slots = new NormalPageDisplaySlot[semanticGroup.DisplayRegions.Count];
            for (int index = 0; index < slots.Length; index++)
            {
                slots[index] = NormalPageDisplaySlot.From(semanticGroup.DisplayRegions[index]);
            }

            // A semantic group without display regions has nowhere to show a translation, so it
            // yields no group.
            if (slots.Length == 0)
            {
                continue;
            }

            // Every slot must carry the same context as the binding's parent text. One mismatch
            // discards the whole group.
            bool sourceContextMatches = true;
            for (int index = 0; index < slots.Length; index++)
            {
                if (!string.Equals(
                    legacyPlan.SourceContext,
                    slots[index].Context,
                    StringComparison.Ordinal))
                {
                    sourceContextMatches = false;
                    break;
                }
            }

            if (!sourceContextMatches)
            {
                continue;
            }

            // The request identity is built from the same values the group stores, so equal
            // identities mean equal translation requests.
            groups[groupCount++] = new NormalPageGroupTranslationPlan(
                new NormalPageTranslationRequestIdentity(
                    semanticGroup.Identity,
                    legacyPlan.TranslationContext,
                    legacyPlan.Units,
                    legacyPlan.CacheKeys,
                    legacyPlan.TargetUsesSpaces),
                semanticGroup.Identity,
                semanticGroup.SourceText,
                legacyPlan.TranslationContext,
                legacyPlan.Units,
                legacyPlan.CacheKeys,
                legacyPlan.TargetUsesSpaces,
                Array.AsReadOnly(slots));
        }

        // Trims the array to the number of groups actually produced, since skipped plans leave the
        // tail unused.
        if (groupCount != groups.Length)
        {
            Array.Resize(ref groups, groupCount);
        }

        // Scalar requests start empty; TryOwnWholeFrame adds them. The legacy and semantic counts
        // are kept so IsComplete can compare them with Groups.
        plan = new NormalPageFrameTranslationPlan(
            observation.PlanLease,
            Array.AsReadOnly(groups),
            [],
            legacySnapshot.Length,
            observation.Frame.SemanticGroups.Count);
        return true;
    }

    /// <summary>
    /// Produces a new plan that reuses the projected groups and lease, adding one scalar request
    /// per display region that no group slot covers.
    /// </summary>
    internal static bool TryOwnWholeFrame(
        NormalPageFrameTranslationPlan projected,
        string scalarCachePrefix,
        [NotNullWhen(true)] out NormalPageFrameTranslationPlan? complete)
    {
        ArgumentNullException.ThrowIfNull(projected);
        ArgumentNullException.ThrowIfNull(scalarCachePrefix);

        complete = null;

        // A region claimed by slots in two groups would be translated twice, so any duplicate
        // identity fails.
        var ownedRegions = new HashSet<NormalPageDisplayRegionIdentity>();
        foreach (NormalPageGroupTranslationPlan group in projected.Groups)
        {
            foreach (NormalPageDisplaySlot slot in group.DisplaySlots)
            {
                if (!ownedRegions.Add(slot.Identity))
                {
                    return false;
                }
            }
        }

        var scalarRequests = new List<NormalPageScalarTranslationPlan>();
        int totalCharacters = 0;
        // Walks the frame's regions in order, so scalar requests keep frame order.
        foreach (NormalPageDisplayRegion display in projected.Lease.Frame.DisplayRegions)
        {
            if (ownedRegions.Contains(display.Identity))
            {
                continue;
            }

            // The key is the prefix plus the normalized source text; a key that is empty or only
            // whitespace fails the whole call.
            string cacheKey = scalarCachePrefix
                + TranslationTextNormalizer.NormalizeSource(display.Text.SourceText);
            if (string.IsNullOrWhiteSpace(cacheKey)
                || !TryAddCharacters(ref totalCharacters, cacheKey)
                || !TryAddCharacters(ref totalCharacters, display.Text.Context))
            {
                return false;
            }

            var slot = NormalPageDisplaySlot.From(display);
            scalarRequests.Add(new NormalPageScalarTranslationPlan(
                new NormalPageScalarRequestIdentity(
                    display.Identity,
                    display.Text.SourceText,
                    display.Text.Context,
                    cacheKey),
                slot,
                cacheKey));
            // Marking the region owned means a frame listing the same identity twice leaves the
            // set smaller than the region count, which the check below rejects.
            ownedRegions.Add(display.Identity);
        }

        // Also fails when a group slot names a region absent from the frame, because that extra
        // identity makes the set larger than the frame's region count.
        if (ownedRegions.Count != projected.Lease.Frame.DisplayRegions.Count)
        {
            return false;
        }

        complete = new NormalPageFrameTranslationPlan(
            projected.Lease,
            projected.Groups,
            Array.AsReadOnly(scalarRequests.ToArray()),
            projected.LegacyPlanCount,
            projected.SemanticGroupCount);
        // A final count check through OwnsWholeFrame; the plan is still assigned to complete when
        // it returns false.
        return complete.OwnsWholeFrame;
    }

    /// <summary>
    /// Checks that the units, concatenated in order, equal the source exactly under ordinal
    /// comparison. For example, "Hello, " and "world." cover "Hello, world.": the offset moves to
    /// 7, then 13, which equals the length. An empty unit list covers only an empty source.
    /// </summary>
    private static bool UnitsCoverSource(
        IReadOnlyList<string> units,
        string source)
    {
        int offset = 0;
        for (int unitIndex = 0; unitIndex < units.Count; unitIndex++)
        {
            string unit = units[unitIndex];
            // The length test runs first so AsSpan never reads past the end of the source.
            if (unit.Length > source.Length - offset
                || !source.AsSpan(offset, unit.Length).SequenceEqual(unit.AsSpan()))
            {
                return false;
            }

            offset += unit.Length;
        }

        return offset == source.Length;
    }

    /// <summary>
    /// Requires the binding's parent text, layout lines and display parents to agree position by
    /// position with the semantic group. A display parent that already has a translated text is
    /// rejected.
    /// </summary>
    private static bool BindingMatchesSemanticGroup(
        SentenceReflowLayoutBinding binding,
        NormalPageSemanticGroup semanticGroup)
    {
        if (binding.Parent == null
            || binding.LayoutPlan == null
            || binding.DisplayParents == null
            || !string.Equals(
                binding.Parent.SourceText,
                semanticGroup.SourceText,
                StringComparison.Ordinal)
            || binding.LayoutPlan.Lines.Count != semanticGroup.Lines.Count
            || binding.DisplayParents.Count != semanticGroup.DisplayRegions.Count)
        {
            return false;
        }

        for (int lineIndex = 0; lineIndex < binding.LayoutPlan.Lines.Count; lineIndex++)
        {
            // Lines are compared with the line type's != operator, index by index.
            if (binding.LayoutPlan.Lines[lineIndex] != semanticGroup.Lines[lineIndex])
            {
                return false;
            }
        }

        for (int displayIndex = 0; displayIndex < binding.DisplayParents.Count; displayIndex++)
        {
            TextRect text = binding.DisplayParents[displayIndex];
            TextRect expected = semanticGroup.DisplayRegions[displayIndex].Text;
            if (text == null
                || text.TranslatedText != null
                || !string.Equals(text.SourceText, expected.SourceText, StringComparison.Ordinal)
                || !string.Equals(text.Context, expected.Context, StringComparison.Ordinal)
                || text.X != expected.X
                || text.Y != expected.Y
                || text.Width != expected.Width
                || text.Height != expected.Height
                || text.FontSize != expected.FontSize
                || text.Angle != expected.Angle
                || text.MultiLine != expected.MultiLine
                || text.Foreground != expected.Foreground
                || text.Background != expected.Background)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Copies each plan's units and cache keys into new arrays, so later changes to the caller's
    /// lists do not reach the plan. Any null member, count mismatch, or limit overrun rejects the
    /// whole set.
    /// </summary>
    private static bool TryPrepareLegacyPlans(
        IReadOnlyList<SentenceReflowTranslationPlan> legacyPlans,
        out PreparedLegacyPlan[] preparedPlans)
    {
        preparedPlans = [];
        if (!TrySnapshotList(legacyPlans, MaxLegacyPlanCount, out SentenceReflowTranslationPlan[] snapshot))
        {
            return false;
        }

        int totalUnits = 0;
        int totalCharacters = 0;
        var prepared = new PreparedLegacyPlan[snapshot.Length];
        for (int planIndex = 0; planIndex < snapshot.Length; planIndex++)
        {
            SentenceReflowTranslationPlan plan = snapshot[planIndex];
            if (plan == null
                || plan.Binding == null
                || plan.Binding.Parent == null
                || plan.Binding.LayoutPlan == null
                || plan.Binding.DisplayParents == null
                || plan.TranslationContext == null
                || plan.Units == null
                || plan.CacheKeys == null)
            {
                return false;
            }

            int unitCount;
            int cacheKeyCount;
            // Reading Count from a list that is being changed elsewhere may throw. The exceptions
            // matched by IsCollectionMutationException become a false result; other exceptions
            // propagate.
            try
            {
                unitCount = plan.Units.Count;
                cacheKeyCount = plan.CacheKeys.Count;
            }
            catch (Exception exception) when (IsCollectionMutationException(exception))
            {
                return false;
            }

            // A plan needs at least one unit and exactly one cache key per unit. The subtraction
            // form avoids overflow: with 3,990 units already counted, a plan with 20 units exceeds
            // the 10 left and fails.
            if (unitCount <= 0
                || unitCount != cacheKeyCount
                || unitCount > MaxTranslationUnitCount - totalUnits)
            {
                return false;
            }

            string sourceContext = plan.Binding.Parent.Context;
            string translationContext = plan.TranslationContext;
            // TryAddCharacters rejects null, so both contexts must be present as well as fit the
            // budget.
            if (!TryAddCharacters(ref totalCharacters, sourceContext)
                || !TryAddCharacters(ref totalCharacters, translationContext)
                || plan.Binding.Parent.SourceText == null)
            {
                return false;
            }

            totalUnits += unitCount;
            var units = new string[unitCount];
            var cacheKeys = new string[unitCount];
            try
            {
                for (int unitIndex = 0; unitIndex < unitCount; unitIndex++)
                {
                    string unit = plan.Units[unitIndex];
                    string cacheKey = plan.CacheKeys[unitIndex];
                    // Blank units or keys are rejected, and each one is charged against the shared
                    // character budget.
                    if (string.IsNullOrWhiteSpace(unit)
                        || string.IsNullOrWhiteSpace(cacheKey)
                        || !TryAddCharacters(ref totalCharacters, unit)
                        || !TryAddCharacters(ref totalCharacters, cacheKey))
                    {
                        return false;
                    }

                    units[unitIndex] = unit;
                    cacheKeys[unitIndex] = cacheKey;
                }
            }
            catch (Exception exception) when (IsCollectionMutationException(exception))
            {
                return false;
            }

            prepared[planIndex] = new PreparedLegacyPlan(
                plan.Binding,
                sourceContext,
                translationContext,
                Array.AsReadOnly(units),
                Array.AsReadOnly(cacheKeys),
                plan.TargetUsesSpaces);
        }

        preparedPlans = prepared;
        return true;
    }

    /// <summary>
    /// Copies Count and then each element into a new array. A negative count, or one above
    /// maximumCount, fails before allocation. If the list shrinks during the copy, indexing may
    /// throw, and the catch below turns that into false.
    /// </summary>
    private static bool TrySnapshotList<T>(
        IReadOnlyList<T> source,
        int maximumCount,
        out T[] snapshot)
    {
        snapshot = [];
        int count;
        try
        {
            count = source.Count;
        }
        catch (Exception exception) when (IsCollectionMutationException(exception))
        {
            return false;
        }

        if (count < 0 || count > maximumCount)
        {
            return false;
        }

        var result = new T[count];
        try
        {
            for (int index = 0; index < count; index++)
            {
                result[index] = source[index];
            }
        }
        catch (Exception exception) when (IsCollectionMutationException(exception))
        {
            return false;
        }

        snapshot = result;
        return true;
    }

    /// <summary>
    /// The exception types that indexing or enumerating a list changed during the read can raise.
    /// </summary>
    private static bool IsCollectionMutationException(Exception exception) =>
        exception is ArgumentOutOfRangeException
            or IndexOutOfRangeException
            or InvalidOperationException;

    /// <summary>
    /// Adds value's length to total only if it fits within MaxPlanCharacters. Writing the check as
    /// a subtraction avoids int overflow: with total at 524,000, a 300-character value exceeds the
    /// 288 left and fails without changing total.
    /// </summary>
    private static bool TryAddCharacters(ref int total, string value)
    {
        if (value == null || value.Length > MaxPlanCharacters - total)
        {
            return false;
        }

        total += value.Length;
        return true;
    }

    /// <summary>
    /// An immutable copy of one validated legacy plan, holding the copied unit and key arrays.
    /// </summary>
    private readonly record struct PreparedLegacyPlan(
        SentenceReflowLayoutBinding Binding,
        string SourceContext,
        string TranslationContext,
        IReadOnlyList<string> Units,
        IReadOnlyList<string> CacheKeys,
        bool TargetUsesSpaces);
}

/// <summary>
/// One translation request for a semantic group together with the display slots that receive its
/// result. TryProject builds these and TryOwnWholeFrame reuses them.
/// </summary>
internal sealed class NormalPageGroupTranslationPlan
{
    public NormalPageGroupTranslationPlan(
        NormalPageTranslationRequestIdentity requestIdentity,
        NormalPageSemanticGroupIdentity identity,
        string sourceText,
        string context,
        IReadOnlyList<string> units,
        IReadOnlyList<string> cacheKeys,
        bool targetUsesSpaces,
        IReadOnlyList<NormalPageDisplaySlot> displaySlots)
    {
        RequestIdentity = requestIdentity;
        Identity = identity;
        SourceText = sourceText;
        Context = context;
        Units = units;
        CacheKeys = cacheKeys;
        TargetUsesSpaces = targetUsesSpaces;
        DisplaySlots = displaySlots;
    }

    public NormalPageTranslationRequestIdentity RequestIdentity { get; }

    public NormalPageSemanticGroupIdentity Identity { get; }

    public string SourceText { get; }

    public string Context { get; }

    public IReadOnlyList<string> Units { get; }

    public IReadOnlyList<string> CacheKeys { get; }

    public bool TargetUsesSpaces { get; }

    public IReadOnlyList<NormalPageDisplaySlot> DisplaySlots { get; }
}

/// <summary>
/// Value identity of a group request, so two plans asking for the same translation compare equal
/// even when they are separate objects.
/// </summary>
internal sealed class NormalPageTranslationRequestIdentity : IEquatable<NormalPageTranslationRequestIdentity>
{
    private readonly NormalPageSemanticGroupIdentity semanticGroupIdentity;
    private readonly string context;
    private readonly IReadOnlyList<string> units;
    private readonly IReadOnlyList<string> cacheKeys;
    private readonly bool targetUsesSpaces;

    internal NormalPageTranslationRequestIdentity(
        NormalPageSemanticGroupIdentity semanticGroupIdentity,
        string context,
        IReadOnlyList<string> units,
        IReadOnlyList<string> cacheKeys,
        bool targetUsesSpaces)
    {
        this.semanticGroupIdentity = semanticGroupIdentity;
        this.context = context;
        this.units = units;
        this.cacheKeys = cacheKeys;
        this.targetUsesSpaces = targetUsesSpaces;
    }

    /// <summary>
    /// Strings compare ordinally, and units and cache keys must match in the same order and count.
    /// </summary>
    public bool Equals(NormalPageTranslationRequestIdentity? other) =>
        other != null
        && semanticGroupIdentity == other.semanticGroupIdentity
        && string.Equals(context, other.context, StringComparison.Ordinal)
        && targetUsesSpaces == other.targetUsesSpaces
        && units.SequenceEqual(other.units, StringComparer.Ordinal)
        && cacheKeys.SequenceEqual(other.cacheKeys, StringComparer.Ordinal);

    public override bool Equals(object? obj) =>
        obj is NormalPageTranslationRequestIdentity other && Equals(other);

    /// <summary>
    /// Hashes exactly the fields Equals compares, with the same ordinal comparer and in list order,
    /// so equal identities always produce equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(semanticGroupIdentity);
        hash.Add(context, StringComparer.Ordinal);
        hash.Add(targetUsesSpaces);
        foreach (string unit in units)
        {
            hash.Add(unit, StringComparer.Ordinal);
        }

        foreach (string cacheKey in cacheKeys)
        {
            hash.Add(cacheKey, StringComparer.Ordinal);
        }

        return hash.ToHashCode();
    }
}
