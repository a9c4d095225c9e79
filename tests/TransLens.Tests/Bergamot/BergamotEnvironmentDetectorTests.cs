/*
 * The environment-check row "bergamot": a pass once the English-Chinese model loads in a real
 * worker, and the warning rows for missing models and an unusable model folder. On a machine that is
 * not x64 the plug-in's own x64 rule decides the row.
 */
using TransLens.EnvCheck;
using TransLens.Plugin.BergamotTranslatorPlugin;

namespace TransLens.Tests.Bergamot;

public sealed class BergamotEnvironmentDetectorTests : IDisposable
{
    private readonly BergamotTestEnvironment environment = new();

    [Fact]
    public async Task PassesWhenTheEnglishChineseModelTranslatesInTheWorker()
    {
        await environment.InstallAsync("en", "zh");

        var result = await Detect(environment.Settings);

        Assert.Equal(SystemUtility.IsX64Machine() ? EnvCheckStatus.Pass : EnvCheckStatus.MissingDependency, result.Status);
    }

    [Fact]
    public async Task WarnsWhenTheModelIsNotDownloaded()
    {
        var result = await Detect(environment.Settings);

        Assert.Equal(EnvCheckStatus.MissingDependency, result.Status);
        Assert.Equal(EnvCheckCategory.DependencyMissing, result.Category);
        Assert.Contains(SystemUtility.IsX64Machine() ? "尚未下载" : "64 位", result.Detail);
    }

    [Fact]
    public async Task WarnsWithTheFolderChoiceWhenTheModelFolderBreaksThePolicy()
    {
        var result = await Detect(new CommonSettings { ModelStorageRoot = Path.Combine(Path.GetTempPath(), "模型") });

        Assert.Equal(EnvCheckStatus.MissingDependency, result.Status);
        Assert.Contains("模型目录不可用", result.Detail);
        Assert.Equal(EnvCheckActionId.ChooseBergamotModelStorage, Assert.Single(result.Actions).Id);
    }

    private static ValueTask<EnvCheckResult> Detect(CommonSettings settings) =>
        new BergamotEnvironmentDetector(BergamotTestEnvironment.Snapshot(settings)).DetectAsync();

    public void Dispose() => environment.Dispose();
}
