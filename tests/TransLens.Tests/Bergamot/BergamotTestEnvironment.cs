/*
 * Test helper: the registry stand-in on a free 127.0.0.1 port, a fresh model storage root under the
 * temp folder, and the settings that point the plug-in at both.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TransLens.Plugin.BergamotTranslatorPlugin;

namespace TransLens.Tests.Bergamot;

internal sealed class BergamotTestEnvironment : IDisposable
{
    private readonly IDisposable registry;
    private readonly string root = Path.Combine(Path.GetTempPath(), "translens-bergamot-" + Guid.NewGuid().ToString("N"));

    public BergamotTestEnvironment()
    {
        var port = FreePort.Next();
        registry = RegistryServer.Start(port);
        Settings = new CommonSettings { ModelStorageRoot = root, ModelRegistryUrl = $"http://127.0.0.1:{port}/models.json" };
    }

    public CommonSettings Settings { get; }

    public string ModelsPath => BergamotModelStorage.ResolveModelsPath(Settings);

    public BergamotTranslator CreateTranslator(string source, string target) => new(
        Snapshot(new LanguageOptions { Source = source, Target = target }), Snapshot(Settings), NullLogger<BergamotTranslator>.Instance);

    /// <summary>Installs a pair from the registry stand-in and returns its config paths.</summary>
    public async Task<IReadOnlyList<string>> InstallAsync(string source, string target)
    {
        Assert.True(await BergamotModelStorage.DownloadAsync(ModelsPath, Settings.ModelRegistryUrl, source, target, null, default));
        return BergamotModelConfiguration.TryResolve(ModelsPath, source, target)!;
    }

    public static IOptionsSnapshot<T> Snapshot<T>(T value) where T : class => new FixedSnapshot<T>(value);

    public void Dispose()
    {
        registry.Dispose();
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    private sealed class FixedSnapshot<T>(T value) : IOptionsSnapshot<T> where T : class
    {
        public T Value => value;

        public T Get(string? name) => value;
    }
}
