/*
 * Update takes one frame's recognized text boxes, pairs each with a tracked entry by box overlap,
 * and returns a stabilized list sorted by Y then X. Each entry keeps a confirmed reading. A small
 * change is held as pending until it repeats for enough consecutive frames, while a larger change
 * replaces the confirmed reading at once. Entries missing from a frame are still emitted for a few
 * frames. Entries that look like identifiers, or that keep showing changing numbers, are hidden.
 * The tracked list persists across calls until Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TransLens.Modules.Translate;

/// <summary>
/// 轻量跟踪器：在后续帧里保留已确认的原文，并抑制疑似短暂变体与动态编号。
/// </summary>
internal sealed class TemporalTextTracker {
    private readonly List<TrackedText> tracked = [];
    private readonly int missingFrameGrace;
    private readonly int variantConfirmationFrames;

    public TemporalTextTracker(int missingFrameGrace = 2, int variantConfirmationFrames = 2) {
        // Negative values are clamped, so the grace is at least 0 and confirmation needs at least
        // 1 frame.
        this.missingFrameGrace = Math.Max(0, missingFrameGrace);
        this.variantConfirmationFrames = Math.Max(1, variantConfirmationFrames);
    }

    public IReadOnlyList<TextRect> Update(IEnumerable<TextRect> currentTexts) {
        var current = currentTexts
            .Where(text => !string.IsNullOrWhiteSpace(text.SourceText))
            .ToArray();

        // If no current box overlaps any tracked entry, the scene is treated as new and all
        // tracking is dropped, so old entries are not carried as missing. A fresh all-false array
        // lets every entry be considered.
        if (current.Length > 0 && tracked.Count > 0 && !current.Any(text => FindBestMatch(text, new bool[tracked.Count]) >= 0)) {
            tracked.Clear();
        }

        var matched = new bool[tracked.Count];
        var emitted = new List<TextRect>(Math.Max(current.Length, tracked.Count));

        foreach (var text in current) {
            // Each tracked entry can be claimed by only one box per frame.
            var index = FindBestMatch(text, matched);
            if (index < 0) {
                var created = new TrackedText(text) {
                    Suppressed = LooksLikeDynamicIdentifier(text.SourceText)
                };
                tracked.Add(created);
                // The new entry is marked matched, so the missing pass below does not age it in
                // this frame.
                Array.Resize(ref matched, tracked.Count);
                matched[^1] = true;
                if (!created.Suppressed) {
                    emitted.Add(text);
                }
                continue;
            }

            matched[index] = true;
            var item = tracked[index];
            item.MissingFrames = 0;

            // Text is the same after normalization, so the new box is taken and any pending
            // variant and suppression are cleared.
            if (SameSource(item.Confirmed.SourceText, text.SourceText)) {
                item.Confirmed = text;
                item.Pending = null;
                item.PendingFrames = 0;
                item.UnstableNumericVariants = 0;
                item.Suppressed = false;
            }
            else if (IsLikelyTransientVariant(item.Confirmed, text)) {
                if (NumberTokensDiffer(item.Confirmed.SourceText, text.SourceText)) {
                    item.UnstableNumericVariants++;
                    // 多次读到不同数字时抑制该文字。
                    if (item.UnstableNumericVariants >= 3) {
                        item.Suppressed = true;
                    }
                }

                // The pending count grows only while consecutive readings agree, and any other
                // variant restarts it at 1.
                if (item.Pending is not null && SameSource(item.Pending.SourceText, text.SourceText)) {
                    item.PendingFrames++;
                    item.Pending = text;
                }
                else {
                    item.Pending = text;
                    item.PendingFrames = 1;
                }

                if (item.PendingFrames >= variantConfirmationFrames) {
                    item.Confirmed = text;
                    item.Pending = null;
                    item.PendingFrames = 0;
                    item.UnstableNumericVariants = 0;
                    item.Suppressed = false;
                }
            }
            else {
                // On a large change, the new text is accepted immediately as the confirmed one.
                item.Confirmed = text;
                item.Pending = null;
                item.PendingFrames = 0;
                item.UnstableNumericVariants = 0;
                item.Suppressed = false;
            }

            // The confirmed box is emitted, not the current one, so a pending variant stays
            // hidden.
            if (!item.Suppressed) {
                emitted.Add(item.Confirmed);
            }
        }

        // The loop runs in reverse so RemoveAt does not shift indices still to be visited. matched
        // was resized on each add, so it covers every entry.
        for (var index = tracked.Count - 1; index >= 0; index--) {
            if (matched[index]) {
                continue;
            }

            var item = tracked[index];
            item.MissingFrames++;
            item.Pending = null;
            item.PendingFrames = 0;

            // With a grace of 2, an entry is emitted for 2 missing frames and removed on the 3rd.
            if (item.MissingFrames > missingFrameGrace) {
                tracked.RemoveAt(index);
            }
            else if (!item.Suppressed) {
                emitted.Add(item.Confirmed);
            }
        }

        return emitted
            .Distinct()
            .OrderBy(text => text.Y)
            .ThenBy(text => text.X)
            .ToArray();
    }

    public void Reset() => tracked.Clear();

    /// <summary>
    /// Picks the unclaimed entry with the highest overlap, which must be at least 0.3. Returns -1
    /// if none qualifies.
    /// </summary>
    private int FindBestMatch(TextRect text, bool[] matched) {
        var bestIndex = -1;
        var bestOverlap = 0d;
        for (var index = 0; index < tracked.Count; index++) {
            if (matched[index]) {
                continue;
            }
            var overlap = SpatialOverlap(text, tracked[index].Confirmed);
            if (overlap >= 0.3d && overlap > bestOverlap) {
                bestIndex = index;
                bestOverlap = overlap;
            }
        }
        return bestIndex;
    }

    private static bool SameSource(string left, string right) =>
        string.Equals(TranslationTextNormalizer.NormalizeSource(left), TranslationTextNormalizer.NormalizeSource(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty text, containment, or a length ratio of at least 0.82 (with the shorter text at least
    /// 3 long) counts as the same entity. Only lengths are compared here, not content: lengths 9
    /// and 10 give 0.9 and qualify, while 9 and 11 give 0.818 and do not.
    /// </summary>
    private static bool IsLikelyTransientVariant(TextRect confirmed, TextRect current) {
        var left = TranslationTextNormalizer.NormalizeSource(confirmed.SourceText);
        var right = TranslationTextNormalizer.NormalizeSource(current.SourceText);
        if (left.Length == 0 || right.Length == 0) {
            return true;
        }

        // 包含关系也按同一实体处理。
        if (left.Contains(right, StringComparison.OrdinalIgnoreCase) ||
            right.Contains(left, StringComparison.OrdinalIgnoreCase)) {
            return true;
        }

        var shortest = Math.Min(left.Length, right.Length);
        var longest = Math.Max(left.Length, right.Length);
        return shortest >= 3 && (double)shortest / longest >= 0.82d;
    }

    private static bool NumberTokensDiffer(string left, string right) {
        // A token is a digit run joined by dots or commas, so "1,200.5" is one token.
        static string[] Tokens(string value) => Regex.Matches(value, @"\d+(?:[.,]\d+)*")
            .Select(match => match.Value)
            .ToArray();

        var lhs = Tokens(left);
        var rhs = Tokens(right);
        // Returns false when neither side contains numbers.
        return (lhs.Length > 0 || rhs.Length > 0) &&
               !lhs.AsSpan().SequenceEqual(rhs, StringComparer.Ordinal);
    }

    /// <summary>
    /// Flags text with the standalone word ID, or with any run of five or more digits.
    /// </summary>
    private static bool LooksLikeDynamicIdentifier(string source) {
        var normalized = TranslationTextNormalizer.NormalizeSource(source).ToUpperInvariant();
        if (Regex.IsMatch(normalized, @"\bID\b", RegexOptions.CultureInvariant)) {
            return true;
        }
        return Regex.Matches(normalized, @"\d+")
            .Any(match => match.Value.Length >= 5);
    }

    private static double SpatialOverlap(TextRect left, TextRect right) {
        var leftArea = left.Width * left.Height;
        var rightArea = right.Width * right.Height;
        if (leftArea <= 0 || rightArea <= 0) {
            return 0;
        }
        var width = Math.Max(0, Math.Min(left.X + left.Width, right.X + right.Width) - Math.Max(left.X, right.X));
        var height = Math.Max(0, Math.Min(left.Y + left.Height, right.Y + right.Height) - Math.Max(left.Y, right.Y));
        // Intersection area is divided by the smaller box's area, so a small box lying inside a
        // large one scores fully.
        return width * height / Math.Min(leftArea, rightArea);
    }

    /// <summary>
    /// Per-entry state that persists across Update calls.
    /// </summary>
    private sealed class TrackedText(TextRect confirmed) {
        public TextRect Confirmed { get; set; } = confirmed;
        public TextRect? Pending { get; set; }
        public int PendingFrames { get; set; }
        public int MissingFrames { get; set; }
        public int UnstableNumericVariants { get; set; }
        public bool Suppressed { get; set; }
    }
}
