/*
 * Describes the built-in TCPServer type and five serial enum-like types to the compiler's
 * BuiltInTypeRegistry, giving each member a name, a type and a description. Each method takes the
 * registry and makes only registration calls, without returning anything. TCPServer gets a
 * constructor, properties, methods and one event. Each serial type gets its values as static
 * read-only properties whose type is that same serial type, built from a local name and
 * description table and registered in table order.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Port and MaxConnections are registered as writable, so script code may assign them, while
    /// IsListening is read-only.
    /// </summary>
    private static void RegisterTCPServerMembers(BuiltInTypeRegistry r)
    {
        // The constructor is registered as an ordinary method named "Constructor" with an empty
        // parameter list, and its return type is the TCPServer symbol itself.
        r.RegisterMethod("TCPServer", "Constructor", [], TypeSymbol.TCPServer, false, "Creates a TCP server.");
        r.RegisterProperty("TCPServer", "Port", TypeSymbol.Integer, isReadOnly: false, description: "The port to listen on. Use 0 for OS-assigned port.");
        r.RegisterProperty("TCPServer", "MaxConnections", TypeSymbol.Integer, isReadOnly: false, description: "Maximum pending connections. Default is 100.");
        r.RegisterProperty("TCPServer", "IsListening", TypeSymbol.Boolean, isReadOnly: true, description: "True if the server is currently listening.");
        r.RegisterMethod("TCPServer", "Start", [], TypeSymbol.Void, false, "Starts listening on the configured port.");
        r.RegisterMethod("TCPServer", "Stop", [], TypeSymbol.Void, false, "Stops the server and releases its port. Safe to call more than once. Call when finished; object finalisation and the end of the app run provide fallback cleanup.");
        // The registered return type is the general Task symbol. The pre-connected TCPClient it
        // yields appears only in the description text.
        r.RegisterMethod("TCPServer", "AcceptAsync", [], TypeSymbol.Task, false, "Waits for and accepts the next client connection. Returns a pre-connected TCPClient.");
        // The Error event carries one parameter, named "error", of the SocketException type.
        r.RegisterEvent("TCPServer", "Error", [
            Param("error", TypeSymbol.SocketException)
        ], null, "Raised when an error occurs while accepting a connection.");
    }
    /// <summary>
    /// SerialError values are exposed as static read-only properties of type SerialError, so script
    /// code reads a value such as SerialError.Timeout and gets a SerialError back. The table holds
    /// nineteen entries.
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
        // Each tuple is deconstructed and passed through unchanged, so an entry's name and
        // description reach the registry exactly as written in the table.
        foreach (var (name, description) in members)
            r.RegisterProperty("SerialError", name, TypeSymbol.SerialError, isReadOnly: true, isStatic: true, description: description);
    }
    /// <summary>
    /// SerialStopBits has three values, from One through OnePointFive to Two, and uses the same
    /// table-and-loop pattern as SerialError.
    /// </summary>
    private static void RegisterSerialStopBitsMembers(BuiltInTypeRegistry r)
    {
        (string Name, string Description)[] members =
        [
            ("One", "One stop bit."),
            ("OnePointFive", "One and a half stop bits."),
            ("Two", "Two stop bits.")
        ];
        // The declaring type name and the property type both name SerialStopBits, which keeps each
        // value typed as the enum it belongs to.
        foreach (var (name, description) in members)
            r.RegisterProperty("SerialStopBits", name, TypeSymbol.SerialStopBits, isReadOnly: true, isStatic: true, description: description);
    }
    /// <summary>
    /// SerialFlowControl covers no flow control, software XON/XOFF, hardware RTS, and RTS combined
    /// with XON/XOFF.
    /// </summary>
    private static void RegisterSerialFlowControlMembers(BuiltInTypeRegistry r)
    {
        (string Name, string Description)[] members =
        [
            ("None", "No flow control."),
            ("XOnXOff", "Software XON/XOFF flow control."),
            ("RequestToSend", "Hardware RTS flow control."),
            ("RequestToSendXOnXOff", "Hardware RTS plus software XON/XOFF flow control.")
        ];
        // Registers all four flow-control values under SerialFlowControl as static, read-only
        // members.
        foreach (var (name, description) in members)
            r.RegisterProperty("SerialFlowControl", name, TypeSymbol.SerialFlowControl, isReadOnly: true, isStatic: true, description: description);
    }
    /// <summary>
    /// SerialLineState names the modem control lines whose change is reported, plus a break
    /// condition.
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
        // Registers all five line-state values under SerialLineState as static, read-only members
        // of that type.
        foreach (var (name, description) in members)
            r.RegisterProperty("SerialLineState", name, TypeSymbol.SerialLineState, isReadOnly: true, isStatic: true, description: description);
    }
    /// <summary>
    /// SerialTransport tells how a serial device is attached, with Unknown for a transport that
    /// could not be determined.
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
        // Registers all four transport values under SerialTransport as static, read-only members
        // of that type.
        foreach (var (name, description) in members)
            r.RegisterProperty("SerialTransport", name, TypeSymbol.SerialTransport, isReadOnly: true, isStatic: true, description: description);
    }
}
