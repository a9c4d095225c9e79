/*
 * Keeps a reference-counted set of overlay and hidden-owner window handles so they are never
 * treated as occluding windows. Changes happen under a lock and then publish a frozen snapshot,
 * which lets lookups read without locking. Each registration returns a handle whose disposal
 * undoes exactly that registration, once.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Threading;

namespace TransLens.Modules.Main;

public sealed class OverlayWindowOcclusionPolicy
{
    private readonly object gate = new();
    /// <summary>
    /// Counts let several overlays share one handle; the handle stays registered until every
    /// registration that added it is disposed.
    /// </summary>
    private readonly Dictionary<IntPtr, int> registeredWindows = new();
    /// <summary>
    /// Replaced whole and never mutated, so a reader sees either the old set or the new one, never
    /// a partial update.
    /// </summary>
    private FrozenSet<IntPtr> registeredSnapshot = FrozenSet<IntPtr>.Empty;

    public IDisposable RegisterOverlay(IntPtr overlayWindow, IntPtr hiddenOwner)
    {
        lock (gate)
        {
            if (overlayWindow != IntPtr.Zero)
                AddReference(overlayWindow);
            if (hiddenOwner != IntPtr.Zero)
                AddReference(hiddenOwner);
            // Publishing inside the lock keeps snapshots in the same order as the changes they
            // reflect.
            PublishSnapshot();
        }

        // Zero handles are captured as passed; RemoveReference skips them, matching the zero
        // checks above.
        return new Registration(this, overlayWindow, hiddenOwner);
    }

    /// <summary>
    /// A candidate is ignored when it is one of our own registered windows, has a null handle or
    /// process id 0, belongs to the target process, or belongs to a process the caller marks as
    /// related.
    /// </summary>
    public bool ShouldIgnoreCandidate(
        IntPtr candidateWindow,
        uint candidateProcessId,
        uint targetProcessId,
        bool isRelatedTargetProcess) =>
        IsOverlayInfrastructureWindow(candidateWindow) ||
        candidateWindow == IntPtr.Zero ||
        candidateProcessId == 0 ||
        candidateProcessId == targetProcessId ||
        isRelatedTargetProcess;

    public bool IsOverlayInfrastructureWindow(IntPtr window) => IsRegistered(window);

    private bool IsRegistered(IntPtr window) =>
        Volatile.Read(ref registeredSnapshot).Contains(window);

    private void AddReference(IntPtr window)
    {
        registeredWindows.TryGetValue(window, out var count);
        registeredWindows[window] = count + 1;
    }

    private void Unregister(IntPtr overlayWindow, IntPtr hiddenOwner)
    {
        lock (gate)
        {
            RemoveReference(overlayWindow);
            RemoveReference(hiddenOwner);
            PublishSnapshot();
        }
    }

    private void PublishSnapshot() =>
        Volatile.Write(ref registeredSnapshot, registeredWindows.Keys.ToFrozenSet());

    private void RemoveReference(IntPtr window)
    {
        if (window == IntPtr.Zero || !registeredWindows.TryGetValue(window, out var count))
            return;

        // Removing at count 1 drops the key, so the next snapshot no longer contains the handle.
        if (count == 1)
            registeredWindows.Remove(window);
        else
            registeredWindows[window] = count - 1;
    }

    private sealed class Registration : IDisposable
    {
        private OverlayWindowOcclusionPolicy? owner;
        private readonly IntPtr overlayWindow;
        private readonly IntPtr hiddenOwner;

        public Registration(
            OverlayWindowOcclusionPolicy owner,
            IntPtr overlayWindow,
            IntPtr hiddenOwner)
        {
            this.owner = owner;
            this.overlayWindow = overlayWindow;
            this.hiddenOwner = hiddenOwner;
        }

        /// <summary>
        /// Exchange clears owner atomically, so only the first Dispose unregisters and any repeated
        /// or concurrent call does nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref owner, null)
            ?.Unregister(overlayWindow, hiddenOwner);
    }
}
