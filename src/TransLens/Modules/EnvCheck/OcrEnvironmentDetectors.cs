/*
 * The env-check rows of the OCR engines, none of them fatal. "oneocr": the OneOCR files of the
 * installed Snipping Tool and the VC++ runtime they load; the row offers the Store page of the
 * Snipping Tool or the runtime's installer. "tesseract": the fallback engine's native libraries
 * beside the app and the VC++ runtime. "tesseract-lang": the Tesseract language data of the
 * current source language in PathUtility.TessdataDir; the row offers to open that folder.
 */
using System.IO;
using Microsoft.Extensions.Options;
using TransLens.EnvCheck;
using TransLens.Modules.Ocr;
using Windows.Management.Deployment;

namespace TransLens.Modules.EnvCheck;

/// <summary>OneOCR, the recognition engine that comes with the Snipping Tool.</summary>
public sealed class OneOcrDetector : IEnvironmentDetector
{
    private const string Title = "OneOCR（截图工具识别引擎）";
    private static readonly string[] EngineFiles = ["oneocr.dll", "oneocr.onemodel", "onnxruntime.dll"];
    private readonly string? engineDir;
    private readonly string systemDir;

    /// <summary>Looks for the Snipping Tool installed for the current user.</summary>
    public OneOcrDetector() : this(null, Environment.SystemDirectory)
    {
    }

    /// <summary>Checks <paramref name="engineDir"/> as the Snipping Tool's OneOCR folder.</summary>
    internal OneOcrDetector(string? engineDir, string systemDir)
    {
        this.engineDir = engineDir;
        this.systemDir = systemDir;
    }

    /// <inheritdoc/>
    public string Id => "oneocr";

    /// <inheritdoc/>
    public ValueTask<EnvCheckResult> DetectAsync(CancellationToken cancellationToken = default)
    {
        var dir = engineDir ?? FindEngineDir();
        return ValueTask.FromResult(
            dir is null || !Directory.Exists(dir)
                ? OcrEnvironment.Warn(Id, Title, EnvCheckCategory.NotInstalled, "未找到截图工具，OneOCR 不可用，将改用 Tesseract 识别。", OcrEnvironment.OpenScreenSketch)
            : EngineFiles.Any(file => !File.Exists(Path.Combine(dir, file)))
                ? OcrEnvironment.Warn(Id, Title, EnvCheckCategory.TooLow, "截图工具版本过低，缺少 OneOCR 组件，请更新截图工具。", OcrEnvironment.OpenScreenSketch)
            : OcrEnvironment.IsVcRuntimeMissing(systemDir)
                ? OcrEnvironment.Warn(Id, Title, EnvCheckCategory.NotInstalled, "缺少 VC++ 运行库，OneOCR 无法加载。", OcrEnvironment.InstallVcRedist)
            : EnvCheckResult.Pass(Id, Title, "截图工具的 OneOCR 组件可用。"));
    }

    /// <summary>
    /// The OneOCR folder of the Snipping Tool package, or null when it is not installed. The package
    /// query is WinRT, so elsewhere than on Windows (the tests) there is none.
    /// </summary>
    private static string? FindEngineDir() =>
        OperatingSystem.IsWindows() && new PackageManager().FindPackagesForUser(string.Empty, "Microsoft.ScreenSketch_8wekyb3d8bbwe").FirstOrDefault() is { } package
            ? Path.Combine(package.InstalledLocation.Path, "SnippingTool")
            : null;
}

/// <summary>Tesseract, the fallback engine that ships with the app.</summary>
public sealed class TesseractDetector : IEnvironmentDetector
{
    private const string Title = "Tesseract（兜底识别引擎）";
    private static readonly string[] NativeFiles = ["tesseract50.dll", "leptonica-1.82.0.dll"];
    private readonly string installDir;
    private readonly string systemDir;

    /// <summary>Checks the app's own install folder.</summary>
    public TesseractDetector() : this(PathUtility.InstallRootDir, Environment.SystemDirectory)
    {
    }

    internal TesseractDetector(string installDir, string systemDir)
    {
        this.installDir = installDir;
        this.systemDir = systemDir;
    }

    /// <inheritdoc/>
    public string Id => "tesseract";

    /// <inheritdoc/>
    public ValueTask<EnvCheckResult> DetectAsync(CancellationToken cancellationToken = default)
    {
        // The package loads its native libraries from the x64 or x86 folder beside the app.
        var nativeDir = Path.Combine(installDir, Environment.Is64BitProcess ? "x64" : "x86");
        return ValueTask.FromResult(
            NativeFiles.Any(file => !File.Exists(Path.Combine(nativeDir, file)))
                ? OcrEnvironment.Warn(Id, Title, EnvCheckCategory.MissingResource, $"Tesseract 组件缺失（{nativeDir}），请重新安装程序。")
            : OcrEnvironment.IsVcRuntimeMissing(systemDir)
                ? OcrEnvironment.Warn(Id, Title, EnvCheckCategory.NotInstalled, "缺少 VC++ 运行库，Tesseract 无法加载。", OcrEnvironment.InstallVcRedist)
            : EnvCheckResult.Pass(Id, Title, "Tesseract 组件完整。"));
    }
}

/// <summary>The Tesseract language data of the current source language.</summary>
public sealed class TesseractLanguageDetector : IEnvironmentDetector
{
    private const string Title = "Tesseract 当前语言数据";
    private readonly string tessdataDir;
    private readonly string sourceLanguage;

    /// <summary>Checks <see cref="PathUtility.TessdataDir"/> for the configured source language.</summary>
    public TesseractLanguageDetector(IOptionsMonitor<LanguageOptions> languageOptions)
        : this(PathUtility.TessdataDir, languageOptions.CurrentValue.Source)
    {
    }

    internal TesseractLanguageDetector(string tessdataDir, string sourceLanguage)
    {
        this.tessdataDir = tessdataDir;
        this.sourceLanguage = sourceLanguage;
    }

    /// <inheritdoc/>
    public string Id => "tesseract-lang";

    /// <inheritdoc/>
    public ValueTask<EnvCheckResult> DetectAsync(CancellationToken cancellationToken = default)
    {
        var file = TesseractOcrModule.ToTesseractLanguage(sourceLanguage) + ".traineddata";
        return ValueTask.FromResult(
            File.Exists(Path.Combine(tessdataDir, file))
                ? EnvCheckResult.Pass(Id, Title, $"已找到源语言（{sourceLanguage}）的语言数据 {file}。")
                : OcrEnvironment.Warn(Id, Title, EnvCheckCategory.MissingResource,
                    $"缺少源语言（{sourceLanguage}）的语言数据 {file}，请放入语言数据目录：{tessdataDir}",
                    OcrEnvironment.OpenTesseractLanguageFolder));
    }
}

/// <summary>What the OCR rows share: their actions, their warning row and the VC++ runtime check.</summary>
internal static class OcrEnvironment
{
    public static readonly EnvCheckAction OpenScreenSketch = new("打开截图工具", EnvCheckActionId.OpenScreenSketch);
    public static readonly EnvCheckAction InstallVcRedist = new("安装 VC++ 运行库", EnvCheckActionId.InstallVcRedist);
    public static readonly EnvCheckAction OpenTesseractLanguageFolder = new("打开语言数据目录", EnvCheckActionId.OpenTesseractLanguageFolder);

    /// <summary>Whether the VC++ runtime's main libraries are missing from <paramref name="systemDir"/>.</summary>
    public static bool IsVcRuntimeMissing(string systemDir) =>
        !File.Exists(Path.Combine(systemDir, "vcruntime140.dll")) || !File.Exists(Path.Combine(systemDir, "msvcp140.dll"));

    public static EnvCheckResult Warn(string id, string title, EnvCheckCategory category, string detail, params EnvCheckAction[] actions) =>
        new(id, title, EnvCheckStatus.Warn, category, detail) { Actions = actions };
}
