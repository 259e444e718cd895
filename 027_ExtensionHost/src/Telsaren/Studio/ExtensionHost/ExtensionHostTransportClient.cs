/*
 * Opens the client end of the Extension Host connection described by a launch bootstrap and
 * exposes it as a Stream. "named-pipe" is accepted only on Windows and connects to a local pipe
 * limited to the current user. "unix-domain-socket" is accepted only on other systems, and its
 * NetworkStream owns the socket. Any other kind, or a kind on the wrong system, throws
 * PlatformNotSupportedException.
 */
using System.IO.Pipes;
using System.Net.Sockets;
using Telsaren.Studio.Automation.Protocol;

namespace Telsaren.Studio.ExtensionHost;

internal sealed class ExtensionHostTransportClient : IAsyncDisposable
{
    private readonly Stream _stream;

    private ExtensionHostTransportClient(Stream stream)
    {
        _stream = stream;
    }

    public Stream Stream => _stream;

    public static async Task<ExtensionHostTransportClient> ConnectAsync(
        ExtensionHostLaunchBootstrap bootstrap,
        CancellationToken cancellationToken = default)
    {
        switch (bootstrap.TransportKind)
        {
            case "named-pipe" when OperatingSystem.IsWindows():
                var pipe = new NamedPipeClientStream(
                    ".",
                    bootstrap.Endpoint,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                // If the connect fails or is cancelled, the pipe is disposed before rethrowing, so
                // no half-open handle leaks.
                try
                {
                    await pipe.ConnectAsync(cancellationToken);
                    return new ExtensionHostTransportClient(pipe);
                }
                catch
                {
                    await pipe.DisposeAsync();
                    throw;
                }

            case "unix-domain-socket" when !OperatingSystem.IsWindows():
                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                // As with the pipe, a failed connect disposes the socket before rethrowing.
                try
                {
                    await socket.ConnectAsync(new UnixDomainSocketEndPoint(bootstrap.Endpoint), cancellationToken);
                    return new ExtensionHostTransportClient(new NetworkStream(socket, ownsSocket: true));
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }

            default:
                throw new PlatformNotSupportedException($"Extension Host transport '{bootstrap.TransportKind}' is not available on this platform.");
        }
    }

    /// <summary>
    /// Disposes the stream, and for sockets also the socket it owns.
    /// </summary>
    public ValueTask DisposeAsync() => _stream.DisposeAsync();
}
