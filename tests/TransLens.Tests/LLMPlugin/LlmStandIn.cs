/*
 * Test support for the LLM plug-in: the chat-completions stand-in on a free 127.0.0.1 port, the
 * options that point the plug-in at it, a translator with small governance limits, and a message
 * handler that records each request and can hold, replace or rewrite its reply.
 */
using System.Text;
using LlmServer;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TransLens.Plugin.LLMPlugin;

namespace TransLens.Tests.LLMPlugin;

internal sealed class LlmStandIn : IDisposable
{
    public const string ApiKey = "sk-test";
    public const string Model = "local-model";
    private readonly ChatCompletionsServer server;

    public LlmStandIn()
    {
        Port = FreePort.Next();
        server = new ChatCompletionsServer(Port, ApiKey);
    }

    public int Port { get; }

    /// <summary>Plug-in settings for the provider, with its profile pointed at the stand-in.</summary>
    public LLMOptions Options(LLMProvider provider, string model = Model, string apiKey = ApiKey, string? glossaryPath = null)
    {
        var options = new LLMOptions { Provider = provider, GlossaryPath = glossaryPath };
        options.Model = model;
        options.ApiKey = apiKey;
        options.Endpoint = $"http://127.0.0.1:{Port}/v1";
        return options;
    }

    /// <summary>A translator as the host builds it, over the given handler and with short timeouts and retries.</summary>
    public static LLMTranslator CreateTranslator(LLMOptions options, HttpMessageHandler? handler = null, TimeSpan? requestTimeout = null) => new(
        Snapshot(options),
        Snapshot(new LanguageOptions { Source = "en", Target = "zh-Hans" }),
        NullLogger<LLMTranslator>.Instance,
        new HttpClient(handler ?? new SocketsHttpHandler()),
        new LLMNetworkGovernance(
            new LLMNetworkGovernanceOptions
            {
                RequestTimeout = requestTimeout ?? TimeSpan.FromSeconds(2),
                RetryDelays = [TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(10)],
                CircuitFailureWindow = TimeSpan.FromMinutes(1),
                CircuitFailureThreshold = 3,
                CircuitCooldown = TimeSpan.FromMinutes(1),
            },
            TimeProvider.System,
            new SystemLLMNetworkDelay(),
            new LLMTerminalLogWriter(
                new SharedFileTerminalTextWriter(Path.Combine(Path.GetTempPath(), "translens-tests-llm-network.log"), NullLogger.Instance),
                TimeProvider.System)));

    public static IOptionsSnapshot<T> Snapshot<T>(T value) where T : class => new FixedSnapshot<T>(value);

    public void Dispose() => server.Dispose();

    private sealed class FixedSnapshot<T>(T value) : IOptionsSnapshot<T> where T : class
    {
        public T Value => value;
        public T Get(string? name) => value;
    }
}

/// <summary>Records request bodies; intercept may answer instead of the server, rewrite may change its reply.</summary>
internal sealed class RecordingHandler(
    Func<int, string, CancellationToken, Task<HttpResponseMessage?>>? intercept = null,
    Func<int, string, string>? rewrite = null) : DelegatingHandler(new SocketsHttpHandler())
{
    private readonly List<string> requests = [];

    public IReadOnlyList<string> Requests
    {
        get
        {
            lock (requests)
                return [.. requests];
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = await request.Content!.ReadAsStringAsync(cancellationToken);
        int number;
        lock (requests)
        {
            requests.Add(body);
            number = requests.Count;
        }

        if (intercept is not null && await intercept(number, body, cancellationToken) is { } replaced)
            return replaced;
        var response = await base.SendAsync(request, cancellationToken);
        if (rewrite is not null)
            response.Content = new StringContent(rewrite(number, await response.Content.ReadAsStringAsync(cancellationToken)), Encoding.UTF8, "application/json");
        return response;
    }
}
