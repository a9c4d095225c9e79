/*
 * The offline translation engine "BergamotTranslator". On first use it resolves the language pair's
 * model configs in the model storage (direct, or source to English then English to target), downloads
 * what is missing from the model registry named in the settings, and starts one worker client; every
 * batch then goes through that client. Disposing the translator shuts the worker down.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TransLens.Abstractions;
using TransLens.Modules;

namespace TransLens.Plugin.BergamotTranslatorPlugin;

/// <summary>
/// 基于 Bergamot 的离线翻译模块。
/// </summary>
public sealed class BergamotTranslator : ITranslateModule, IDisposable
{
    private readonly LanguageOptions language;
    private readonly CommonSettings commonSettings;
    private readonly ILogger<BergamotTranslator> logger;
    private readonly SemaphoreSlim startGate = new(1, 1);
    private BergamotWorkerClient? client;

    /// <summary>
    /// 创建离线翻译模块。
    /// </summary>
    /// <param name="langOptions">语言设置。</param>
    /// <param name="commonOptions">通用设置（模型目录与模型下载地址）。</param>
    /// <param name="logger">日志记录器。</param>
    public BergamotTranslator(
        IOptionsSnapshot<LanguageOptions> langOptions,
        IOptionsSnapshot<CommonSettings> commonOptions,
        ILogger<BergamotTranslator> logger)
    {
        language = langOptions.Value;
        commonSettings = commonOptions.Value;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async ValueTask<string[]> TranslateAsync(TextInfo[] srcTexts)
    {
        if (srcTexts.Length == 0)
        {
            return [];
        }

        var worker = client ?? await StartAsync().ConfigureAwait(false);
        return await worker.TranslateAsync(srcTexts.Select(text => text.SourceText).ToArray(), CancellationToken.None)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 解析（必要时下载）当前语言方向的模型，并创建工作进程客户端。
    /// </summary>
    private async Task<BergamotWorkerClient> StartAsync()
    {
        await startGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (client is not null)
            {
                return client;
            }

            // Model folders use two-letter codes, so "zh-Hans" becomes "zh".
            var source = language.Source[..2].ToLowerInvariant();
            var target = language.Target[..2].ToLowerInvariant();
            var modelsPath = BergamotModelStorage.ResolveModelsPath(commonSettings);
            await BergamotModelStorage.EnsureReadyAsync(modelsPath, logger, CancellationToken.None).ConfigureAwait(false);
            var configurationPaths = BergamotModelConfiguration.TryResolve(modelsPath, source, target);
            if (configurationPaths is null &&
                await BergamotModelStorage.DownloadAsync(
                    modelsPath, commonSettings.ModelRegistryUrl, source, target, logger, CancellationToken.None).ConfigureAwait(false))
            {
                configurationPaths = BergamotModelConfiguration.TryResolve(modelsPath, source, target);
            }

            return client = new BergamotWorkerClient(
                configurationPaths ?? throw new AppUserException($"离线翻译暂不支持 {source}→{target} 的翻译方向。"),
                logger);
        }
        finally
        {
            startGate.Release();
        }
    }

    /// <inheritdoc />
    public void Dispose() => client?.Dispose();
}
