/*
 * Declares what a capture module offers: start and stop capture for a window handle, and an async
 * Captured event that hands each frame to subscribers. The recovery and deferred-start events and
 * the deferred start method have default bodies, so an implementer may leave them out. The
 * deferred-start event carries a generation number, which a caller passes back to
 * TryStartDeferredCapture. By default that method returns false and starts nothing.
 */
using Microsoft.VisualStudio.Threading;

namespace TransLens.Modules.Capture;

/// <summary>
/// Arguments supplied when a capture session requests a deferred window-capture start.
/// </summary>
public sealed class DeferredCaptureStartRequestedEventArgs(long generation) : EventArgs
{
    /// <summary>
    /// Capture selection generation carried by the request.
    /// </summary>
    public long Generation { get; } = generation;
}

/// <summary>
/// Defines the operations and events that a capture module must implement.
/// </summary>
public interface ICaptureModule
{
    /// <summary>
    /// Event that is raised when a new frame is captured.
    /// </summary>
    event AsyncEventHandler<CapturedEventArgs> Captured;

    /// <summary>
    /// Raised when capture needs a new visible-window capture session.
    /// </summary>
    event EventHandler? RecoveryRequested
    {
        // These empty default accessors drop every handler, so subscribing through an implementer
        // that does not define this event has no effect.
        add { }
        remove { }
    }

    /// <summary>
    /// Raised when a new session should attempt its initial visible-window capture.
    /// </summary>
    event EventHandler<DeferredCaptureStartRequestedEventArgs>? DeferredStartRequested
    {
        // Same as above: without an override, handlers are discarded and no deferred-start request
        // ever reaches a subscriber.
        add { }
        remove { }
    }

    /// <summary>
    /// Starts capturing from a target window.
    /// </summary>
    /// <param name="targetWindow">Window handle of the window to capture.</param>
    void StartCapture(nint targetWindow);

    /// <summary>
    /// Stops the current capture session.
    /// </summary>
    void StopCapture();

    /// <summary>
    /// Attempts an initial capture only for the current deferred selection generation.
    /// </summary>
    /// <param name="targetWindow">Window handle of the window to capture.</param>
    /// <param name="generation">Selection generation that originally requested this attempt.</param>
    /// <returns><see langword="true"/> when this still matches the current session and capture started.</returns>
    bool TryStartDeferredCapture(nint targetWindow, long generation) => false;
}
