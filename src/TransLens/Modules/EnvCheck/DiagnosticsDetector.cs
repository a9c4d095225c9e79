/*
 * The env-check row "diagnostics": the diagnostics folder, where the log files go, must be
 * creatable and writable. The row offers to open that folder and to copy the diagnostics text; when
 * the folder is unusable it warns (not fatal) and offers only the copy.
 */
using System.IO;
using TransLens.EnvCheck;

namespace TransLens.Modules.EnvCheck;

/// <summary>The diagnostics (log) folder.</summary>
public sealed class DiagnosticsDetector : IEnvironmentDetector
{
    private const string Title = "诊断日志目录";
    private static readonly EnvCheckAction OpenFolder = new("打开诊断目录", EnvCheckActionId.OpenDiagnosticsFolder);
    private static readonly EnvCheckAction Copy = new("复制诊断信息", EnvCheckActionId.CopyDiagnostics);
    private readonly string dir;

    /// <summary>Checks <see cref="PathUtility.DiagnosticsDir"/>.</summary>
    public DiagnosticsDetector() : this(PathUtility.DiagnosticsDir)
    {
    }

    internal DiagnosticsDetector(string dir) => this.dir = dir;

    /// <inheritdoc/>
    public string Id => "diagnostics";

    /// <inheritdoc/>
    public ValueTask<EnvCheckResult> DetectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var probe = Path.Combine(dir, ".probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return ValueTask.FromResult(EnvCheckResult.Pass(Id, Title, $"诊断日志写入 {dir}。") with { Actions = [OpenFolder, Copy] });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ValueTask.FromResult(new EnvCheckResult(Id, Title, EnvCheckStatus.Warn, EnvCheckCategory.InsufficientPermission,
                $"无法写入诊断日志目录 {dir}，日志不会保存；可复制诊断信息用于反馈。") { Actions = [Copy] });
        }
    }
}
