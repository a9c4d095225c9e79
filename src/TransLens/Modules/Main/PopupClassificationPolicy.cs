/*
 * Decides from a window's class name and pixel size whether a newly shown window should be
 * translated as a popup. It separately decides whether an unmatched window is big enough, and of a
 * kind, to report for learning. The checks run in a fixed order, so the exclusions win even over
 * the custom list.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

namespace TransLens.Modules.Main;

internal static class PopupClassificationPolicy
{
    private const int MinimumWindowWidth = 24;
    private const int MinimumWindowHeight = 16;
    private const int MinimumChromiumPopupWidth = 96;
    private const int MinimumChromiumPopupHeight = 64;

    public static bool ShouldTranslate(
        string? className,
        int width,
        int height,
        IReadOnlyCollection<string> customClasses)
    {
        // Rejection runs first. A blank class, anything under 24x16, shadow classes and this
        // render-widget class are refused even when listed in customClasses.
        if (string.IsNullOrWhiteSpace(className) ||
            width < MinimumWindowWidth ||
            height < MinimumWindowHeight ||
            className.Contains("SysShadow", StringComparison.OrdinalIgnoreCase) ||
            className == "Chrome_RenderWidgetHostHWND")
        {
            return false;
        }

        if (customClasses.Contains(className))
        {
            return true;
        }

        if (className == "#32768" || className.Contains("Popup", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (className == "Chrome_WidgetWin_1")
        {
            // This class counts only at 96x64 or more. For example, a window of 80x200 returns
            // false.
            return width >= MinimumChromiumPopupWidth && height >= MinimumChromiumPopupHeight;
        }

        return className is "Qt5QWindowIcon" or "#32770";
    }

    public static bool LooksLikeDialog(int width, int height)
        => width >= 120 && height >= 80;

    public static bool ShouldLearn(string? className, int width, int height)
        => LooksLikeDialog(width, height) &&
           className is not ("Chrome_RenderWidgetHostHWND"
               or "Chrome_WidgetWin_0"
               or "CefBrowserWindow"
               or "WorkerWindowClass");
}
