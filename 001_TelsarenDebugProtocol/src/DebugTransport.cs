namespace Telsaren.DebugProtocol;

/// <summary>
/// Base interface for a debug transport.
/// Concrete implementations exist for TCP server (accept), TCP client (connect), and pre-connected streams.
/// </summary>
public interface IDebugTransport : IDisposable
{
    /// <summary>
    /// The underlying <see cref="Stream"/> for framed messages.
    /// </summary>
    Stream Stream { get; }

    /// <summary>
    /// True once a connection has been established.
    /// </summary>
    bool IsConnected { get; }
}

/// <summary>
/// Transport that listens for an inbound connection.
/// </summary>
public interface IDebugTransportServer : IDebugTransport
{
    /// <summary>
    /// Waits for a client to connect. Returns when the connection is established.
    /// </summary>
    Task WaitForConnectionAsync(CancellationToken ct);

    /// <summary>
    /// Returns a string describing the endpoint a client can connect to
    /// (e.g. "host:port" for TCP).
    /// </summary>
    string ConnectionInfo { get; }
}

/// <summary>
/// Transport that connects outward to a listening endpoint.
/// </summary>
public interface IDebugTransportClient : IDebugTransport
{
    /// <summary>
    /// Must succeed before Stream is read; the TCP version throws TimeoutException once timeoutMs
    /// passes.
    /// </summary>
    void Connect(int timeoutMs = 5000);
}
