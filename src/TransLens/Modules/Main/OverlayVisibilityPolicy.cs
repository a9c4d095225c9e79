/*
 * Decides whether the overlay as a whole should show, based on a batch of hit samples, and whether
 * each translated text box should show, based on pointer position and any popup areas over it. The
 * overlay check counts qualifying samples against a threshold. The per-text check applies popup
 * cover first and then compares a pointer hit test against the invert flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TransLens;

namespace TransLens.Modules.Main;

/// <summary>What a hit-test sample over the overlay area found.</summary>
internal enum OverlayHitKind
{
    /// <summary>The window under the point could not be determined.</summary>
    Unknown,
    /// <summary>The target window or its process family.</summary>
    Game,
    /// <summary>One of our own overlay windows.</summary>
    OverlayContent,
    /// <summary>A window that is not counted as covering the target.</summary>
    OtherWindow,
    /// <summary>A window of another program covering the target; the only kind not counted as visible.</summary>
    Occluder,
}

static class OverlayVisibilityPolicy
{
    public static bool ShouldShowOverlay(ReadOnlySpan<OverlayHitKind> samples, int requiredVisibleSamples = 3)
    {
        var visible = 0;
        foreach (var sample in samples)
        {
            // Only these four kinds count toward the threshold, and every other kind is skipped;
            // with the default of 3, five samples of which two qualify keep the overlay hidden.
            if (sample is OverlayHitKind.Game or OverlayHitKind.OverlayContent or OverlayHitKind.OtherWindow or OverlayHitKind.Unknown)
                visible++;
        }

        return visible >= requiredVisibleSamples;
    }

    public static bool ShouldShowText(
        TextRect rect,
        double mouseX,
        double mouseY,
        double scale,
        bool invertPointerBehavior,
        IEnumerable<RectangleF>? occludedAreas = null)
    {
        // Popup cover wins over any pointer rule, and it is tested on the unscaled rect, while the
        // pointer test below uses scaled coordinates.
        if (IsCoveredByPopup(rect, occludedAreas))
            return false;

        double left = rect.X * scale;
        double top = rect.Y * scale;
        double right = left + rect.Width * scale;
        double bottom = top + rect.Height * scale;
        bool pointerMatches = mouseX >= left && mouseX <= right && mouseY >= top && mouseY <= bottom;
        // With X=10, Width=20 and scale 2, the span is 20..60, so mouseX 30 is a hit; without
        // inversion the text then hides, and with inversion it shows only while hovered.
        return pointerMatches == invertPointerBehavior;
    }

    private static bool IsCoveredByPopup(TextRect rect, IEnumerable<RectangleF>? occludedAreas)
    {
        if (occludedAreas is null)
            return false;

        var textBounds = new RectangleF(
            (float)rect.X,
            (float)rect.Y,
            (float)rect.Width,
            (float)rect.Height);

        foreach (var popupBounds in occludedAreas)
        {
            // Empty popup rectangles are skipped; RectangleF.IntersectsWith uses strict
            // comparisons, so edges that merely touch do not count as cover.
            if (!popupBounds.IsEmpty && textBounds.IntersectsWith(popupBounds))
                return true;
        }

        return false;
    }
}
