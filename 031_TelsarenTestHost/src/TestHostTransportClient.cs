/*
 * Opens the client end of the connection named by the bootstrap. On Windows this is a
 * current-user-only named pipe, and elsewhere a Unix domain socket. Either one is exposed as a
 * single duplex Stream that the caller reads, writes and releases through DisposeAsync.
 */
namespace Telsaren.TestHost;

using System.IO.Pipes;
using System.Net.Sockets;
using Telsaren.TestProtocol;

/// <summary>
/// The Test Host's client endpoint. Studio owns and authenticates the server.
/// </summary>
internal sealed class TestHostTransportClient : IAsyncDisposable
{
    private readonly Stream _stream;

    private TestHostTransportClient(Stream stream)
    {
        _stream = stream;
    }

    public Stream Stream => _stream;

    public static async Task<TestHostTransportClient> ConnectAsync(
        TestHostBootstrap bootstrap,
        CancellationToken cancellationToken = default)
    {
        // A transport kind that is unknown or does not belong to the current OS reaches the
        // default case and throws.
        switch (bootstrap.TransportKind)
        {
            case "named-pipe" when OperatingSystem.IsWindows():
                var pipe = new NamedPipeClientStream(
                    ".",
                    bootstrap.Endpoint,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                try
                {
                    await pipe.ConnectAsync(cancellationToken);
                    return new TestHostTransportClient(pipe);
                }
                catch
                {
                    // A failed connect disposes the pipe before rethrowing, since no client object
                    // will own it.
                    await pipe.DisposeAsync();
                    throw;
                }
            case "unix-domain-socket" when !OperatingSystem.IsWindows():
                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    await socket.ConnectAsync(new UnixDomainSocketEndPoint(bootstrap.Endpoint), cancellationToken);
                    // The NetworkStream owns the socket, so disposing the stream also closes the
                    // socket.
                    return new TestHostTransportClient(new NetworkStream(socket, ownsSocket: true));
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            default:
                throw new PlatformNotSupportedException(
                    $"Test Host transport '{bootstrap.TransportKind}' is unavailable on this platform.");
        }
    }

    public ValueTask DisposeAsync() => _stream.DisposeAsync();
}
