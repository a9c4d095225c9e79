/*
 * The environment check as the check window uses it: run every detector and get the rows. Each run
 * resolves EnvironmentCheckService, and so its detectors, in a service scope of its own, so that
 * "重新检测" reads the settings as they are then (e.g. a model folder chosen since the last run).
 */
using Microsoft.Extensions.DependencyInjection;
using TransLens.EnvCheck;

namespace TransLens.Modules.EnvCheck;

/// <summary>Runs the environment detectors.</summary>
public interface IEnvironmentCheck
{
    /// <summary>Runs every registered detector once and returns the rows in display order.</summary>
    Task<IReadOnlyList<EnvCheckResult>> RunAllAsync(CancellationToken cancellationToken = default);
}

/// <summary>Runs <see cref="EnvironmentCheckService"/> with detectors resolved afresh for each run.</summary>
internal sealed class ScopedEnvironmentCheck(IServiceScopeFactory scopes) : IEnvironmentCheck
{
    /// <inheritdoc />
    public async Task<IReadOnlyList<EnvCheckResult>> RunAllAsync(CancellationToken cancellationToken = default)
    {
        using var scope = scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<EnvironmentCheckService>().RunAllAsync(cancellationToken);
    }
}
