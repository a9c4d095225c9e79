/*
 * The worker client against the real worker process: a failed request drops the worker and the next
 * one runs on a new worker; a worker that cannot load its models fails the start.
 */
using TransLens.Plugin.BergamotTranslatorPlugin;

namespace TransLens.Tests.Bergamot;

public sealed class BergamotWorkerClientTests : IDisposable
{
    private readonly BergamotTestEnvironment environment = new();

    [Fact]
    public async Task ErrorReplyRestartsTheWorkerAndTheNextRequestSucceeds()
    {
        using var client = new BergamotWorkerClient(await environment.InstallAsync("en", "zh"), null);

        // The engine refuses a NUL character; the worker answers with an error and exits.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.TranslateAsync(["bad\0text"], default));

        Assert.Equal(["[en>zh] fine"], await client.TranslateAsync(["fine"], default));
    }

    [Fact]
    public async Task WorkerThatCannotLoadItsModelsFailsTheStart()
    {
        using var client = new BergamotWorkerClient([Path.Combine(environment.ModelsPath, "none", "config.yml")], null);

        await Assert.ThrowsAsync<IOException>(() => client.TranslateAsync(["text"], default));
    }

    public void Dispose() => environment.Dispose();
}
