using System.Threading.Channels;
using Telsaren.DebugProtocol;

namespace Telsaren.Host.Web;

/// <summary>
/// One live debug transport per request-service epoch. Host controllers read remote control
/// messages from this transport while the service publishes encoded messages through its worker
/// channel; closing at epoch end fails only that epoch's debug pump.
/// </summary>
internal sealed class WebRequestServiceDebugTransport : IDebugMessageTransport
{
    /// <summary>
    /// Outgoing messages are published straight away. Incoming ones are buffered for the one
    /// debugger reader.
    /// </summary>
    private readonly Action<DebugMessage> _outgoing;
    private readonly Channel<DebugMessage> _incoming;
    private int _connected;

    public WebRequestServiceDebugTransport(Action<DebugMessage> outgoing)
    {
        _outgoing = outgoing;
        _incoming = Channel.CreateUnbounded<DebugMessage>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        _connected = 1;
    }

    public bool IsConnected => Volatile.Read(ref _connected) != 0;

    public void Enqueue(DebugMessage message)
    {
        if (IsConnected)
        {
            // After disposal, incoming messages are dropped silently.
            _incoming.Writer.TryWrite(message);
        }
    }

    /// <summary>
    /// Blocks the calling thread until a message arrives. Returns null once the transport is
    /// disposed and the buffer is empty.
    /// </summary>
    public DebugMessage? ReadMessage()
    {
        try
        {
            return _incoming.Reader.ReadAsync().AsTask().GetAwaiter().GetResult();
        }
        catch (ChannelClosedException)
        {
            return null;
        }
    }

    public void WriteMessage(DebugMessage message)
    {
        if (!IsConnected)
        {
            throw new EndOfStreamException("The Web request debugger transport is closed.");
        }
        _outgoing(message);
    }

    public void Dispose()
    {
        // Disposal happens once. It completes the writer, so the blocked reader gets null after
        // the remaining messages.
        if (Interlocked.Exchange(ref _connected, 0) == 0)
        {
            return;
        }
        _incoming.Writer.TryComplete();
    }
}
