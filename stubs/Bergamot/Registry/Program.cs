/*
 * Stand-in for the offline translation model registry (the remote models.json and the model files
 * beside it). Usage: Bergamot.Registry <port>. It serves the files under data/ (beside the program)
 * over HTTP on 127.0.0.1: models.json lists the pairs with each file's size and SHA-256, and a file
 * asked for as "<name>.gz" is sent gzip-compressed from data's "<name>", as the registry stores its
 * files compressed.
 */
using System.IO.Compression;
using System.Net;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: Bergamot.Registry <port>");
    return 2;
}

using var server = RegistryServer.Start(port);
Console.WriteLine($"Model registry on http://127.0.0.1:{port}/models.json (Ctrl+C to stop)");
await Task.Delay(Timeout.Infinite);
return 0;

/// <summary>The HTTP side of the registry stand-in.</summary>
public static class RegistryServer
{
    /// <summary>Starts serving data/ on 127.0.0.1:<paramref name="port"/>; dispose the result to stop.</summary>
    public static IDisposable Start(int port)
    {
        var root = Path.Combine(AppContext.BaseDirectory, "data") + Path.DirectorySeparatorChar;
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

                await ServeAsync(context, root);
            }
        });
        return listener;
    }

    private static async Task ServeAsync(HttpListenerContext context, string root)
    {
        using var response = context.Response;
        var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/')));
        var gzip = !File.Exists(path) && path.EndsWith(".gz", StringComparison.Ordinal);
        var file = gzip ? path[..^3] : path;
        if (!file.StartsWith(root, StringComparison.Ordinal) || !File.Exists(file))
        {
            response.StatusCode = 404;
            return;
        }

        await using var input = File.OpenRead(file);
        if (gzip)
        {
            await using var output = new GZipStream(response.OutputStream, CompressionLevel.Optimal, leaveOpen: true);
            await input.CopyToAsync(output);
        }
        else
        {
            await input.CopyToAsync(response.OutputStream);
        }
    }
}
