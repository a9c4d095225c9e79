/*
 * Tracks the set of main window handles per process id. Add reports when a process gains its first
 * window and Remove reports when its last one goes, so callers can attach or detach per-process
 * work exactly once.
 */
using System;
using System.Collections.Generic;

namespace TransLens.Modules.Main;

internal sealed class PopupAttachmentRegistry
{
    private readonly Dictionary<uint, HashSet<IntPtr>> windowsByProcess = new();

    public bool Add(uint pid, IntPtr mainWindow)
    {
        // Process id 0 and null handles are never stored.
        if (pid == 0 || mainWindow == IntPtr.Zero)
            return false;
        if (!windowsByProcess.TryGetValue(pid, out var windows))
        {
            windows = new HashSet<IntPtr>();
            windowsByProcess.Add(pid, windows);
        }

        // Adding a window the process already has gains nothing, so it never reports a first window.
        return windows.Add(mainWindow) && windows.Count == 1;
    }

    public bool Remove(uint pid, IntPtr mainWindow)
    {
        if (!windowsByProcess.TryGetValue(pid, out var windows))
            return false;

        windows.Remove(mainWindow);
        if (windows.Count > 0)
            return false;

        // The empty set is dropped, so a later Add for this process counts as first again.
        windowsByProcess.Remove(pid);
        return true;
    }

    public bool Contains(uint pid, IntPtr mainWindow) =>
        windowsByProcess.TryGetValue(pid, out var windows) && windows.Contains(mainWindow);
}
