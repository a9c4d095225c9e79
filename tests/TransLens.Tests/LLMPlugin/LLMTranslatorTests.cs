/*
 * The LLM translator as the host drives it (ITranslateModule and IOnlineTranslationOutcomeSource)
 * against the chat-completions stand-in: batches, the compensation round, credential failures, the
 * governed timeout, merge, retry, partial and circuit rules, the Qwen-MT protocol and the glossary file.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using TransLens.Modules;
using TransLens.Plugin.LLMPlugin;

namespace TransLens.Tests.LLMPlugin;

public sealed class LLMTranslatorTests : IDisposable
{
    private static readonly string[] Sources =
        ["Hello world", "Open file", "Save file", "Close window", "Good morning", "New game", "Load game", "Exit game", "Help"];
    private static readonly string[] Expected = ["你好 世界", "打开 文件", "保存 文件", "关闭 窗口", "好 早上", "新 游戏", "载入 游戏", "退出 游戏", "帮助"];
    private readonly LlmStandIn server = new();

    public void Dispose() => server.Dispose();

    private static TextInfo[] Texts(params string[] sources) => [.. sources.Select(source => new TextInfo(source))];

    [Theory]
    [InlineData(LLMProvider.ThirdParty)] // assistant prefill
    [InlineData(LLMProvider.DeepSeek)] // json_object
    public async Task A_batch_comes_back_translated_and_aligned(LLMProvider provider)
    {
        // Built with the three-argument constructor, without the recording handler or the short
        // governance limits that CreateTranslator adds.
        using var translator = new LLMTranslator(
            LlmStandIn.Snapshot(server.Options(provider)),
            LlmStandIn.Snapshot(new LanguageOptions { Source = "en", Target = "zh-Hans" }),
            NullLogger<LLMTranslator>.Instance);

        var result = await ((ITranslateModule)translator).TranslateAsync(Texts(Sources));

        Assert.Equal(Expected, result);
    }

    [Fact]
    public async Task Missing_and_duplicated_ids_get_one_compensation_round()
    {
        // The first reply loses the first item and repeats the second.
        var handler = new RecordingHandler(rewrite: (number, body) =>
        {
            // number counts requests from 1, so only the first reply is altered and the
            // compensation request's reply reaches the translator unchanged.
            if (number > 1)
                return body;
            var reply = JsonNode.Parse(body)!;
            // The translations arrive as a JSON string inside message.content, so that string is
            // parsed on its own and written back as a string once the items are changed.
            var content = JsonNode.Parse(reply["choices"]![0]!["message"]!["content"]!.GetValue<string>())!;
            var items = content["translations"]!.AsArray();
            // Drops the first item and appends a copy of what is now first, the second item, so
            // the reply lacks Hello world and holds Open file twice.
            items.RemoveAt(0);
            // DeepClone is needed because a JsonNode that already has a parent cannot be added to
            // the array again.
            items.Add(items[0]!.DeepClone());
            reply["choices"]![0]!["message"]!["content"] = content.ToJsonString();
            return reply.ToJsonString();
        });
        using var translator = LlmStandIn.CreateTranslator(server.Options(LLMProvider.DeepSeek), handler);

        var outcome = await translator.TranslateWithOutcomeAsync(Texts("Hello world", "Open file", "Save file"));

        Assert.Equal(["你好 世界", "打开 文件", "保存 文件"], outcome.Translations);
        Assert.Equal(OnlineTranslationTerminal.Success, outcome.TerminalResult.Terminal);
        // Two requests mean exactly one compensation round after the first reply.
        Assert.Equal(2, handler.Requests.Count);
        var retry = JsonNode.Parse(handler.Requests[1])!["messages"]!.AsArray();
        Assert.Contains("Your previous response", Text(retry[0]!));
        // The retry asks again for the missing item and the duplicated one, in source order.
        Assert.Equal(["Hello world", "Open file"], JsonNode.Parse(Text(retry[1]!))!.AsArray().Select(item => item!["text"]!.GetValue<string>()));
    }

    [Fact]
    public async Task A_wrong_key_ends_in_an_authentication_failure_without_retries()
    {
        using var translator = LlmStandIn.CreateTranslator(server.Options(LLMProvider.ThirdParty, apiKey: "sk-wrong"));

        var error = await Assert.ThrowsAsync<OnlineTranslationTerminalException>(
            () => translator.TranslateWithOutcomeAsync(Texts("Hello world")).AsTask());

        Assert.Equal(OnlineTranslationErrorClass.AuthenticationFailed, error.Result.ErrorClass);
        Assert.Equal((401, 1, "invalid_api_key"), (error.Result.StatusCode, error.Result.Attempts, error.Result.ProviderErrorCode));
    }

    [Fact]
    public async Task An_attempt_past_the_timeout_is_retried()
    {
        var handler = new RecordingHandler(intercept: async (number, _, token) =>
        {
            // The first attempt never answers on its own; it waits until its token is cancelled,
            // here within the 2-second RequestTimeout that CreateTranslator sets.
            if (number == 1)
                await Task.Delay(Timeout.Infinite, token);
            return null;
        });
        using var translator = LlmStandIn.CreateTranslator(server.Options(LLMProvider.ThirdParty), handler);

        var outcome = await translator.TranslateWithOutcomeAsync(Texts("Hello world"));

        Assert.Equal(["你好 世界"], outcome.Translations);
        Assert.Equal((OnlineTranslationTerminal.Success, 2), (outcome.TerminalResult.Terminal, outcome.TerminalResult.Attempts));
    }

    [Fact]
    public async Task Identical_requests_in_flight_share_one_provider_call()
    {
        var received = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        var handler = new RecordingHandler(intercept: async (_, _, token) =>
        {
            // Signals that the first call reached the handler; the call then stays held there
            // until release is completed.
            received.TrySetResult();
            await release.Task.WaitAsync(token);
            return null;
        });
        using var translator = LlmStandIn.CreateTranslator(server.Options(LLMProvider.ThirdParty), handler, TimeSpan.FromSeconds(30));

        var first = translator.TranslateAsync(Texts("Hello world")).AsTask();
        // Waiting here makes sure the second call starts while the first is already in flight.
        await received.Task;
        var second = translator.TranslateAsync(Texts("Hello world")).AsTask();
        // The held first attempt has a 30 s timeout; the second call joins it well inside that.
        await Task.Delay(3000);
        release.SetResult();
        var results = await Task.WhenAll(first, second);

        Assert.All(results, result => Assert.Equal(["你好 世界"], result));
        // A single recorded request shows the second call joined the first instead of reaching the
        // provider.
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task A_sub_batch_failing_on_server_errors_leaves_a_partial_translation()
    {
        var handler = new RecordingHandler(intercept: (_, body, _) => Task.FromResult(body.Contains("Help") ? Unavailable() : null));
        using var translator = LlmStandIn.CreateTranslator(server.Options(LLMProvider.ThirdParty), handler);

        var outcome = await translator.TranslateWithOutcomeAsync(Texts(Sources));

        // Only Help, the item of the failing sub-batch, is left empty; the other eight keep their
        // translations.
        Assert.Equal([.. Expected[..8], ""], outcome.Translations);
        var terminal = outcome.TerminalResult;
        Assert.Equal((OnlineTranslationTerminal.PartialTranslation, OnlineTranslationErrorClass.ProviderRejected, 503),
            (terminal.Terminal, terminal.ErrorClass, terminal.StatusCode));
        Assert.Equal((2, 1), (terminal.SubBatchTotal, terminal.SubBatchFailed));
    }

    [Fact]
    public async Task Server_errors_are_retried_then_open_the_circuit()
    {
        var handler = new RecordingHandler(intercept: (_, _, _) => Task.FromResult(Unavailable()));
        using var translator = LlmStandIn.CreateTranslator(server.Options(LLMProvider.ThirdParty), handler);

        var first = await Assert.ThrowsAsync<OnlineTranslationTerminalException>(
            () => translator.TranslateWithOutcomeAsync(Texts("Hello world")).AsTask());
        var second = await Assert.ThrowsAsync<OnlineTranslationTerminalException>(
            () => translator.TranslateWithOutcomeAsync(Texts("Save file")).AsTask());

        // Three attempts match one try plus one retry for each of the two RetryDelays entries that
        // CreateTranslator sets.
        Assert.Equal((OnlineTranslationTerminal.RetryableFailure, OnlineTranslationErrorClass.ProviderRejected, 503, 3),
            (first.Result.Terminal, first.Result.ErrorClass, first.Result.StatusCode, first.Result.Attempts));
        // The first call's three failed attempts reach the CircuitFailureThreshold of 3, so the
        // second call is refused without a request: the handler still holds only three.
        Assert.Equal(OnlineTranslationTerminal.Circuit, second.Result.Terminal);
        Assert.True(second.Result.RetryAtUtc > DateTimeOffset.UtcNow);
        Assert.Equal(3, handler.Requests.Count);
    }

    [Fact]
    public async Task A_qwen_mt_model_uses_its_marker_protocol()
    {
        var handler = new RecordingHandler();
        using var translator = LlmStandIn.CreateTranslator(server.Options(LLMProvider.AlibabaBailian, model: "qwen-mt-turbo"), handler);

        var result = await translator.TranslateAsync(Texts("Hello world", "Save file", "Good morning"));

        Assert.Equal(["你好 世界", "保存 文件", "好 早上"], result);
        var first = JsonNode.Parse(handler.Requests[0])!;
        // Each text goes under a marker numbered from 0, and the blocks are joined with
        // Environment.NewLine; only two of the three texts are in this first request.
        Assert.Equal("<<<WT_0>>>\nHello world" + Environment.NewLine + "<<<WT_1>>>\nSave file", Text(first["messages"]![0]!));
        // The language codes en and zh-Hans are sent as the names English and Chinese in
        // translation_options.
        Assert.Equal(("English", "Chinese"), (first["translation_options"]!["source_lang"]!.GetValue<string>(), first["translation_options"]!["target_lang"]!.GetValue<string>()));
    }

    [Fact]
    public async Task The_glossary_file_is_applied_with_its_last_row_winning()
    {
        // A fresh GUID in the name keeps test runs from sharing one glossary file.
        var glossary = Path.Combine(Path.GetTempPath(), $"translens-glossary-{Guid.NewGuid():N}.csv");
        // Both rows map the same term; the expected result uses the second one, 译镜.
        await File.WriteAllTextAsync(glossary, "TransLens,旧名\nTransLens,译镜\n");
        try
        {
            using var translator = LlmStandIn.CreateTranslator(server.Options(LLMProvider.ThirdParty, glossaryPath: glossary));

            Assert.Equal(["打开 译镜"], await translator.TranslateAsync(Texts("Open TransLens")));
        }
        finally
        {
            File.Delete(glossary);
        }
    }

    /// <summary>
    /// A 503 whose body is an error object in the chat-completions format; the nullable return type
    /// lets an intercept return it directly.
    /// </summary>
    private static HttpResponseMessage? Unavailable() => new(HttpStatusCode.ServiceUnavailable)
    {
        Content = new StringContent("""{"error":{"message":"overloaded","type":"server_error","code":null}}"""),
    };

    /// <summary>
    /// A message's content is either a plain string or an array of parts, whose text fields are
    /// joined in order.
    /// </summary>
    private static string Text(JsonNode message) => message["content"] switch
    {
        JsonArray parts => string.Concat(parts.Select(part => part!["text"]!.GetValue<string>())),
        var content => content!.GetValue<string>(),
    };
}
