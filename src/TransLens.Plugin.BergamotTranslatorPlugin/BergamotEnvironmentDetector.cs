/*
 * Checks offline-translation readiness in stages and returns the first failure as a
 * MissingDependency result. The stages are: a 64-bit machine, prepared model storage, a resolvable
 * English-to-Chinese configuration, and then one isolated test translation through the worker
 * client. Any thrown exception becomes a warning, mapped to PermissionDenied for
 * UnauthorizedAccessException and to DependencyMissing otherwise.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TransLens.EnvCheck;

namespace TransLens.Plugin.BergamotTranslatorPlugin;

/// <summary>
/// 负责检测 Bergamot 离线翻译运行所需的模型文件。
/// </summary>
public sealed class BergamotEnvironmentDetector : IEnvironmentDetector
{
    private const string Title = "Bergamot（离线翻译）";
    private ILogger<BergamotEnvironmentDetector>? logger;
    private readonly CommonSettings? commonSettings;
    private static readonly EnvCheckAction ChooseModelStorage =
        new EnvCheckAction("选择模型目录", EnvCheckActionId.ChooseBergamotModelStorage);

    /// <summary>
    /// 创建离线翻译环境检测器。
    /// </summary>
    /// <param name="commonOptions">全局选项快照。</param>
    /// <param name="logger">模型隔离加载测试过程中的结构化日志记录器。</param>
    public BergamotEnvironmentDetector(
        IOptionsSnapshot<CommonSettings>? commonOptions = null,
        ILogger<BergamotEnvironmentDetector>? logger = null)
    {
        this.logger = logger;
        commonSettings = commonOptions?.Value;
    }

    /// <inheritdoc />
    public string Id => "bergamot";

    /// <inheritdoc />
    public async ValueTask<EnvCheckResult> DetectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // commonSettings is null when no options were injected, and it is passed on unchanged.
            var modelsPath = BergamotModelStorage.ResolveModelsPath(commonSettings);
            if (!SystemUtility.IsX64Machine())
            {
                return Warn(
                    EnvCheckCategory.DependencyMissing,
                    "Bergamot 离线翻译仅支持 64 位系统，当前不可用。可在设置改用在线翻译引擎。");
            }
            await BergamotModelStorage.EnsureReadyAsync(modelsPath, null, cancellationToken).ConfigureAwait(false);
            var configurationPaths =
                BergamotModelConfiguration.TryResolve(modelsPath, "en", "zh");
            if (configurationPaths is null)
            {
                return Warn(
                    EnvCheckCategory.DependencyMissing,
                    $"默认离线翻译模型（英→中）尚未下载。首次翻译时会自动联网下载，无需手动操作；也可在设置改用在线翻译引擎。");
            }

            // The using declaration disposes the worker client after the test, whether the
            // translation succeeds or fails.
            using var client = new BergamotWorkerClient(configurationPaths, logger);
            var output = await client.TranslateAsync(["Hello world."], cancellationToken).ConfigureAwait(false);
            // A pass requires exactly one non-blank output for the single input sentence.
            if (output.Length != 1 || string.IsNullOrWhiteSpace(output[0]))
            {
                return Warn(
                    EnvCheckCategory.DependencyMissing,
                    "Bergamot 隔离加载测试未返回译文，请重新下载模型。",
                    ChooseModelStorage);
            }

            return EnvCheckResult.Pass(Id, Title, "Bergamot 模型路径、文件和隔离加载测试均通过。");
        }
        catch (Exception exception)
        {
            // Cancellation through the token is also caught here and reported as a warning instead
            // of being rethrown.
            return Warn(
                exception is UnauthorizedAccessException ? EnvCheckCategory.PermissionDenied : EnvCheckCategory.DependencyMissing,
                $"Bergamot 模型目录不可用：{exception.Message}",
                ChooseModelStorage);
        }
    }

    /// <summary>
    /// Every non-pass result shares the MissingDependency status and differs only in category,
    /// detail and actions; with no actions given, the list is empty.
    /// </summary>
    private EnvCheckResult Warn(EnvCheckCategory category, string detail, params EnvCheckAction[] actions) =>
        new EnvCheckResult(Id, Title, EnvCheckStatus.MissingDependency, category, detail)
        {
            Actions = actions
        };
}
