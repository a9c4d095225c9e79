/*
 * The offline translator end to end: model download from the registry stand-in on first use, then
 * batches through a real worker process over the named pipe, direct and through English.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TransLens.Abstractions;

namespace TransLens.Tests.Bergamot;

public sealed class BergamotTranslatorTests : IDisposable
{
    private readonly BergamotTestEnvironment environment = new();

    [Fact]
    public async Task FirstTranslationDownloadsThePairThenTranslatesTheBatch()
    {
        using var translator = environment.CreateTranslator("en", "zh-Hans");

        var output = await translator.TranslateAsync([new TextInfo("Hello world."), new TextInfo("Good night.")]);

        Assert.Equal(["[en>zh] Hello world.", "[en>zh] Good night."], output);
        var pair = Path.Combine(environment.ModelsPath, "enzh");
        Assert.Contains("  - vocab.enzh.spm", File.ReadAllLines(Path.Combine(pair, "config.yml")));
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(pair, "manifest.json")));
        var files = manifest.RootElement.GetProperty("files").EnumerateArray().ToList();
        Assert.Equal(3, files.Count);
        Assert.All(files, file => Assert.Equal(
            file.GetProperty("expectedHash").GetString(),
            Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(pair, file.GetProperty("fileName").GetString()!))))));
    }

    [Fact]
    public async Task PivotsThroughEnglishWhenNoDirectModelExists()
    {
        using var translator = environment.CreateTranslator("ja", "zh-Hans");

        var output = await translator.TranslateAsync([new TextInfo("こんにちは"), new TextInfo("世界")]);

        Assert.Equal(["[en>zh] [ja>en] こんにちは", "[en>zh] [ja>en] 世界"], output);
    }

    [Fact]
    public async Task PairTheRegistryLacksIsReportedToTheUser()
    {
        using var translator = environment.CreateTranslator("fr", "de");

        await Assert.ThrowsAsync<AppUserException>(async () => await translator.TranslateAsync([new TextInfo("Bonjour")]));
    }

    public void Dispose() => environment.Dispose();
}
