/*
 * Opens the local endpoint that external agents connect to, and hands each accepted connection
 * back as a Stream. On Windows, Create only picks a random pipe name, and each AcceptAsync builds
 * a new pipe server instance limited to the current user. Elsewhere, Create binds and listens on a
 * Unix domain socket in the runtime directory, with the socket file limited to the owner. Disposal
 * cancels pending accepts, closes the listener and removes the socket file.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using Telsaren.Studio.Automation.ExternalAgents;

namespace Telsaren.Studio.Services.ExternalAgents;

internal sealed class ExternalAgentTransportListener : IAsyncDisposable
{
    private readonly Socket? _unixListener;
    private readonly string? _unixDirectory;
    private readonly CancellationTokenSource _dispose = new();
    private bool _disposed;

    private ExternalAgentTransportListener(
        string endpointKind,
        string endpointAddress,
        Socket? unixListener,
        string? unixDirectory)
    {
        EndpointKind = endpointKind;
        EndpointAddress = endpointAddress;
        _unixListener = unixListener;
        _unixDirectory = unixDirectory;
    }

    public string EndpointKind { get; }
    public string EndpointAddress { get; }

    public static ExternalAgentTransportListener Create(ExternalAgentPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        if (OperatingSystem.IsWindows())
        {
            // The name combines the process id with 18 random hex characters, so the pipe cannot
            // be guessed from outside.
            var pipeName = "telsaren-studio-mcp-"
                + Environment.ProcessId.ToString()
                + "-"
                + RandomNumberGenerator.GetHexString(18);

            return new ExternalAgentTransportListener(
                "namedPipe",
                pipeName,
                unixListener: null,
                unixDirectory: null);
        }

        ExternalAgentPairingStore.EnsurePrivateDirectory(paths.RuntimeDirectory);

        // A link in place of the runtime directory would let another
        // local process capture the gateway's socket path.
        var directory = new DirectoryInfo(paths.RuntimeDirectory);
        if (directory.LinkTarget is not null)
        {
            throw new IOException(
                "The external-agent gateway directory must not be a symbolic link.");
        }

        // Darwin's sun_path is 104 bytes, so the socket lives
        // in the short runtime base rather than the desktop-layout data directory.
        var socketName = "g-"
            + RandomNumberGenerator.GetHexString(6);
        // The name is "g-" plus 6 hex characters plus ".sock", which is 13 characters in all.
        var socketPath = Path.Combine(paths.RuntimeDirectory, socketName + ".sock");

        var socket = new Socket(
            AddressFamily.Unix,
            SocketType.Stream,
            ProtocolType.IP);
        try
        {
            socket.Bind(new UnixDomainSocketEndPoint(socketPath));

            // Bind creates the socket file. Its mode is set to owner read and write before Listen,
            // so the socket never accepts connections while it has wider permissions.
            File.SetUnixFileMode(
                socketPath,
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
            socket.Listen(backlog: 8);
        }
        catch
        {
            // The socket file is removed here because a failed setup must leave no socket file
            // behind.
            socket.Dispose();
            TryDeleteUnixEndpoint(socketPath, directory: null);
            throw;
        }

        return new ExternalAgentTransportListener(
            "unixDomainSocket",
            socketPath,
            socket,
            unixDirectory: null);
    }

    public async Task<Stream> AcceptAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Linking in the dispose token means DisposeAsync cancels an accept that is still waiting.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _dispose.Token);

        if (OperatingSystem.IsWindows())
        {
            // Each call creates a new server instance. At most 8 instances with this name can
            // exist at once.
            var pipe = new System.IO.Pipes.NamedPipeServerStream(
                EndpointAddress,
                System.IO.Pipes.PipeDirection.InOut,
                maxNumberOfServerInstances: 8,
                System.IO.Pipes.PipeTransmissionMode.Byte,
                System.IO.Pipes.PipeOptions.CurrentUserOnly
                    | System.IO.Pipes.PipeOptions.Asynchronous);

            try
            {
                await pipe.WaitForConnectionAsync(linked.Token);
                return pipe;
            }
            catch
            {
                await pipe.DisposeAsync();
                throw;
            }
        }

        var socket = await _unixListener!.AcceptAsync(linked.Token);
        // The stream owns the accepted socket, so disposing the stream closes the connection.
        return new NetworkStream(socket, ownsSocket: true);
    }

    public ValueTask DisposeAsync()
    {
        if (_disposed)
            return ValueTask.CompletedTask;

        _disposed = true;
        // Accepts are cancelled before the listener is disposed, so waiting accepts end with a
        // cancellation.
        _dispose.Cancel();
        _unixListener?.Dispose();
        _dispose.Dispose();

        if (!OperatingSystem.IsWindows())
            TryDeleteUnixEndpoint(EndpointAddress, _unixDirectory);

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Cleanup is best-effort: errors are swallowed so that disposal and failed setup never throw
    /// from here.
    /// </summary>
    private static void TryDeleteUnixEndpoint(string socketPath, string? directory)
    {
        try
        {
            if (File.Exists(socketPath))
                File.Delete(socketPath);
        }
        catch
        {
        }

        try
        {
            if (directory is not null && Directory.Exists(directory))
                Directory.Delete(directory);
        }
        catch
        {
        }
    }
}
