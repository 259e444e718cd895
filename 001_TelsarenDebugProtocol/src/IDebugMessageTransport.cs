namespace Telsaren.DebugProtocol;

/// <summary>
/// Message-oriented debug transport abstraction.
/// Unlike IDebugTransport which exposes a Stream,
/// this interface exposes protocol messages directly.
/// </summary>
public interface IDebugMessageTransport : IDisposable
{
    /// <summary>
    /// True once a connection has been established.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Reads one complete debug protocol message; null once the peer has closed.
    /// </summary>
    DebugMessage? ReadMessage();

    /// <summary>
    /// Writes one complete debug protocol message.
    /// </summary>
    void WriteMessage(DebugMessage message);
}
