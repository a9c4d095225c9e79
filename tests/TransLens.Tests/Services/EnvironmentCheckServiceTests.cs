/*
 * The environment check with the app's data-folder detector: each detector gives its row, a
 * detector that throws gives a non-fatal warning, and missing expected detectors give one warning
 * row listing them; through AppServices, a re-run checks the model folder chosen since.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TransLens.EnvCheck;
using TransLens.Modules.EnvCheck;

namespace TransLens.Tests.Services;

public class EnvironmentCheckServiceTests
{
    /// <summary>
    /// A detector whose probe always throws an IOException, so the service's handling of a failing
    /// detector can be seen; the id is passed in, so several instances can share one id or use an
    /// id the service does not expect.
    /// </summary>
    private sealed class ThrowingDetector(string id) : IEnvironmentDetector
    {
        public string Id => id;

        public ValueTask<EnvCheckResult> DetectAsync(CancellationToken cancellationToken = default) =>
            throw new IOException("probe failed");
    }

    [Fact]
    public async Task DataDirPassesAndMissingDetectorsGiveOneWarningRow()
    {
        // Only the data-folder detector is given, so every other id the service expects counts as
        // missing.
        var check = new EnvironmentCheckService([new DataDirDetector()], NullLogger<EnvironmentCheckService>.Instance);

        var rows = await check.RunAllAsync();

        // Detector rows come first, then a single "envcheck-missing" row at the end for all absent
        // ids.
        Assert.Equal(["datadir", "envcheck-missing"], rows.Select(r => r.Id));
        Assert.Equal(EnvCheckStatus.Pass, rows[0].Status);
        Assert.NotNull(rows[0].ElapsedMilliseconds);
        var missing = rows[1];
        Assert.Equal(EnvCheckStatus.Warn, missing.Status);
        Assert.False(missing.IsFatal);
        // The missing row's detail names every absent expected id in one list, in this order,
        // joined by the ideographic comma.
        Assert.Contains("oneocr、tesseract、tesseract-lang、bergamot、license、diagnostics", missing.Detail);
    }

    [Fact]
    public async Task ThrowingDetectorGivesWarningAndEachIdRunsOnceInExpectedOrder()
    {
        // The list order differs from the expected order, "license" appears twice and "custom" is
        // an id the service does not expect.
        var detectors = new IEnvironmentDetector[]
        {
            new ThrowingDetector("custom"),
            new ThrowingDetector("license"),
            new DataDirDetector(),
            new ThrowingDetector("license"),
        };
        var check = new EnvironmentCheckService(detectors, NullLogger<EnvironmentCheckService>.Instance);

        var rows = await check.RunAllAsync();

        // Rows follow the expected order rather than the list order: the two "license" detectors
        // give one row, and the unexpected "custom" comes after the expected ids. The expected ids
        // still missing give the final row.
        Assert.Equal(["datadir", "license", "custom", "envcheck-missing"], rows.Select(r => r.Id));
        var license = rows[1];
        Assert.Equal(EnvCheckStatus.Warn, license.Status);
        // The thrown exception becomes a non-fatal warning row instead of ending the run.
        Assert.False(license.IsFatal);
    }

    [Fact]
    public async Task ARerunChecksTheModelFolderChosenSince()
    {
        var dir = Directory.CreateTempSubdirectory("translens-envcheck-").FullName;
        var settingsPath = Path.Combine(dir, "settings.json");
        // A model root of "/" is a folder the bergamot check reports as unusable.
        File.WriteAllText(settingsPath, """{ "CommonSettings": { "ModelStorageRoot": "/" } }""");
        var configuration = new ConfigurationBuilder().AddTransLensSettings(settingsPath).Build();
        using var provider = new ServiceCollection().AddTransLens(configuration).BuildServiceProvider();
        var check = provider.GetRequiredService<IEnvironmentCheck>();
        // Each call runs the whole check again and returns only the bergamot row's detail.
        async Task<string> Bergamot() => (await check.RunAllAsync()).Single(row => row.Id == "bergamot").Detail;
        Assert.Contains("模型目录不可用", await Bergamot());

        File.WriteAllText(settingsPath, $$"""{ "CommonSettings": { "ModelStorageRoot": "{{dir}}" } }""");
        // After the reload, the same IEnvironmentCheck instance sees the new root, so the bergamot
        // check reads the current settings on each run.
        configuration.Reload();

        Assert.DoesNotContain("模型目录不可用", await Bergamot());
        Directory.Delete(dir, recursive: true);
    }
}
