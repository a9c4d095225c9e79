/*
 * The environment check as the check window uses it: run every detector and get the rows.
 */
using TransLens.EnvCheck;

namespace TransLens.Modules.EnvCheck;

/// <summary>Runs the environment detectors.</summary>
public interface IEnvironmentCheck
{
    /// <summary>Runs every registered detector once and returns the rows in display order.</summary>
    Task<IReadOnlyList<EnvCheckResult>> RunAllAsync(CancellationToken cancellationToken = default);
}
