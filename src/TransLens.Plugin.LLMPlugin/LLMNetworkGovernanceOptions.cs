/*
 * Default builds a new instance on every read, so each caller gets its own copy of the timeout,
 * retry and circuit settings.
 */
namespace TransLens.Plugin.LLMPlugin;

internal sealed class LLMNetworkGovernanceOptions
{
    public static LLMNetworkGovernanceOptions Default => new()
    {
        RequestTimeout = TimeSpan.FromSeconds(15),
        RetryDelays = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3)],
        CircuitFailureWindow = TimeSpan.FromSeconds(120),
        CircuitFailureThreshold = 5,
        CircuitCooldown = TimeSpan.FromSeconds(60)
    };

    public TimeSpan RequestTimeout { get; init; }
    /// <summary>
    /// An initializer that omits RetryDelays gets an empty list, not null.
    /// </summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; } = [];
    public TimeSpan CircuitFailureWindow { get; init; }
    public int CircuitFailureThreshold { get; init; }
    public TimeSpan CircuitCooldown { get; init; }
}
