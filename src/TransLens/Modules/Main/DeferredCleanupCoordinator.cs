/*
 * Queues cleanup actions and runs them only while no capture work holds the shared semaphore.
 * RequestCleanup adds an action and tries to drain the queue at once. If the semaphore is busy,
 * the holder must call DrainAfterActivityRelease after releasing it so queued actions still run.
 */
using System.Collections.Concurrent;

namespace TransLens.Modules.Main;

internal sealed class DeferredCleanupCoordinator
{
    private readonly SemaphoreSlim _activity;
    private readonly Action<Exception>? _reportFailure;
    private readonly ConcurrentQueue<Action> _pendingCleanups = new();

    public DeferredCleanupCoordinator(SemaphoreSlim activity, Action<Exception>? reportFailure = null)
    {
        _activity = activity ?? throw new ArgumentNullException(nameof(activity));
        _reportFailure = reportFailure;
    }

    public void RequestCleanup(Action cleanup)
    {
        ArgumentNullException.ThrowIfNull(cleanup);
        _pendingCleanups.Enqueue(cleanup);
        TryDrain();
    }

    public void DrainAfterActivityRelease() => TryDrain();

    private void TryDrain()
    {
        // Checking the queue again after Release catches cleanups added while this thread held the
        // semaphore.
        while (!_pendingCleanups.IsEmpty)
        {
            // Wait(0) never blocks: if capture work holds the semaphore, draining is left to that
            // holder's release.
            if (!_activity.Wait(0))
                return;

            try
            {
                while (_pendingCleanups.TryDequeue(out var cleanup))
                {
                    try
                    {
                        cleanup();
                    }
                    catch (Exception exception)
                    {
                        try { _reportFailure?.Invoke(exception); }
                        catch { /* cleanup error reporting must not destabilize capture */ }
                    }
                }
            }
            finally
            {
                _activity.Release();
            }
        }
    }
}
