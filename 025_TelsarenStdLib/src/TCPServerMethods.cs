/*
 * Runs listening sockets for script TCPServer objects, one TcpListener per instance held in a weak
 * table. Start reads Port and MaxConnections from the instance, binds, writes the bound port back,
 * and hands a Stop callback to the execution's resource scope. AcceptAsync needs a prior Start and
 * passes the accept through SocketOperation, which turns each connection into a TCPClient. Stop
 * removes the table entry before closing the socket, which lets Start run again.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The script TCPServer: Start listens on Port (the VM's field; 0 picks a free port, which Port
/// then reads back) on all interfaces; AcceptAsync gives the next connection as a TCPClient.
/// </summary>
internal static class TCPServerMethods
{
    /// <summary>
    /// A weak table, so a listener entry disappears with its instance rather than keeping it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, TcpListener> Listeners = new();

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("TCPServer", "Constructor", 0, (_, _) => Value.NothingValue);
        registry.RegisterNativeProperty("TCPServer", "IsListening", (_, args) =>
            Value.Bool(Listeners.TryGetValue(args[0].AsObject, out var listener) && listener.Server.IsBound));
        registry.RegisterNativeMethod("TCPServer", "Start", 0, (execution, args) =>
        {
            var instance = args[0].AsObject;
            if (Listeners.TryGetValue(instance, out _))
                throw TCPClientMethods.CreateSocketError("TCPServer is already listening.", TCPClientMethods.SocketErrorCode.AlreadyConnected);
            // A missing or non-integral Port means 0, which lets the system choose the port.
            var port = instance.TryGetField("Port", out var value) && value.IsIntegral ? value.AsIntegral : 0;
            if (port is < 0 or > 65535)
                throw TCPClientMethods.CreateSocketError("TCPServer.Port must be between 0 and 65535.", TCPClientMethods.SocketErrorCode.InvalidAddress);
            // Backlog comes from a positive integral MaxConnections, capped at int.MaxValue;
            // anything else gives 100.
            var backlog = instance.TryGetField("MaxConnections", out var max) && max.IsIntegral && max.AsIntegral > 0 ? (int)Math.Min(max.AsIntegral, int.MaxValue) : 100;
            var listener = new TcpListener(IPAddress.IPv6Any, (int)port);
            // Binding to the IPv6 any address in dual mode also accepts IPv4 clients, which arrive
            // as IPv4-mapped addresses.
            listener.Server.DualMode = true;
            try
            {
                listener.Start(backlog);
            }
            catch (SocketException exception)
            {
                // Bind failures, such as a port already in use, surface as script socket errors
                // with a code mapped from the SocketException.
                throw TCPClientMethods.CreateSocketError(exception.Message, TCPClientMethods.MapToSocketError(exception));
            }

            // Stored only after a successful start, so a failed Start leaves no entry and can be
            // retried.
            Listeners.AddOrUpdate(instance, listener);
            // Example: Port 0 before Start may read back as a system-chosen port such as 51234
            // afterward.
            instance.SetField("Port", Value.Int(((IPEndPoint)listener.LocalEndpoint).Port));
            NativeResourceScope.For(execution).Track(instance, () => Stop(instance));
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("TCPServer", "Stop", 0, (_, args) =>
        {
            Stop(args[0].AsObject);
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("TCPServer", "AcceptAsync", 0, (execution, args) =>
        {
            if (!Listeners.TryGetValue(args[0].AsObject, out var listener))
                throw TCPClientMethods.CreateSocketError("TCPServer is not listening.", TCPClientMethods.SocketErrorCode.NotConnected);
            return SocketOperation.Start(
                execution,
                args[0],
                Timeout.InfiniteTimeSpan,
                token => listener.AcceptTcpClientAsync(token).AsTask(),
                TCPClientMethods.CreateFromAccepted,
                discard: client => client.Dispose());
        });
    }

    private static void Stop(TelsarenInstance instance)
    {
        // Does nothing when the instance is not listening, so repeated Stop calls are harmless.
        if (!Listeners.TryGetValue(instance, out var listener)) return;
        Listeners.Remove(instance);
        listener.Stop();
    }
}
