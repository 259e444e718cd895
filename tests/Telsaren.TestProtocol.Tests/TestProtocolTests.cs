/*
 * Exercises the test-protocol frame serializer in three ways. A frame written to a stream reads
 * back with the same ids and typed payload. Malformed byte sequences are refused, each with its
 * own error code. A frame over the size limit is refused before anything is written. Frames are
 * length-prefixed, as the MalformedFrames builder shows, and a clean end of stream reads as null
 * rather than as an error.
 */
using System.Buffers.Binary;
using System.Text;
using Telsaren.TestProtocol;

namespace Telsaren.TestProtocol.Tests;

public class TestProtocolFrameTests
{
    [Fact]
    public async Task HelloFrameRoundTripsWithItsPayload()
    {
        var stream = new MemoryStream();
        var hello = new TestHelloPayload("nonce", 42, "1.0.0", TestProtocolVersions.TestingApi, ["abi-1"]);

        await TestProtocolFrameSerializer.WriteAsync(stream, TestProtocolFrame.Create("inv-1", 3, TestMessageKinds.Hello, hello), TestContext.Current.CancellationToken);
        // Rewind so the read starts at the length prefix just written.
        stream.Position = 0;
        var frame = await TestProtocolFrameSerializer.ReadAsync(stream, TestContext.Current.CancellationToken);

        Assert.NotNull(frame);
        Assert.Equal(("inv-1", 3L, TestMessageKinds.Hello), (frame.InvocationId, frame.Sequence, frame.MessageKind));
        var payload = frame.ReadPayload<TestHelloPayload>();
        Assert.Equal(42, payload.ProcessId);
        Assert.True(payload.SupportsCompiledRuntime("abi-1"));
        Assert.False(payload.SupportsCompiledRuntime("abi-2"));
        // With the single frame consumed, a read at end of stream yields null, not an exception.
        Assert.Null(await TestProtocolFrameSerializer.ReadAsync(stream, TestContext.Current.CancellationToken));
    }

    public static TheoryData<byte[], string> MalformedFrames()
    {
        // Writes a 4-byte little-endian length prefix followed by the UTF-8 body; the prefix may
        // claim any length, so it can disagree with the body that follows.
        static byte[] Frame(int length, string body)
        {
            var bytes = new byte[4 + Encoding.UTF8.GetByteCount(body)];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, length);
            Encoding.UTF8.GetBytes(body, bytes.AsSpan(4));
            return bytes;
        }

        // Each case breaks one rule: two bytes cannot hold the 4-byte prefix; a length of 0, or
        // one past MaximumFrameBytes, is out of range; a claimed 10 bytes with only 2 present is
        // truncated; and the 5 bytes of "{oops" have the right size but are not JSON.
        return new()
        {
            { [1, 0], "truncated_prefix" },
            { Frame(0, ""), "invalid_frame_size" },
            { Frame(TestProtocolFrameSerializer.MaximumFrameBytes + 1, ""), "invalid_frame_size" },
            { Frame(10, "{}"), "truncated_frame" },
            { Frame(5, "{oops"), "invalid_json" },
        };
    }

    [Theory]
    [MemberData(nameof(MalformedFrames))]
    public async Task MalformedFrameIsRefusedWithItsCode(byte[] bytes, string code)
    {
        var exception = await Assert.ThrowsAsync<TestProtocolException>(async () =>
            await TestProtocolFrameSerializer.ReadAsync(new MemoryStream(bytes), TestContext.Current.CancellationToken));

        Assert.Equal(code, exception.Code);
    }

    [Fact]
    public async Task OversizedFrameIsNotWritten()
    {
        var stream = new MemoryStream();
        // The text alone is MaximumFrameBytes characters, so the serialised frame with its JSON
        // wrapper must go over the limit.
        var frame = TestProtocolFrame.Create("inv", 1, TestMessageKinds.Output,
            new TestOutputPayload("t", "stdout", new string('x', TestProtocolFrameSerializer.MaximumFrameBytes), DateTimeOffset.UnixEpoch, false));

        var exception = await Assert.ThrowsAsync<TestProtocolException>(async () =>
            await TestProtocolFrameSerializer.WriteAsync(stream, frame, TestContext.Current.CancellationToken));

        Assert.Equal("frame_too_large", exception.Code);
        // An empty stream shows the size is checked before any byte, prefix included, is written.
        Assert.Equal(0, stream.Length);
    }
}
