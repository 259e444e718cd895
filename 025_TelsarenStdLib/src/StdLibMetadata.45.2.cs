using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    private static void RegisterTCPServerMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("TCPServer", "Constructor", [], TypeSymbol.TCPServer, false, "Creates a TCP server.");
        // The help text promises that 0 means an OS-assigned port. The runtime behind this
        // property has to honour that.
        r.RegisterProperty("TCPServer", "Port", TypeSymbol.Integer, isReadOnly: false, description: "The port to listen on. Use 0 for OS-assigned port.");
        r.RegisterProperty("TCPServer", "MaxConnections", TypeSymbol.Integer, isReadOnly: false, description: "Maximum pending connections. Default is 100.");
        r.RegisterProperty("TCPServer", "IsListening", TypeSymbol.Boolean, isReadOnly: true, description: "True if the server is currently listening.");
        r.RegisterMethod("TCPServer", "Start", [], TypeSymbol.Void, false, "Starts listening on the configured port.");
        // The once-only cleanup promise in this text applies equally to UDPSocket.Close and
        // WebSocket.CloseAsync. Those three descriptions share the wording.
        r.RegisterMethod("TCPServer", "Stop", [], TypeSymbol.Void, false, "Stops the server and releases its port. Safe to call more than once. Call when finished; object finalisation and the end of the app run provide fallback cleanup.");
        // The declared return type is only Task. The TCPClient result is named only in the help
        // text, so the compiler cannot check what the awaited value is; keep this description in
        // step with the runtime.
        r.RegisterMethod("TCPServer", "AcceptAsync", [], TypeSymbol.Task, false, "Waits for and accepts the next client connection. Returns a pre-connected TCPClient.");
        // The event's single argument is typed SocketException, so handlers receive the error
        // object rather than a code.
        r.RegisterEvent("TCPServer", "Error", [
            Param("error", TypeSymbol.SocketException)
        ], null, "Raised when an error occurs while accepting a connection.");
    }
    private static void RegisterUDPSocketMembers(BuiltInTypeRegistry r)
    {
        // Both constructors share the name "Constructor" and differ only in their parameter list,
        // so the registry must keep them as overloads.
        r.RegisterMethod("UDPSocket", "Constructor", [], TypeSymbol.UDPSocket, false, "Creates an unbound UDP socket.");
        // Only this overload takes a port. The parameterless one leaves binding to a later Bind
        // call.
        r.RegisterMethod("UDPSocket", "Constructor", [Param("port", TypeSymbol.Integer)], TypeSymbol.UDPSocket, false, "Creates a UDP socket bound to the specified port.");
        r.RegisterProperty("UDPSocket", "Port", TypeSymbol.Integer, isReadOnly: false, description: "The port this socket is bound to.");
        // The 30-second default and Duration.Infinite are documented here only; the runtime must
        // match them.
        r.RegisterProperty("UDPSocket", "Timeout", TypeSymbol.Duration, isReadOnly: false, description: "Timeout for operations. Default is 30 seconds; Duration.Infinite disables it.");
        r.RegisterProperty("UDPSocket", "BroadcastEnabled", TypeSymbol.Boolean, isReadOnly: false, description: "Whether broadcast sending is enabled. Default is False.");
        r.RegisterProperty("UDPSocket", "IsBound", TypeSymbol.Boolean, isReadOnly: true, description: "True if the socket is bound to a port.");
        r.RegisterMethod("UDPSocket", "Bind", [Param("port", TypeSymbol.Integer)], TypeSymbol.Void, false, "Binds the socket to the specified port.");
        r.RegisterMethod("UDPSocket", "Close", [], TypeSymbol.Void, false, "Closes the socket and releases its port. Safe to call more than once. Call when finished; object finalisation and the end of the app run provide fallback cleanup.");
        r.RegisterMethod("UDPSocket", "SendAsync", [
            Param("data", TypeSymbol.String),
            Param("address", TypeSymbol.String),
            Param("port", TypeSymbol.Integer)
        ], TypeSymbol.Task, false, "Sends data to the specified address and port asynchronously.");
        // Like AcceptAsync, the Datagram result appears only in the description, not in the Task
        // return type.
        r.RegisterMethod("UDPSocket", "ReceiveAsync", [], TypeSymbol.Task, false, "Receives a datagram asynchronously. Returns a Datagram.");
        r.RegisterMethod("UDPSocket", "JoinMulticastGroup", [Param("address", TypeSymbol.String)], TypeSymbol.Void, false, "Joins the specified multicast group.");
        r.RegisterMethod("UDPSocket", "LeaveMulticastGroup", [Param("address", TypeSymbol.String)], TypeSymbol.Void, false, "Leaves the specified multicast group.");
    }
    private static void RegisterWebSocketMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("WebSocket", "Constructor", [], TypeSymbol.WebSocket, false, "Creates a WebSocket client.");
        r.RegisterProperty("WebSocket", "ValidateCertificate", TypeSymbol.Boolean, isReadOnly: false, description: "Whether to validate server certificates. Default is True.");
        // This uses the same Timeout wording and defaults as UDPSocket. Keep the two descriptions
        // aligned.
        r.RegisterProperty("WebSocket", "Timeout", TypeSymbol.Duration, isReadOnly: false, description: "Timeout for operations. Default is 30 seconds; Duration.Infinite disables it.");
        r.RegisterProperty("WebSocket", "IsConnected", TypeSymbol.Boolean, isReadOnly: true, description: "True if the WebSocket connection is open.");
        r.RegisterProperty("WebSocket", "CloseCode", TypeSymbol.Integer, isReadOnly: true, description: "The close status code from the server.");
        r.RegisterProperty("WebSocket", "CloseReason", TypeSymbol.String, isReadOnly: true, description: "The close reason string from the server.");
        r.RegisterMethod("WebSocket", "ConnectAsync", [Param("url", TypeSymbol.String)], TypeSymbol.Task, false, "Connects to the specified WebSocket URL asynchronously.");
        r.RegisterMethod("WebSocket", "SendAsync", [Param("message", TypeSymbol.String)], TypeSymbol.Task, false, "Sends a text message asynchronously.");
        // The String result is stated only in the help text; the registered return type is plain
        // Task.
        r.RegisterMethod("WebSocket", "ReceiveAsync", [], TypeSymbol.Task, false, "Receives the next text message asynchronously. Returns a String.");
        r.RegisterMethod("WebSocket", "CloseAsync", [], TypeSymbol.Task, false, "Gracefully closes the WebSocket connection. Safe to call more than once. Object finalisation and the end of the app run abort remaining connections as fallback cleanup.");
        // Closed is registered with an empty parameter list, so handlers get no arguments.
        // CloseCode and CloseReason carry the details.
        r.RegisterEvent("WebSocket", "Closed", [], null, "Raised when the WebSocket connection is closed.");
    }
    /// <summary>
    /// Datagram gets only read-only properties and no constructor in this method.
    /// </summary>
    private static void RegisterDatagramMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("Datagram", "Data", TypeSymbol.String, isReadOnly: true, description: "The received data as a string.");
        r.RegisterProperty("Datagram", "Address", TypeSymbol.String, isReadOnly: true, description: "The sender's IP address.");
        r.RegisterProperty("Datagram", "Port", TypeSymbol.Integer, isReadOnly: true, description: "The sender's port number.");
    }
    /// <summary>
    /// Each member becomes a static, read-only property whose type is SerialError itself, so
    /// scripts read SerialError.Timeout and compare it with SerialException.Code. Names must be
    /// unique; the loop does not check for duplicates.
    /// </summary>
    private static void RegisterSerialErrorMembers(BuiltInTypeRegistry r)
    {
        (string Name, string Description)[] members =
        [
            ("Unknown", "An unspecified serial error."),
            ("PortNotFound", "The requested serial port was not found."),
            ("AccessDenied", "The operating system denied access to the serial port."),
            ("PortBusy", "The serial port is already in use by another process."),
            ("AlreadyOpen", "The serial connection is already open."),
            ("NotOpen", "The serial connection is not open."),
            ("InvalidConfiguration", "A serial configuration value is invalid or cannot be changed now."),
            ("Busy", "The serial connection is busy with another operation."),
            ("Timeout", "The serial operation timed out."),
            ("Cancelled", "The serial operation was cancelled."),
            ("Disconnected", "The serial device was disconnected."),
            ("ReadFailed", "A serial read failed."),
            ("WriteFailed", "A serial write failed."),
            ("BufferOverflow", "The serial input buffer overflowed."),
            ("Framing", "The serial port reported a framing error."),
            ("Parity", "The serial port reported a parity error."),
            ("Overrun", "The serial port reported an overrun error."),
            ("BreakCondition", "The serial port reported a break condition."),
            ("BackendUnavailable", "The serial backend is unavailable on this platform.")
        ];
        // Members are registered in array order. Adding a value means adding a tuple; the loop
        // needs no change.
        foreach (var (name, description) in members)
            r.RegisterProperty("SerialError", name, TypeSymbol.SerialError, isReadOnly: true, isStatic: true, description: description);
    }
    /// <summary>
    /// This uses the same static self-typed pattern as SerialError. "None" also appears in
    /// SerialFlowControl, which is allowed because the names are scoped per type.
    /// </summary>
    private static void RegisterSerialParityMembers(BuiltInTypeRegistry r)
    {
        (string Name, string Description)[] members =
        [
            ("None", "No parity bit."),
            ("Odd", "Odd parity."),
            ("Even", "Even parity."),
            ("Mark", "Mark parity."),
            ("Space", "Space parity.")
        ];
        foreach (var (name, description) in members)
            r.RegisterProperty("SerialParity", name, TypeSymbol.SerialParity, isReadOnly: true, isStatic: true, description: description);
    }
    /// <summary>
    /// Three stop-bit values are registered, including OnePointFive.
    /// </summary>
    private static void RegisterSerialStopBitsMembers(BuiltInTypeRegistry r)
    {
        (string Name, string Description)[] members =
        [
            ("One", "One stop bit."),
            ("OnePointFive", "One and a half stop bits."),
            ("Two", "Two stop bits.")
        ];
        foreach (var (name, description) in members)
            r.RegisterProperty("SerialStopBits", name, TypeSymbol.SerialStopBits, isReadOnly: true, isStatic: true, description: description);
    }
    private static void RegisterSerialFlowControlMembers(BuiltInTypeRegistry r)
    {
        (string Name, string Description)[] members =
        [
            ("None", "No flow control."),
            ("XOnXOff", "Software XON/XOFF flow control."),
            ("RequestToSend", "Hardware RTS flow control."),
            ("RequestToSendXOnXOff", "Hardware RTS plus software XON/XOFF flow control.")
        ];
        foreach (var (name, description) in members)
            r.RegisterProperty("SerialFlowControl", name, TypeSymbol.SerialFlowControl, isReadOnly: true, isStatic: true, description: description);
    }
    /// <summary>
    /// Unlike the other serial enumerations, these values name line changes and a break, not
    /// settings.
    /// </summary>
    private static void RegisterSerialLineStateMembers(BuiltInTypeRegistry r)
    {
        (string Name, string Description)[] members =
        [
            ("ClearToSend", "The Clear To Send line changed."),
            ("DataSetReady", "The Data Set Ready line changed."),
            ("DataCarrierDetect", "The Data Carrier Detect line changed."),
            ("RingIndicator", "The Ring Indicator line changed."),
            ("Break", "A break condition was detected.")
        ];
        foreach (var (name, description) in members)
            r.RegisterProperty("SerialLineState", name, TypeSymbol.SerialLineState, isReadOnly: true, isStatic: true, description: description);
    }
    /// <summary>
    /// Unknown is the fallback when detection fails. IsUSB and IsBluetooth on SerialDevice are
    /// registered separately from this value.
    /// </summary>
    private static void RegisterSerialTransportMembers(BuiltInTypeRegistry r)
    {
        (string Name, string Description)[] members =
        [
            ("Unknown", "The serial transport could not be determined."),
            ("BuiltIn", "A built-in or operating-system serial port."),
            ("USB", "A USB or USB-serial device."),
            ("Bluetooth", "A Bluetooth serial device.")
        ];
        foreach (var (name, description) in members)
            r.RegisterProperty("SerialTransport", name, TypeSymbol.SerialTransport, isReadOnly: true, isStatic: true, description: description);
    }
    /// <summary>
    /// Code is typed SerialError, which links the exception to the values registered in
    /// RegisterSerialErrorMembers.
    /// </summary>
    private static void RegisterSerialExceptionMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("SerialException", "Code", TypeSymbol.SerialError, isReadOnly: true, description: "The SerialError code indicating the type of failure.");
    }
    private static void RegisterSerialDeviceMembers(BuiltInTypeRegistry r)
    {
        // The fifth argument is true only for these three lookups, which are called on the type
        // itself. Every other method in this file passes false and is called on an instance.
        r.RegisterMethod("SerialDevice", "Devices", [], TypeSymbol.ArrayOf(TypeSymbol.SerialDevice), true, "Returns a fresh snapshot of available serial devices.");
        // The help text promises Nothing rather than an error when no display name matches.
        r.RegisterMethod("SerialDevice", "WithName", [Param("name", TypeSymbol.String)], TypeSymbol.SerialDevice, true, "Returns the serial device with the specified display name, or Nothing.");
        // This lookup matches on PortName, not Name. It also returns Nothing on no match.
        r.RegisterMethod("SerialDevice", "WithPort", [Param("portName", TypeSymbol.String)], TypeSymbol.SerialDevice, true, "Returns the serial device with the specified port name, or Nothing.");
        r.RegisterProperty("SerialDevice", "Name", TypeSymbol.String, isReadOnly: true, description: "The best-effort display name for the serial device.");
        r.RegisterProperty("SerialDevice", "PortName", TypeSymbol.String, isReadOnly: true, description: "The operating-system port name used to open the device.");
        r.RegisterProperty("SerialDevice", "Path", TypeSymbol.String, isReadOnly: true, description: "The operating-system path or port name for the device.");
        // Manufacturer, VendorID, ProductID and SerialNumber promise an empty string, not Nothing,
        // when unknown.
        r.RegisterProperty("SerialDevice", "Manufacturer", TypeSymbol.String, isReadOnly: true, description: "The best-effort manufacturer name, or an empty string when unknown.");
        // These IDs are documented as uppercase hexadecimal, so comparisons from scripts should
        // use that case.
        r.RegisterProperty("SerialDevice", "VendorID", TypeSymbol.String, isReadOnly: true, description: "The USB vendor ID in uppercase hexadecimal, or an empty string when unknown.");
        r.RegisterProperty("SerialDevice", "ProductID", TypeSymbol.String, isReadOnly: true, description: "The USB product ID in uppercase hexadecimal, or an empty string when unknown.");
        r.RegisterProperty("SerialDevice", "SerialNumber", TypeSymbol.String, isReadOnly: true, description: "The device serial number, or an empty string when unknown.");
        r.RegisterProperty("SerialDevice", "Transport", TypeSymbol.SerialTransport, isReadOnly: true, description: "The detected serial transport.");
        r.RegisterProperty("SerialDevice", "IsUSB", TypeSymbol.Boolean, isReadOnly: true, description: "True when the device appears to be USB or USB-serial.");
        r.RegisterProperty("SerialDevice", "IsBluetooth", TypeSymbol.Boolean, isReadOnly: true, description: "True when the device appears to be Bluetooth serial.");
    }
}
