/*
 * Coalesces frames between a producer and a single dispatch worker. Each submit replaces any
 * pending frame and hands the older one back to the caller to dispose. The workerActive flag lets
 * exactly one submitter be told to start a worker. That worker calls TryTake until it finds
 * nothing, which clears the flag under the same lock, so a later submit starts a fresh worker.
 * Close blocks further submissions and returns the leftover frame.
 */
namespace TransLens.Modules.Capture;

/// <summary>
/// Holds at most one pending owned frame and designates exactly one dispatch worker.
/// </summary>
internal sealed class LatestFrameDispatchCoordinator<T>
    where T : class
{
    private readonly object sync = new();
    private T? pending;
    private bool workerActive;
    private bool closed;

    /// <summary>
    /// Stores the latest frame and reports whether the caller must schedule a worker.
    /// </summary>
    public bool TrySubmit(T frame, out bool startWorker, out T? replaced)
    {
        ArgumentNullException.ThrowIfNull(frame);

        lock (sync)
        {
            if (closed)
            {
                startWorker = false;
                replaced = default;
                return false;
            }

            replaced = pending;
            pending = frame;
            // While a worker is active it will collect this frame on its next TryTake. So only the
            // first submit after an idle period gets startWorker true.
            startWorker = !workerActive;
            workerActive = true;
            return true;
        }
    }

    /// <summary>
    /// Takes the newest pending frame, or atomically closes the worker when none remains.
    /// </summary>
    public bool TryTake(out T? frame)
    {
        lock (sync)
        {
            // The flag is cleared under the same lock as the empty check. A concurrent submit
            // therefore either lands before this check and is taken, or sees no active worker and
            // starts one.
            if (pending is null)
            {
                workerActive = false;
                frame = default;
                return false;
            }

            frame = pending;
            pending = default;
            return true;
        }
    }

    /// <summary>
    /// Rejects future submissions and returns any queued frame for caller-owned disposal.
    /// </summary>
    public T? Close()
    {
        lock (sync)
        {
            closed = true;
            T? frame = pending;
            pending = default;
            return frame;
        }
    }

    /// <summary>
    /// Removes the current pending frame only when it is the same object the caller failed to start.
    /// </summary>
    /// <returns>The discarded frame for caller-owned disposal, or <see langword="null"/> when a newer
    /// pending frame or closed state now owns cleanup.</returns>
    public T? DiscardPending(T expected)
    {
        ArgumentNullException.ThrowIfNull(expected);

        lock (sync)
        {
            // No worker was started, so the next submit is told to start one.
            workerActive = false;
            // If a newer frame has already replaced expected, that frame's submitter or Close now
            // owns cleanup, so nothing is removed here.
            if (!ReferenceEquals(pending, expected))
                return default;

            T frame = pending;
            pending = default;
            return frame;
        }
    }
}
