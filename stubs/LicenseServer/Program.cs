/*
 * Stand-in for the vendor's licence server. Usage: LicenseServer <port>. It listens on 127.0.0.1
 * and answers the three calls the app's LicenseApiClient makes, POST /activate, /refresh and
 * /transfer with a JSON body, by refusing every one: 403 with a small JSON error body, which the
 * app reads as an invalid key. It never issues a token; any other method or path gets 404.
 */
using System.Net;
using System.Text.Json;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: LicenseServer <port>");
    return 2;
}

using var server = LicenseServer.Start(port);
Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port} (refuses every request; Ctrl+C to stop)");
await Task.Delay(Timeout.Infinite);
return 0;

/// <summary>The HTTP side of the licence server stand-in.</summary>
public static class LicenseServer
{
    private static readonly string[] Paths = ["/activate", "/refresh", "/transfer"];

    /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/>; dispose the result to stop.</summary>
    public static IDisposable Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    break;
                }

                Answer(context);
            }
        });
        return listener;
    }

    /// <summary>Refuses a licence call with 403 and a JSON error body; anything else is 404.</summary>
    private static void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        var request = context.Request;
        if (request.HttpMethod != "POST" || !Paths.Contains(request.Url!.AbsolutePath))
        {
            response.StatusCode = 404;
            return;
        }

        var body = JsonSerializer.SerializeToUtf8Bytes(new { error = "refused", message = $"{request.Url.AbsolutePath[1..]} refused: this licence server grants nothing" });
        response.StatusCode = 403;
        response.ContentType = "application/json; charset=utf-8";
        response.OutputStream.Write(body);
    }
}
