/*
 * Creates an owner-restricted endpoint that accepts one test host connection: a named pipe on
 * Windows, and elsewhere a Unix domain socket inside a private temporary directory. Create picks
 * the transport and exposes its kind and endpoint name. WaitForConnectionAsync accepts exactly one
 * client and returns its stream. DisposeAsync releases the stream, sockets or pipe, and removes
 * the socket file and its directory.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.Services;

internal sealed class TestHostTransportServer : IAsyncDisposable
{
    private readonly NamedPipeServerStream? _pipe;
    private readonly Socket? _listener;
    private readonly string? _unixDirectory;
    private Socket? _accepted;
    private Stream? _stream;

    private TestHostTransportServer(
        string kind,
        string endpoint,
        NamedPipeServerStream? pipe,
        Socket? listener,
        string? unixDirectory)
    {
        TransportKind = kind;
        Endpoint = endpoint;
        _pipe = pipe;
        _listener = listener;
        _unixDirectory = unixDirectory;
    }

    public string TransportKind { get; }
    public string Endpoint { get; }

    public static TestHostTransportServer Create()
    {
        if (OperatingSystem.IsWindows())
        {
            // The process id plus 12 random hex characters keeps names from concurrent Studio
            // processes apart. A single server instance and CurrentUserOnly restrict the pipe to
            // one client of the same user.
            var name = $"telsaren-test-{Environment.ProcessId}-{RandomNumberGenerator.GetHexString(12)}";
            return new TestHostTransportServer(
                "named-pipe",
                name,
                new NamedPipeServerStream(
                    name,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly),
                null,
                null);
        }

        var directory = Path.Combine(
            Path.GetTempPath(),
            $"telsaren-test-{Environment.ProcessId}-{RandomNumberGenerator.GetHexString(6)}");
        // The directory is narrowed to owner-only access before the socket is created in it. The
        // socket file's mode is set after Bind, because binding is what creates that file.
        Directory.CreateDirectory(directory);
        File.SetUnixFileMode(
            directory,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var endpoint = Path.Combine(directory, "test.sock");
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(endpoint));
        File.SetUnixFileMode(endpoint, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        listener.Listen(1);
        return new TestHostTransportServer("unix-domain-socket", endpoint, null, listener, directory);
    }

    public async Task<Stream> WaitForConnectionAsync(CancellationToken cancellationToken)
    {
        // The stream is set by the first successful call, so a second call throws instead of
        // accepting another client.
        if (_stream != null)
            throw new InvalidOperationException("The test endpoint already accepted a connection.");

        if (_pipe != null)
        {
            await _pipe.WaitForConnectionAsync(cancellationToken);
            return _stream = _pipe;
        }

        // Create sets the listener whenever it leaves the pipe null, so it is non-null here. The
        // stream does not own the socket, which DisposeAsync closes separately.
        _accepted = await _listener!.AcceptAsync(cancellationToken);
        return _stream = new NetworkStream(_accepted, ownsSocket: false);
    }

    public async ValueTask DisposeAsync()
    {
        // The pipe is its own stream, so it is skipped here and disposed once, further down.
        if (_stream != null && !ReferenceEquals(_stream, _pipe))
            await _stream.DisposeAsync();

        _accepted?.Dispose();
        _listener?.Dispose();

        if (_pipe != null)
            await _pipe.DisposeAsync();

        if (_unixDirectory != null)
        {
            try
            {
                // The socket file is deleted first, because a non-recursive Directory.Delete fails
                // on a non-empty directory. Cleanup errors are ignored.
                if (File.Exists(Endpoint))
                    File.Delete(Endpoint);
            }
            catch
            {
            }

            try
            {
                if (Directory.Exists(_unixDirectory))
                    Directory.Delete(_unixDirectory);
            }
            catch
            {
            }
        }
    }
}
