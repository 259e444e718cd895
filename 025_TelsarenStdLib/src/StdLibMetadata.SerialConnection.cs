/*
 * Describes the SerialConnection type to the Telsaren compiler by recording its constructors,
 * properties, methods and events in a BuiltInTypeRegistry. Every call only adds metadata: a member
 * name, its parameter list, its result type, flags such as isStatic or isReadOnly, and a
 * description string. No serial behaviour runs here. The registry passed in collects the entries,
 * and the Param and RegisterSerialReadTask helpers from the same partial class build parameter
 * lists or register entries on its behalf.
 */
using Telsaren.Compiler;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Every registration repeats the literal type name "SerialConnection", so renaming the type
    /// means changing each call. A mistyped copy would attach that member to a different type name
    /// instead of this one.
    /// </summary>
    private static void RegisterSerialConnectionMembers(BuiltInTypeRegistry r)
    {
        // Both constructors share the member name "Constructor" and differ only in their single
        // parameter's type, SerialDevice here and String below. Overload resolution therefore
        // depends on the argument type alone. Both are registered with isStatic: false and return
        // SerialConnection.
        r.RegisterMethod("SerialConnection", "Constructor", [Param("device", TypeSymbol.SerialDevice)], TypeSymbol.SerialConnection, isStatic: false, description: "Creates a serial connection for the specified device.");
        r.RegisterMethod("SerialConnection", "Constructor", [Param("portName", TypeSymbol.String)], TypeSymbol.SerialConnection, isStatic: false, description: "Creates a serial connection for the specified port name.");

        // These configuration properties are registered as writable (isReadOnly: false). The rule
        // that they can change only while the connection is closed appears only in the description
        // text, so this registration does not enforce it.
        r.RegisterProperty("SerialConnection", "BaudRate", TypeSymbol.Integer, isReadOnly: false, isArray: false, description: "The baud rate. Default is 9600. This can only be changed while closed.");
        r.RegisterProperty("SerialConnection", "DataBits", TypeSymbol.Integer, isReadOnly: false, isArray: false, description: "The number of data bits, from 5 to 8. Default is 8. This can only be changed while closed.");
        r.RegisterProperty("SerialConnection", "Parity", TypeSymbol.SerialParity, isReadOnly: false, isArray: false, description: "The parity setting. Default is SerialParity.None. This can only be changed while closed.");
        r.RegisterProperty("SerialConnection", "StopBits", TypeSymbol.SerialStopBits, isReadOnly: false, isArray: false, description: "The stop-bit setting. Default is SerialStopBits.One. This can only be changed while closed.");
        r.RegisterProperty("SerialConnection", "FlowControl", TypeSymbol.SerialFlowControl, isReadOnly: false, isArray: false, description: "The flow-control setting. Default is SerialFlowControl.None. This can only be changed while closed.");
        // Encoding and NewLine carry no closed-only note, unlike the line settings above them.
        // Their descriptions tie them to String reads and writes, and NewLine to ReadLineAsync and
        // WriteLine.
        r.RegisterProperty("SerialConnection", "Encoding", TypeSymbol.TextEncoding, isReadOnly: false, isArray: false, description: "The text encoding used for String reads and writes. Default is TextEncoding.UTF8.");
        r.RegisterProperty("SerialConnection", "NewLine", TypeSymbol.String, isReadOnly: false, isArray: false, description: "The line delimiter used by ReadLineAsync and WriteLine. Default is EndOfLine.LF.");
        // Both timeouts are typed Duration rather than Integer. The no-timeout case is expressed
        // by the Duration.Infinite value named in the description, not by a separate flag.
        r.RegisterProperty("SerialConnection", "ReadTimeout", TypeSymbol.Duration, isReadOnly: false, isArray: false, description: "The async read timeout. Duration.Infinite means no timeout.");
        r.RegisterProperty("SerialConnection", "WriteTimeout", TypeSymbol.Duration, isReadOnly: false, isArray: false, description: "The async write/drain timeout. Duration.Infinite means no timeout.");
        // InputBufferSize bounds the Telsaren-side buffer that BytesAvailable, Read and ReadAll
        // consume from, which is separate from the operating-system buffer reported by
        // BytesPendingWrite.
        r.RegisterProperty("SerialConnection", "InputBufferSize", TypeSymbol.Integer, isReadOnly: false, isArray: false, description: "The Telsaren input buffer size in bytes. Default is 65536. This can only be changed while closed.");
        // From here on, the status properties are registered with isReadOnly: true, so scripts can
        // read them but not assign them. PortName is read-only even though the String constructor
        // takes a port name.
        r.RegisterProperty("SerialConnection", "PortName", TypeSymbol.String, isReadOnly: true, isArray: false, description: "The operating-system port name used by this connection.");
        r.RegisterProperty("SerialConnection", "IsOpen", TypeSymbol.Boolean, isReadOnly: true, isArray: false, description: "True when the serial connection is open.");
        r.RegisterProperty("SerialConnection", "BytesAvailable", TypeSymbol.Integer, isReadOnly: true, isArray: false, description: "The number of bytes currently buffered by Telsaren for reading.");
        r.RegisterProperty("SerialConnection", "BytesPendingWrite", TypeSymbol.Integer, isReadOnly: true, isArray: false, description: "The number of bytes still pending in the operating-system write buffer where reported.");
        // The four input control lines (CTS, DSR, DCD, RI) are read-only Booleans. The two output
        // lines registered after them are writable.
        r.RegisterProperty("SerialConnection", "ClearToSend", TypeSymbol.Boolean, isReadOnly: true, isArray: false, description: "The current Clear To Send line state.");
        r.RegisterProperty("SerialConnection", "DataSetReady", TypeSymbol.Boolean, isReadOnly: true, isArray: false, description: "The current Data Set Ready line state.");
        r.RegisterProperty("SerialConnection", "DataCarrierDetect", TypeSymbol.Boolean, isReadOnly: true, isArray: false, description: "The current Data Carrier Detect line state.");
        r.RegisterProperty("SerialConnection", "RingIndicator", TypeSymbol.Boolean, isReadOnly: true, isArray: false, description: "The current Ring Indicator line state where reported.");
        // RequestToSend and DataTerminalReady are the only line-state properties registered with
        // isReadOnly: false, because the program drives these output lines itself.
        r.RegisterProperty("SerialConnection", "RequestToSend", TypeSymbol.Boolean, isReadOnly: false, isArray: false, description: "The Request To Send output line state.");
        r.RegisterProperty("SerialConnection", "DataTerminalReady", TypeSymbol.Boolean, isReadOnly: false, isArray: false, description: "The Data Terminal Ready output line state.");

        // The synchronous Open returns Void, while each OpenAsync overload returns the plain Task
        // symbol. The same pattern holds for the other async members below.
        r.RegisterMethod("SerialConnection", "Open", [], TypeSymbol.Void, isStatic: false, description: "Opens the serial connection and starts the background read loop.");
        r.RegisterMethod("SerialConnection", "OpenAsync", [], TypeSymbol.Task, isStatic: false, description: "Opens the serial connection asynchronously.");
        r.RegisterMethod("SerialConnection", "OpenAsync", [Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, isStatic: false, description: "Opens the serial connection asynchronously with cancellation.");
        // Close is described as idempotent, so calling it twice should not fail. Its description
        // names the end of the app run as fallback cleanup, which makes an explicit Close the
        // expected path.
        r.RegisterMethod("SerialConnection", "Close", [], TypeSymbol.Void, isStatic: false, description: "Closes the serial connection and releases its port. This is idempotent. Call when finished; the end of the app run provides fallback cleanup.");

        // The four synchronous reads only consume bytes already buffered and never wait. Read and
        // ReadAll return String, decoded using the Encoding property, while the Bytes variants
        // return MemoryBlock. A byteCount larger than the buffered amount yields fewer bytes, per
        // "up to".
        r.RegisterMethod("SerialConnection", "Read", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.String, isStatic: false, description: "Consumes up to the requested number of currently buffered bytes and returns text.");
        r.RegisterMethod("SerialConnection", "ReadBytes", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.MemoryBlock, isStatic: false, description: "Consumes up to the requested number of currently buffered bytes.");
        r.RegisterMethod("SerialConnection", "ReadAll", [], TypeSymbol.String, isStatic: false, description: "Consumes all currently buffered bytes and returns text.");
        r.RegisterMethod("SerialConnection", "ReadAllBytes", [], TypeSymbol.MemoryBlock, isStatic: false, description: "Consumes all currently buffered bytes.");

        // The four async reads go through a shared helper that receives only a member name and a
        // description. Their parameter lists and result type come from that helper. Whether a read
        // returns String or MemoryBlock is stated only in the description text.
        RegisterSerialReadTask(r, "ReadAsync", "Reads up to byteCount bytes asynchronously after at least one byte is available. Returns a String.");
        RegisterSerialReadTask(r, "ReadExactAsync", "Reads exactly byteCount bytes asynchronously. Returns a String.");
        RegisterSerialReadTask(r, "ReadBytesAsync", "Reads up to byteCount bytes asynchronously after at least one byte is available. Returns a MemoryBlock.");
        RegisterSerialReadTask(r, "ReadExactBytesAsync", "Reads exactly byteCount bytes asynchronously. Returns a MemoryBlock.");

        // ReadLineAsync and ReadUntilAsync each come as a pair: one without and one with a
        // trailing CancellationToken parameter. In every pair in this file the token is the last
        // parameter.
        r.RegisterMethod("SerialConnection", "ReadLineAsync", [], TypeSymbol.Task, isStatic: false, description: "Reads text up to NewLine asynchronously and excludes the delimiter. Returns a String.");
        r.RegisterMethod("SerialConnection", "ReadLineAsync", [Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, isStatic: false, description: "Reads text up to NewLine asynchronously with cancellation and excludes the delimiter. Returns a String.");
        // ReadUntilAsync takes its delimiter as a String argument, while ReadLineAsync uses the
        // NewLine property. Both exclude the delimiter from the returned text.
        r.RegisterMethod("SerialConnection", "ReadUntilAsync", [Param("delimiter", TypeSymbol.String)], TypeSymbol.Task, isStatic: false, description: "Reads text up to the delimiter asynchronously and excludes the delimiter. Returns a String.");
        r.RegisterMethod("SerialConnection", "ReadUntilAsync", [Param("delimiter", TypeSymbol.String), Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, isStatic: false, description: "Reads text up to the delimiter asynchronously with cancellation and excludes the delimiter. Returns a String.");

        // Write and WriteLine encode text using the Encoding property, and WriteLine appends the
        // current NewLine value after the data.
        r.RegisterMethod("SerialConnection", "Write", [Param("data", TypeSymbol.String)], TypeSymbol.Void, isStatic: false, description: "Writes text using the connection encoding.");
        r.RegisterMethod("SerialConnection", "WriteLine", [Param("data", TypeSymbol.String)], TypeSymbol.Void, isStatic: false, description: "Writes text followed by NewLine using the connection encoding.");
        // WriteByte's parameter is typed Integer. The 0 to 255 range exists only in the
        // description, so this registration does not restrict the value at compile time.
        r.RegisterMethod("SerialConnection", "WriteByte", [Param("value", TypeSymbol.Integer)], TypeSymbol.Void, isStatic: false, description: "Writes one byte. The value must be between 0 and 255.");
        r.RegisterMethod("SerialConnection", "WriteBytes", [Param("data", TypeSymbol.MemoryBlock)], TypeSymbol.Void, isStatic: false, description: "Writes binary data.");
        // The async writes mirror the synchronous Write and WriteBytes, each with a token
        // overload. WriteTimeout is described as covering these and DrainAsync.
        r.RegisterMethod("SerialConnection", "WriteAsync", [Param("data", TypeSymbol.String)], TypeSymbol.Task, isStatic: false, description: "Writes text asynchronously using the connection encoding.");
        r.RegisterMethod("SerialConnection", "WriteAsync", [Param("data", TypeSymbol.String), Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, isStatic: false, description: "Writes text asynchronously with cancellation using the connection encoding.");
        r.RegisterMethod("SerialConnection", "WriteBytesAsync", [Param("data", TypeSymbol.MemoryBlock)], TypeSymbol.Task, isStatic: false, description: "Writes binary data asynchronously.");
        r.RegisterMethod("SerialConnection", "WriteBytesAsync", [Param("data", TypeSymbol.MemoryBlock), Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, isStatic: false, description: "Writes binary data asynchronously with cancellation.");
        // Flush is synchronous and acts on the output stream. DrainAsync instead waits on the
        // operating-system write buffer, which is the same buffer reported by BytesPendingWrite.
        r.RegisterMethod("SerialConnection", "Flush", [], TypeSymbol.Void, isStatic: false, description: "Flushes the underlying serial output stream.");
        r.RegisterMethod("SerialConnection", "DrainAsync", [], TypeSymbol.Task, isStatic: false, description: "Waits asynchronously until the operating-system write buffer is drained where supported.");
        r.RegisterMethod("SerialConnection", "DrainAsync", [Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, isStatic: false, description: "Waits asynchronously until the operating-system write buffer is drained with cancellation where supported.");
        // DiscardInput clears both the Telsaren buffer and the backend's pending input; DiscardOutput
        // only affects the backend, since writes are not buffered on the Telsaren side.
        r.RegisterMethod("SerialConnection", "DiscardInput", [], TypeSymbol.Void, isStatic: false, description: "Clears the Telsaren input buffer and asks the backend to discard pending input.");
        r.RegisterMethod("SerialConnection", "DiscardOutput", [], TypeSymbol.Void, isStatic: false, description: "Asks the backend to discard pending output.");
        // SetBreak and ClearBreak are a pair of Void methods. The break condition stays set until
        // ClearBreak is called.
        r.RegisterMethod("SerialConnection", "SetBreak", [], TypeSymbol.Void, isStatic: false, description: "Sets the serial break condition.");
        r.RegisterMethod("SerialConnection", "ClearBreak", [], TypeSymbol.Void, isStatic: false, description: "Clears the serial break condition.");

        // Events with no arguments are registered with an empty List<ParameterDescriptor>.
        // DataAvailable is described as coalesced and non-reentrant, so one notification may cover
        // several arrivals of data.
        r.RegisterEvent("SerialConnection", "DataAvailable", new List<ParameterDescriptor>(), description: "Fired when buffered data becomes available. Notifications are coalesced and are not reentrant.");
        // The ParameterDescriptor is built directly here so it can set IsArray = true. None of the
        // Param calls in this file pass an array flag. The handler receives every changed
        // SerialLineState in one array.
        r.RegisterEvent("SerialConnection", "LineStateChanged", [new ParameterDescriptor { Name = "changedLines", Type = TypeSymbol.SerialLineState, IsArray = true }], description: "Fired when one or more serial line states change.");
        // The Error event hands its handler a SerialException for failures the backend reports
        // asynchronously, outside any method call.
        r.RegisterEvent("SerialConnection", "Error", [Param("error", TypeSymbol.SerialException)], description: "Fired when the serial backend reports an asynchronous error.");
        // Closed is described as firing only for a connection that was open. This matches Close
        // being idempotent on an already closed connection.
        r.RegisterEvent("SerialConnection", "Closed", new List<ParameterDescriptor>(), description: "Fired when an open connection closes.");
    }
}
