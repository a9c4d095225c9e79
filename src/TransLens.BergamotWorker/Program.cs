/*
 * Entry point of the offline translation worker. Command line: the pipe name, then one or two model
 * config.yml paths in execution order (source to English, English to target for a pivot). It loads
 * the models, serves the named pipe for the current user, checks the parent's handshake and answers
 * each request with the texts run through every model in turn, until the shutdown marker or the end
 * of the pipe. After a failed request it answers with the error and exits, as the parent drops it.
 */
using System.IO.Pipes;
using Bergamot;
using TransLens.BergamotWorker;

if (args.Length < 2)
{
    Console.Error.WriteLine("用法：TransLens.BergamotWorker <管道名> <config.yml> [<config.yml>]");
    return 2;
}

BergamotModel[] models;
try
{
    models = args[1..].Select(BergamotModel.Load).ToArray();
}
catch (Exception exception)
{
    Console.Error.WriteLine($"离线翻译模型加载失败：{exception}");
    return 1;
}

await using var pipe = new NamedPipeServerStream(
    args[0], PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
await pipe.WaitForConnectionAsync();
await BergamotWorkerProtocol.ReadAndValidateHandshakeAsync(pipe, CancellationToken.None);
while (await BergamotWorkerProtocol.ReadRequestAsync(pipe, CancellationToken.None) is { } request)
{
    BergamotWorkerResponse response;
    try
    {
        var texts = request.Texts;
        foreach (var model in models)
        {
            texts = model.Translate(texts);
        }

        response = new BergamotWorkerResponse(request.RequestId, true, texts, null);
    }
    catch (Exception exception)
    {
        Console.Error.WriteLine(exception);
        response = new BergamotWorkerResponse(request.RequestId, false, null, $"离线翻译失败：{exception.Message}");
    }

    await BergamotWorkerProtocol.WriteResponseAsync(pipe, response, CancellationToken.None);
    if (!response.IsSuccess)
    {
        return 1;
    }
}

return 0;
