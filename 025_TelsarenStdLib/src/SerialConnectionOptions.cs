/*
 * Immutable records: one describes a discovered serial port with its guessed transport, the other
 * holds the framing, timeout, buffer and control-line settings for opening one.
 */
using System.IO.Ports;

namespace Telsaren.StdLib;

internal sealed record SerialDeviceInfo(
    string Name,
    string PortName,
    string Path,
    string Manufacturer,
    string VendorID,
    string ProductID,
    string SerialNumber,
    SerialTransportCode Transport);

internal sealed record SerialConnectionOptions(
    string PortName,
    int BaudRate,
    int DataBits,
    SerialParityCode Parity,
    SerialStopBitsCode StopBits,
    SerialFlowControlCode FlowControl,
    int ReadTimeout,
    int WriteTimeout,
    int InputBufferSize,
    bool RequestToSend,
    bool DataTerminalReady);
