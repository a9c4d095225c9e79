/*
 * The file logger: it moves to the next numbered file of the day once the current one reaches the
 * size cap, keeps only the newest files, and continues the day's last file after a restart.
 */
using Microsoft.Extensions.Logging;
using TransLens.Logging;

namespace TransLens.Tests.Services;

public sealed class RollingFileLoggerProviderTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder; xUnit builds a new instance per test and calls Dispose after
    /// it.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "translens-log-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(directory, recursive: true);

    /// <summary>
    /// Ordinal order puts the two-digit sequence numbers 00, 01, 02 in sequence; the `!` only
    /// silences the nullability of GetFileName.
    /// </summary>
    private string[] LogFiles() =>
        Directory.GetFiles(directory, "translens-*.log").Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()!;

    private static void Write(RollingFileLoggerProvider provider, int count)
    {
        var logger = provider.CreateLogger("Test");
        for (var i = 0; i < count; i++)
        {
            // The 200-character padding makes each entry large enough that a few entries reach the
            // 1024-byte cap. The tests expect 12 entries to fill files 00 to 02, and a 13th entry
            // to open file 03.
            logger.LogInformation("entry {Index} {Padding}", i, new string('x', 200));
        }
    }

    [Fact]
    public void RollsToNextFileAtSizeCapAndSkipsDebug()
    {
        // The Debug entry falls below the level the provider writes, so it never reaches a file.
        using (var provider = new RollingFileLoggerProvider(directory, maxFileBytes: 1024))
        {
            provider.CreateLogger("Test").LogDebug("not written");
            Write(provider, 12);
        }

        // File names carry the local date and a two-digit sequence that starts at 00.
        var day = $"translens-{DateTime.Now:yyyyMMdd}-";
        var files = LogFiles();
        Assert.Equal([day + "00.log", day + "01.log", day + "02.log"], files);
        var lines = files.SelectMany(f => File.ReadAllLines(Path.Combine(directory, f))).ToArray();
        Assert.Equal(12, lines.Length);
        Assert.DoesNotContain(lines, l => l.Contains("not written"));
        // Each full file ends on the entry that crossed the cap.
        Assert.All(files[..^1], f => Assert.InRange(new FileInfo(Path.Combine(directory, f)).Length, 1024, 1024 + 300));
    }

    [Fact]
    public void KeepsNewestFilesAndContinuesLastFileAfterRestart()
    {
        using (var provider = new RollingFileLoggerProvider(directory, maxFileBytes: 1024, retainedFileCount: 2))
        {
            Write(provider, 13);
        }

        var day = $"translens-{DateTime.Now:yyyyMMdd}-";
        // Thirteen entries made files 00 to 03; with two retained, 00 and 01 were deleted.
        Assert.Equal([day + "02.log", day + "03.log"], LogFiles());

        var before = new FileInfo(Path.Combine(directory, day + "03.log")).Length;
        // A new provider over the same folder appends to 03, the day's last file, which is still
        // under the cap. It starts neither 04 nor a new 00.
        using (var provider = new RollingFileLoggerProvider(directory, maxFileBytes: 1024, retainedFileCount: 2))
        {
            Write(provider, 1);
        }

        Assert.Equal([day + "02.log", day + "03.log"], LogFiles());
        Assert.True(new FileInfo(Path.Combine(directory, day + "03.log")).Length > before);
    }
}
