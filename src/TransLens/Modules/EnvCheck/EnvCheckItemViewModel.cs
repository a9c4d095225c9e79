/*
 * Wraps one EnvCheckResult as a read-only row for display, turning its status and category enums
 * into Chinese labels and its elapsed time into text. Each action in the result becomes a button
 * whose async command calls the supplied invoke delegate with that action's id and the result's
 * id, so the row itself carries out no action.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TransLens.EnvCheck;

namespace TransLens.Modules.EnvCheck;

/// <summary>
/// Presentation view model for a single environment-check result row
/// (title / detail / status / elapsed / action entries).
/// </summary>
public partial class EnvCheckItemViewModel : ObservableObject
{
    private readonly EnvCheckResult _result;
    private readonly Func<EnvCheckActionId, string, Task> _invoke;

    public EnvCheckItemViewModel(
        EnvCheckResult result,
        Func<EnvCheckActionId, string, Task> invoke)
    {
        _result = result;
        _invoke = invoke;
        var actions = new List<EnvCheckActionViewModel>();
        // The commands are built once here, and the action list stays fixed for the row's life
        // because the wrapped result is readonly.
        actions.AddRange(result.Actions.Select(a =>
            new EnvCheckActionViewModel(a.Label, new AsyncRelayCommand(() => _invoke(a.Id, _result.Id)))));
        Actions = actions.AsReadOnly();
    }

    public string Title => _result.Title;

    public string Detail => _result.Detail;

    public EnvCheckStatus Status => _result.Status;

    public bool IsFatal => _result.IsFatal;

    /// <summary>
    /// A null elapsed value gives an empty string, which BuildDiagnostics uses to skip the timing
    /// line; a value of 42 gives "42 ms".
    /// </summary>
    public string ElapsedText => _result.ElapsedMilliseconds is { } ms ? $"{ms} ms" : string.Empty;

    /// <summary>
    /// Fail shows as failed; the plug-ins' MissingDependency shows as a missing dependency.
    /// </summary>
    public string StatusText => _result.Status switch
    {
        EnvCheckStatus.Pass => "通过",
        EnvCheckStatus.Warn => "警告",
        EnvCheckStatus.MissingDependency => "缺少依赖",
        _ => "失败",
    };

    /// <summary>
    /// Both permission categories share one label; any category not listed here, such as Normal,
    /// shows as 正常.
    /// </summary>
    public string CategoryText => _result.Category switch
    {
        EnvCheckCategory.NotInstalled => "未安装",
        EnvCheckCategory.TooLow => "版本过低",
        EnvCheckCategory.FileLocked => "文件占用",
        EnvCheckCategory.PipeCreationFailed => "管道创建失败",
        EnvCheckCategory.MissingResource => "资源缺失",
        EnvCheckCategory.InsufficientPermission or EnvCheckCategory.PermissionDenied => "权限不足",
        EnvCheckCategory.DependencyMissing => "依赖缺失",
        EnvCheckCategory.NetworkBlocked => "联网受阻",
        _ => "正常",
    };

    public IReadOnlyList<EnvCheckActionViewModel> Actions { get; }
}

/// <summary>A single action button (e.g. 打开截图工具 / Retry / Open diagnostics folder).</summary>
public sealed record EnvCheckActionViewModel(string Label, IAsyncRelayCommand Command);
