/*
 * Defines the little-endian, length-prefixed binary framing that the parent process and the
 * translation worker share over a pipe. The parent writes a four-byte handshake constant, which
 * the worker checks first. Then each request carries an id, a text count and UTF-8 strings, and
 * each response carries the echoed id, a status code and either the texts or one error string. A
 * shutdown marker in the request-id slot ends the exchange. There are no delimiters, so each side
 * must read fields in exactly the order the other wrote them. The count and byte limits are
 * checked on both the writing and reading paths.
 */
using System.Buffers.Binary;
using System.Text;

namespace TransLens.BergamotWorker;

/// <summary>
/// 代表一次隔离推理请求。
/// <para>引入该类型是为了把翻译文本批次与底层二进制协议解耦，宿主层和工作进程可以共享同一条数据契约。</para>
/// </summary>
internal sealed record BergamotWorkerRequest(
    int RequestId,
    IReadOnlyList<string> Texts);

/// <summary>
/// 代表隔离推理工作进程返回的一次响应。
/// <para>UI 进程不会因为该响应中的原生库异常而崩溃，只会把结果或失败状态更新到主进程中。</para>
/// </summary>
internal sealed record BergamotWorkerResponse(
    int RequestId,
    bool IsSuccess,
    IReadOnlyList<string>? Texts,
    string? Error);

/// <summary>
/// 定义 UI 进程和离线翻译工作进程之间的显式二进制协议。
/// <para>协议使用魔数、长度前缀和当前用户 Named Pipe，既避免隐式兼容性风险，也避免把任意命令交给子进程解析。</para>
/// </summary>
internal static class BergamotWorkerProtocol
{
    /// <summary>
    /// Compared for exact equality in ReadAndValidateHandshakeAsync; any other first four bytes on
    /// the pipe fail the handshake.
    /// </summary>
    private const int HandshakeMagic = 0x574A4231;
    /// <summary>
    /// Sent in the request-id slot with nothing after it, which is why real request ids must be
    /// zero or greater.
    /// </summary>
    private const int ShutdownRequestId = -1;
    /// <summary>
    /// Upper bound on texts per request or response, enforced before writing and before allocating
    /// the array on read.
    /// </summary>
    private const int MaxTextCount = 2_048;
    /// <summary>
    /// Per-string limit of 16,777,216 bytes, measured on the UTF-8 encoding rather than on
    /// characters.
    /// </summary>
    private const int MaxTextBytes = 16 * 1024 * 1024;

    /// <summary>
    /// 向工作进程写入协议握手信息，让父进程能确认管道连接的是预期版本。
    /// </summary>
    /// <param name="stream">Named Pipe 客户端流。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>表示握手已写出并刷新的异步任务。</returns>
    public static async ValueTask WriteHandshakeAsync(Stream stream, CancellationToken cancellationToken)
    {
        await WriteInt32Async(stream, HandshakeMagic, cancellationToken).ConfigureAwait(false);
        // Flushing pushes the four bytes to the peer now, so the reader's ReadExactlyAsync is not
        // left waiting on buffered data.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 读取并校验工作进程握手。
    /// <para>握手失败时抛出协议异常，调用方会终止该工作进程并走受控失败路径。</para>
    /// </summary>
    /// <param name="stream">Named Pipe 服务端流。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>表示握手校验完成的异步任务。</returns>
    public static async ValueTask ReadAndValidateHandshakeAsync(Stream stream, CancellationToken cancellationToken)
    {
        var magic = await ReadInt32Async(stream, cancellationToken).ConfigureAwait(false);
        if (magic != HandshakeMagic)
        {
            throw new InvalidDataException("离线翻译工作进程握手失败。");
        }
    }

    /// <summary>
    /// 写入一次翻译请求。
    /// <para>请求编号和批次数量都会经过边界检查，以避免父进程向工作进程发送异常长度的消息。</para>
    /// </summary>
    /// <param name="stream">Named Pipe 客户端流。</param>
    /// <param name="requestId">请求编号。</param>
    /// <param name="texts">纯文本批次。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>表示请求已写入的异步任务。</returns>
    public static async ValueTask WriteRequestAsync(
        Stream stream,
        int requestId,
        IReadOnlyList<string> texts,
        CancellationToken cancellationToken)
    {
        // Negative ids would clash with the shutdown marker and would be rejected by
        // ReadRequestAsync, so they are refused here.
        if (requestId < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requestId));
        }
        // The count is checked before any byte is written, so an oversized batch leaves the stream
        // untouched.
        if (texts.Count > MaxTextCount)
        {
            throw new InvalidDataException("单次离线翻译文本数量超过限制。");
        }

        // Example: id 7 with texts "a" and "bc" becomes 7, 2, 1, "a", 2, "bc", which is
        // 4+4+4+1+4+2 = 19 bytes.
        await WriteInt32Async(stream, requestId, cancellationToken).ConfigureAwait(false);
        await WriteInt32Async(stream, texts.Count, cancellationToken).ConfigureAwait(false);
        foreach (var text in texts)
        {
            await WriteStringAsync(stream, text, cancellationToken).ConfigureAwait(false);
        }

        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 读取一次翻译请求。
    /// <para>遇到关闭标记或管道 EOF 时返回空值，工作进程循环会据此干净退出。</para>
    /// </summary>
    /// <param name="stream">Named Pipe 服务端流。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>请求对象；关闭或断开时返回 <see langword="null"/>。</returns>
    public static async ValueTask<BergamotWorkerRequest?> ReadRequestAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        int requestId;
        // End of stream counts as a clean close only while reading the id; if the pipe ends later
        // in the message, EndOfStreamException propagates to the caller.
        try
        {
            requestId = await ReadInt32Async(stream, cancellationToken).ConfigureAwait(false);
        }
        catch (EndOfStreamException)
        {
            return null;
        }

        // Shutdown and disconnect both return null, so the caller treats them the same way.
        if (requestId == ShutdownRequestId)
        {
            return null;
        }

        if (requestId < 0)
        {
            throw new InvalidDataException("离线翻译请求编号无效。");
        }

        var count = await ReadInt32Async(stream, cancellationToken).ConfigureAwait(false);
        // The count is validated before the array is allocated, so a corrupt value cannot trigger
        // a huge allocation.
        if (count < 0 || count > MaxTextCount)
        {
            throw new InvalidDataException("离线翻译请求文本数量无效。");
        }

        var texts = new string[count];
        for (var index = 0; index < count; index++)
        {
            texts[index] = await ReadStringAsync(stream, cancellationToken).ConfigureAwait(false);
        }

        return new BergamotWorkerRequest(requestId, texts);
    }

    /// <summary>
    /// 写入一次成功或失败响应。
    /// <para>失败响应不会携带堆栈或文本模型细节，详细诊断交给日志，避免 IPC 变成敏感数据载体。</para>
    /// </summary>
    /// <param name="stream">Named Pipe 服务端流。</param>
    /// <param name="response">响应对象。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>表示响应已写入的异步任务。</returns>
    public static async ValueTask WriteResponseAsync(
        Stream stream,
        BergamotWorkerResponse response,
        CancellationToken cancellationToken)
    {
        // Status 0 means success and 1 means failure; ReadResponseAsync switches on the same
        // codes.
        await WriteInt32Async(stream, response.RequestId, cancellationToken).ConfigureAwait(false);
        await WriteInt32Async(stream, response.IsSuccess ? 0 : 1, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccess)
        {
            // A success response must have non-null Texts.
            await WriteInt32Async(stream, response.Texts!.Count, cancellationToken).ConfigureAwait(false);
            foreach (var text in response.Texts)
            {
                await WriteStringAsync(stream, text, cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            // A null Error is replaced by a fixed message, so the reader always finds a
            // length-prefixed string after status 1.
            await WriteStringAsync(stream, response.Error ?? "离线翻译工作进程发生未知错误。", cancellationToken)
                .ConfigureAwait(false);
        }

        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 读取一次成功或失败响应。
    /// <para>调用方应把 <see cref="BergamotWorkerResponse.IsSuccess"/> 为 false 的响应视为该子进程不可继续使用。</para>
    /// </summary>
    /// <param name="stream">Named Pipe 客户端流。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>响应对象。</returns>
    public static async ValueTask<BergamotWorkerResponse> ReadResponseAsync(Stream stream, CancellationToken cancellationToken)
    {
        // The id is returned as read and is not compared here with any pending request.
        var requestId = await ReadInt32Async(stream, cancellationToken).ConfigureAwait(false);
        var state = await ReadInt32Async(stream, cancellationToken).ConfigureAwait(false);
        switch (state)
        {
            case 0:
                var count = await ReadInt32Async(stream, cancellationToken).ConfigureAwait(false);
                if (count < 0 || count > MaxTextCount)
                {
                    throw new InvalidDataException("离线翻译响应文本数量无效。");
                }

                var texts = new string[count];
                for (var index = 0; index < count; index++)
                {
                    texts[index] = await ReadStringAsync(stream, cancellationToken).ConfigureAwait(false);
                }

                return new BergamotWorkerResponse(requestId, true, texts, null);
            case 1:
                var error = await ReadStringAsync(stream, cancellationToken).ConfigureAwait(false);
                // A failure response carries an empty array rather than null Texts.
                return new BergamotWorkerResponse(requestId, false, Array.Empty<string>(), error);
            // Any status other than 0 or 1 means the stream is out of step, so reading stops with
            // an exception.
            default:
                throw new InvalidDataException("离线翻译响应状态无效。");
        }
    }

    /// <summary>
    /// 写入关闭协议消息，让工作进程停止读取请求并释放原生资源。
    /// </summary>
    /// <param name="stream">Named Pipe 客户端流。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>表示关闭消息已写出的异步任务。</returns>
    public static async ValueTask WriteShutdownAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Only the marker is written, with no count, because ReadRequestAsync returns as soon as
        // it sees it.
        await WriteInt32Async(stream, ShutdownRequestId, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask WriteStringAsync(Stream stream, string value, CancellationToken cancellationToken)
    {
        // The limit applies to encoded bytes; for example, a CJK character takes three bytes, so
        // fewer characters fit than MaxTextBytes suggests.
        var encoded = Encoding.UTF8.GetBytes(value);
        if (encoded.Length > MaxTextBytes)
        {
            throw new InvalidDataException("单条离线翻译文本超过大小限制。");
        }

        await WriteInt32Async(stream, encoded.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(encoded, cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask<string> ReadStringAsync(Stream stream, CancellationToken cancellationToken)
    {
        var length = await ReadInt32Async(stream, cancellationToken).ConfigureAwait(false);
        // Zero is a valid length and yields an empty string; the range check runs before the
        // buffer is allocated.
        if (length < 0 || length > MaxTextBytes)
        {
            throw new InvalidDataException("离线翻译文本长度无效。");
        }

        var buffer = new byte[length];
        // ReadExactlyAsync throws EndOfStreamException if the pipe closes before length bytes
        // arrive.
        await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        return Encoding.UTF8.GetString(buffer);
    }

    private static async ValueTask WriteInt32Async(Stream stream, int value, CancellationToken cancellationToken)
    {
        var buffer = new byte[sizeof(int)];
        // The byte order is fixed whatever the host's endianness; for example, 1 is sent as 01 00
        // 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask<int> ReadInt32Async(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[sizeof(int)];
        await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        return BinaryPrimitives.ReadInt32LittleEndian(buffer);
    }
}
