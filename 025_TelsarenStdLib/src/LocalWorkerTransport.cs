using System.IO.Pipes;
using System.Net.Sockets;
using Telsaren.WorkerProtocol;

namespace Telsaren.StdLib;

/// <summary>
/// The Worker process's side of its connection to the controlling application: a named pipe or a
/// Unix domain socket, as the bootstrap's endpoint names it.
/// </summary>
internal static class LocalWorkerTransport
{
    public static async Task<Stream> ConnectAsync(WorkerEndpoint endpoint, CancellationToken cancellationToken)
    {
        if (endpoint.Kind == WorkerEndpointKind.NamedPipe)
        {
            var pipe = new NamedPipeClientStream(".", endpoint.Address, PipeDirection.InOut, PipeOptions.Asynchronous);
            try { await pipe.ConnectAsync(cancellationToken).ConfigureAwait(false); }
            catch { await pipe.DisposeAsync().ConfigureAwait(false); throw; }
            return pipe;
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try { await socket.ConnectAsync(new UnixDomainSocketEndPoint(endpoint.Address), cancellationToken).ConfigureAwait(false); }
        catch { socket.Dispose(); throw; }
        return new NetworkStream(socket, ownsSocket: true);
    }
}
