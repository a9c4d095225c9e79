/*
 * The env-check rows added for OCR and diagnostics: each joins the service's rows through the
 * registrations, and gives its pass row and its warning rows, with their actions, on folders the
 * tests prepare.
 */
using Microsoft.Extensions.DependencyInjection;
using TransLens.EnvCheck;
using TransLens.Modules.EnvCheck;
using TransLens.Modules.Ocr;

namespace TransLens.Tests.Ocr;

/// <summary>
/// Checks the environment-check rows for OCR and diagnostics in two ways: once through the
/// registrations, and once per detector on files the test creates in a temporary folder. Each
/// detector must give one non-fatal row whose status, category and actions match the folder's
/// state. All files are empty, so a row can depend only on which files and folders exist. The
/// helpers create a system folder with or without the two runtime DLLs and empty files at given
/// paths.
/// </summary>
public sealed class OcrEnvironmentDetectorTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it with all its contents.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("translens-ocr-").FullName;

    [Fact]
    public async Task TheRegisteredRowsLeaveNoOcrOrDiagnosticsCheckMissing()
    {
        var check = new ServiceCollection().AddLogging().AddOptions().AddOcrAndCapture()
            .AddSingleton<IEnvironmentCheck, EnvironmentCheckService>().BuildServiceProvider()
            .GetRequiredService<IEnvironmentCheck>();

        var results = await check.RunAllAsync();

        // The rows must come in exactly this order, with the missing-check row last.
        Assert.Equal(["oneocr", "tesseract", "tesseract-lang", "diagnostics", "envcheck-missing"], results.Select(r => r.Id));
        Assert.StartsWith("缺少检测项：bergamot、datadir、license。", results[^1].Detail);
    }

    /// <summary>
    /// "engine" holds all three engine files, "absent" does not exist and "old" holds only
    /// oneocr.dll; without the runtime DLLs even a full engine folder asks for the runtime install.
    /// </summary>
    [Theory]
    [InlineData("engine", true, EnvCheckStatus.Pass, EnvCheckCategory.Normal, null)]
    [InlineData("absent", true, EnvCheckStatus.Warn, EnvCheckCategory.NotInstalled, EnvCheckActionId.OpenScreenSketch)]
    [InlineData("old", true, EnvCheckStatus.Warn, EnvCheckCategory.TooLow, EnvCheckActionId.OpenScreenSketch)]
    [InlineData("engine", false, EnvCheckStatus.Warn, EnvCheckCategory.NotInstalled, EnvCheckActionId.InstallVcRedist)]
    public async Task OneOcrRows(string engineDir, bool vcRuntime, EnvCheckStatus status, EnvCheckCategory category, EnvCheckActionId? action)
    {
        // The engine files are created for every case; the case's directory picks which folder the
        // detector sees.
        Touch("engine/oneocr.dll", "engine/oneocr.onemodel", "engine/onnxruntime.dll", "old/oneocr.dll");
        var result = await new OneOcrDetector(Path.Combine(root, engineDir), SystemDir(vcRuntime)).DetectAsync();

        AssertRow(result, status, category, action);
    }

    [Theory]
    [InlineData(true, true, EnvCheckStatus.Pass, EnvCheckCategory.Normal, null)]
    [InlineData(false, true, EnvCheckStatus.Warn, EnvCheckCategory.MissingResource, null)]
    [InlineData(true, false, EnvCheckStatus.Warn, EnvCheckCategory.NotInstalled, EnvCheckActionId.InstallVcRedist)]
    public async Task TesseractRows(bool natives, bool vcRuntime, EnvCheckStatus status, EnvCheckCategory category, EnvCheckActionId? action)
    {
        // The native DLLs must sit in a folder named for the bitness of the test process.
        var arch = Environment.Is64BitProcess ? "x64" : "x86";
        // Without them the row warns about a missing resource and offers no action.
        if (natives)
            Touch($"app/{arch}/tesseract50.dll", $"app/{arch}/leptonica-1.82.0.dll");
        var result = await new TesseractDetector(Path.Combine(root, "app"), SystemDir(vcRuntime)).DetectAsync();

        AssertRow(result, status, category, action);
    }

    [Fact]
    public async Task TesseractLanguageRowsFollowTheSourceLanguage()
    {
        // Only the Japanese data exists, so "ja" passes while "zh-Hans" warns, and its detail
        // names the file it needs.
        Touch("tessdata/jpn.traineddata");
        var tessdata = Path.Combine(root, "tessdata");

        AssertRow(await new TesseractLanguageDetector(tessdata, "ja").DetectAsync(), EnvCheckStatus.Pass, EnvCheckCategory.Normal, null);
        var missing = await new TesseractLanguageDetector(tessdata, "zh-Hans").DetectAsync();
        AssertRow(missing, EnvCheckStatus.Warn, EnvCheckCategory.MissingResource, EnvCheckActionId.OpenTesseractLanguageFolder);
        Assert.Contains("chi_sim.traineddata", missing.Detail);
    }

    [Fact]
    public async Task DiagnosticsRowsOfferTheFolderOnlyWhenItIsWritable()
    {
        // The diagnostics folder does not exist yet under the writable root, and the row still
        // passes with both actions.
        var pass = await new DiagnosticsDetector(Path.Combine(root, "diagnostics")).DetectAsync();
        Assert.Equal(EnvCheckStatus.Pass, pass.Status);
        Assert.Equal([EnvCheckActionId.OpenDiagnosticsFolder, EnvCheckActionId.CopyDiagnostics], pass.Actions.Select(a => a.Id));

        // "blocker" is a file, so no folder can be created beneath it, and the row warns about
        // permission with only the copy action.
        Touch("blocker");
        var fail = await new DiagnosticsDetector(Path.Combine(root, "blocker", "diagnostics")).DetectAsync();
        AssertRow(fail, EnvCheckStatus.Warn, EnvCheckCategory.InsufficientPermission, EnvCheckActionId.CopyDiagnostics);
    }

    private static void AssertRow(EnvCheckResult result, EnvCheckStatus status, EnvCheckCategory category, EnvCheckActionId? action)
    {
        Assert.Equal((status, category, false), (result.Status, result.Category, result.IsFatal));
        // Exactly the one expected action, or none when action is null.
        Assert.Equal(action is { } id ? [id] : [], result.Actions.Select(a => a.Id));
    }

    /// <summary>
    /// Returns the system path even when nothing was created there.
    /// </summary>
    private string SystemDir(bool vcRuntime)
    {
        if (vcRuntime)
            Touch("system/vcruntime140.dll", "system/msvcp140.dll");
        return Path.Combine(root, "system");
    }

    /// <summary>
    /// Creates each file empty under root, making any missing parent folders first.
    /// </summary>
    private void Touch(params string[] files)
    {
        foreach (var file in files.Select(f => Path.Combine(root, f)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, string.Empty);
        }
    }

    public void Dispose() => Directory.Delete(root, true);
}
