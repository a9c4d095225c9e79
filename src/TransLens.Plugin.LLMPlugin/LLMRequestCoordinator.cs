/*
 * Merges identical translation requests in flight: a caller whose key matches a running request
 * waits for that request's result instead of sending its own. At most a fixed number of keys are
 * tracked; beyond that, requests run unmerged.
 */
namespace TransLens.Plugin.LLMPlugin;

internal sealed class LLMRequestCoordinator(int maxTrackedRequests)
{
    private readonly Dictionary<string, Task> inFlight = new(StringComparer.Ordinal);

    /// <summary>Runs the request, or joins the identical one already running for the same engine.</summary>
    public Task<T> RunAsync<T>(
        string requestKey,
        string engine,
        Func<CancellationToken, Task<T>> run,
        CancellationToken cancellationToken)
    {
        var key = engine + "\u001F" + requestKey;
        Task<T> task;
        lock (inFlight)
        {
            if (inFlight.TryGetValue(key, out var running))
                return ((Task<T>)running).WaitAsync(cancellationToken);
            task = Task.Run(() => run(cancellationToken), cancellationToken);
            if (inFlight.Count >= maxTrackedRequests)
                return task;
            inFlight[key] = task;
        }

        _ = task.ContinueWith(
            _ =>
            {
                lock (inFlight)
                    inFlight.Remove(key);
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return task.WaitAsync(cancellationToken);
    }
}
