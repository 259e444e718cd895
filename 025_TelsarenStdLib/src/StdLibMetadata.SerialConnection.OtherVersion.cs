/*
 * Declares the compile-time surface of the SerialConnection built-in type by registering its
 * constructors, properties, methods and events in a BuiltInTypeRegistry. Every entry is keyed by
 * the type name string "SerialConnection", and overloads share a member name but differ in their
 * parameter lists. The Doc strings record the behaviour that scripts are promised, such as
 * defaults, value ranges and whether a setting may only change while the port is closed. Nothing
 * here runs serial I/O. It only tells the compiler what members exist and what types they use.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib
{
    public static partial class StdLibMetadata
    {
        /// <summary>
        /// Adds every SerialConnection member to r in one pass. Both the member names and their
        /// types must match what the runtime exposes, because the type name and member names are
        /// plain strings that the compiler checks nowhere else in this method.
        /// </summary>
        private static void RegisterSerialConnectionMembers(BuiltInTypeRegistry r)
        {
            // Both constructors register under the same name, "Constructor", and are told apart
            // only by their single parameter's type: SerialDevice here and String in the next
            // call. Each returns a SerialConnection.
            r.RegisterMethod("SerialConnection", "Constructor",
                new() { Param("device", TypeSymbol.SerialDevice) },
                TypeSymbol.SerialConnection,
                Doc: "Creates a serial connection for the specified device.");

            r.RegisterMethod("SerialConnection", "Constructor",
                new() { Param("portName", TypeSymbol.String) },
                TypeSymbol.SerialConnection,
                Doc: "Creates a serial connection for the specified port name.");

            // These configuration properties pass no IsReadonly argument, so they take whatever
            // default RegisterProperty applies. The "only while closed" rule appears only in the
            // Doc text, and nothing in this method enforces it.
            r.RegisterProperty("SerialConnection", "BaudRate", TypeSymbol.Integer, Doc: "The baud rate. Default is 9600. This can only be changed while closed.");
            r.RegisterProperty("SerialConnection", "DataBits", TypeSymbol.Integer, Doc: "The number of data bits, from 5 to 8. Default is 8. This can only be changed while closed.");
            r.RegisterProperty("SerialConnection", "Parity", TypeSymbol.SerialParity, Doc: "The parity setting. Default is SerialParity.None. This can only be changed while closed.");
            r.RegisterProperty("SerialConnection", "StopBits", TypeSymbol.SerialStopBits, Doc: "The stop-bit setting. Default is SerialStopBits.One. This can only be changed while closed.");
            r.RegisterProperty("SerialConnection", "FlowControl", TypeSymbol.SerialFlowControl, Doc: "The flow-control setting. Default is SerialFlowControl.None. This can only be changed while closed.");
            // Encoding governs every String-based read and write registered below, which includes
            // Read, ReadAll, the String async reads, Write, WriteLine and WriteAsync.
            r.RegisterProperty("SerialConnection", "Encoding", TypeSymbol.TextEncoding, Doc: "The text encoding used for String reads and writes. Default is TextEncoding.UTF8.");
            // NewLine is the delimiter shared by ReadLineAsync when it stops reading and by
            // WriteLine when it appends, so changing it affects both directions.
            r.RegisterProperty("SerialConnection", "NewLine", TypeSymbol.String, Doc: "The line delimiter used by ReadLineAsync and WriteLine. Default is EndOfLine.LF.");
            // Both timeouts use the Duration type. Duration.Infinite is the documented value for
            // waiting with no limit.
            r.RegisterProperty("SerialConnection", "ReadTimeout", TypeSymbol.Duration, Doc: "The async read timeout. Duration.Infinite means no timeout.");
            r.RegisterProperty("SerialConnection", "WriteTimeout", TypeSymbol.Duration, Doc: "The async write/drain timeout. Duration.Infinite means no timeout.");
            r.RegisterProperty("SerialConnection", "InputBufferSize", TypeSymbol.Integer, Doc: "The Telsaren input buffer size in bytes. Default is 65536. This can only be changed while closed.");
            // From here to RingIndicator, each status and input-line property is registered with
            // IsReadonly: true, so scripts can read it but cannot assign it.
            r.RegisterProperty("SerialConnection", "PortName", TypeSymbol.String, IsReadonly: true, Doc: "The operating-system port name used by this connection.");
            r.RegisterProperty("SerialConnection", "IsOpen", TypeSymbol.Boolean, IsReadonly: true, Doc: "True when the serial connection is open.");
            // BytesAvailable reports the same buffer that Read, ReadBytes, ReadAll and
            // ReadAllBytes consume from.
            r.RegisterProperty("SerialConnection", "BytesAvailable", TypeSymbol.Integer, IsReadonly: true, Doc: "The number of bytes currently buffered by Telsaren for reading.");
            r.RegisterProperty("SerialConnection", "BytesPendingWrite", TypeSymbol.Integer, IsReadonly: true, Doc: "The number of bytes still pending in the operating-system write buffer where reported.");
            r.RegisterProperty("SerialConnection", "ClearToSend", TypeSymbol.Boolean, IsReadonly: true, Doc: "The current Clear To Send line state.");
            r.RegisterProperty("SerialConnection", "DataSetReady", TypeSymbol.Boolean, IsReadonly: true, Doc: "The current Data Set Ready line state.");
            r.RegisterProperty("SerialConnection", "DataCarrierDetect", TypeSymbol.Boolean, IsReadonly: true, Doc: "The current Data Carrier Detect line state.");
            r.RegisterProperty("SerialConnection", "RingIndicator", TypeSymbol.Boolean, IsReadonly: true, Doc: "The current Ring Indicator line state where reported.");
            // RequestToSend and DataTerminalReady are the output lines, and they are the only line
            // states passed IsReadonly: false. This lets scripts drive them, while the four input
            // lines above stay read-only.
            r.RegisterProperty("SerialConnection", "RequestToSend", TypeSymbol.Boolean, IsReadonly: false, Doc: "The Request To Send output line state.");
            r.RegisterProperty("SerialConnection", "DataTerminalReady", TypeSymbol.Boolean, IsReadonly: false, Doc: "The Data Terminal Ready output line state.");

            // Open is synchronous and returns Void. The two OpenAsync overloads return Task, and
            // the second one adds a CancellationToken parameter.
            r.RegisterMethod("SerialConnection", "Open", new(), TypeSymbol.Void, Doc: "Opens the serial connection and starts the background read loop.");
            r.RegisterMethod("SerialConnection", "OpenAsync", new(), TypeSymbol.Task, Doc: "Opens the serial connection asynchronously.");
            r.RegisterMethod("SerialConnection", "OpenAsync",
                new() { Param("token", TypeSymbol.CancellationToken) },
                TypeSymbol.Task,
                Doc: "Opens the serial connection asynchronously with cancellation.");
            // The Doc promises that Close is idempotent, which means a second call on an already
            // closed connection should not fail.
            r.RegisterMethod("SerialConnection", "Close", new(), TypeSymbol.Void,
                Doc: "Closes the serial connection and releases its port. This is idempotent. Call when finished; the end of the app run provides fallback cleanup.");

            // Read and ReadBytes take the same byteCount parameter and differ only in their return
            // type, String or MemoryBlock. The word "up to" means the result may be shorter than
            // byteCount when fewer bytes are buffered.
            r.RegisterMethod("SerialConnection", "Read",
                new() { Param("byteCount", TypeSymbol.Integer) },
                TypeSymbol.String,
                Doc: "Consumes up to the requested number of currently buffered bytes and returns text.");

            r.RegisterMethod("SerialConnection", "ReadBytes",
                new() { Param("byteCount", TypeSymbol.Integer) },
                TypeSymbol.MemoryBlock,
                Doc: "Consumes up to the requested number of currently buffered bytes.");

            // These take no parameters and empty the whole current buffer, returning it either as
            // text or as a MemoryBlock.
            r.RegisterMethod("SerialConnection", "ReadAll", new(), TypeSymbol.String, Doc: "Consumes all currently buffered bytes and returns text.");
            r.RegisterMethod("SerialConnection", "ReadAllBytes", new(), TypeSymbol.MemoryBlock, Doc: "Consumes all currently buffered bytes.");

            // The four async read variants are registered through RegisterSerialReadTask with only
            // a name and a Doc string. Their parameter list and return type therefore come from
            // that helper rather than from these calls.
            RegisterSerialReadTask(r, "ReadAsync", "Reads up to byteCount bytes asynchronously after at least one byte is available. Returns a String.");
            RegisterSerialReadTask(r, "ReadExactAsync", "Reads exactly byteCount bytes asynchronously. Returns a String.");
            RegisterSerialReadTask(r, "ReadBytesAsync", "Reads up to byteCount bytes asynchronously after at least one byte is available. Returns a MemoryBlock.");
            RegisterSerialReadTask(r, "ReadExactBytesAsync", "Reads exactly byteCount bytes asynchronously. Returns a MemoryBlock.");

            // The return type is the plain TypeSymbol.Task, so the String result is stated only in
            // the Doc text. The second overload adds cancellation.
            r.RegisterMethod("SerialConnection", "ReadLineAsync", new(), TypeSymbol.Task, Doc: "Reads text up to NewLine asynchronously and excludes the delimiter. Returns a String.");
            r.RegisterMethod("SerialConnection", "ReadLineAsync", new() { Param("token", TypeSymbol.CancellationToken) }, TypeSymbol.Task, Doc: "Reads text up to NewLine asynchronously with cancellation and excludes the delimiter. Returns a String.");
            // ReadUntilAsync generalises ReadLineAsync to a caller-supplied delimiter. As with
            // NewLine, the delimiter is excluded from the returned text.
            r.RegisterMethod("SerialConnection", "ReadUntilAsync",
                new() { Param("delimiter", TypeSymbol.String) },
                TypeSymbol.Task,
                Doc: "Reads text up to the delimiter asynchronously and excludes the delimiter. Returns a String.");
            r.RegisterMethod("SerialConnection", "ReadUntilAsync",
                new() { Param("delimiter", TypeSymbol.String), Param("token", TypeSymbol.CancellationToken) },
                TypeSymbol.Task,
                Doc: "Reads text up to the delimiter asynchronously with cancellation and excludes the delimiter. Returns a String.");

            // Write and WriteLine are synchronous and return Void. WriteLine differs only in
            // appending the current NewLine value.
            r.RegisterMethod("SerialConnection", "Write",
                new() { Param("data", TypeSymbol.String) },
                TypeSymbol.Void,
                Doc: "Writes text using the connection encoding.");

            r.RegisterMethod("SerialConnection", "WriteLine",
                new() { Param("data", TypeSymbol.String) },
                TypeSymbol.Void,
                Doc: "Writes text followed by NewLine using the connection encoding.");

            // The parameter is a full Integer, but only 0 through 255 is documented as valid. For
            // example, 255 fits in a byte, while 256 or -1 falls outside the documented range.
            r.RegisterMethod("SerialConnection", "WriteByte",
                new() { Param("value", TypeSymbol.Integer) },
                TypeSymbol.Void,
                Doc: "Writes one byte. The value must be between 0 and 255.");

            r.RegisterMethod("SerialConnection", "WriteBytes",
                new() { Param("data", TypeSymbol.MemoryBlock) },
                TypeSymbol.Void,
                Doc: "Writes binary data.");

            // Each async write comes as a pair: one overload without a token and one with a
            // trailing CancellationToken. Both overloads return Task.
            r.RegisterMethod("SerialConnection", "WriteAsync",
                new() { Param("data", TypeSymbol.String) },
                TypeSymbol.Task,
                Doc: "Writes text asynchronously using the connection encoding.");
            r.RegisterMethod("SerialConnection", "WriteAsync",
                new() { Param("data", TypeSymbol.String), Param("token", TypeSymbol.CancellationToken) },
                TypeSymbol.Task,
                Doc: "Writes text asynchronously with cancellation using the connection encoding.");

            r.RegisterMethod("SerialConnection", "WriteBytesAsync",
                new() { Param("data", TypeSymbol.MemoryBlock) },
                TypeSymbol.Task,
                Doc: "Writes binary data asynchronously.");
            r.RegisterMethod("SerialConnection", "WriteBytesAsync",
                new() { Param("data", TypeSymbol.MemoryBlock), Param("token", TypeSymbol.CancellationToken) },
                TypeSymbol.Task,
                Doc: "Writes binary data asynchronously with cancellation.");

            // Flush is synchronous and acts on the output stream. DrainAsync instead waits on the
            // operating-system write buffer, and its Doc qualifies this with "where supported".
            r.RegisterMethod("SerialConnection", "Flush", new(), TypeSymbol.Void, Doc: "Flushes the underlying serial output stream.");
            r.RegisterMethod("SerialConnection", "DrainAsync", new(), TypeSymbol.Task,
                Doc: "Waits asynchronously until the operating-system write buffer is drained where supported.");
            r.RegisterMethod("SerialConnection", "DrainAsync",
                new() { Param("token", TypeSymbol.CancellationToken) },
                TypeSymbol.Task,
                Doc: "Waits asynchronously until the operating-system write buffer is drained with cancellation where supported.");
            // DiscardInput clears both the Telsaren buffer and the backend. DiscardOutput only asks
            // the backend.
            r.RegisterMethod("SerialConnection", "DiscardInput", new(), TypeSymbol.Void, Doc: "Clears the Telsaren input buffer and asks the backend to discard pending input.");
            r.RegisterMethod("SerialConnection", "DiscardOutput", new(), TypeSymbol.Void, Doc: "Asks the backend to discard pending output.");
            // SetBreak and ClearBreak form a pair. The break condition set by the first call stays
            // in place until the second call is made.
            r.RegisterMethod("SerialConnection", "SetBreak", new(), TypeSymbol.Void, Doc: "Sets the serial break condition.");
            r.RegisterMethod("SerialConnection", "ClearBreak", new(), TypeSymbol.Void, Doc: "Clears the serial break condition.");

            // DataAvailable carries no arguments, so handlers must query BytesAvailable or call a
            // read to learn how much data arrived.
            r.RegisterEvent("SerialConnection", "DataAvailable", new(), Doc: "Fired when buffered data becomes available. Notifications are coalesced and are not reentrant.");
            // This parameter is built with an object initializer instead of Param so that IsArray
            // can be set to true. That makes changedLines an array of SerialLineState values.
            r.RegisterEvent("SerialConnection", "LineStateChanged",
                new() { new() { Name = "changedLines", Type = TypeSymbol.SerialLineState, IsArray = true } },
                Doc: "Fired when one or more serial line states change.");
            // Error passes a single SerialException argument, which covers failures that the
            // backend reports outside any direct call.
            r.RegisterEvent("SerialConnection", "Error",
                new() { Param("error", TypeSymbol.SerialException) },
                Doc: "Fired when the serial backend reports an asynchronous error.");
            // Per its Doc, Closed fires only for a connection that was open. The event has no
            // parameters.
            r.RegisterEvent("SerialConnection", "Closed", new(), Doc: "Fired when an open connection closes.");
        }
    }
}
