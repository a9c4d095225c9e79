/*
 * Thread-safe record of popup window bounds, grouped by process id. Every read and write happens
 * under one lock, so callers on different threads see a consistent map.
 */
#nullable enable

using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TransLens.Modules.Main;

public sealed class PopupTracker
{
    private readonly object gate = new();
    /// <summary>
    /// An inner map is created on the first Add for a pid and dropped once it is empty. A pid key
    /// therefore exists only while it has at least one window.
    /// </summary>
    private readonly Dictionary<uint, Dictionary<nint, RectangleF>> boundsByPid = [];

    public void Add(uint pid, nint hwnd, RectangleF bounds)
    {
        // A zero pid or handle is ignored rather than stored.
        if (pid == 0 || hwnd == nint.Zero)
        {
            return;
        }

        lock (gate)
        {
            if (!boundsByPid.TryGetValue(pid, out var windows))
            {
                windows = [];
                boundsByPid[pid] = windows;
            }
            // Adding a handle that is already present overwrites its bounds instead of duplicating
            // it.
            windows[hwnd] = bounds;
        }
    }

    public void Remove(uint pid, nint hwnd)
    {
        if (pid == 0 || hwnd == nint.Zero)
        {
            return;
        }

        lock (gate)
        {
            if (!boundsByPid.TryGetValue(pid, out var windows))
            {
                return;
            }

            windows.Remove(hwnd);
            if (windows.Count == 0)
            {
                boundsByPid.Remove(pid);
            }
        }
    }

    public bool HasPopup(uint pid)
    {
        if (pid == 0)
        {
            return false;
        }

        lock (gate)
        {
            return boundsByPid.TryGetValue(pid, out var windows) && windows.Count > 0;
        }
    }

    public RectangleF[] GetBounds(uint pid)
    {
        if (pid == 0)
        {
            return [];
        }

        lock (gate)
        {
            // ToArray returns a new array, so the caller can use it after the lock is released.
            return boundsByPid.TryGetValue(pid, out var windows) ? windows.Values.ToArray() : [];
        }
    }
}
