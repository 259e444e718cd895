/*
 * Wraps a stream that is already connected, so it can serve as either a server or a client
 * transport. Waiting and connecting complete at once, and disposal closes the stream and then an
 * optional owner.
 */
namespace Telsaren.DebugProtocol;

/// <summary>
/// Wraps an already-connected stream as an <see cref="IDebugTransport"/>.
/// </summary>
public sealed class PreConnectedTransport : IDebugTransportServer, IDebugTransportClient
{
    private readonly Stream _stream;
    private readonly IDisposable? _owner;
    private bool _disposed;

    public PreConnectedTransport(
        Stream stream,
        string connectionInfo = "pre-connected",
        IDisposable? owner = null)
    {
        _stream = stream;
        ConnectionInfo = connectionInfo;
        _owner = owner;
    }

    public Stream Stream => _stream;

    /// <summary>
    /// Counts as connected from construction until Dispose, whatever the stream's own state.
    /// </summary>
    public bool IsConnected => !_disposed;

    public string ConnectionInfo { get; }

    public Task WaitForConnectionAsync(CancellationToken ct)
    {
        // The stream passed to this wrapper is already connected.
        return Task.CompletedTask;
    }

    public void Connect(int timeoutMs = 5000)
    {
        // Already connected.
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so repeated calls return early; errors from the stream are swallowed so the
        // owner is still disposed.
        _disposed = true;
        try
        {
            _stream.Dispose();
        }
        catch
        {
            // ignore
        }

        try
        {
            _owner?.Dispose();
        }
        catch
        {
            // ignore
        }
    }
}
