/*
 * Connects outward over TCP to a host and port, given directly or parsed from a "host:port"
 * string, and exposes the resulting network stream. Stream throws until Connect has succeeded, and
 * IsConnected follows the socket's own Connected flag.
 */
using System.Net.Sockets;

namespace Telsaren.DebugProtocol;

/// <summary>
/// TCP client transport for debugging in "connect" mode.
/// Opens a <see cref="TcpClient"/> connection to a previously-published endpoint.
/// </summary>
public sealed class TcpClientTransport : IDebugTransportClient
{
    private readonly string _host;
    private readonly int _port;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private bool _disposed;

    public TcpClientTransport(string host, int port)
    {
        _host = host;
        _port = port;
    }

    public static TcpClientTransport FromConnectionInfo(string connectionInfo)
    {
        int idx = connectionInfo.LastIndexOf(':');
        if (idx < 0)
        {
            throw new ArgumentException("Invalid connection info: " + connectionInfo);
        }

        string host = connectionInfo[..idx];
        int port = int.Parse(connectionInfo[(idx + 1)..]);
        return new TcpClientTransport(host, port);
    }

    public Stream Stream => _stream ?? throw new InvalidOperationException("Not connected.");

    public bool IsConnected => _client?.Connected ?? false;

    public void Connect(int timeoutMs = 5000)
    {
        _client = new TcpClient();
        // Blocks for up to timeoutMs; if the connect has not finished by then, a TimeoutException
        // is thrown and Stream stays unusable.
        if (!_client.ConnectAsync(_host, _port).Wait(timeoutMs))
        {
            throw new TimeoutException($"Timed out connecting to {_host}:{_port}");
        }

        // Disables Nagle batching so small framed messages go out without delay.
        _client.NoDelay = true;
        _stream = _client.GetStream();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marked first so later calls do nothing; the stream is disposed before the client, and
        // errors from either are ignored.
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
    }
}
