/*
 * Carries one captured frame to Captured handlers, optionally bound to the capture session that
 * produced it. The internal constructor stores a session gate and a lease. Before a handler
 * touches the frame, the gate is asked whether that lease is still current. Frames built with the
 * public constructor have no binding and always count as current.
 */
using Windows.Graphics.Capture;

namespace TransLens.Modules.Capture;

/// <summary>
/// Provides data for the <see cref="ICaptureModule.Captured"/> event.
/// </summary>
/// <param name="frame">The captured frame containing the image data.</param>
public sealed class CapturedEventArgs
{
    /// <summary>
    /// Both fields are set together by the internal constructor or both left null by the public
    /// one. The checks below treat either null as having no binding.
    /// </summary>
    private readonly CaptureSourceSessionGate? sourceSession;
    private readonly CaptureSourceSessionLease? sourceLease;

    public CapturedEventArgs(Direct3D11CaptureFrame frame)
    {
        Frame = frame ?? throw new ArgumentNullException(nameof(frame));
    }

    /// <summary>
    /// Chains to the public constructor so the frame null check runs first. After that, a null gate
    /// or lease also throws.
    /// </summary>
    internal CapturedEventArgs(
        Direct3D11CaptureFrame frame,
        CaptureSourceSessionGate sourceSession,
        CaptureSourceSessionLease sourceLease
    )
        : this(frame)
    {
        this.sourceSession = sourceSession ?? throw new ArgumentNullException(nameof(sourceSession));
        this.sourceLease = sourceLease ?? throw new ArgumentNullException(nameof(sourceLease));
    }

    /// <summary>
    /// Gets the captured frame that contains the image data.
    /// </summary>
    public Direct3D11CaptureFrame Frame { get; }

    /// <summary>
    /// Deconstructs the event arguments into its components.
    /// </summary>
    /// <param name="frame">The captured frame containing the image data.</param>
    public void Deconstruct(out Direct3D11CaptureFrame frame)
    {
        frame = Frame;
    }

    /// <summary>
    /// Gets a value indicating whether this frame belongs to the capture session that emitted it.
    /// </summary>
    public bool IsCurrentSource =>
        sourceSession is null || sourceLease is null || sourceSession.IsCurrent(sourceLease);

    /// <summary>
    /// Performs source-bound work only while the carried session remains current.
    /// </summary>
    /// <param name="use">Work that may retain, consume, or release the carried frame.</param>
    /// <returns><see langword="true"/> when the carried frame still belonged to current UI;
    /// otherwise <see langword="false"/> and <paramref name="use"/> was not invoked.</returns>
    internal bool TryUseCurrentSource(Func<bool> use)
    {
        ArgumentNullException.ThrowIfNull(use);
        // With a binding, the gate's TryUse decides whether use runs, and its answer is returned.
        // Without a binding, use always runs and its own result is returned.
        return sourceSession is not null && sourceLease is not null
            ? sourceSession.TryUse(sourceLease, use)
            : use();
    }
}
