/*
 * What an overlay window knows of its target, beside Win32: the target's process family
 * (registered with TargetWindowFamilyCoordinator while the overlay is open), the popups of that
 * family (the shared PopupWatcher attached to each of its processes, their screen bounds kept in
 * the shared PopupTracker, unknown dialog classes learned into LearnedPopupStore in learning mode,
 * which follows the user settings as they change),
 * the kind of window a hit-test sample over the overlay found, and which texts show under the
 * pointer and the popups (OverlayVisibilityPolicy, in captured-image pixels).
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;
using TransLens.Modules.WindowDiscovery;
using TransLens.Stores;

namespace TransLens.Modules.Main;

/// <summary>The family, popups and visibility of one overlay's target.</summary>
internal sealed class OverlayTargetWatch(
    TargetWindowFamilyCoordinator family,
    PopupWatcher watcher,
    PopupTracker tracker,
    LearnedPopupStore learned,
    OverlayWindowOcclusionPolicy occlusion,
    IOptionsMonitor<UserSettings> settings) : IDisposable
{
    private readonly Dictionary<nint, uint> shownPopups = [];
    private readonly HashSet<uint> attached = [];
    private IDisposable? lease;
    private IDisposable? learning;
    private SynchronizationContext? ui;
    private nint target;
    private uint targetProcessId;

    /// <summary>Registers the family of <paramref name="targetWindow"/> and follows its popups.</summary>
    public void Start(nint targetWindow, uint processId, string name)
    {
        (target, targetProcessId) = (targetWindow, processId);
        lease = family.Register(targetWindow, processId, name);
        watcher.PopupShown += OnPopupShown;
        watcher.PopupHidden += OnPopupHidden;
        watcher.UnknownWindowSeen += OnUnknownWindowSeen;
    }

    /// <summary>
    /// Attaches the popup hooks to every process of the family, now and as it changes; called on
    /// the UI thread, whose message loop carries the hooks' events.
    /// </summary>
    public void AttachPopups()
    {
        ui = SynchronizationContext.Current;
        watcher.SetCustomClasses(learned.Classes);
        watcher.LearningMode = settings.CurrentValue.LearnPopupClasses;
        learning = settings.OnChange(changed => watcher.LearningMode = changed.LearnPopupClasses);
        family.FamilyChanged += OnFamilyChanged;
        foreach (var processId in family.GetSnapshot(target)?.ProcessIds ?? [])
            Attach(processId);
    }

    /// <summary>What the root window <paramref name="window"/> (0 for none) under a sample point is to the overlay.</summary>
    public OverlayHitKind Classify(nint window, uint processId)
    {
        if (window == 0)
            return OverlayHitKind.Unknown;
        if (occlusion.IsOverlayInfrastructureWindow(window))
            return OverlayHitKind.OverlayContent;
        var related = family.IsRelatedProcess(target, processId);
        if (window == target || processId == targetProcessId || related)
            return OverlayHitKind.Game;
        return occlusion.ShouldIgnoreCandidate(window, processId, targetProcessId, related) ? OverlayHitKind.OtherWindow : OverlayHitKind.Occluder;
    }

    /// <summary>
    /// The texts to draw: <paramref name="origin"/> (the target's top left) and
    /// <paramref name="pointer"/> are in screen pixels, <paramref name="scale"/> is screen pixels
    /// per captured-image pixel.
    /// </summary>
    public IReadOnlyList<TextRect> VisibleTexts(IReadOnlyList<TextRect> texts, PointF origin, double scale, PointF pointer, bool invertPointerBehavior)
    {
        var popups = (family.GetSnapshot(target)?.ProcessIds ?? [])
            .SelectMany(tracker.GetBounds)
            .Select(bounds => new RectangleF((float)((bounds.X - origin.X) / scale), (float)((bounds.Y - origin.Y) / scale), (float)(bounds.Width / scale), (float)(bounds.Height / scale)))
            .ToArray();
        return [.. texts.Where(text => OverlayVisibilityPolicy.ShouldShowText(text, pointer.X - origin.X, pointer.Y - origin.Y, scale, invertPointerBehavior, popups))];
    }

    /// <summary>Lets the family and the popups go.</summary>
    public void Dispose()
    {
        family.FamilyChanged -= OnFamilyChanged;
        watcher.PopupShown -= OnPopupShown;
        watcher.PopupHidden -= OnPopupHidden;
        watcher.UnknownWindowSeen -= OnUnknownWindowSeen;
        foreach (var processId in attached)
            watcher.Detach(processId, target);
        foreach (var (window, processId) in shownPopups)
            tracker.Remove(processId, window);
        lease?.Dispose();
        learning?.Dispose();
    }

    private void Attach(uint processId)
    {
        if (watcher.Attach(processId, target))
            attached.Add(processId);
    }

    private void OnFamilyChanged(object? sender, TargetWindowFamilyChangedEventArgs e)
    {
        if (e.RootWindow != target)
            return;
        ui?.Post(_ =>
        {
            foreach (var processId in e.AddedProcessIds)
                Attach(processId);
            foreach (var processId in e.RemovedProcessIds.Where(attached.Remove))
                watcher.Detach(processId, target);
        }, null);
    }

    private void OnPopupShown(PopupInfo popup)
    {
        if (!family.IsRelatedProcess(target, popup.Pid) || !GetWindowRect(popup.Hwnd, out var rect))
            return;
        shownPopups[popup.Hwnd] = popup.Pid;
        tracker.Add(popup.Pid, popup.Hwnd, RectangleF.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom));
    }

    private void OnPopupHidden(nint window)
    {
        if (shownPopups.Remove(window, out var processId))
            tracker.Remove(processId, window);
    }

    private void OnUnknownWindowSeen(string className)
    {
        learned.Add(className);
        watcher.AddCustomClass(className);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(nint window, out Rect rect);
}
