/*
 * Turns one page's recognized text boxes and optional sentence-reflow layout bindings into an
 * immutable frame whose identity is a SHA-256 digest of quantized content. TryPrepareInputs checks
 * and budgets all input text first; CapturePrepared then snapshots and sorts the boxes into
 * display regions and binds each layout binding to regions whose texts appear in order in its
 * source. It keeps only groups that share no region with another group, and hashes each group and
 * then the whole frame through one shared StableHashWorkspace. Budget, UTF-16, display-box
 * geometry and duplicate-reference failures yield false and a null frame, never a partial one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TransLens.Modules.Reflow;
using TransLens.Modules.Translate;

namespace TransLens.Modules.Main;

/// <summary>
/// Stores one normal-page recognition result together with its source-bitmap lease.
/// </summary>
internal sealed class NormalPageRecognizedFrame
{
    /// <summary>
    /// The three count caps and the character cap are shared budgets for the whole capture, not
    /// limits per item; reaching any of them rejects the entire frame.
    /// </summary>
    private const int MaxDisplayRegionCount = 1000;
    private const int MaxSemanticGroupCount = 500;
    private const int MaxLayoutLineCount = 4000;
    private const int MaxTotalTextCharacters = 131_072;
    /// <summary>
    /// Used only as a divisor: 131072 / 18 is 7281 in integer division, so a string that is not yet
    /// NFKC and longer than 7281 characters is refused before normalizing, and 7281 × 18 = 131058
    /// stays under the character cap.
    /// </summary>
    private const int MaxCompatibilityNormalizationExpansion = 18;
    /// <summary>
    /// Geometry is rounded to multiples of 2 pixels and angles to multiples of 0.1 before it enters
    /// keys and hashes, so small jitter between recognitions maps to the same identity.
    /// </summary>
    private const double GeometryQuantum = 2d;
    private const double AngleQuantum = 0.1d;

    /// <summary>
    /// Private, so frames are only built by CapturePrepared after validation; the lists passed in
    /// are read-only wrappers over arrays that nothing else keeps.
    /// </summary>
    private NormalPageRecognizedFrame(
        NormalPageFrameIdentity identity,
        long recognitionEpoch,
        NormalPageRecognitionLease sourceLease,
        IReadOnlyList<NormalPageDisplayRegion> displayRegions,
        IReadOnlyList<NormalPageSemanticGroup> semanticGroups)
    {
        Identity = identity;
        RecognitionEpoch = recognitionEpoch;
        SourceLease = sourceLease;
        DisplayRegions = displayRegions;
        SemanticGroups = semanticGroups;
    }

    /// <summary>Content-derived frame identity.</summary>
    public NormalPageFrameIdentity Identity { get; }

    /// <summary>
    /// Taken from the lease in the lease overload, otherwise from the caller's argument; it is not
    /// part of the hashed Identity, so equal content in two epochs gets the same identity.
    /// </summary>
    public long RecognitionEpoch { get; }

    /// <summary>Lease for the source bitmap of this frame.</summary>
    internal NormalPageRecognitionLease SourceLease { get; }

    /// <summary>
    /// Sorted by quantized key, reading order Y before X, with raw doubles as tie-breakers; see
    /// CapturePrepared.
    /// </summary>
    public IReadOnlyList<NormalPageDisplayRegion> DisplayRegions { get; }

    /// <summary>
    /// Only groups whose display regions are claimed by no other candidate group, sorted by
    /// SemanticGroupSeedComparer.
    /// </summary>
    public IReadOnlyList<NormalPageSemanticGroup> SemanticGroups { get; }

    /// <summary>Captures exact immutable recognition evidence.</summary>
    public static bool TryCapture(
        IEnumerable<TextRect> displayTexts,
        long recognitionEpoch,
        int pixelWidth,
        int pixelHeight,
        IReadOnlyList<SentenceReflowLayoutBinding>? layoutBindings,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out NormalPageRecognizedFrame? frame)
    {
        // This overload has no lease, so the frame it builds carries a null SourceLease.
        return TryCaptureCore(displayTexts, recognitionEpoch, null, pixelWidth, pixelHeight, layoutBindings, out frame);
    }

    /// <summary>Captures exact immutable evidence while retaining its source-bitmap lease.</summary>
    public static bool TryCapture(
        IEnumerable<TextRect> displayTexts,
        NormalPageRecognitionLease sourceLease,
        int pixelWidth,
        int pixelHeight,
        IReadOnlyList<SentenceReflowLayoutBinding>? layoutBindings,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out NormalPageRecognizedFrame? frame)
    {
        ArgumentNullException.ThrowIfNull(sourceLease);
        return TryCaptureCore(displayTexts, sourceLease.RecognitionEpoch, sourceLease, pixelWidth, pixelHeight, layoutBindings, out frame);
    }

    private static bool TryCaptureCore(
        IEnumerable<TextRect> displayTexts,
        long recognitionEpoch,
        NormalPageRecognitionLease? sourceLease,
        int pixelWidth,
        int pixelHeight,
        IReadOnlyList<SentenceReflowLayoutBinding>? layoutBindings,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out NormalPageRecognizedFrame? frame)
    {
        // These three guards throw rather than return false; only the failures handled below are
        // turned into a false result.
        ArgumentNullException.ThrowIfNull(displayTexts);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelHeight);

        frame = null;
        // Preparation runs before any region or hash work, so an oversized or malformed input is
        // refused without sorting or hashing anything.
        if (!TryPrepareInputs(displayTexts, layoutBindings, out var preparedTexts, out var preparedBindings))
        {
            return false;
        }

        // Snapshot's geometry rejection, the duplicate-reference check and the checked occurrence
        // counter all throw; they are caught here and become a false result with frame reset to
        // null.
        try
        {
            frame = CapturePrepared(preparedTexts, recognitionEpoch, sourceLease, pixelWidth, pixelHeight, preparedBindings);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or OverflowException)
        {
            frame = null;
            return false;
        }
    }

    private static NormalPageRecognizedFrame CapturePrepared(
        PreparedDisplayText[] displayTexts,
        long recognitionEpoch,
        NormalPageRecognitionLease? sourceLease,
        int pixelWidth,
        int pixelHeight,
        PreparedLayoutBinding[] layoutBindings)
    {
        // The key comparer sorts by quantized position, size, text and MultiLine; the ThenBy chain
        // then breaks ties on raw doubles and their bit patterns, which also separates 0.0 from
        // -0.0 because they compare equal as doubles. Boxes still tied keep input order, because
        // OrderBy is stable.
        var regionSeeds = displayTexts
            .Select(text => CreateDisplayRegionSeed(text.Original, text.NormalizedSourceText, pixelWidth, pixelHeight))
            .OrderBy(seed => seed.Key, DisplayRegionKeyComparer.Instance)
            .ThenBy(seed => seed.Text.Y)
            .ThenBy(seed => BitConverter.DoubleToInt64Bits(seed.Text.Y))
            .ThenBy(seed => seed.Text.X)
            .ThenBy(seed => BitConverter.DoubleToInt64Bits(seed.Text.X))
            .ThenBy(seed => seed.Text.Width)
            .ThenBy(seed => BitConverter.DoubleToInt64Bits(seed.Text.Width))
            .ThenBy(seed => seed.Text.Height)
            .ThenBy(seed => BitConverter.DoubleToInt64Bits(seed.Text.Height))
            .ThenBy(seed => seed.Text.FontSize)
            .ThenBy(seed => BitConverter.DoubleToInt64Bits(seed.Text.FontSize))
            .ThenBy(seed => seed.Text.Angle)
            .ThenBy(seed => BitConverter.DoubleToInt64Bits(seed.Text.Angle))
            .ToArray();

        // Counts how many regions with each key have been numbered so far while walking the sorted
        // array.
        var occurrences = new Dictionary<NormalPageDisplayRegionKey, int>();
        // Total number of regions per key, used to flag every member of a colliding key as
        // ambiguous, including the first.
        var keyCounts = regionSeeds
            .GroupBy(seed => seed.Key)
            .ToDictionary(group => group.Key, group => group.Count());
        // Reference equality, so two distinct TextRect instances with equal values both map to
        // their own regions, while the same instance listed twice is rejected below.
        var regionByOriginal = new Dictionary<TextRect, NormalPageDisplayRegion>(ReferenceEqualityComparer.Instance);
        var displayRegions = new NormalPageDisplayRegion[regionSeeds.Length];
        for (var i = 0; i < regionSeeds.Length; i++)
        {
            var seed = regionSeeds[i];
            occurrences.TryGetValue(seed.Key, out var occurrence);
            occurrences[seed.Key] = checked(occurrence + 1);
            // For example, three boxes that quantize to one key get occurrences 0, 1 and 2 and are
            // all ambiguous; a box with a unique key gets occurrence 0 and is not ambiguous.
            var identity = new NormalPageDisplayRegionIdentity(seed.Key, occurrence, keyCounts[seed.Key] > 1);
            var displayRegion = new NormalPageDisplayRegion(identity, seed.Text);
            if (!regionByOriginal.TryAdd(seed.Original, displayRegion))
            {
                throw new ArgumentException("最终显示集合不得重复引用同一文字框。", nameof(displayTexts));
            }

            displayRegions[i] = displayRegion;
        }

        // Bindings that fail any check in TryBindSemanticGroup are skipped one by one; they do not
        // fail the frame.
        var semanticGroupSeeds = new List<SemanticGroupSeed>();
        foreach (var preparedBinding in layoutBindings)
        {
            if (TryBindSemanticGroup(preparedBinding, regionByOriginal, pixelWidth, pixelHeight, out var candidate))
            {
                semanticGroupSeeds.Add(candidate);
            }
        }

        // Counts how many candidate groups claim each region identity across all candidates.
        var memberUseCounts = semanticGroupSeeds
            .SelectMany(seed => seed.DisplayRegionIdentities)
            .GroupBy(identity => identity)
            .ToDictionary(group => group.Key, group => group.Count());
        // A group survives only if each of its regions is claimed once; if group A uses r1 and r2
        // and group B uses r2 and r3, both are dropped, not just one.
        var uniqueGroups = semanticGroupSeeds
            .Where(seed => seed.DisplayRegionIdentities.All(identity => memberUseCounts[identity] == 1))
            .ToList();
        // Sorting before hashing fixes the group order, so the frame hash does not depend on
        // binding order.
        uniqueGroups.Sort(SemanticGroupSeedComparer.Instance);
        // Group identities are all finished before BuildIdentity starts, because both reuse this
        // single workspace and each Begin clears the previous bytes.
        using var hashWorkspace = new StableHashWorkspace();
        var semanticGroups = new NormalPageSemanticGroup[uniqueGroups.Count];
        for (var i = 0; i < uniqueGroups.Count; i++)
        {
            var group = uniqueGroups[i];
            var identity = BuildSemanticGroupIdentity(group, hashWorkspace);
            semanticGroups[i] = new NormalPageSemanticGroup(
                new NormalPageSemanticGroupIdentity(identity),
                group.SourceBindingIndex,
                group.SourceText,
                Array.AsReadOnly(group.Lines),
                Array.AsReadOnly(group.DisplayRegionIdentities),
                Array.AsReadOnly(group.DisplayRegions));
        }

        // The frame hash takes the already computed group identity values, so it must come after
        // the loop above.
        return new NormalPageRecognizedFrame(
            BuildIdentity(displayRegions, semanticGroups, pixelWidth, pixelHeight, hashWorkspace),
            recognitionEpoch,
            sourceLease!,
            Array.AsReadOnly(displayRegions),
            Array.AsReadOnly(semanticGroups));
    }

    /// <summary>
    /// Two shared running totals cover the whole input: raw characters of box texts and binding
    /// sources, and normalized characters of box, group and line texts.
    /// </summary>
    private static bool TryPrepareInputs(
        IEnumerable<TextRect> displayTexts,
        IReadOnlyList<SentenceReflowLayoutBinding>? layoutBindings,
        out PreparedDisplayText[] preparedTexts,
        out PreparedLayoutBinding[] preparedBindings)
    {
        // The out arrays are set to empty first so every early false leaves them assigned.
        preparedTexts = Array.Empty<PreparedDisplayText>();
        preparedBindings = Array.Empty<PreparedLayoutBinding>();
        var totalCharacters = 0;
        var totalNormalizedCharacters = 0;
        var retainedTexts = new List<PreparedDisplayText>();
        foreach (var text in displayTexts)
        {
            // The count check runs before adding, so the 1001st box fails; a null box or any
            // failed budget rejects the whole capture.
            if (retainedTexts.Count >= MaxDisplayRegionCount ||
                text is null ||
                !TryAddDisplayTextToBudget(ref totalCharacters, text) ||
                !TryNormalizeWithinBudget(text.SourceText, ref totalNormalizedCharacters, out var normalizedSourceText))
            {
                return false;
            }

            retainedTexts.Add(new PreparedDisplayText(text, normalizedSourceText));
        }

        // Without bindings the frame gets display regions only and no semantic groups.
        if (layoutBindings is null)
        {
            preparedTexts = retainedTexts.ToArray();
            return true;
        }

        if (layoutBindings.Count > MaxSemanticGroupCount)
        {
            return false;
        }

        var totalLines = 0;
        var retainedBindings = new List<PreparedLayoutBinding>(layoutBindings.Count);
        for (var i = 0; i < layoutBindings.Count; i++)
        {
            var binding = layoutBindings[i];
            if (binding is null)
            {
                return false;
            }

            // Each line's text is a slice of the plan's source given by TextStart and TextLength,
            // normalized separately for its identity hash.
            var lineCount = binding.LayoutPlan.Lines.Count;
            if (!TryAddToBudget(ref totalLines, lineCount, MaxLayoutLineCount) ||
                !TryAddToBudget(ref totalCharacters, binding.LayoutPlan.SourceText.Length, MaxTotalTextCharacters) ||
                !TryNormalizeWithinBudget(binding.LayoutPlan.SourceText, ref totalNormalizedCharacters, out var normalizedGroupSourceText))
            {
                return false;
            }

            var normalizedLineTexts = new string[lineCount];
            for (var lineIndex = 0; lineIndex < lineCount; lineIndex++)
            {
                var line = binding.LayoutPlan.Lines[lineIndex];
                if (!TryNormalizeWithinBudget(
                        binding.LayoutPlan.SourceText.Substring(line.TextStart, line.TextLength),
                        ref totalNormalizedCharacters,
                        out normalizedLineTexts[lineIndex]))
                {
                    return false;
                }
            }

            // The position i in the caller's list is kept as SourceBindingIndex, since later
            // sorting reorders groups.
            retainedBindings.Add(new PreparedLayoutBinding(i, binding, normalizedGroupSourceText, normalizedLineTexts));
        }

        preparedTexts = retainedTexts.ToArray();
        preparedBindings = retainedBindings.ToArray();
        return true;
    }

    /// <summary>
    /// Source and context must be present and context and any translation well-formed UTF-16; all
    /// three lengths count against the raw-character budget. Source text gets its UTF-16 check
    /// through normalization instead.
    /// </summary>
    private static bool TryAddDisplayTextToBudget(ref int totalCharacters, TextRect text)
    {
        return text.SourceText is not null &&
               text.Context is not null &&
               IsWellFormedUtf16(text.Context) &&
               (text.TranslatedText is null || IsWellFormedUtf16(text.TranslatedText)) &&
               TryAddToBudget(ref totalCharacters, text.SourceText.Length, MaxTotalTextCharacters) &&
               TryAddToBudget(ref totalCharacters, text.Context.Length, MaxTotalTextCharacters) &&
               TryAddToBudget(ref totalCharacters, text.TranslatedText?.Length ?? 0, MaxTotalTextCharacters);
    }

    private static bool IsWellFormedUtf16(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (!char.IsSurrogate(character))
            {
                continue;
            }

            if (!char.IsHighSurrogate(character) || index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
            {
                return false;
            }

            // Skips the low half of a valid pair so it is not judged again as an unpaired
            // surrogate.
            index++;
        }

        return true;
    }

    /// <summary>
    /// Fails on null text, on too-long unnormalized text, on an ArgumentException while
    /// normalizing, or when the result would exceed the normalized budget.
    /// </summary>
    private static bool TryNormalizeWithinBudget(
        string? sourceText,
        ref int totalNormalizedCharacters,
        out string normalizedSourceText)
    {
        normalizedSourceText = string.Empty;
        if (sourceText is null)
        {
            return false;
        }

        try
        {
            // IsNormalized throws ArgumentException for invalid UTF-16, which the catch below
            // turns into false.
            if (!sourceText.IsNormalized(NormalizationForm.FormKC) &&
                sourceText.Length > MaxTotalTextCharacters / MaxCompatibilityNormalizationExpansion)
            {
                return false;
            }

            normalizedSourceText = TranslationTextNormalizer.NormalizeSource(sourceText);
        }
        catch (ArgumentException)
        {
            normalizedSourceText = string.Empty;
            return false;
        }

        // The budget is charged with the normalized length, which can differ from the raw length.
        return TryAddToBudget(ref totalNormalizedCharacters, normalizedSourceText.Length, MaxTotalTextCharacters);
    }

    /// <summary>
    /// On failure the total is left unchanged.
    /// </summary>
    private static bool TryAddToBudget(ref int total, int value, int maximum)
    {
        // Comparing against maximum - total avoids the int overflow that total + value could hit;
        // with total 131000 and value 100, 100 > 72 fails.
        if (value < 0 || value > maximum - total)
        {
            return false;
        }

        total += value;
        return true;
    }

    /// <summary>
    /// Builds a candidate group only when the plan has at least two lines, all inside the page
    /// envelope, its source matches the parent's text ordinally, and every display parent's text is
    /// found in order within that source, separated only by whitespace.
    /// </summary>
    private static bool TryBindSemanticGroup(
        PreparedLayoutBinding preparedBinding,
        Dictionary<TextRect, NormalPageDisplayRegion> regionByOriginal,
        int pixelWidth,
        int pixelHeight,
        out SemanticGroupSeed seed)
    {
        var binding = preparedBinding.Binding;
        if (binding.LayoutPlan.Lines.Count < 2 ||
            binding.DisplayParents.Count == 0 ||
            binding.LayoutPlan.Lines.Any(line => !IsLayoutLineWithinEnvelope(line, pixelWidth, pixelHeight)) ||
            !string.Equals(binding.Parent.SourceText, binding.LayoutPlan.SourceText, StringComparison.Ordinal))
        {
            seed = null!;
            return false;
        }

        var source = binding.LayoutPlan.SourceText;
        var normalizedGroupSourceText = preparedBinding.NormalizedSourceText;
        var cursor = 0;
        var displayIdentities = new List<NormalPageDisplayRegionIdentity>(binding.DisplayParents.Count);
        var displayRegions = new List<NormalPageDisplayRegion>(binding.DisplayParents.Count);
        var boundIdentities = new HashSet<NormalPageDisplayRegionIdentity>();
        foreach (var displayParent in binding.DisplayParents)
        {
            NormalPageDisplayRegion displayRegion;
            // A parent is refused if it is null, already translated, not among this frame's
            // regions, ambiguous by key, or listed twice in the same binding.
            if (displayParent is null ||
                displayParent.TranslatedText is not null ||
                !regionByOriginal.TryGetValue(displayParent, out displayRegion!) ||
                displayRegion.Identity.IsAmbiguous ||
                !boundIdentities.Add(displayRegion.Identity))
            {
                seed = null!;
                return false;
            }

            var normalizedDisplay = displayRegion.Identity.Key.NormalizedSourceText;
            var displaySource = displayParent.SourceText;
            // Empty texts are forced to -1, because IndexOf with an empty string would match at
            // the cursor and bind a region to nothing.
            var foundAt = normalizedDisplay.Length == 0 || displaySource.Length == 0
                ? -1
                : source.IndexOf(displaySource, cursor, StringComparison.Ordinal);
            // For source "Hello  world\n" with parents "Hello" and "world": the first match is at
            // 0 with an empty gap, the second at 7 with gap "  ", and the cursor ends at 12,
            // leaving "\n" as the tail.
            if (foundAt < 0 || !IsIgnorableSemanticGap(source.AsSpan(cursor, foundAt - cursor)))
            {
                seed = null!;
                return false;
            }

            // The cursor advances past the raw match, so a later parent cannot match text an
            // earlier one already used.
            cursor = foundAt + displaySource.Length;
            displayIdentities.Add(displayRegion.Identity);
            displayRegions.Add(displayRegion);
        }

        // Any non-whitespace after the last parent means the regions do not cover the source, so
        // the binding is dropped.
        if (!IsIgnorableSemanticGap(source.AsSpan(cursor)))
        {
            seed = null!;
            return false;
        }

        // Line identities use the normalized line texts prepared earlier, in the same index order
        // as the plan's lines.
        seed = new SemanticGroupSeed(
            preparedBinding.SourceBindingIndex,
            binding.LayoutPlan.SourceText,
            normalizedGroupSourceText,
            binding.LayoutPlan.Lines.ToArray(),
            binding.LayoutPlan.Lines
                .Select((line, index) => SemanticLineIdentity.Create(line, preparedBinding.NormalizedLineTexts[index]))
                .ToArray(),
            displayIdentities.ToArray(),
            displayRegions.ToArray());
        return true;
    }

    /// <summary>
    /// Rune enumeration turns a lone surrogate into the replacement character, which is not
    /// whitespace, so such a gap is not ignorable; an empty gap is.
    /// </summary>
    private static bool IsIgnorableSemanticGap(ReadOnlySpan<char> gap)
    {
        foreach (var rune in gap.EnumerateRunes())
        {
            if (!Rune.IsWhiteSpace(rune))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Allows four times the page size: on an 800×600 page, |X| ≤ 3200, |Y| ≤ 2400, width ≤ 3200,
    /// height ≤ 2400 and font size ≤ 3200. NaN fails every comparison and infinities exceed the
    /// limits, so both are rejected.
    /// </summary>
    private static bool IsLayoutLineWithinEnvelope(OcrLayoutLine line, int pixelWidth, int pixelHeight)
    {
        var horizontalTolerance = pixelWidth * 4d;
        var verticalTolerance = pixelHeight * 4d;
        var maximumFontSize = Math.Max(horizontalTolerance, verticalTolerance);
        return Math.Abs(line.Bounds.X) <= horizontalTolerance &&
               Math.Abs(line.Bounds.Y) <= verticalTolerance &&
               line.Bounds.Width <= horizontalTolerance &&
               line.Bounds.Height <= verticalTolerance &&
               line.FontSize <= maximumFontSize &&
               Math.Abs(line.Angle) <= 360d;
    }

    private static TextRect Snapshot(TextRect text, string parameterName, int pixelWidth, int pixelHeight)
    {
        // Accept moderately off-screen positions while rejecting missing text fields and
        // non-finite, non-positive or oversized geometry.
        var maximumHorizontalCoordinate = pixelWidth * 4d;
        var maximumVerticalCoordinate = pixelHeight * 4d;
        var maximumLength = Math.Max(maximumHorizontalCoordinate, maximumVerticalCoordinate);
        // A NaN MaxWidth is accepted with no further checks; any other MaxWidth must be finite,
        // positive and no wider than the horizontal limit.
        if (text.SourceText is null ||
            text.Context is null ||
            !double.IsFinite(text.X) ||
            !double.IsFinite(text.Y) ||
            !double.IsFinite(text.Width) ||
            !double.IsFinite(text.Height) ||
            !double.IsFinite(text.FontSize) ||
            !double.IsFinite(text.Angle) ||
            text.Width <= 0 ||
            text.Height <= 0 ||
            text.FontSize <= 0 ||
            double.IsNaN(text.MaxWidth) is false && (!double.IsFinite(text.MaxWidth) || text.MaxWidth <= 0) ||
            Math.Abs(text.X) > maximumHorizontalCoordinate ||
            Math.Abs(text.Y) > maximumVerticalCoordinate ||
            text.Width > maximumHorizontalCoordinate ||
            text.Height > maximumVerticalCoordinate ||
            text.FontSize > maximumLength ||
            Math.Abs(text.Angle) > 360 ||
            double.IsNaN(text.MaxWidth) is false && text.MaxWidth > maximumHorizontalCoordinate)
        {
            throw new ArgumentException("显示框必须包含非空文本字段及有限且有效的几何数据。", parameterName);
        }

        // The frame holds this copy, while the caller's instance is kept only as the lookup key
        // for binding display parents.
        return text with { };
    }

    private static DisplayRegionSeed CreateDisplayRegionSeed(
        TextRect original,
        string normalizedSourceText,
        int pixelWidth,
        int pixelHeight)
    {
        // Geometry failures throw from here and are caught in TryCaptureCore; the key uses the
        // copy's values and the text already normalized during preparation.
        var text = Snapshot(original, nameof(original), pixelWidth, pixelHeight);
        return new DisplayRegionSeed(
            original,
            text,
            new NormalPageDisplayRegionKey(
                normalizedSourceText,
                Quantize(text.X, GeometryQuantum),
                Quantize(text.Y, GeometryQuantum),
                Quantize(text.Width, GeometryQuantum),
                Quantize(text.Height, GeometryQuantum),
                Quantize(text.FontSize, GeometryQuantum),
                Quantize(text.Angle, AngleQuantum),
                text.MultiLine));
    }

    /// <summary>
    /// Reuses one SHA-256 hashing stream and writer across identities; only the
    /// terminal hexadecimal digest leaves the workspace.
    /// </summary>
    private sealed class StableHashWorkspace : IDisposable
    {
        /// <summary>
        /// Writes into the stream below; it encodes strings as UTF-8 with a length prefix, so
        /// neighboring fields cannot blur into each other.
        /// </summary>
        private readonly BinaryWriter writer;
        private readonly MemoryStream stream = new();

        public StableHashWorkspace()
        {
            // leaveOpen lets Dispose close the writer and stream separately in a known order.
            writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        }

        /// <summary>
        /// Every hash must begin here: it empties the shared stream, so a second identity started
        /// before Complete would overwrite the first one's bytes.
        /// </summary>
        public BinaryWriter Begin()
        {
            stream.SetLength(0);
            stream.Position = 0;
            return writer;
        }

        /// <summary>
        /// Flushes buffered writer bytes first, then hashes only the first Length bytes, because
        /// GetBuffer can return a larger backing array than the data written.
        /// </summary>
        public string Complete()
        {
            writer.Flush();
            Span<byte> bytes = stackalloc byte[32];
            var written = System.Security.Cryptography.SHA256.HashData(
                stream.GetBuffer().AsSpan(0, checked((int)stream.Length)),
                bytes);
            // SHA-256 yields 32 bytes, so a different count would mean the span is not fully
            // filled.
            if (written != bytes.Length)
            {
                throw new System.Security.Cryptography.CryptographicException("普通网页帧身份哈希长度不正确。");
            }

            // The digest becomes 64 hexadecimal characters.
            return Convert.ToHexString(bytes);
        }

        public void Dispose()
        {
            writer.Dispose();
            stream.Dispose();
        }
    }

    /// <summary>
    /// Hashes page size, every region's key, occurrence and ambiguity in sorted order, and each
    /// group's identity value; the epoch, lease, context and translated text are not included.
    /// </summary>
    private static NormalPageFrameIdentity BuildIdentity(
        NormalPageDisplayRegion[] regions,
        NormalPageSemanticGroup[] semanticGroups,
        int pixelWidth,
        int pixelHeight,
        StableHashWorkspace hashWorkspace)
    {
        var writer = hashWorkspace.Begin();
        // The leading integer tag differs from the group hash's tag 1, so the two byte layouts
        // start differently.
        writer.Write(3);
        writer.Write(pixelWidth);
        writer.Write(pixelHeight);
        writer.Write(regions.Length);
        foreach (var region in regions)
        {
            WriteDisplayRegionIdentity(writer, region.Identity.Key);
            writer.Write(region.Identity.Occurrence);
            writer.Write(region.Identity.IsAmbiguous);
        }

        writer.Write(semanticGroups.Length);
        foreach (var group in semanticGroups)
        {
            // Group identities are already digests, so the frame hash covers each group's content
            // without re-serializing it.
            writer.Write(group.Identity.Value);
        }

        return new NormalPageFrameIdentity(hashWorkspace.Complete());
    }

    private static string BuildSemanticGroupIdentity(
        SemanticGroupSeed group,
        StableHashWorkspace hashWorkspace)
    {
        var writer = hashWorkspace.Begin();
        // Tag 1 marks this layout as a group hash, as opposed to the frame layout tagged 3.
        writer.Write(1);
        WriteSemanticGroupIdentity(writer, group);
        return hashWorkspace.Complete();
    }

    /// <summary>
    /// Lengths are written before each list, so groups with different line or region counts cannot
    /// serialize to the same bytes.
    /// </summary>
    private static void WriteSemanticGroupIdentity(BinaryWriter writer, SemanticGroupSeed group)
    {
        writer.Write(group.NormalizedSourceText);
        writer.Write(group.IdentityLines.Length);
        foreach (var line in group.IdentityLines)
        {
            writer.Write(line.X);
            writer.Write(line.Y);
            writer.Write(line.Width);
            writer.Write(line.Height);
            writer.Write(line.FontSize);
            writer.Write(line.Angle);
            writer.Write(line.NormalizedText);
        }

        writer.Write(group.DisplayRegionIdentities.Length);
        foreach (var identity in group.DisplayRegionIdentities)
        {
            WriteDisplayRegionIdentity(writer, identity.Key);
            writer.Write(identity.Occurrence);
            writer.Write(identity.IsAmbiguous);
        }
    }

    /// <summary>
    /// Only quantized values and normalized text are written, so sub-quantum geometry changes leave
    /// the hash unchanged.
    /// </summary>
    private static void WriteDisplayRegionIdentity(BinaryWriter writer, NormalPageDisplayRegionKey key)
    {
        writer.Write(key.NormalizedSourceText);
        writer.Write(key.X);
        writer.Write(key.Y);
        writer.Write(key.Width);
        writer.Write(key.Height);
        writer.Write(key.FontSize);
        writer.Write(key.Angle);
        writer.Write(key.MultiLine);
    }

    /// <summary>
    /// Rounds halves away from zero: X = 13 with quantum 2 gives 6.5, stored as 7, and -13 gives
    /// -7; 12.9 gives 6.45, stored as 6.
    /// </summary>
    private static long Quantize(double value, double quantum)
    {
        return (long)Math.Round(value / quantum, MidpointRounding.AwayFromZero);
    }

    private sealed record PreparedDisplayText(TextRect Original, string NormalizedSourceText);

    /// <summary>
    /// NormalizedLineTexts holds one entry per plan line, in line order.
    /// </summary>
    private sealed record PreparedLayoutBinding(
        int SourceBindingIndex,
        SentenceReflowLayoutBinding Binding,
        string NormalizedSourceText,
        string[] NormalizedLineTexts);

    /// <summary>
    /// The quantized form of one layout line, used for the group hash and for ordering groups.
    /// </summary>
    private readonly record struct SemanticLineIdentity(
        long X,
        long Y,
        long Width,
        long Height,
        long FontSize,
        long Angle,
        string NormalizedText)
    {
        public static SemanticLineIdentity Create(OcrLayoutLine line, string normalizedText)
        {
            return new SemanticLineIdentity(
                Quantize(line.Bounds.X, GeometryQuantum),
                Quantize(line.Bounds.Y, GeometryQuantum),
                Quantize(line.Bounds.Width, GeometryQuantum),
                Quantize(line.Bounds.Height, GeometryQuantum),
                Quantize(line.FontSize, GeometryQuantum),
                Quantize(line.Angle, AngleQuantum),
                normalizedText);
        }
    }

    /// <summary>
    /// Keeps the raw lines and region objects for the frame alongside the identity-only data that
    /// is hashed and compared.
    /// </summary>
    private sealed record SemanticGroupSeed(
        int SourceBindingIndex,
        string SourceText,
        string NormalizedSourceText,
        OcrLayoutLine[] Lines,
        SemanticLineIdentity[] IdentityLines,
        NormalPageDisplayRegionIdentity[] DisplayRegionIdentities,
        NormalPageDisplayRegion[] DisplayRegions);

    /// <summary>
    /// Original is the caller's instance used for reference lookup; Text is the validated copy
    /// stored in the region.
    /// </summary>
    private sealed record DisplayRegionSeed(
        TextRect Original,
        TextRect Text,
        NormalPageDisplayRegionKey Key);

    /// <summary>
    /// Compares quantized keys only, so distinct boxes with equal keys tie here and are ordered by
    /// the raw-value ThenBy chain in CapturePrepared.
    /// </summary>
    private sealed class DisplayRegionKeyComparer : IComparer<NormalPageDisplayRegionKey>
    {
        public static DisplayRegionKeyComparer Instance { get; } = new();

        /// <summary>
        /// The comparison runs Y, X, Width, Height, FontSize,
        /// Angle, then the normalised text by ordinal, then MultiLine.
        /// </summary>
        public int Compare(NormalPageDisplayRegionKey left, NormalPageDisplayRegionKey right)
        {
            // Y comes before X so regions sort top to bottom, then left to right within the same
            // row.
            Span<long> leftValues =
            [
                left.Y,
                left.X,
                left.Width,
                left.Height,
                left.FontSize,
                left.Angle
            ];
            Span<long> rightValues =
            [
                right.Y,
                right.X,
                right.Width,
                right.Height,
                right.FontSize,
                right.Angle
            ];
            for (var i = 0; i < leftValues.Length; i++)
            {
                var comparison = leftValues[i].CompareTo(rightValues[i]);
                if (comparison != 0)
                {
                    return comparison;
                }
            }

            // Text is compared by ordinal order, and last of all MultiLine, where false sorts
            // before true.
            var textComparison = string.CompareOrdinal(left.NormalizedSourceText, right.NormalizedSourceText);
            return textComparison == 0 ? left.MultiLine.CompareTo(right.MultiLine) : textComparison;
        }
    }

    /// <summary>
    /// Orders groups by first-line position, normalized source text, line count, each line, region
    /// count, and then each region's key, ambiguity and occurrence.
    /// </summary>
    private sealed class SemanticGroupSeedComparer : IComparer<SemanticGroupSeed>
    {
        public static SemanticGroupSeedComparer Instance { get; } = new();

        public int Compare(SemanticGroupSeed? left, SemanticGroupSeed? right)
        {
            // Nulls sort first; the sort in CapturePrepared never passes null, because candidate
            // groups are only added when binding succeeds.
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left is null)
            {
                return -1;
            }

            if (right is null)
            {
                return 1;
            }

            // Index 0 always exists, because binding rejects plans with fewer than two lines.
            var comparison = CompareLinePosition(left.IdentityLines[0], right.IdentityLines[0]);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = string.CompareOrdinal(left.NormalizedSourceText, right.NormalizedSourceText);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = left.IdentityLines.Length.CompareTo(right.IdentityLines.Length);
            if (comparison != 0)
            {
                return comparison;
            }

            for (var i = 0; i < left.IdentityLines.Length; i++)
            {
                comparison = CompareLine(left.IdentityLines[i], right.IdentityLines[i]);
                if (comparison != 0)
                {
                    return comparison;
                }
            }

            comparison = left.DisplayRegionIdentities.Length.CompareTo(right.DisplayRegionIdentities.Length);
            if (comparison != 0)
            {
                return comparison;
            }

            for (var i = 0; i < left.DisplayRegionIdentities.Length; i++)
            {
                comparison = DisplayRegionKeyComparer.Instance.Compare(left.DisplayRegionIdentities[i].Key!, right.DisplayRegionIdentities[i].Key!);
                if (comparison != 0)
                {
                    return comparison;
                }

                comparison = left.DisplayRegionIdentities[i].IsAmbiguous.CompareTo(right.DisplayRegionIdentities[i].IsAmbiguous);
                if (comparison != 0)
                {
                    return comparison;
                }

                comparison = left.DisplayRegionIdentities[i].Occurrence.CompareTo(right.DisplayRegionIdentities[i].Occurrence);
                if (comparison != 0)
                {
                    return comparison;
                }
            }

            return 0;
        }

        /// <summary>
        /// Top to bottom, then left to right, by quantized first-line bounds.
        /// </summary>
        private static int CompareLinePosition(SemanticLineIdentity left, SemanticLineIdentity right)
        {
            var comparison = left.Y.CompareTo(right.Y);
            return comparison == 0 ? left.X.CompareTo(right.X) : comparison;
        }

        /// <summary>
        /// Unlike CompareLinePosition, this compares X before Y, then size, font size, angle and
        /// normalized text.
        /// </summary>
        private static int CompareLine(SemanticLineIdentity left, SemanticLineIdentity right)
        {
            Span<long> leftValues =
            [
                left.X,
                left.Y,
                left.Width,
                left.Height,
                left.FontSize,
                left.Angle
            ];
            Span<long> rightValues =
            [
                right.X,
                right.Y,
                right.Width,
                right.Height,
                right.FontSize,
                right.Angle
            ];
            for (var i = 0; i < leftValues.Length; i++)
            {
                var comparison = leftValues[i].CompareTo(rightValues[i]);
                if (comparison != 0)
                {
                    return comparison;
                }
            }

            return string.CompareOrdinal(left.NormalizedText, right.NormalizedText);
        }
    }
}
