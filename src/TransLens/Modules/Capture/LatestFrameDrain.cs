/*
 * Pulls up to maxFrames items from takeNext and keeps only the last one. For example, with
 * maxFrames 3 and frames A, B, C waiting, A and B are disposed and C is returned.
 */
namespace TransLens.Modules.Capture;

/// <summary>
/// Drains a producer queue and returns only the newest frame.
/// </summary>
internal static class LatestFrameDrain
{
    /// <summary>
    /// Takes at most <paramref name="maxFrames"/> items, disposing every discarded predecessor.
    /// </summary>
    public static T? TakeLatest<T>(Func<T?> takeNext, int maxFrames)
        where T : class, IDisposable
    {
        ArgumentNullException.ThrowIfNull(takeNext);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxFrames);

        T? latest = null;
        try
        {
            for (int i = 0; i < maxFrames; i++)
            {
                T? next = takeNext();
                if (next is null)
                    break;

                T? replaced = latest;
                latest = next;
                // The predecessor is disposed only after latest moves on, so latest never refers
                // to a disposed frame.
                replaced?.Dispose();
            }

            return latest;
        }
        catch
        {
            // If takeNext or a Dispose call throws, the frame held so far is disposed before the
            // exception propagates.
            latest?.Dispose();
            throw;
        }
    }
}
