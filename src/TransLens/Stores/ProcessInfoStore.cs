/*
 * The windows the user can translate: the visible, titled top-level windows of other processes
 * (Win32 EnumWindows), and the one the next translation window opens on.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TransLens.Stores;

/// <summary>A top-level window of a process.</summary>
/// <param name="Hwnd">The window handle.</param>
/// <param name="ProcessId">The owning process.</param>
/// <param name="Name">The process name, which names the target in the settings.</param>
/// <param name="Title">The window title.</param>
public sealed record ProcessInfo(nint Hwnd, int ProcessId, string Name, string Title);

/// <summary>Lists target windows and holds the chosen one.</summary>
public interface IProcessInfoStore
{
    /// <summary>The target the next translation window opens on; the main window sets it before it opens one.</summary>
    ProcessInfo? Current { get; set; }

    /// <summary>The visible, titled top-level windows of other processes, in Z order.</summary>
    IReadOnlyList<ProcessInfo> GetWindows();
}

/// <summary><see cref="IProcessInfoStore"/> over the Win32 window list.</summary>
internal sealed class ProcessInfoStore : IProcessInfoStore
{
    /// <inheritdoc />
    public ProcessInfo? Current { get; set; }

    /// <inheritdoc />
    public IReadOnlyList<ProcessInfo> GetWindows()
    {
        var windows = new List<ProcessInfo>();
        var self = Environment.ProcessId;
        EnumWindows((hwnd, _) =>
        {
            var length = GetWindowTextLengthW(hwnd);
            if (!IsWindowVisible(hwnd) || length == 0)
                return true;
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == self)
                return true;
            var title = new StringBuilder(length + 1);
            GetWindowTextW(hwnd, title, title.Capacity);
            try
            {
                using var process = Process.GetProcessById((int)pid);
                windows.Add(new ProcessInfo(hwnd, (int)pid, process.ProcessName, title.ToString()));
            }
            catch (ArgumentException)
            {
                // The process ended while the list was taken.
            }
            return true;
        }, 0);
        return windows;
    }

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLengthW(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
}
