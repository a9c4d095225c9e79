/*
 * Hands capture-recovery requests to a single worker and keeps only the newest request not yet
 * handled. A submitter starts a worker only when TrySubmit tells it to. The worker then loops
 * through TryTake, a recovery attempt and CompleteAttempt until CompleteAttempt returns false.
 * Close drops the pending request and rejects every later submission.
 */
namespace TransLens.Modules.Main;

internal sealed class CaptureRecoveryRequestCoordinator
{
    private readonly object _sync = new();
    private CaptureSessionObservation? _pending;
    private bool _workerActive;
    private bool _closed;

    public bool TrySubmit(CaptureSessionObservation request, out bool startWorker)
    {
        ArgumentNullException.ThrowIfNull(request);

        lock (_sync)
        {
            if (_closed)
            {
                startWorker = false;
                return false;
            }

            // A newer request overwrites any untaken one, so only the latest is recovered.
            _pending = request;
            startWorker = !_workerActive;
            _workerActive = true;
            return true;
        }
    }

    public bool TryTake(out CaptureSessionObservation? request)
    {
        lock (_sync)
        {
            if (_closed || _pending == null)
            {
                request = null;
                return false;
            }

            request = _pending;
            _pending = null;
            return true;
        }
    }

    /// <summary>
    /// Returns true when the worker should run another attempt; false stops it.
    /// </summary>
    public bool CompleteAttempt()
    {
        lock (_sync)
        {
            // Clearing the flag under the lock lets the next TrySubmit start a fresh worker.
            if (_closed || _pending == null)
            {
                _workerActive = false;
                return false;
            }

            return true;
        }
    }

    public void Close()
    {
        lock (_sync)
        {
            _closed = true;
            _pending = null;
            _workerActive = false;
        }
    }
}
