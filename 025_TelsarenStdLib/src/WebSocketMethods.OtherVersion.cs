/*
 * Backs the script WebSocket class with a .NET ClientWebSocket stored per script instance in a
 * weak table. ConnectAsync swaps in a new client under the state's lock. SendAsync, ReceiveAsync
 * and CloseAsync each check for an open client and capture it before starting their asynchronous
 * work. That work runs through the instance's NativeResourceScope, which is created by the
 * Constructor and receives the result converters, the Closed-event callbacks and the timeout.
 * Failures are turned into socket RuntimeErrors through MapWebSocketError.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static partial class WebSocketMethods
{
    /// <summary>
    /// A ConditionalWeakTable keeps the state alive exactly as long as its script instance and
    /// needs no explicit removal. Add throws if the same instance is constructed twice.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, WebSocketState> StateTable = new();

    private sealed class WebSocketState
    {
        public WebSocketState(NativeResourceScope scope)
        {
            Scope=scope;
        }
        public NativeResourceScope Scope { get; }
        /// <summary>
        /// The Gate serialises replacing and closing Client so that a connect and a failing earlier
        /// connect cannot dispose each other's socket by mistake.
        /// </summary>
        public object Gate { get; } = new();
        public ClientWebSocket? Client;
    }

    public static void Register(VM.VM vm)
    {
        Register(new VM.VmNativeRegistry(vm));
    }

    internal static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod("WebSocket", "Constructor", 0,
            (v, args) =>
            {
                var instance=args[0].AsObject;
                // The scope name includes the class name and instance id so that operations and
                // resources can be traced back to the instance that owns them.
                StateTable.Add(instance,new WebSocketState(v.ExecutionResources.CreateScope($"WebSocket {instance.ClassName} #{instance.Id}")));
                return Value.NothingValue;
            });

        vm.RegisterNativeProperty("WebSocket", "IsConnected",
            (v, args) =>
            {
                var state=GetState(args);
                // Reports true only when a client exists and is Open; a never-connected, closing
                // or failed socket reads false.
                return Value.Bool(state.Client?.State==System.Net.WebSockets.WebSocketState.Open);
            });

        vm.RegisterNativeProperty("WebSocket", "CloseCode",
            (v, args) =>
            {
                var state=GetState(args);
                // A missing client or a missing close status both read as 0.
                return Value.Int((long)(state.Client?.CloseStatus ?? 0));
            });

        vm.RegisterNativeProperty("WebSocket", "CloseReason",
            (v, args) =>
            {
                var state=GetState(args);
                return Value.Str(state.Client?.CloseStatusDescription ?? "");
            });

        vm.RegisterNativeMethod("WebSocket", "ConnectAsync", 1,
            (v, args) =>
            {
                if(!args[1].IsString) throw new RuntimeError("WebSocket.ConnectAsync requires a String URL.",SourceLocation.None,ErrorCategory.TypeMismatch);
                var url=args[1].AsString;
                var state=GetState(args);
                var client=new ClientWebSocket();
                // The timeout is read from the instance's Timeout field, or a fixed default
                // Duration when no such field exists, and then applies to the whole connection
                // operation.
                var timeout=GetTimeout(args[0].AsObject);

                lock(state.Gate)
                {
                    // Any earlier client is aborted and disposed before the new one is installed.
                    // Monitor locks are re-entrant, so CloseSocket can take the same Gate while it
                    // is held here.
                    CloseSocket(state);
                    state.Client=client;
                }

                return state.Scope.BeginOperation(
                    async token =>
                    {
                        try
                        {
                            // The Uri is built inside the try, so a malformed URL fails the
                            // returned operation instead of throwing synchronously.
                            await client.ConnectAsync(new Uri(url),token).ConfigureAwait(false);
                        }
                        catch
                        {
                            lock(state.Gate)
                            {
                                // The state is cleared only if it still holds this client, because
                                // a later ConnectAsync may already have installed a different one
                                // that must survive.
                                if(ReferenceEquals(state.Client,client)) CloseSocket(state);
                            }

                            client.Dispose();
                            throw;
                        }
                    },
                    error=>TCPClientMethods.CreateSocketError("WebSocket connection failed: "+error.Message,MapWebSocketError(error)),
                    "WebSocket connection",timeout);
            });

        vm.RegisterNativeMethod("WebSocket", "SendAsync", 1,
            (v, args) =>
            {
                if(!args[1].IsString) throw new RuntimeError("WebSocket.SendAsync requires a String message.",SourceLocation.None,ErrorCategory.TypeMismatch);
                var state=GetState(args);
                EnsureConnected(state);
                var client=state.Client!;
                var bytes=Encoding.UTF8.GetBytes(args[1].AsString);
                // The client is captured before the operation starts, so a reconnect during the
                // send does not redirect it. The whole string is sent as one final Text message in
                // UTF-8.
                return state.Scope.BeginOperation(token =>
                    client.SendAsync(bytes.AsMemory(),WebSocketMessageType.Text,true,token).AsTask(),
                    null,"WebSocket send");
            });

        vm.RegisterNativeMethod("WebSocket", "ReceiveAsync", 0,
            (v, args) =>
            {
                var instance=args[0].AsObject;var state=GetState(args);
                EnsureConnected(state);
                var client=state.Client!;
                return state.Scope.BeginOperation(
                    async token =>
                    {
                        // Reads take at most 4096 bytes each, so a 10,000-byte message needs at
                        // least three reads, appended to the stream until EndOfMessage.
                        var buffer=new byte[4096];
                        using var message=new MemoryStream();
                        ValueWebSocketReceiveResult result;

                        do
                        {
                            result=await client.ReceiveAsync(buffer.AsMemory(),token).ConfigureAwait(false);
                            if(result.MessageType==WebSocketMessageType.Close)
                            {
                                // A close frame ends the receive with an empty string and a true
                                // flag, dropping any fragments already buffered.
                                return ("",true);
                            }

                            message.Write(buffer,0,result.Count);
                        }
                        while(!result.EndOfMessage);

                        // GetBuffer avoids copying the stream's contents, but its array can be
                        // longer than the data, which is why the length comes from message.Length.
                        return (Encoding.UTF8.GetString(message.GetBuffer(),0,checked((int)message.Length)),false);
                    },(_,pair)=>Value.Str(pair.Item1),
                    (owner,_)=>FireClosedEvent(owner,instance),
                    pair=>pair.Item2);
            });

        vm.RegisterNativeMethod("WebSocket", "CloseAsync", 0,
            (v, args) =>
            {
                var instance=args[0].AsObject;var state=GetState(args);
                EnsureConnected(state);
                var client=state.Client!;
                return state.Scope.BeginOperation(
                    async token =>
                    {
                        // The close handshake always uses NormalClosure with the description
                        // "Closing", and the operation's script result is a default Value.
                        await client.CloseAsync(WebSocketCloseStatus.NormalClosure,"Closing",token)
                            .ConfigureAwait(false);
                        return true;
                    },(_,_)=>default(Value),
                    (owner,_)=>FireClosedEvent(owner,instance));
            });
    }

    private static void EnsureConnected(WebSocketState state)
    {
        if(state.Client?.State != System.Net.WebSockets.WebSocketState.Open)
        {
            throw TCPClientMethods.CreateSocketError(
                "WebSocket is not connected.",
                TCPClientMethods.SocketErrorCode.NotConnected);
        }
    }

    /// <summary>
    /// Aborting before disposing ends any pending send or receive immediately. Setting Client to
    /// null is what makes IsConnected and EnsureConnected report not connected afterwards.
    /// </summary>
    private static void CloseSocket(WebSocketState state)
    {
        lock(state.Gate)
        {
            state.Client?.Abort();
            state.Client?.Dispose();
            state.Client=null;
        }
    }

    /// <summary>
    /// Returns false when the field is absent as well as when it holds false.
    /// </summary>
    private static bool GetBoolField(TelsarenInstance instance, string name)
    {
        return instance.TryGetField(name,out var value) && value.AsBool;
    }

    private static TimeSpan GetTimeout(TelsarenInstance instance)
    {
        return ConvertTimeout(instance.TryGetField("Timeout",out var value)?value:Value.Duration(300000000L));
    }

    internal static TimeSpan ConvertTimeout(Value value)
    {
        // allowInfinite lets a script disable the timeout completely instead of passing a very
        // large duration.
        return DurationBackend.ToTimerTimeSpan(value,"WebSocket.Timeout",allowInfinite:true);
    }

    private static void FireClosedEvent(Telsaren.VM.ITelsarenExecution execution, TelsarenInstance instance)
    {
        ExecutionEvents.Raise(execution,Value.Obj(instance),"WebSocket","Closed");
    }

    private static RuntimeError MapError(Exception error)
    {
        var code=MapWebSocketError(error);
        return TCPClientMethods.CreateSocketError(error.Message,code);
    }

    /// <summary>
    /// The arms are tested in order: any OperationCanceledException, including a cancelled task,
    /// counts as a timeout, and only exceptions outside both types reach the general TCP mapping.
    /// </summary>
    private static TCPClientMethods.SocketErrorCode MapWebSocketError(Exception ex)
    {
        return ex switch
        {
            OperationCanceledException=>TCPClientMethods.SocketErrorCode.Timeout,
            WebSocketException=>TCPClientMethods.SocketErrorCode.WebSocketError,
            _=>TCPClientMethods.MapToSocketError(ex)
        };
    }
}
