/*
 * Tests the deployment wire format: a length-prefixed envelope and response sharing one stream
 * with debug messages, rejection of malformed frames, the rule for web public origins, and a debug
 * message over a named pipe. The frames are written in order and read back in the same order. This
 * shows each reader consumes exactly its own frame and leaves the stream positioned at the next.
 */
using System.Buffers.Binary;
using Telsaren.DebugProtocol;

namespace Telsaren.DebugProtocol.Tests;

public class DeploymentProtocolTests
{
    [Fact]
    public async Task EnvelopeAndResponseCrossTheStreamAndDebugMessagesFollow()
    {
        var ct = TestContext.Current.CancellationToken;
        var stream = new MemoryStream();
        var envelope = new DeploymentEnvelope
        {
            AppType = DeployAppType.Desktop,
            ExecutionMode = DeploymentExecutionMode.Profile,
            AppName = "Viewer",
            Bytecode = [1, 2, 3],
            Resources = [new DeployResource { RelativePath = "icons/app.png", Data = [9], IsExecutable = true }],
            CommandLineArgs = "--verbose",
        };

        // `capabilitiesVerified` is passed to the writer rather than set on the envelope, and it
        // comes back as `CapabilitiesVerified` on the envelope that is read.
        await DeploymentProtocol.WriteEnvelopeAsync(stream, envelope, ct, capabilitiesVerified: true);
        await DeploymentProtocol.WriteResponseAsync(stream, new DeploymentResponse { Success = true, LaunchUrl = "https://example.test/" }, ct);
        DebugProtocolSerializer.WriteMessage(stream, new ResumedEvent());
        stream.Position = 0;

        var read = await DeploymentProtocol.ReadEnvelopeAsync(stream, ct);
        Assert.Equal((DeployAppType.Desktop, DeploymentExecutionMode.Profile, "Viewer", "--verbose", true),
            (read.AppType, read.ExecutionMode, read.AppName, read.CommandLineArgs, read.CapabilitiesVerified));
        Assert.Equal([1, 2, 3], read.Bytecode);
        Assert.Equal(("icons/app.png", true), (read.Resources[0].RelativePath, read.Resources[0].IsExecutable));
        // The response written by WriteResponseAsync is read here by ReadWebResponseAsync, which
        // must return its LaunchUrl.
        Assert.Equal("https://example.test/", (await DeploymentProtocol.ReadWebResponseAsync(stream, ct)).LaunchUrl);
        // A debug message read after both deployment frames shows that neither deployment reader
        // over-read the stream.
        Assert.IsType<ResumedEvent>(DebugProtocolSerializer.ReadMessage(stream));
    }

    [Fact]
    public async Task MalformedDeploymentFramesAreRefused()
    {
        var ct = TestContext.Current.CancellationToken;
        var oversized = new byte[4];
        // The header is big-endian and one byte over the response limit, so the size is refused
        // before any body is read.
        BinaryPrimitives.WriteInt32BigEndian(oversized, DeploymentProtocol.MaxResponseBytes + 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => DeploymentProtocol.ReadResponseAsync(new MemoryStream(oversized), ct));
        // The header announces two bytes and two follow, but they are not valid JSON. That parse
        // failure surfaces as InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => DeploymentProtocol.ReadEnvelopeAsync(new MemoryStream([0, 0, 0, 2, (byte)'{', (byte)'x']), ct));
        await Assert.ThrowsAsync<EndOfStreamException>(() => DeploymentProtocol.ReadEnvelopeAsync(new MemoryStream([0, 0]), ct));

        var stream = new MemoryStream();
        await DeploymentProtocol.WriteResponseAsync(stream, new DeploymentResponse { Success = true }, ct);
        stream.Position = 0;
        // A successful response with no LaunchUrl is written without complaint but refused when
        // read as a web response.
        await Assert.ThrowsAsync<InvalidDataException>(() => DeploymentProtocol.ReadWebResponseAsync(stream, ct));
    }

    /// <summary>
    /// Accepted origins are HTTPS with only a host and an optional trailing slash, or plain HTTP to
    /// a loopback address. A path, user info, a query or a missing scheme is refused, and so is
    /// plain HTTP to a public host.
    /// </summary>
    [Theory]
    [InlineData("https://debug.example.com", true)]
    [InlineData("https://debug.example.com/", true)]
    [InlineData("http://127.0.0.1:8080", true)]
    [InlineData("http://debug.example.com", false)]
    [InlineData("https://debug.example.com/app", false)]
    [InlineData("https://user@debug.example.com", false)]
    [InlineData("https://debug.example.com/?q=1", false)]
    [InlineData("debug.example.com", false)]
    public void WebPublicOriginIsHttpsRootOrLoopbackHttp(string origin, bool valid)
    {
        Assert.Equal(valid, DeploymentProtocol.IsWebPublicOrigin(origin));
    }

    [Fact]
    public async Task DebugMessageCrossesANamedPipe()
    {
        // The pipe name is built from "otest". Accepting starts before the client connects, and
        // the test awaits it before any message is sent.
        using var server = new NamedPipeServerTransport(NamedPipeNames.CreateDebugPipeName("otest"));
        var accepted = server.WaitForConnectionAsync(TestContext.Current.CancellationToken);
        using var client = new NamedPipeClientTransport(server.ConnectionInfo);
        client.Connect();
        await accepted;

        // Here the client writes and the server reads, the reverse of the TCP round trip, with
        // both fields of the terminated event checked.
        DebugProtocolSerializer.WriteMessage(client.Stream, new TerminatedEvent { ExitCode = 3, Error = "boom" });
        var received = Assert.IsType<TerminatedEvent>(DebugProtocolSerializer.ReadMessage(server.Stream));

        Assert.Equal((3, "boom"), (received.ExitCode, received.Error));
    }
}
