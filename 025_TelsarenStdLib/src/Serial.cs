/*
 * Wraps System.IO.Ports to list the machine's serial ports and to drive one port behind the
 * library's serial interfaces. SystemSerialDeviceEnumerator turns port names into SerialDeviceInfo
 * records, guessing the transport from the name. SystemSerialBackend is created for one port name,
 * builds its SerialPort in Open from SerialConnectionOptions, and forwards reads, writes, control
 * lines and events to it. The library's own parity, stop-bit and flow-control codes are translated
 * into System.IO.Ports values. SerialPort error and pin events are translated into ErrorReceived
 * and LineStateChanged.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.StdLib;

internal sealed class SystemSerialDeviceEnumerator : ISerialDeviceEnumerator
{
    public IReadOnlyList<SerialDeviceInfo> GetDevices()
    {
        try
        {
            // Blank names are dropped, then duplicates are removed and sorted case-insensitively
            // on the untrimmed names; trimming happens only afterwards. The trimmed name fills
            // Name, PortName and Path, and the vendor-detail fields are left as empty strings.
            return SerialPort.GetPortNames()
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Select(name =>
                {
                    string portName = name.Trim();
                    return new SerialDeviceInfo(
                        portName,
                        portName,
                        portName,
                        "",
                        "",
                        "",
                        "",
                        GuessTransport(portName));
                })
                .ToArray();
        }
        catch (PlatformNotSupportedException)
        {
            // Where serial ports are unsupported, callers get an empty list instead of an
            // exception.
            return Array.Empty<SerialDeviceInfo>();
        }
    }

    /// <summary>
    /// The checks run in order, so the first match wins: "/dev/ttyUSB0" becomes "/dev/ttyusb0",
    /// matches "usb" and is USB even though it also contains "tty". "/dev/ttyS0" reaches "ttys" and
    /// is BuiltIn, "COM3" is BuiltIn, and "/dev/ttyACM0" is USB.
    /// </summary>
    private static SerialTransportCode GuessTransport(string portName)
    {
        string lowered = portName.ToLowerInvariant();
        if (lowered.Contains("bluetooth", StringComparison.Ordinal) || lowered.Contains("bt-", StringComparison.Ordinal))
        {
            return SerialTransportCode.Bluetooth;
        }

        if (lowered.Contains("usb", StringComparison.Ordinal) || lowered.Contains("acm", StringComparison.Ordinal))
        {
            return SerialTransportCode.USB;
        }

        if (lowered.StartsWith("com", StringComparison.OrdinalIgnoreCase) || lowered.Contains("ttys", StringComparison.Ordinal))
        {
            return SerialTransportCode.BuiltIn;
        }

        return SerialTransportCode.Unknown;
    }
}

internal sealed class SystemSerialBackend(string portName) : ISerialBackend
{
    private readonly string _portName = portName;
    private SerialPort? _port;

    public event Action<IReadOnlyList<SerialLineStateCode>>? LineStateChanged;
    public event Action<SerialErrorCode, string>? ErrorReceived;

    public bool IsOpen => _port?.IsOpen == true;
    /// <summary>
    /// SafeGet turns any exception, such as reading a closed port, into 0 or false, so these
    /// readers never throw.
    /// </summary>
    public int BytesPendingWrite => SafeGet(() => _port?.BytesToWrite ?? 0, 0);
    public bool ClearToSend => SafeGet(() => _port?.CtsHolding == true, false);
    public bool DataSetReady => SafeGet(() => _port?.DsrHolding == true, false);
    public bool DataCarrierDetect => SafeGet(() => _port?.CDHolding == true, false);
    /// <summary>
    /// No holding state is read for the ring line; ring changes appear only through
    /// LineStateChanged.
    /// </summary>
    public bool RingIndicator => false;
    public bool RequestToSend
    {
        get => SafeGet(() => _port?.RtsEnable == true, false);
        // With no port created yet, the value is dropped rather than stored for a later Open.
        set
        {
            if (_port != null)
            {
                _port.RtsEnable = value;
            }
        }
    }
    public bool DataTerminalReady
    {
        get => SafeGet(() => _port?.DtrEnable == true, false);
        set
        {
            if (_port != null)
            {
                _port.DtrEnable = value;
            }
        }
    }

    public void Open(SerialConnectionOptions options)
    {
        // A port that was created but later closed can be opened again, which builds a new
        // SerialPort.
        if (_port?.IsOpen == true)
        {
            throw new InvalidOperationException("Serial port is already open.");
        }

        // The read buffer is never smaller than 4096 bytes: an InputBufferSize of 1024 gives 4096,
        // and 8192 stays 8192.
        var port = new SerialPort(_portName, options.BaudRate, MapParity(options.Parity), options.DataBits, MapStopBits(options.StopBits))
        {
            Handshake = MapHandshake(options.FlowControl),
            ReadTimeout = options.ReadTimeout,
            WriteTimeout = options.WriteTimeout,
            ReadBufferSize = Math.Max(4096, options.InputBufferSize),
            RtsEnable = options.RequestToSend,
            DtrEnable = options.DataTerminalReady
        };

        // Handlers are attached before Open. _port is assigned only after Open succeeds, so a
        // failed Open leaves the previous _port in place.
        port.ErrorReceived += OnErrorReceived;
        port.PinChanged += OnPinChanged;
        port.Open();
        _port = port;
    }

    public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token)
        => RequireOpenPort().BaseStream.ReadAsync(buffer, token);

    /// <summary>
    /// SerialPort.Write takes an array, so the span is copied first.
    /// </summary>
    public void Write(ReadOnlySpan<byte> bytes)
        => RequireOpenPort().Write(bytes.ToArray(), 0, bytes.Length);

    public ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken token)
        => RequireOpenPort().BaseStream.WriteAsync(bytes, token);

    public void Flush() => RequireOpenPort().BaseStream.Flush();

    /// <summary>
    /// Polls every 10 ms until the output queue reads empty. A closed port reads as 0 through
    /// SafeGet and ends the loop, and cancellation surfaces from Task.Delay.
    /// </summary>
    public async ValueTask DrainAsync(CancellationToken token)
    {
        Flush();
        while (BytesPendingWrite > 0)
        {
            await Task.Delay(10, token).ConfigureAwait(false);
        }
    }

    public void DiscardInput()
    {
        if (_port?.IsOpen == true)
        {
            _port.DiscardInBuffer();
        }
    }

    public void DiscardOutput()
    {
        if (_port?.IsOpen == true)
        {
            _port.DiscardOutBuffer();
        }
    }

    public void SetBreak(bool enabled) => RequireOpenPort().BreakState = enabled;

    public void Close()
    {
        if (_port == null)
        {
            return;
        }

        // The finally block detaches the handlers even if Close throws. _port is kept so that
        // Dispose can still dispose it.
        try
        {
            if (_port.IsOpen)
            {
                _port.Close();
            }
        }
        finally
        {
            _port.ErrorReceived -= OnErrorReceived;
            _port.PinChanged -= OnPinChanged;
        }
    }

    /// <summary>
    /// Safe to call repeatedly: after the first call _port is null and Close returns at once.
    /// </summary>
    public void Dispose()
    {
        Close();
        _port?.Dispose();
        _port = null;
    }

    private SerialPort RequireOpenPort()
    {
        if (_port?.IsOpen != true)
        {
            throw new InvalidOperationException("Serial port is not open.");
        }

        return _port;
    }

    private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
        // Overrun and RXOver both map to Overrun. The message carries the raw SerialError name.
        SerialErrorCode code = e.EventType switch
        {
            SerialError.Frame => SerialErrorCode.Framing,
            SerialError.Overrun => SerialErrorCode.Overrun,
            SerialError.RXOver => SerialErrorCode.Overrun,
            SerialError.RXParity => SerialErrorCode.Parity,
            SerialError.TXFull => SerialErrorCode.BufferOverflow,
            _ => SerialErrorCode.Unknown
        };
        ErrorReceived?.Invoke(code, $"Serial port error: {e.EventType}.");
    }

    private void OnPinChanged(object sender, SerialPinChangedEventArgs e)
    {
        SerialLineStateCode? state = e.EventType switch
        {
            SerialPinChange.CDChanged => SerialLineStateCode.DataCarrierDetect,
            SerialPinChange.CtsChanged => SerialLineStateCode.ClearToSend,
            SerialPinChange.DsrChanged => SerialLineStateCode.DataSetReady,
            SerialPinChange.Ring => SerialLineStateCode.RingIndicator,
            SerialPinChange.Break => SerialLineStateCode.Break,
            _ => null
        };
        if (state.HasValue)
        {
            // Each notification carries exactly one state; pin changes with no mapping are
            // dropped.
            LineStateChanged?.Invoke(new[] { state.Value });
        }
    }

    /// <summary>
    /// Catches every exception type, not only the ones from a closed port.
    /// </summary>
    private static T SafeGet<T>(Func<T> getter, T fallback)
    {
        try
        {
            return getter();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Unrecognized codes fall back to None here, to One for stop bits, and to no handshake for
    /// flow control.
    /// </summary>
    private static System.IO.Ports.Parity MapParity(SerialParityCode parity) => parity switch
    {
        SerialParityCode.None => System.IO.Ports.Parity.None,
        SerialParityCode.Odd => System.IO.Ports.Parity.Odd,
        SerialParityCode.Even => System.IO.Ports.Parity.Even,
        SerialParityCode.Mark => System.IO.Ports.Parity.Mark,
        SerialParityCode.Space => System.IO.Ports.Parity.Space,
        _ => System.IO.Ports.Parity.None
    };

    private static System.IO.Ports.StopBits MapStopBits(SerialStopBitsCode stopBits) => stopBits switch
    {
        SerialStopBitsCode.One => System.IO.Ports.StopBits.One,
        SerialStopBitsCode.OnePointFive => System.IO.Ports.StopBits.OnePointFive,
        SerialStopBitsCode.Two => System.IO.Ports.StopBits.Two,
        _ => System.IO.Ports.StopBits.One
    };

    private static System.IO.Ports.Handshake MapHandshake(SerialFlowControlCode flowControl) => flowControl switch
    {
        SerialFlowControlCode.None => System.IO.Ports.Handshake.None,
        SerialFlowControlCode.XOnXOff => System.IO.Ports.Handshake.XOnXOff,
        SerialFlowControlCode.RequestToSend => System.IO.Ports.Handshake.RequestToSend,
        SerialFlowControlCode.RequestToSendXOnXOff => System.IO.Ports.Handshake.RequestToSendXOnXOff,
        _ => System.IO.Ports.Handshake.None
    };
}
