/*
 * Registers standard-library member metadata for three built-in types, PreparedStatement,
 * SocketException and TCPClient, adding methods, properties and an event to a BuiltInTypeRegistry
 * supplied by the caller. Each private method here covers one type and records only signatures and
 * summary text, with no runtime behaviour. Every parameter and return type is given as a
 * TypeSymbol, so finer details, such as what an awaited Task yields, are carried only in the
 * summaries.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{

    /// <summary>
    /// Adds the parameter-binding and execution members of PreparedStatement, all registered as
    /// instance methods on that type name.
    /// </summary>
    private static void RegisterPreparedStatementMembers(BuiltInTypeRegistry r)
    {
        // Bind is registered eight times under one name. Each form takes the Integer index first
        // and differs only in the value parameter's TypeSymbol, so the single name covers String,
        // Integer, Double, Decimal, Boolean, DateTime, MemoryBlock and Nothing values.
        r.RegisterMethod("PreparedStatement", "Bind",
            [Param("index", TypeSymbol.Integer), Param("value", TypeSymbol.String)],
            TypeSymbol.Void,
            summary: "Binds a String value at the given parameter index.");
        r.RegisterMethod("PreparedStatement", "Bind",
            [Param("index", TypeSymbol.Integer), Param("value", TypeSymbol.Integer)],
            TypeSymbol.Void,
            summary: "Binds an Integer value at the given parameter index.");
        r.RegisterMethod("PreparedStatement", "Bind",
            [Param("index", TypeSymbol.Integer), Param("value", TypeSymbol.Double)],
            TypeSymbol.Void,
            summary: "Binds a Double value at the given parameter index.");
        r.RegisterMethod("PreparedStatement", "Bind",
            [Param("index", TypeSymbol.Integer), Param("value", TypeSymbol.Decimal)],
            TypeSymbol.Void,
            summary: "Binds an exact Decimal value at the given parameter index.");
        r.RegisterMethod("PreparedStatement", "Bind",
            [Param("index", TypeSymbol.Integer), Param("value", TypeSymbol.Boolean)],
            TypeSymbol.Void,
            summary: "Binds a Boolean value at the given parameter index.");
        r.RegisterMethod("PreparedStatement", "Bind",
            [Param("index", TypeSymbol.Integer), Param("value", TypeSymbol.DateTime)],
            TypeSymbol.Void,
            summary: "Binds a DateTime value at the given parameter index for date or timestamp columns.");
        r.RegisterMethod("PreparedStatement", "Bind",
            [Param("index", TypeSymbol.Integer), Param("value", TypeSymbol.MemoryBlock)],
            TypeSymbol.Void,
            summary: "Binds raw binary data at the given parameter index.");
        // Passing Nothing as the value is the Bind form of a NULL binding. BindNull below has the
        // same summary but a one-parameter signature that takes only the index.
        r.RegisterMethod("PreparedStatement", "Bind",
            [Param("index", TypeSymbol.Integer), Param("value", TypeSymbol.Nothing)],
            TypeSymbol.Void,
            summary: "Binds NULL at the given parameter index.");
        r.RegisterMethod("PreparedStatement", "BindNull",
            [Param("index", TypeSymbol.Integer)],
            TypeSymbol.Void,
            summary: "Binds NULL at the given parameter index.");
        // SelectSQL and ExecuteSQL take no parameters, so every value must be bound beforehand.
        // Only SelectSQL returns a value, a RecordSet, while ExecuteSQL is Void.
        r.RegisterMethod("PreparedStatement", "SelectSQL", [], TypeSymbol.RecordSet, summary: "Executes the prepared SELECT and returns a RecordSet.");
        r.RegisterMethod("PreparedStatement", "ExecuteSQL", [], TypeSymbol.Void, summary: "Executes the prepared non-query command and resets parameters.");
    }

    /// <summary>
    /// SocketException gets a single member, a read-only property.
    /// </summary>
    private static void RegisterSocketExceptionMembers(BuiltInTypeRegistry r)
    {
        // Code cannot be assigned from script code because isSet is false. Its Integer holds the
        // SocketError value named in the summary.
        r.RegisterProperty("SocketException", "Code", TypeSymbol.Integer, isGet: true, isSet: false, summary: "The SocketError code indicating the type of failure.");
    }

    /// <summary>
    /// Registers TCPClient's constructor, its configuration and state properties, its async I/O
    /// methods, Close and the Closed event.
    /// </summary>
    private static void RegisterTCPClientMembers(BuiltInTypeRegistry r)
    {
        // The constructor is registered as an ordinary method named Constructor with no
        // parameters, and its return type is TCPClient itself.
        r.RegisterMethod("TCPClient", "Constructor", [], TypeSymbol.TCPClient, summary: "Creates an unconnected TCP client.");

        // UseTLS, ValidateCertificate and Timeout are the only TCPClient properties registered
        // with isSet true. The defaults quoted in their summaries are text only and are not values
        // set by this code.
        r.RegisterProperty("TCPClient", "UseTLS", TypeSymbol.Boolean, isGet: true, isSet: true, summary: "Whether to use TLS encryption. Default is False.");
        r.RegisterProperty("TCPClient", "ValidateCertificate", TypeSymbol.Boolean, isGet: true, isSet: true, summary: "Whether to validate server certificates. Default is True.");
        r.RegisterProperty("TCPClient", "Timeout", TypeSymbol.Duration, isGet: true, isSet: true, summary: "Timeout for operations. Default is 30 seconds; Duration.Infinite disables it.");
        // These six properties report connection state and are get-only, so script code can read
        // them but not assign them.
        r.RegisterProperty("TCPClient", "IsConnected", TypeSymbol.Boolean, isGet: true, isSet: false, summary: "True if the client is connected to a remote host.");
        r.RegisterProperty("TCPClient", "RemoteAddress", TypeSymbol.String, isGet: true, isSet: false, summary: "The remote host address.");
        r.RegisterProperty("TCPClient", "RemotePort", TypeSymbol.Integer, isGet: true, isSet: false, summary: "The remote host port.");
        r.RegisterProperty("TCPClient", "LocalAddress", TypeSymbol.String, isGet: true, isSet: false, summary: "The local address of this connection.");
        r.RegisterProperty("TCPClient", "LocalPort", TypeSymbol.Integer, isGet: true, isSet: false, summary: "The local port of this connection.");
        r.RegisterProperty("TCPClient", "BytesAvailable", TypeSymbol.Integer, isGet: true, isSet: false, summary: "The number of bytes available for reading.");

        // Every asynchronous member below declares TypeSymbol.Task as its return type with no
        // payload type. Whether an await yields nothing, a String or a MemoryBlock is stated only
        // in each summary.
        r.RegisterMethod("TCPClient", "ConnectAsync",
            [Param("host", TypeSymbol.String), Param("port", TypeSymbol.Integer)],
            TypeSymbol.Task,
            summary: "Connects to the specified host and port asynchronously.");
        r.RegisterMethod("TCPClient", "WriteAsync",
            [Param("data", TypeSymbol.String)],
            TypeSymbol.Task,
            summary: "Writes data to the connection asynchronously.");
        r.RegisterMethod("TCPClient", "WriteLineAsync",
            [Param("data", TypeSymbol.String)],
            TypeSymbol.Task,
            summary: "Writes data followed by a newline to the connection asynchronously.");
        // WriteBytesAsync takes a MemoryBlock where the other writers take a String, and that
        // parameter type is what separates the raw-byte path from the text ones.
        r.RegisterMethod("TCPClient", "WriteBytesAsync",
            [Param("data", TypeSymbol.MemoryBlock)],
            TypeSymbol.Task,
            summary: "Writes the MemoryBlock's bytes unchanged, with no text encoding, newline or byte-order mark. Await resolves without a payload.");
        // ReadAsync and ReadBytesAsync share the same Integer byteCount signature. They differ
        // only in the result kind given in their summaries, a String for this one and a
        // MemoryBlock for the next.
        r.RegisterMethod("TCPClient", "ReadAsync",
            [Param("byteCount", TypeSymbol.Integer)],
            TypeSymbol.Task,
            summary: "Reads up to the specified number of bytes asynchronously. Returns a String.");
        // Per its summary, a block shorter than byteCount marks end of stream. For example, asking
        // for 100 bytes when the peer sends 40 and then disconnects yields a 40-byte block.
        r.RegisterMethod("TCPClient", "ReadBytesAsync",
            [Param("byteCount", TypeSymbol.Integer)],
            TypeSymbol.Task,
            summary: "Reads raw bytes until byteCount bytes have arrived or the peer disconnects, without text conversion. Await resolves to a MemoryBlock holding the bytes received; a shorter block means orderly end-of-stream, and an empty block means no bytes remained.");
        r.RegisterMethod("TCPClient", "ReadLineAsync", [], TypeSymbol.Task, summary: "Reads a line of text (up to the next newline) asynchronously. Returns a String.");
        r.RegisterMethod("TCPClient", "ReadUntilAsync",
            [Param("delimiter", TypeSymbol.String)],
            TypeSymbol.Task,
            summary: "Reads until the specified delimiter is found asynchronously. Returns a String.");
        r.RegisterMethod("TCPClient", "ReadAllAsync", [], TypeSymbol.Task, summary: "Reads all remaining data asynchronously. Returns a String.");

        // Close is Void and synchronous, unlike the I/O methods, and its summary ties it to
        // raising the Closed event registered below.
        r.RegisterMethod("TCPClient", "Close", [], TypeSymbol.Void, summary: "Closes the connection and fires the Closed event. Safe to call more than once. Call when finished; object finalisation and the end of the app run provide fallback cleanup.");

        // Closed is registered with an empty parameter list, so this declaration gives its
        // handlers no event arguments.
        r.RegisterEvent("TCPClient", "Closed", [], null, summary: "Raised when the connection is closed.");
    }
}
