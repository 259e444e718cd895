/*
 * Checks the binary worker frame codec. A hello frame keeps its kind, correlation id, attempt and
 * JSON payload through a write and a read, and reading past the last frame throws. Bad headers are
 * refused with codes; each of those streams holds only a header, so it is rejected before any
 * payload is read.
 */
using System.Text.Json;
using Telsaren.WorkerProtocol;

namespace Telsaren.WorkerProtocol.Tests;

public class WorkerFrameTests
{
    [Fact]
    public async Task HelloFrameCrossesTheCodecAndItsPayloadParses()
    {
        var ct = TestContext.Current.CancellationToken;
        var stream = new MemoryStream();
        var hello = new WorkerHello(1, 1, "secret", 42);
        var frame = new WorkerFrame(WorkerMessageKind.Hello, Guid.NewGuid(),
            JsonSerializer.SerializeToUtf8Bytes(hello, WorkerProtocolJsonContext.Default.WorkerHello), Attempt: 3);

        await WorkerFrameCodec.WriteAsync(stream, frame, ct);
        stream.Position = 0;
        var read = await WorkerFrameCodec.ReadAsync(stream, ct);

        Assert.Equal((frame.Kind, frame.CorrelationId, 3), (read.Kind, read.CorrelationId, read.Attempt));
        Assert.Equal(hello, JsonSerializer.Deserialize(read.Payload, WorkerProtocolJsonContext.Default.WorkerHello));
        // Reading with nothing left throws rather than returning an empty frame.
        await Assert.ThrowsAsync<EndOfStreamException>(async () => await WorkerFrameCodec.ReadAsync(stream, ct));
    }

    [Fact]
    public async Task UnknownKindAndOversizedPayloadAreRefused()
    {
        var ct = TestContext.Current.CancellationToken;
        var header = new byte[WorkerFrameCodec.HeaderBytes];
        // An all-zero header whose first byte is 0xFF gives an unknown message kind.
        header[0] = 0xFF;
        var unknown = await Assert.ThrowsAsync<WorkerProtocolException>(async () =>
            await WorkerFrameCodec.ReadAsync(new MemoryStream(header), ct));
        Assert.Equal("unknown_message_kind", unknown.Code);

        header = new byte[WorkerFrameCodec.HeaderBytes];
        // A fresh zero header with only byte 25 set to 0x7F is refused as too large, so the size
        // check runs on the header alone.
        header[25] = 0x7F;
        var oversized = await Assert.ThrowsAsync<WorkerProtocolException>(async () =>
            await WorkerFrameCodec.ReadAsync(new MemoryStream(header), ct));
        Assert.Equal("frame_too_large", oversized.Code);
    }
}
