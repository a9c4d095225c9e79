/*
 * Listens for window show, hide and destroy WinEvents in attached processes, and raises events for
 * windows classified as popups. Attach records the process's current top-level windows, plus the
 * given main window, as an ignored baseline. It then installs one out-of-context hook per pid. For
 * show events, the hook callback filters out baseline and attached windows and then applies
 * PopupClassificationPolicy before raising PopupShown, or UnknownWindowSeen in learning mode.
 * Detach and Dispose remove hooks and baselines.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace TransLens.Modules.Main;

/// <summary>
/// Handle, class name and owning process id of a window accepted as a popup.
/// </summary>
public readonly record struct PopupInfo(nint Hwnd, string ClassName, uint Pid);

/// <summary>
/// 针对目标进程监听 WinEvent，仅转发判定为弹窗的顶层窗口。
/// 启动前已存在的同进程顶层窗口被视为主窗口/壳窗口并永久忽略。
/// </summary>
public sealed class PopupWatcher : IDisposable
{
    /// <summary>
    /// The hook range from DESTROY to HIDE holds exactly these three codes. The callback therefore
    /// treats anything that is neither destroy nor hide as show.
    /// </summary>
    private const uint EVENT_OBJECT_DESTROY = 0x8001;
    private const uint EVENT_OBJECT_SHOW = 0x8002;
    private const uint EVENT_OBJECT_HIDE = 0x8003;
    /// <summary>
    /// With out-of-context hooks the callback runs in this process, which is why no module handle
    /// is passed.
    /// </summary>
    private const uint WINEVENT_OUTOFCONTEXT = 0;
    private const int OBJID_WINDOW = 0;

    private delegate void WinEventDelegate(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);
    private delegate bool EnumWindowsDelegate(nint window, nint parameter);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc, WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hWinEventHook);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsDelegate callback, nint parameter);

    private readonly ILogger<PopupWatcher> logger;
    private readonly Dictionary<uint, nint> hooks = [];
    private readonly Dictionary<uint, HashSet<nint>> ignoredWindowsByProcess = [];
    private readonly PopupAttachmentRegistry attachments = new();
    private readonly HashSet<string> reportedUnknown = new(StringComparer.Ordinal);
    /// <summary>
    /// Held in a field so the delegate given to native code stays referenced for the watcher's
    /// lifetime.
    /// </summary>
    private readonly WinEventDelegate callback;
    /// <summary>
    /// The array is replaced as a whole, never mutated. The callback reading it sees either the old
    /// list or the new one.
    /// </summary>
    private volatile string[] customClasses = Array.Empty<string>();
    private bool disposed;

    public PopupWatcher(ILogger<PopupWatcher> logger)
    {
        this.logger = logger;
        callback = WinEventProc;
    }

    public bool LearningMode { get; set; }
    public event Action<PopupInfo>? PopupShown;
    public event Action<nint>? PopupHidden;
    public event Action<string>? UnknownWindowSeen;

    public void SetCustomClasses(IEnumerable<string> classes)
    {
        // Drops blank entries and removes duplicates by ordinal comparison, then replaces the
        // previous list entirely.
        customClasses = [.. classes.Where(static c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.Ordinal)];
    }

    public void AddCustomClass(string className)
    {
        if (string.IsNullOrWhiteSpace(className) || Array.IndexOf(customClasses, className) >= 0)
        {
            return;
        }

        // Copy-on-write: builds an array one element longer and publishes it in a single
        // assignment.
        var updated = new string[customClasses.Length + 1];
        customClasses.CopyTo(updated, 0);
        updated[^1] = className;
        customClasses = updated;
    }

    public bool Attach(uint pid, nint mainWindow)
    {
        if (disposed || pid == 0)
        {
            return false;
        }
        // If the registry does not take this pair as new, no second hook is installed. The window
        // joins any existing baseline, and the result reflects whether the pid already has a hook.
        if (!attachments.Add(pid, mainWindow))
        {
            if (ignoredWindowsByProcess.TryGetValue(pid, out var ignored))
            {
                ignored.Add(mainWindow);
            }
            return hooks.ContainsKey(pid);
        }

        // The baseline is every top-level window the process owns now, plus the main window even
        // if enumeration missed it. The callback never reports these windows.
        var preExistingWindows = EnumerateTopLevelWindows(pid);
        preExistingWindows.Add(mainWindow);
        ignoredWindowsByProcess[pid] = preExistingWindows;

        // A thread id of 0 hooks every thread of the process.
        var hook = SetWinEventHook(EVENT_OBJECT_DESTROY, EVENT_OBJECT_HIDE, nint.Zero, callback, pid, 0, WINEVENT_OUTOFCONTEXT);
        if (hook == nint.Zero)
        {
            // Rolls back the registry entry and the baseline, so a later Attach starts fresh.
            attachments.Remove(pid, mainWindow);
            ignoredWindowsByProcess.Remove(pid);
            logger.LogWarning("SetWinEventHook 失败 pid={Pid}", pid);
            return false;
        }

        hooks[pid] = hook;
        logger.LogDebug("PopupWatcher attached pid={Pid}, ignoredBaselineWindows={IgnoredBaselineWindows}", pid, preExistingWindows.Count);
        return true;
    }

    public bool Detach(uint pid, nint mainWindow)
    {
        // Nothing is torn down unless the registry accepts removal of this exact pair.
        if (!attachments.Remove(pid, mainWindow))
        {
            return false;
        }

        if (hooks.Remove(pid, out var hook) && hook != nint.Zero)
        {
            UnhookWinEvent(hook);
            logger.LogDebug("PopupWatcher detached pid={Pid}", pid);
        }

        ignoredWindowsByProcess.Remove(pid);
        return true;
    }

    private void WinEventProc(nint hook, uint ev, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // Events for sub-objects of a window carry other idObject values and are skipped.
        if (hwnd == nint.Zero || idObject != OBJID_WINDOW)
        {
            return;
        }

        try
        {
            // Hide and destroy skip the class and baseline checks. Subscribers receive them for
            // any window of a hooked process and must ignore handles they do not track.
            if (ev is EVENT_OBJECT_DESTROY or EVENT_OBJECT_HIDE)
            {
                PopupHidden?.Invoke(hwnd);
                return;
            }

            var cls = GetClass(hwnd);
            if (!IsWindowVisible(hwnd) || !GetWindowRect(hwnd, out var rect))
            {
                return;
            }

            // Size comes from the screen rectangle. For example, Left 100 and Right 340 give a
            // width of 240.
            var w = rect.Right - rect.Left;
            var h = rect.Bottom - rect.Top;
            // The callback has no process id, so it is read from the window itself.
            GetWindowThreadProcessId(hwnd, out var pid);
            if (ignoredWindowsByProcess.TryGetValue(pid, out var ignored) && ignored.Contains(hwnd))
            {
                return;
            }
            if (attachments.Contains(pid, hwnd))
            {
                return;
            }

            if (PopupClassificationPolicy.ShouldTranslate(cls, w, h, customClasses))
            {
                logger.LogDebug("Popup shown hwnd=0x{Hwnd:X} cls={Cls} {W}x{H}", hwnd.ToInt64(), cls, w, h);
                PopupShown?.Invoke(new PopupInfo(hwnd, cls, pid));
            }
            else if (LearningMode &&
                     PopupClassificationPolicy.ShouldLearn(cls, w, h) &&
                     reportedUnknown.Add(cls))
            {
                // Reached only for a class that passed ShouldLearn and was not already in
                // reportedUnknown. Each class is therefore reported at most once per watcher,
                // across all processes.
                logger.LogInformation(
                    "学习模式检测到未知弹窗类型。ClassName={ClassName}, Width={Width}, Height={Height}, ProcessId={ProcessId}",
                    cls,
                    w,
                    h,
                    pid);
                UnknownWindowSeen?.Invoke(cls);
            }
        }
        catch (Exception ex)
        {
            // Exceptions, including those thrown by subscribers, are logged at debug level and
            // swallowed rather than passed into the native callback.
            logger.LogDebug(ex, "PopupWatcher 回调异常");
        }
    }

    private static string GetClass(nint hwnd)
    {
        var sb = new StringBuilder(256);
        // A zero return gives an empty string, which ShouldTranslate rejects as blank.
        return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : string.Empty;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        // Set before cleanup so that Attach refuses new hooks from this point on.
        disposed = true;
        foreach (var hook in hooks.Values)
        {
            if (hook != nint.Zero)
            {
                UnhookWinEvent(hook);
            }
        }
        hooks.Clear();
        ignoredWindowsByProcess.Clear();
    }

    private static HashSet<nint> EnumerateTopLevelWindows(uint processId)
    {
        HashSet<nint> windows = [];
        // EnumWindows runs the callback synchronously, so the captured set is complete when it
        // returns.
        _ = EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var windowProcessId);
            if (windowProcessId == processId)
            {
                windows.Add(window);
            }
            // Returning true keeps the enumeration going over all top-level windows.
            return true;
        }, nint.Zero);
        return windows;
    }
}
