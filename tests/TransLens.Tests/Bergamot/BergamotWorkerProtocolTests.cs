/*
 * The worker protocol's framing limits, handshake check and the two ways a request loop ends.
 */
using System.Buffers.Binary;
using TransLens.BergamotWorker;

namespace TransLens.Tests.Bergamot;

public sealed class BergamotWorkerProtocolTests
{
    /// <summary>
    /// 2,049 texts are refused, and the stream's zero length shows the check runs before the first
    /// field is written, so a refused batch leaves no partial frame behind.
    /// </summary>
    [Fact]
    public async Task OversizedBatchIsRefusedBeforeAnyByteIsWritten()
    {
        var stream = new MemoryStream();

        await Assert.ThrowsAsync<InvalidDataException>(
            async () => await BergamotWorkerProtocol.WriteRequestAsync(stream, 0, new string[2_049], default));

        Assert.Equal(0, stream.Length);
    }

    /// <summary>
    /// Each row is a frame of little-endian Int32 fields read in order: a second field of 2,049, a
    /// third field of 16,777,217 (16 × 1024 × 1024 + 1), and a lone first field of -2 each end in
    /// InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData(new[] { 0, 2_049 })]
    [InlineData(new[] { 0, 1, 16 * 1024 * 1024 + 1 })]
    [InlineData(new[] { -2 })]
    public async Task ReaderRejectsOutOfRangeFields(int[] fields)
    {
        await Assert.ThrowsAsync<InvalidDataException>(
            async () => await BergamotWorkerProtocol.ReadRequestAsync(Frame(fields), default));
    }

    /// <summary>
    /// A status field of 2 after a first field of 0 is not one the response reader accepts.
    /// </summary>
    [Fact]
    public async Task ResponseWithUnknownStatusIsRejected()
    {
        await Assert.ThrowsAsync<InvalidDataException>(
            async () => await BergamotWorkerProtocol.ReadResponseAsync(Frame(0, 2), default));
    }

    [Fact]
    public async Task WrongHandshakeIsRejected()
    {
        await Assert.ThrowsAsync<InvalidDataException>(
            async () => await BergamotWorkerProtocol.ReadAndValidateHandshakeAsync(Frame(0x574A4230), default));
    }

    [Fact]
    public async Task ShutdownMarkerOrEndOfPipeEndsTheLoopButATruncatedRequestDoesNot()
    {
        var stream = new MemoryStream();
        await BergamotWorkerProtocol.WriteShutdownAsync(stream, default);
        // Rewinds so the reader starts at the marker just written.
        stream.Position = 0;

        Assert.Null(await BergamotWorkerProtocol.ReadRequestAsync(stream, default));
        Assert.Null(await BergamotWorkerProtocol.ReadRequestAsync(new MemoryStream(), default));
        // The empty stream above ends before any frame and reads as null; Frame(3, 1) ends after
        // two fields, inside a frame, and throws instead.
        await Assert.ThrowsAsync<EndOfStreamException>(
            async () => await BergamotWorkerProtocol.ReadRequestAsync(Frame(3, 1), default));
    }

    /// <summary>
    /// Packs the fields as consecutive 4-byte little-endian integers, so Frame(0, 2) gives the
    /// bytes 00 00 00 00 02 00 00 00.
    /// </summary>
    private static MemoryStream Frame(params int[] fields)
    {
        var bytes = new byte[fields.Length * sizeof(int)];
        for (var index = 0; index < fields.Length; index++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(index * sizeof(int)), fields[index]);
        }

        return new MemoryStream(bytes);
    }
}
