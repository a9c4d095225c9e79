/*
 * Makes sure only the newest capture of the current session can be applied. TryBegin gives each
 * capture a lease stamped with the generation and a rising sequence number. TryCommit runs the
 * commit callback only for the latest unclaimed lease of an unchanged generation. Reset and Close
 * raise the generation, which invalidates every outstanding lease and observation, and they run
 * their callbacks inside the lock so no commit can interleave. Observations carry only the
 * generation and are checked with IsCurrent.
 */
namespace TransLens.Modules.Main;

internal sealed class CaptureSessionCoordinator
{
    private readonly object _sync = new();
    private long _generation;
    private long _latestSequence;
    private bool _active = true;
    private bool _closed;

    public bool TryBegin(out CaptureSessionLease? lease)
    {
        lock (_sync)
        {
            if (_closed || !_active)
            {
                lease = null;
                return false;
            }

            // Each lease takes the next sequence number, so starting a newer capture makes older
            // leases uncommittable even if they finish later.
            lease = new CaptureSessionLease(this, _generation, ++_latestSequence);
            return true;
        }
    }

    public bool TryObserve(out CaptureSessionObservation? observation)
    {
        lock (_sync)
        {
            if (_closed || !_active)
            {
                observation = null;
                return false;
            }

            observation = new CaptureSessionObservation(this, _generation);
            return true;
        }
    }

    public bool IsCurrent(CaptureSessionObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);

        lock (_sync)
        {
            return !_closed
                && _active
                && ReferenceEquals(observation.Owner, this)
                && observation.Generation == _generation;
        }
    }

    public bool TryCommit(CaptureSessionLease lease, Func<bool> commit)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(commit);

        lock (_sync)
        {
            if (_closed
                || !_active
                || !ReferenceEquals(lease.Owner, this)
                || lease.Generation != _generation
                || lease.Sequence != _latestSequence
                || lease.Claimed)
            {
                return false;
            }

            // Claimed is set before commit runs, so a lease commits at most once, even when the
            // callback returns false.
            lease.Claimed = true;
            return commit();
        }
    }

    public void Reset(bool active, Action reset)
    {
        ArgumentNullException.ThrowIfNull(reset);

        lock (_sync)
        {
            if (_closed)
                return;

            // Example: a lease taken at generation 4 fails TryCommit after Reset moves the
            // generation to 5.
            _generation++;
            _active = active;
            reset();
        }
    }

    public void Close(Action cleanup)
    {
        ArgumentNullException.ThrowIfNull(cleanup);

        lock (_sync)
        {
            if (_closed)
                return;

            // Once closed, both Reset and Close return early, so cleanup runs only once.
            _closed = true;
            _active = false;
            _generation++;
            cleanup();
        }
    }
}

internal sealed class CaptureSessionLease
{
    internal CaptureSessionLease(CaptureSessionCoordinator owner, long generation, long sequence)
    {
        Owner = owner;
        Generation = generation;
        Sequence = sequence;
    }

    internal CaptureSessionCoordinator Owner { get; }

    internal long Generation { get; }

    internal long Sequence { get; }

    internal bool Claimed { get; set; }
}

internal sealed class CaptureSessionObservation
{
    internal CaptureSessionObservation(CaptureSessionCoordinator owner, long generation)
    {
        Owner = owner;
        Generation = generation;
    }

    internal CaptureSessionCoordinator Owner { get; }

    internal long Generation { get; }
}
