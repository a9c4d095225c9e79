/*
 * The local store of offline translation models: <model storage root>/Bergamot/<src><tgt>/. The root
 * comes from CommonSettings through ModelStoragePathPolicy, as the app's reflow resolver reads it.
 * Installing a language pair reads the registry's models.json, downloads the pair's files (relative
 * to the registry's baseUrl, decompressing .gz), checks their size and SHA-256 against the registry,
 * then writes manifest.json and last the config.yml the engine loads. Everything goes to a staging
 * folder first, so a pair folder is either complete or absent.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TransLens.Abstractions;

namespace TransLens.Plugin.BergamotTranslatorPlugin;

/// <summary>
/// 管理离线翻译模型的存储目录与下载安装。
/// </summary>
internal static class BergamotModelStorage
{
    private static readonly HttpClient HttpClient = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// 解析 Bergamot 模型目录：模型存储根目录下的 Bergamot 子目录。
    /// </summary>
    /// <param name="settings">通用设置；为空时使用默认根目录。</param>
    /// <returns>模型目录的完整路径。</returns>
    /// <exception cref="InvalidOperationException">根目录不符合模型存储规则。</exception>
    public static string ResolveModelsPath(CommonSettings? settings) =>
        Path.Combine(ModelStoragePathPolicy.ResolveRoot(settings?.ModelStorageRoot), "Bergamot");

    /// <summary>
    /// 确保模型目录存在且可写。
    /// </summary>
    /// <param name="modelsPath">模型目录。</param>
    /// <param name="logger">日志记录器。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    public static async Task EnsureReadyAsync(string modelsPath, ILogger? logger, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(modelsPath);
        var probe = Path.Combine(modelsPath, ".write-test");
        await File.WriteAllBytesAsync(probe, [], cancellationToken).ConfigureAwait(false);
        File.Delete(probe);
        logger?.LogDebug("离线翻译模型目录可用：{ModelsPath}", modelsPath);
    }

    /// <summary>
    /// 从模型仓库下载某一翻译方向所缺的模型：仓库有直接模型时下载它，否则下载经英文中转的两个模型。
    /// </summary>
    /// <param name="modelsPath">模型目录。</param>
    /// <param name="registryUrl">模型仓库 models.json 的地址。</param>
    /// <param name="sourceLanguage">源语言代码。</param>
    /// <param name="targetLanguage">目标语言代码。</param>
    /// <param name="logger">日志记录器。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>仓库能提供该方向时为 true。</returns>
    public static async Task<bool> DownloadAsync(
        string modelsPath,
        string? registryUrl,
        string sourceLanguage,
        string targetLanguage,
        ILogger? logger,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(registryUrl))
        {
            throw new AppUserException("未配置离线翻译模型的下载地址。");
        }

        var registry = new Uri(registryUrl);
        var root = await HttpClient.GetFromJsonAsync<GcsModelsRoot>(registry, JsonOptions, cancellationToken).ConfigureAwait(false);
        var direct = sourceLanguage + targetLanguage;
        string[] pairs = root!.Models.ContainsKey(direct) ? [direct] : [sourceLanguage + "en", "en" + targetLanguage];
        if (!pairs.All(root.Models.ContainsKey))
        {
            return false;
        }

        var baseUri = new Uri(registry, root.BaseUrl);
        foreach (var pair in pairs.Where(pair => !File.Exists(Path.Combine(modelsPath, pair, "config.yml"))))
        {
            logger?.LogInformation("正在下载离线翻译模型 {Pair}", pair);
            await InstallAsync(modelsPath, pair, root.Models[pair][0], baseUri, cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// 下载并校验一个语言对的全部文件，写入 manifest.json 与 config.yml。
    /// </summary>
    private static async Task InstallAsync(
        string modelsPath, string pair, GcsModel model, Uri baseUri, CancellationToken cancellationToken)
    {
        var target = Path.Combine(modelsPath, pair);
        var staging = target + ".download";
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, true);
        }

        Directory.CreateDirectory(staging);
        var files = model.Files;
        (string Kind, GcsModelFile? File)[] entries =
        [
            ("model", files.Model), ("lexicalShortlist", files.LexicalShortlist),
            ("vocab", files.Vocab), ("srcVocab", files.SrcVocab), ("trgVocab", files.TrgVocab),
        ];
        var assets = new List<BergamotModelAssetMetadata>();
        foreach (var (kind, file) in entries)
        {
            if (file is not null)
            {
                assets.Add(await DownloadFileAsync(staging, kind, file, baseUri, cancellationToken).ConfigureAwait(false));
            }
        }

        var metadata = new BergamotModelMetadata(
            pair, model.Architecture, model.ReleaseStatus, model.SourceLanguage, model.TargetLanguage, DateTimeOffset.UtcNow, assets);
        await File.WriteAllTextAsync(
            Path.Combine(staging, "manifest.json"), JsonSerializer.Serialize(metadata, JsonOptions), cancellationToken).ConfigureAwait(false);
        await File.WriteAllTextAsync(Path.Combine(staging, "config.yml"), BuildConfig(assets), cancellationToken).ConfigureAwait(false);
        if (Directory.Exists(target))
        {
            Directory.Delete(target, true);
        }

        Directory.Move(staging, target);
    }

    /// <summary>
    /// 下载一个文件（.gz 即时解压），并按仓库给出的大小与哈希校验。
    /// </summary>
    private static async Task<BergamotModelAssetMetadata> DownloadFileAsync(
        string directory, string kind, GcsModelFile file, Uri baseUri, CancellationToken cancellationToken)
    {
        var compressed = file.Path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
        var fileName = Path.GetFileName(compressed ? file.Path[..^3] : file.Path);
        var path = Path.Combine(directory, fileName);
        await using (var body = await HttpClient.GetStreamAsync(new Uri(baseUri, file.Path), cancellationToken).ConfigureAwait(false))
        await using (var source = compressed ? new GZipStream(body, CompressionMode.Decompress) : body)
        await using (var output = File.Create(path))
        {
            await source.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }

        var size = new FileInfo(path).Length;
        string sha256;
        await using (var input = File.OpenRead(path))
        {
            sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(input, cancellationToken).ConfigureAwait(false));
        }

        if ((file.UncompressedSize is { } expectedSize && expectedSize != size) ||
            (file.UncompressedHash is { } expectedHash && !expectedHash.Equals(sha256, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException($"离线翻译模型文件校验失败：{fileName}");
        }

        return new BergamotModelAssetMetadata(kind, file.Path, fileName, size, sha256, file.UncompressedSize, file.UncompressedHash);
    }

    /// <summary>
    /// 生成引擎读取的 config.yml；文件路径相对于配置所在目录。
    /// </summary>
    private static string BuildConfig(IReadOnlyList<BergamotModelAssetMetadata> assets)
    {
        string? Find(string kind) => assets.FirstOrDefault(asset => asset.FileKind == kind)?.FileName;
        var builder = new StringBuilder()
            .AppendLine("relative-paths: true")
            .AppendLine("models:")
            .AppendLine($"  - {Find("model")}")
            .AppendLine("vocabs:")
            .AppendLine($"  - {Find("vocab") ?? Find("srcVocab")}")
            .AppendLine($"  - {Find("vocab") ?? Find("trgVocab")}");
        if (Find("lexicalShortlist") is { } shortlist)
        {
            builder.AppendLine("shortlist:").AppendLine($"  - {shortlist}").AppendLine("  - false");
        }

        return builder.AppendLine("beam-size: 1").AppendLine("max-length-break: 128").ToString();
    }
}
