using System.Net;
using System.Net.Sockets;

namespace Telsaren.DebugProtocol;

/// <summary>
/// TCP server transport for debugging in "accept" mode.
/// Listens on a port and waits for a single inbound connection.
/// </summary>
public sealed class TcpServerTransport : IDebugTransportServer
{
    private readonly TcpListener _listener;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private bool _disposed;

    public string ConnectionInfo { get; }

    /// <param name="port">TCP port to bind. Use 0 for any available port.</param>
    /// <param name="address">IP address to bind. Defaults to <see cref="IPAddress.Loopback"/>.</param>
    public TcpServerTransport(int port = 0, IPAddress? address = null)
    {
        address ??= IPAddress.Loopback;
        _listener = new TcpListener(address, port);
        // Start binds immediately, so with port 0 the OS-assigned port can be read back on the
        // next line.
        _listener.Start();
        int bound = ((IPEndPoint)_listener.LocalEndpoint).Port;
        ConnectionInfo = $"{address}:{bound}";
    }

    public Stream Stream => _stream ?? throw new InvalidOperationException("Not connected.");

    public bool IsConnected => _client?.Connected ?? false;

    public async Task WaitForConnectionAsync(CancellationToken ct)
    {
        // Calling this a second time throws, because the listener is stopped after the first
        // accept.
        TcpClient c = await _listener.AcceptTcpClientAsync(ct);
        _client = c;
        // Disables Nagle so small debug messages go out without delay.
        _client.NoDelay = true;
        _stream = _client.GetStream();
        // Only one client is served; stopping releases the port for other use.
        _listener.Stop();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _stream?.Dispose();
        }
        catch
        {
            // ignore
        }

        try
        {
            _client?.Dispose();
        }
        catch
        {
            // ignore
        }

        try
        {
            // Stop is repeated here for the case where no connection was ever accepted.
            _listener.Stop();
        }
        catch
        {
            // ignore
        }
    }
}
