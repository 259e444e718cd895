using System.IO.Pipes;

namespace Telsaren.DebugProtocol;

/// <summary>
/// Named-pipe server transport: the controller listens on a pipe named by
/// <see cref="NamedPipeNames.CreateDebugPipeName"/> and a host connects to it.
/// </summary>
public sealed class NamedPipeServerTransport : IDebugTransportServer
{
    private readonly NamedPipeServerStream _pipe;
    private bool _disposed;

    public NamedPipeServerTransport(string pipeName)
    {
        ConnectionInfo = pipeName;
        _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    /// <summary>The pipe name a client connects to.</summary>
    public string ConnectionInfo { get; }

    public Stream Stream => _pipe;

    public bool IsConnected => !_disposed && _pipe.IsConnected;

    public Task WaitForConnectionAsync(CancellationToken ct) => _pipe.WaitForConnectionAsync(ct);

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try { _pipe.Dispose(); } catch { }
    }
}

/// <summary>
/// Named-pipe client transport: a host connects to the pipe its controller listens on.
/// </summary>
public sealed class NamedPipeClientTransport : IDebugTransportClient
{
    private readonly NamedPipeClientStream _pipe;
    private bool _disposed;

    public NamedPipeClientTransport(string pipeName)
    {
        _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    }

    public Stream Stream => _pipe.IsConnected ? _pipe : throw new InvalidOperationException("Not connected.");

    public bool IsConnected => !_disposed && _pipe.IsConnected;

    /// <summary>Throws TimeoutException once timeoutMs passes without a connection.</summary>
    public void Connect(int timeoutMs = 5000) => _pipe.Connect(timeoutMs);

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try { _pipe.Dispose(); } catch { }
    }
}
