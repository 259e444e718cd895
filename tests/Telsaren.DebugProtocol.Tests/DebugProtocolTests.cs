/*
 * Round-trips debug messages through the serializer over a real loopback TCP pair, an in-memory
 * envelope and byte streams, and tests the session and nonce handshake of the authenticated IDE
 * script server. The serializer's framing rules are pinned here: a clean end gives null, a cut-off
 * header or body gives EndOfStreamException, and a bad length or unknown type is refused. Each TCP
 * test owns its transports and disposes them.
 */
using System.Net;
using System.Text.Json;
using Telsaren.DebugProtocol;

namespace Telsaren.DebugProtocol.Tests;

public class DebugMessageTransportTests
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, and the client learns it through
    /// `ConnectionInfo`. The accept is started before the client connects, and the pair is returned
    /// after at most five seconds of waiting for it.
    /// </summary>
    private static (TcpServerTransport Server, TcpClientTransport Client) ConnectPair()
    {
        var server = new TcpServerTransport(0, IPAddress.Loopback);
        var accept = server.WaitForConnectionAsync(CancellationToken.None);
        var client = TcpClientTransport.FromConnectionInfo(server.ConnectionInfo);
        client.Connect();
        accept.Wait(TimeSpan.FromSeconds(5));
        return (server, client);
    }

    [Fact]
    public void PausedEventCrossesTcpTransportAndComesBackEqual()
    {
        var (server, client) = ConnectPair();
        using (server)
        using (client)
        {
            // The event fills every optional part: call stack, the frame's variable list keyed by
            // frame index, and a watchpoint hit. This way the round trip covers the nested shapes
            // too.
            var sent = new PausedEvent
            {
                File = "Main.tel",
                Line = 12,
                Reason = PauseReason.Watchpoint,
                CanStep = true,
                CallStack = [new DebugCallFrame { Name = "Main", File = "Main.tel", Line = 12, FrameIndex = 0 }],
                Frames = { [0] = [new DebugVariable { Name = "x", Value = "3", Type = "Integer", VariablesReference = 1 }] },
                WatchpointHit = new WatchpointHitInfo { Id = "w1", Expression = "x", ExpectedValue = "4", ActualValue = "3" },
            };

            DebugProtocolSerializer.WriteMessage(server.Stream, sent);
            var received = DebugProtocolSerializer.ReadMessage(client.Stream);

            var paused = Assert.IsType<PausedEvent>(received);
            // Comparing the JSON of both objects requires every property, nested ones included, to
            // survive the trip. The typed asserts that follow check that the enum and the frame
            // dictionary come back as values, not just as matching text.
            Assert.Equal(JsonSerializer.Serialize(sent), JsonSerializer.Serialize(paused));
            Assert.Equal(PauseReason.Watchpoint, paused.Reason);
            Assert.Equal("x", paused.Frames[0][0].Name);
        }
    }

    [Fact]
    public void TargetedEnvelopeKeepsItsInnerMessageType()
    {
        // The envelope carries its command as a nested message. Deserializing it must give back
        // the concrete SetBreakpointsCommand, not a base type.
        var payload = DebugProtocolSerializer.SerializeMessage(new TargetedDebugMessage
        {
            TargetId = "worker-1",
            Message = new SetBreakpointsCommand
            {
                Breakpoints = [new BreakpointSpec { File = "A.tel", Line = 3, Condition = "i > 2" }],
                BreakOnException = true,
            },
        });

        var envelope = Assert.IsType<TargetedDebugMessage>(DebugProtocolSerializer.DeserializeMessage(payload));
        var inner = Assert.IsType<SetBreakpointsCommand>(envelope.Message);
        Assert.Equal("worker-1", envelope.TargetId);
        Assert.True(inner.BreakOnException);
        Assert.Equal(("A.tel", 3, "i > 2"), (inner.Breakpoints[0].File, inner.Breakpoints[0].Line, inner.Breakpoints[0].Condition));
    }

    [Fact]
    public void ReadMessageReturnsNullAtCleanEndAndThrowsOnTruncatedFrame()
    {
        // An empty stream is a clean end and yields null. Any partial frame must throw instead, so
        // a reader can tell a closed peer from a cut-off message.
        Assert.Null(DebugProtocolSerializer.ReadMessage(new MemoryStream()));

        var buffer = new MemoryStream();
        DebugProtocolSerializer.WriteMessage(buffer, new OutputEvent { Text = "hello" });
        // Dropping the last two bytes leaves a whole header but a short body.
        var truncated = new MemoryStream(buffer.ToArray()[..^2]);
        Assert.Throws<EndOfStreamException>(() => DebugProtocolSerializer.ReadMessage(truncated));

        // Two bytes are not enough for a frame header, and that throws rather than counting as a
        // clean end.
        var partialHeader = new MemoryStream([0, 0]);
        Assert.Throws<EndOfStreamException>(() => DebugProtocolSerializer.ReadMessage(partialHeader));
    }

    [Fact]
    public void InvalidFrameLengthAndUnknownMessageTypeAreRefused()
    {
        // Neither stream has any payload, yet both throw InvalidDataException and not
        // EndOfStreamException. So the length in the header is judged before the body is read.
        Assert.Throws<InvalidDataException>(() => DebugProtocolSerializer.ReadMessage(new MemoryStream([0x7F, 0xFF, 0xFF, 0xFF])));
        Assert.Throws<InvalidDataException>(() => DebugProtocolSerializer.ReadMessage(new MemoryStream([0, 0, 0, 0])));
        // The type discriminator must be known. An unrecognised one fails as a JSON error rather
        // than producing a message.
        Assert.ThrowsAny<JsonException>(() => DebugProtocolSerializer.DeserializeMessage("{\"type\":\"nope\"}"u8));
    }
}

public class IdeScriptDebugAuthenticationTests
{
    /// <summary>
    /// Only session-1 with nonce-1 is accepted. A wrong session is reported as invalid_session and
    /// a wrong nonce as authentication_failed, so the session is judged first.
    /// </summary>
    [Theory]
    [InlineData("session-1", "nonce-1", true, null)]
    [InlineData("session-2", "nonce-1", false, "invalid_session")]
    [InlineData("session-1", "nonce-2", false, "authentication_failed")]
    public void ServerAcceptsOnlyTheExpectedSessionAndNonce(string session, string nonce, bool accepted, string? code)
    {
        using var server = new AuthenticatedIdeScriptDebugServerTransport(
            new TcpServerTransport(0, IPAddress.Loopback), "session-1", "nonce-1");
        var serverTask = server.WaitForConnectionAsync(CancellationToken.None);

        var inner = TcpClientTransport.FromConnectionInfo(server.ConnectionInfo);
        inner.Connect();
        // The handshake is written on the raw inner client stream, ahead of any debug message, and
        // the verdict is read back on that same stream.
        IdeScriptDebugHandshakeSerializer.WriteHandshake(inner.Stream, new IdeScriptDebugHandshake(1, session, nonce));
        var result = IdeScriptDebugHandshakeSerializer.ReadResult(inner.Stream);

        Assert.NotNull(result);
        Assert.Equal(accepted, result.Accepted);
        Assert.Equal(code, result.Code);
        if (accepted)
        {
            serverTask.Wait(TimeSpan.FromSeconds(5));
            Assert.True(server.IsConnected);
        }
        else
        {
            // On rejection the server's connection wait faults, and the server exposes no stream
            // afterwards.
            Assert.ThrowsAny<Exception>(() => serverTask.Wait(TimeSpan.FromSeconds(5)));
            Assert.Throws<InvalidOperationException>(() => server.Stream);
        }

        inner.Dispose();
    }
}
