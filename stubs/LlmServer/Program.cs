/*
 * Starts the chat-completions stand-in: dotnet run --project stubs/LlmServer -- <port> [api-key]
 * (the key defaults to "sk-local") and serves until Ctrl+C.
 */
using LlmServer;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: LlmServer <port> [api-key]");
    return 2;
}

var apiKey = args.Length > 1 ? args[1] : "sk-local";
using var server = new ChatCompletionsServer(port, apiKey);
Console.WriteLine($"LlmServer (stand-in) listening on http://127.0.0.1:{port}/v1/chat/completions, API key \"{apiKey}\"");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
