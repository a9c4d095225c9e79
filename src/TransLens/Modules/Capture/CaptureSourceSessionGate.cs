/*
 * Ties captured frames to the capture session that produced them. The capture module begins a
 * session with Begin, which makes every earlier lease stale, and ends it with End. Frames carry
 * their lease; TryUse runs frame work under the gate's lock, so a session cannot change while a
 * frame of it is being used.
 */
namespace TransLens.Modules.Capture;

/// <summary>Tracks which capture source session is current.</summary>
internal sealed class CaptureSourceSessionGate
{
    private readonly object sync = new();
    private CaptureSourceSessionLease? current;

    /// <summary>Starts a new session; the leases of earlier sessions are no longer current.</summary>
    public CaptureSourceSessionLease Begin()
    {
        lock (sync)
        {
            current = new CaptureSourceSessionLease();
            return current;
        }
    }

    /// <summary>Ends the current session, if <paramref name="lease"/> is still it.</summary>
    public void End(CaptureSourceSessionLease lease)
    {
        lock (sync)
        {
            if (ReferenceEquals(current, lease))
            {
                current = null;
            }
        }
    }

    /// <summary>Whether <paramref name="lease"/> belongs to the current session.</summary>
    public bool IsCurrent(CaptureSourceSessionLease lease)
    {
        lock (sync)
        {
            return ReferenceEquals(current, lease);
        }
    }

    /// <summary>
    /// Runs <paramref name="use"/> and returns its result while <paramref name="lease"/> is
    /// current; otherwise returns false without running it.
    /// </summary>
    public bool TryUse(CaptureSourceSessionLease lease, Func<bool> use)
    {
        ArgumentNullException.ThrowIfNull(use);
        lock (sync)
        {
            return ReferenceEquals(current, lease) && use();
        }
    }
}

/// <summary>The token of one capture source session, handed out by <see cref="CaptureSourceSessionGate.Begin"/>.</summary>
internal sealed class CaptureSourceSessionLease
{
}
