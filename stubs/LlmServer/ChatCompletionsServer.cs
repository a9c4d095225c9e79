/*
 * Stand-in for an OpenAI-compatible chat-completions service, which cannot be reached here. It
 * listens on 127.0.0.1 and answers POST .../chat/completions from the request's own content: a
 * JSON array of {"id","text"} items in the user message gets one {"id","text"} reply item per id
 * (in the json_schema / json_object form, or as the continuation of an assistant prefill cut at the
 * stop sequence), a Qwen-MT request (translation_options) gets its <<<WT_n>>> markers back, each
 * followed by its text's translation, and any other message gets its translation as a plain
 * completion. The "translation" is a small English-to-Chinese word list plus the <glossary> terms of
 * the system message; every other word is kept. A wrong API key gets 401 with an OpenAI-style body.
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LlmServer;

public sealed partial class ChatCompletionsServer : IDisposable
{
    private static readonly Dictionary<string, string> Words = new(StringComparer.OrdinalIgnoreCase)
    {
        ["hello"] = "你好", ["world"] = "世界", ["good"] = "好", ["morning"] = "早上", ["open"] = "打开",
        ["close"] = "关闭", ["file"] = "文件", ["save"] = "保存", ["settings"] = "设置", ["cancel"] = "取消",
        ["start"] = "开始", ["game"] = "游戏", ["new"] = "新", ["load"] = "载入", ["exit"] = "退出",
        ["help"] = "帮助", ["window"] = "窗口", ["text"] = "文本", ["translate"] = "翻译",
        ["yes"] = "是", ["no"] = "否", ["options"] = "选项", ["music"] = "音乐",
    };
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly HttpListener listener = new();
    private readonly string apiKey;

    /// <summary>Starts listening on http://127.0.0.1:port/; requests must carry "Bearer apiKey".</summary>
    public ChatCompletionsServer(int port, string apiKey)
    {
        this.apiKey = apiKey;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Stops listening.</summary>
    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var (status, body) = Answer(context.Request.HttpMethod, context.Request.Url!.AbsolutePath,
                    context.Request.Headers["Authorization"], await reader.ReadToEndAsync());
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                try
                {
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
                catch (Exception error) when (error is HttpListenerException or IOException or ObjectDisposedException)
                {
                    // The client went away.
                }
            });
        }
    }

    private (int Status, string Body) Answer(string method, string path, string? authorization, string body)
    {
        if (method != "POST" || !path.TrimEnd('/').EndsWith("/chat/completions", StringComparison.Ordinal))
            return (404, Error("Unknown route.", "invalid_request_error", "not_found"));
        if (authorization != "Bearer " + apiKey)
            return (401, Error("Incorrect API key provided.", "invalid_request_error", "invalid_api_key"));

        JsonObject request;
        try
        {
            request = JsonNode.Parse(body)!.AsObject();
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or NullReferenceException)
        {
            return (400, Error("The request body is not a JSON object.", "invalid_request_error", "invalid_json"));
        }

        var messages = request["messages"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
        var glossary = GlossaryRegex().Matches(string.Concat(messages.Where(m => Role(m) == "system").Select(Content)))
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        var user = messages.LastOrDefault(m => Role(m) == "user") is { } message ? Content(message) : string.Empty;

        string content;
        if (request["translation_options"] is not null)
            content = MarkerRegex().Replace(user, "\u0000$0\u0000").Split('\u0000')
                .Aggregate(new StringBuilder(), (sb, part) => sb.Append(MarkerRegex().IsMatch(part) ? part : Translate(part, glossary)))
                .ToString();
        else if (TryReadItems(user) is { } items)
        {
            content = JsonSerializer.Serialize(new JsonObject
            {
                ["translations"] = new JsonArray([.. items.Select(item => new JsonObject
                {
                    ["id"] = item["id"]!.DeepClone(),
                    ["text"] = Translate(item["text"]?.GetValue<string>() ?? string.Empty, glossary),
                })]),
            }, JsonOptions);
            // Prefill: the reply continues the assistant's opening and stops before the stop sequence.
            if (request["response_format"] is null && messages.LastOrDefault() is { } last && Role(last) == "assistant")
            {
                var prefix = Content(last);
                if (content.StartsWith(prefix, StringComparison.Ordinal))
                    content = content[prefix.Length..];
                foreach (var stop in StopSequences(request["stop"]))
                    if (content.IndexOf(stop, StringComparison.Ordinal) is >= 0 and var at)
                        content = content[..at];
            }
        }
        else
            content = Translate(user, glossary);

        return (200, JsonSerializer.Serialize(new JsonObject
        {
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = request["model"]?.DeepClone(),
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
                ["finish_reason"] = "stop",
            }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = body.Length / 4, ["completion_tokens"] = content.Length, ["total_tokens"] = body.Length / 4 + content.Length },
        }, JsonOptions));
    }

    /// <summary>Replaces glossary terms, then the word-list words; everything else stays.</summary>
    private static string Translate(string text, Dictionary<string, string> glossary)
    {
        foreach (var (term, translation) in glossary)
            text = text.Replace(term, translation, StringComparison.Ordinal);
        return WordRegex().Replace(text, match => Words.TryGetValue(match.Value, out var word) ? word : match.Value);
    }

    private static List<JsonObject>? TryReadItems(string user)
    {
        try
        {
            return JsonNode.Parse(user) is JsonArray array && array.All(item => item is JsonObject o && o["id"] is not null)
                ? [.. array.Cast<JsonObject>()]
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IEnumerable<string> StopSequences(JsonNode? stop) => stop switch
    {
        JsonArray array => array.Select(value => value!.GetValue<string>()),
        JsonValue value => [value.GetValue<string>()],
        _ => [],
    };

    private static string? Role(JsonObject message) => message["role"]?.GetValue<string>();

    /// <summary>A message's text, whether its content is a string or a list of text parts.</summary>
    private static string Content(JsonObject message) => message["content"] switch
    {
        JsonArray parts => string.Concat(parts.Select(part => part?["text"]?.GetValue<string>())),
        JsonValue value => value.GetValue<string>(),
        _ => string.Empty,
    };

    private static string Error(string message, string type, string code) =>
        JsonSerializer.Serialize(new { error = new { message, type, param = (string?)null, code } });

    [GeneratedRegex(@"<term>(.*?)</term><translation>(.*?)</translation>")]
    private static partial Regex GlossaryRegex();

    [GeneratedRegex(@"<<<WT_\d+>>>")]
    private static partial Regex MarkerRegex();

    [GeneratedRegex(@"[A-Za-z]+")]
    private static partial Regex WordRegex();
}
