namespace Telsaren.StdLib;

// The host-side codes behind the script enums SerialParity, SerialStopBits, SerialFlowControl,
// SerialLineState, SerialTransport and SerialError; members follow the order the metadata lists.

internal enum SerialParityCode { None, Odd, Even, Mark, Space }

internal enum SerialStopBitsCode { One, OnePointFive, Two }

internal enum SerialFlowControlCode { None, XOnXOff, RequestToSend, RequestToSendXOnXOff }

internal enum SerialLineStateCode { ClearToSend, DataSetReady, DataCarrierDetect, RingIndicator, Break }

internal enum SerialTransportCode { Unknown, BuiltIn, USB, Bluetooth }

internal enum SerialErrorCode
{
    Unknown,
    PortNotFound,
    AccessDenied,
    PortBusy,
    AlreadyOpen,
    NotOpen,
    InvalidConfiguration,
    Busy,
    Timeout,
    Cancelled,
    Disconnected,
    ReadFailed,
    WriteFailed,
    BufferOverflow,
    Framing,
    Parity,
    Overrun,
    BreakCondition,
    BackendUnavailable
}

/// <summary>Lists the serial ports of the machine.</summary>
internal interface ISerialDeviceEnumerator
{
    IReadOnlyList<SerialDeviceInfo> GetDevices();
}

/// <summary>One serial port as the script Serial class drives it.</summary>
internal interface ISerialBackend : IDisposable
{
    event Action<IReadOnlyList<SerialLineStateCode>>? LineStateChanged;
    event Action<SerialErrorCode, string>? ErrorReceived;
    bool IsOpen { get; }
    int BytesPendingWrite { get; }
    bool ClearToSend { get; }
    bool DataSetReady { get; }
    bool DataCarrierDetect { get; }
    bool RingIndicator { get; }
    bool RequestToSend { get; set; }
    bool DataTerminalReady { get; set; }
    void Open(SerialConnectionOptions options);
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token);
    void Write(ReadOnlySpan<byte> bytes);
    ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken token);
    void Flush();
    ValueTask DrainAsync(CancellationToken token);
    void DiscardInput();
    void DiscardOutput();
    void SetBreak(bool enabled);
    void Close();
}
