/*
 * Registers compile-time metadata for three built-in types, UDPSocket, WebSocket and Datagram, on
 * the Compiler.BuiltInTypeRegistry passed in. Each helper only describes members: their names,
 * parameter lists, type symbols, flags and help text, with no networking code of its own. The
 * three methods share no state and touch only the registry they receive, so their order does not
 * matter. Datagram links the others, since UDPSocket.ReceiveAsync names it as its result even
 * though that method's registered return type is just Task.
 */
using System.Collections.Generic;
namespace Telsaren.StdLib {
    public static partial class StdLibMetadata {
        /// <summary>
        /// Registers the UDPSocket surface: two constructors, four properties and six methods. Both
        /// constructors use the name "Constructor" and differ only in parameter list, one empty and
        /// one taking an Integer port, so the registry has to keep both as overloads.
        /// </summary>
        private static void RegisterUDPSocketMembers(Compiler.BuiltInTypeRegistry r) {
            r.RegisterMethod("UDPSocket","Constructor",new List<Compiler.ParameterDescriptor>(),Compiler.TypeSymbol.UDPSocket,false,"Creates an unbound UDP socket.");
            r.RegisterMethod("UDPSocket","Constructor",new List<Compiler.ParameterDescriptor>{Param("port",Compiler.TypeSymbol.Integer,false,false)},Compiler.TypeSymbol.UDPSocket,false,"Creates a UDP socket bound to the specified port.");
            r.RegisterProperty("UDPSocket","Port",Compiler.TypeSymbol.Integer,false,false,"The port this socket is bound to.");
            r.RegisterProperty("UDPSocket","Timeout",Compiler.TypeSymbol.Duration,false,false,"Timeout for operations. Default is 30 seconds; Duration.Infinite disables it.");
            r.RegisterProperty("UDPSocket","BroadcastEnabled",Compiler.TypeSymbol.Boolean,false,false,"Whether broadcast sending is enabled. Default is False.");
            // IsBound is the only UDPSocket property registered with its first flag set to true;
            // Port, Timeout and BroadcastEnabled pass false for both flags.
            r.RegisterProperty("UDPSocket","IsBound",Compiler.TypeSymbol.Boolean,true,false,"True if the socket is bound to a port.");
            r.RegisterMethod("UDPSocket","Bind",new List<Compiler.ParameterDescriptor>{Param("port",Compiler.TypeSymbol.Integer,false,false)},Compiler.TypeSymbol.Void,false,"Binds the socket to the specified port.");
            // Repeat calls and fallback cleanup at finalisation or at the end of the app run exist
            // here only as help text; the runtime UDPSocket type must provide them.
            r.RegisterMethod("UDPSocket","Close",new List<Compiler.ParameterDescriptor>(),Compiler.TypeSymbol.Void,false,"Closes the socket and releases its port. Safe to call more than once. Call when finished; object finalisation and the end of the app run provide fallback cleanup.");
            r.RegisterMethod("UDPSocket","SendAsync",new List<Compiler.ParameterDescriptor>{Param("data",Compiler.TypeSymbol.String,false,false),Param("address",Compiler.TypeSymbol.String,false,false),Param("port",Compiler.TypeSymbol.Integer,false,false)},Compiler.TypeSymbol.Task,false,"Sends data to the specified address and port asynchronously.");
            // The return symbol is plain Task, so the Datagram result named in the description is
            // not part of the type symbol the compiler checks against.
            r.RegisterMethod("UDPSocket","ReceiveAsync",new List<Compiler.ParameterDescriptor>(),Compiler.TypeSymbol.Task,false,"Receives a datagram asynchronously. Returns a Datagram.");
            r.RegisterMethod("UDPSocket","JoinMulticastGroup",new List<Compiler.ParameterDescriptor>{Param("address",Compiler.TypeSymbol.String,false,false)},Compiler.TypeSymbol.Void,false,"Joins the specified multicast group.");
            r.RegisterMethod("UDPSocket","LeaveMulticastGroup",new List<Compiler.ParameterDescriptor>{Param("address",Compiler.TypeSymbol.String,false,false)},Compiler.TypeSymbol.Void,false,"Leaves the specified multicast group.");
        }
        /// <summary>
        /// Registers the WebSocket client: one parameterless constructor, five properties, six
        /// methods and one event. IsConnected, CloseCode and CloseReason set the first flag to
        /// true, while ValidateCertificate and Timeout pass false. ReceiveAsync, like its UDP
        /// counterpart, returns a bare Task whose String result appears only in the help text. The
        /// Closed event takes no parameters and passes null as its fourth argument.
        /// </summary>
        private static void RegisterWebSocketMembers(Compiler.BuiltInTypeRegistry r) { r.RegisterMethod("WebSocket", "Constructor", new List<Compiler.ParameterDescriptor>(), Compiler.TypeSymbol.WebSocket, false, "Creates a WebSocket client."); r.RegisterProperty("WebSocket", "ValidateCertificate", Compiler.TypeSymbol.Boolean, false, false, "Whether to validate server certificates. Default is True."); r.RegisterProperty("WebSocket", "Timeout", Compiler.TypeSymbol.Duration, false, false, "Timeout for operations. Default is 30 seconds; Duration.Infinite disables it."); r.RegisterProperty("WebSocket", "IsConnected", Compiler.TypeSymbol.Boolean, true, false, "True if the WebSocket connection is open."); r.RegisterProperty("WebSocket", "CloseCode", Compiler.TypeSymbol.Integer, true, false, "The close status code from the server."); r.RegisterProperty("WebSocket", "CloseReason", Compiler.TypeSymbol.String, true, false, "The close reason string from the server."); r.RegisterMethod("WebSocket", "ConnectAsync", new List<Compiler.ParameterDescriptor>{Param("url",Compiler.TypeSymbol.String,false,false)}, Compiler.TypeSymbol.Task, false, "Connects to the specified WebSocket URL asynchronously."); r.RegisterMethod("WebSocket", "SendAsync", new List<Compiler.ParameterDescriptor>{Param("message",Compiler.TypeSymbol.String,false,false)}, Compiler.TypeSymbol.Task, false, "Sends a text message asynchronously. Pending writes are bounded and sent in order."); r.RegisterMethod("WebSocket", "ReceiveAsync", new List<Compiler.ParameterDescriptor>(), Compiler.TypeSymbol.Task, false, "Receives the next text message asynchronously. Returns a String."); r.RegisterMethod("WebSocket", "CloseAsync", new List<Compiler.ParameterDescriptor>(), Compiler.TypeSymbol.Task, false, "Gracefully closes the WebSocket connection. Safe to call more than once. Object finalisation and the end of the app run abort remaining connections as fallback cleanup."); r.RegisterMethod("WebSocket", "Abort", new List<Compiler.ParameterDescriptor>(), Compiler.TypeSymbol.Void, false, "Immediately closes the connection and unblocks pending operations."); r.RegisterMethod("WebSocket", "SetRequestHeader", new List<Compiler.ParameterDescriptor>{Param("name",Compiler.TypeSymbol.String,false,false), Param("value",Compiler.TypeSymbol.String,false,false)}, Compiler.TypeSymbol.Void, false, "Sets a request header, such as Authorization, before connecting. An empty value removes the header."); r.RegisterEvent("WebSocket", "Closed", new List<Compiler.ParameterDescriptor>(), null, "Raised when the WebSocket connection is closed."); }
        /// <summary>
        /// Datagram gets three properties, each with the first flag true, and this method registers
        /// no constructor for it.
        /// </summary>
        private static void RegisterDatagramMembers(Compiler.BuiltInTypeRegistry r) { r.RegisterProperty("Datagram", "Data", Compiler.TypeSymbol.String, true, false, "The received data as a string."); r.RegisterProperty("Datagram", "Address", Compiler.TypeSymbol.String, true, false, "The sender's IP address."); r.RegisterProperty("Datagram", "Port", Compiler.TypeSymbol.Integer, true, false, "The sender's port number."); }
    }
}
