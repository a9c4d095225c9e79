/*
 * The contract of the environment check: each detector gives one result row with its status, the
 * kind of problem found and the actions the user can take.
 */
namespace TransLens.EnvCheck;

/// <summary>Checks one thing the app needs.</summary>
public interface IEnvironmentDetector
{
    string Id { get; }

    ValueTask<EnvCheckResult> DetectAsync(CancellationToken cancellationToken = default);
}

/// <summary>How a check ended.</summary>
public enum EnvCheckStatus
{
    Pass,
    Warn,
    Fail,
    MissingDependency,
}

/// <summary>The kind of problem a check found.</summary>
public enum EnvCheckCategory
{
    Normal,
    NotInstalled,
    TooLow,
    FileLocked,
    PipeCreationFailed,
    MissingResource,
    InsufficientPermission,
    NetworkBlocked,
    DependencyMissing,
    PermissionDenied,
}

/// <summary>The actions a result row can offer.</summary>
public enum EnvCheckActionId
{
    OpenScreenSketch,
    InstallVcRedist,
    OpenDiagnosticsFolder,
    CopyDiagnostics,
    OpenTesseractLanguageFolder,
    DownloadBergamotModel,
    RetryBergamotLoad,
    ChooseBergamotModelStorage,
}

/// <summary>One button of a result row.</summary>
public sealed record EnvCheckAction(string Label, EnvCheckActionId Id);

/// <summary>One row of the environment check.</summary>
public sealed record EnvCheckResult(
    string Id,
    string Title,
    EnvCheckStatus Status,
    EnvCheckCategory Category,
    string Detail,
    bool IsFatal = false)
{
    public IReadOnlyList<EnvCheckAction> Actions { get; init; } = [];

    public long? ElapsedMilliseconds { get; init; }

    public static EnvCheckResult Pass(string id, string title, string detail) =>
        new(id, title, EnvCheckStatus.Pass, EnvCheckCategory.Normal, detail);
}
