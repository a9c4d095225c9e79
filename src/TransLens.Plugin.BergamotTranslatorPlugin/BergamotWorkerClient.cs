/*
 * The parent side of the offline translation worker. It starts the worker executable that lies
 * beside this assembly with a fresh pipe name and the model config paths on its command line,
 * connects to the worker's current-user named pipe, writes the handshake and then sends one request
 * at a time, checking that each response carries the request's id and one text per input. After an
 * error reply, an I/O error or a cancel the worker is killed and a new one is started for the next
 * request. Dispose sends the shutdown marker and waits briefly for the worker to exit.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using TransLens.BergamotWorker;

namespace TransLens.Plugin.BergamotTranslatorPlugin;

/// <summary>
/// 通过隔离的工作进程执行离线翻译，原生引擎故障不会影响 UI 进程。
/// </summary>
internal sealed class BergamotWorkerClient : IDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(2);
    private readonly IReadOnlyList<string> configurationPaths;
    private readonly ILogger? logger;
    private readonly SemaphoreSlim gate = new(1, 1);
    private Process? process;
    private NamedPipeClientStream? pipe;
    private int nextRequestId;

    /// <summary>
    /// 创建工作进程客户端；工作进程在第一次翻译时启动。
    /// </summary>
    /// <param name="configurationPaths">按执行顺序排列的模型配置文件。</param>
    /// <param name="logger">日志记录器。</param>
    public BergamotWorkerClient(IReadOnlyList<string> configurationPaths, ILogger? logger)
    {
        this.configurationPaths = configurationPaths;
        this.logger = logger;
    }

    /// <summary>
    /// 工作进程可执行文件的路径（与本程序集位于同一目录）。
    /// </summary>
    private static string WorkerPath => Path.Combine(
        Path.GetDirectoryName(typeof(BergamotWorkerClient).Assembly.Location)!,
        OperatingSystem.IsWindows() ? "TransLens.BergamotWorker.exe" : "TransLens.BergamotWorker");

    /// <summary>
    /// 翻译一批文本，返回与输入一一对应的译文。
    /// </summary>
    /// <param name="texts">原文批次。</param>
    /// <param name="cancellationToken">取消令牌；取消后工作进程会被重启。</param>
    /// <returns>译文数组。</returns>
    public async Task<string[]> TranslateAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var requestId = nextRequestId;
            nextRequestId = (nextRequestId + 1) & int.MaxValue;
            BergamotWorkerResponse response;
            try
            {
                var stream = pipe ?? await StartAsync(cancellationToken).ConfigureAwait(false);
                await BergamotWorkerProtocol.WriteRequestAsync(stream, requestId, texts, cancellationToken).ConfigureAwait(false);
                response = await BergamotWorkerProtocol.ReadResponseAsync(stream, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                logger?.LogWarning(exception, "离线翻译工作进程通信失败，将重启工作进程。");
                Stop();
                throw;
            }

            if (!response.IsSuccess)
            {
                Stop();
                throw new InvalidOperationException(response.Error);
            }

            if (response.RequestId != requestId || response.Texts!.Count != texts.Count)
            {
                Stop();
                throw new InvalidDataException("离线翻译工作进程的响应与请求不匹配。");
            }

            return [.. response.Texts];
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// 启动工作进程，连接其管道并写入握手。
    /// </summary>
    private async Task<Stream> StartAsync(CancellationToken cancellationToken)
    {
        var pipeName = "TransLens.Bergamot." + Guid.NewGuid().ToString("N");
        var startInfo = new ProcessStartInfo(WorkerPath) { UseShellExecute = false, CreateNoWindow = true };
        startInfo.ArgumentList.Add(pipeName);
        foreach (var path in configurationPaths)
        {
            startInfo.ArgumentList.Add(path);
        }

        process = Process.Start(startInfo)!;
        pipe = new NamedPipeClientStream(
            ".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        using var startCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        startCancellation.CancelAfter(StartTimeout);
        var connect = pipe.ConnectAsync(startCancellation.Token);
        // A worker that cannot load its models exits before it opens the pipe.
        var exited = process.WaitForExitAsync(startCancellation.Token);
        await Task.WhenAny(connect, exited).ConfigureAwait(false);
        startCancellation.Cancel();
        if (!connect.IsCompletedSuccessfully && process.HasExited)
        {
            throw new IOException($"离线翻译工作进程启动失败（退出码 {process.ExitCode}）。");
        }

        await connect.ConfigureAwait(false);
        await BergamotWorkerProtocol.WriteHandshakeAsync(pipe, cancellationToken).ConfigureAwait(false);
        logger?.LogInformation("离线翻译工作进程已启动：{ProcessId}", process.Id);
        return pipe;
    }

    /// <summary>
    /// 丢弃当前工作进程；下一次翻译会重新启动。
    /// </summary>
    private void Stop()
    {
        pipe?.Dispose();
        pipe = null;
        if (process is { HasExited: false })
        {
            process.Kill(entireProcessTree: true);
        }

        process?.Dispose();
        process = null;
    }

    /// <summary>
    /// 通知工作进程关闭并释放资源。
    /// </summary>
    public void Dispose()
    {
        gate.Wait();
        try
        {
            if (pipe is not null)
            {
                BergamotWorkerProtocol.WriteShutdownAsync(pipe, CancellationToken.None).AsTask().GetAwaiter().GetResult();
                process!.WaitForExit(ExitTimeout);
            }
        }
        catch (IOException exception)
        {
            logger?.LogDebug(exception, "离线翻译工作进程已断开。");
        }
        finally
        {
            Stop();
            gate.Release();
        }
    }
}
