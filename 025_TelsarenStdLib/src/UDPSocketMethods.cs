/*
 * Exposes a UDP socket type and a Datagram type to Telsaren scripts through native methods and
 * properties. Both constructors first pair the script instance with a UDPSocketState through
 * Attach, and the other natives find that state through GetState. The UdpClient is created either
 * by binding a port on the IPv6 any-address or, unbound, by EnsureClient when sending, receiving
 * or joining a group. Sends and receives capture the current client and run through
 * SocketOperation.Start with the instance's timeout. Received datagrams become Datagram instances
 * whose hidden fields the Datagram properties read back.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>UDP socket method registration.</summary>
internal static partial class UDPSocketMethods
{
    /// <summary>
    /// Keys are weak, so a state entry does not keep its script instance alive and can be collected
    /// with it.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, UDPSocketState> StateTable = new();

    /// <summary>
    /// Client is null until a bind or lazy creation and again after closing; IsBound is true only
    /// after a successful bind.
    /// </summary>
    private sealed class UDPSocketState
    {
        public UDPSocketState(NativeResourceScope scope)
        {
            Scope = scope;
            Gate = new object();
        }

        public NativeResourceScope Scope { get; }
        public UdpClient? Client;
        public bool IsBound;
        /// <summary>
        /// Taken by Bind and CloseSocket so that replacing and disposing the client do not
        /// interleave.
        /// </summary>
        public object Gate { get; }
    }

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry vm)
    {
        // A repeated constructor call on the same instance goes through Attach, which closes the
        // previous socket first.
        vm.RegisterNativeMethod("UDPSocket", "Constructor", 0, (execution, args) =>
        {
            Attach(args[0].AsObject, new UDPSocketState(NativeResourceScope.For(execution)));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("UDPSocket", "Constructor", 1, (execution, args) =>
        {
            // The state is attached before the port is checked, so a rejected port leaves the
            // instance with a state that has no client.
            Attach(args[0].AsObject, new UDPSocketState(NativeResourceScope.For(execution)));
            var state = GetState(args);
            // Integers beyond the int range are clamped, so 2^40 becomes int.MaxValue and fails
            // the range check; port 0 is accepted.
            var port = GetIntArgument(args, 1, "port");
            var bindAddress = IPAddress.IPv6Any;
            if (port < 0 || port > ushort.MaxValue) throw new InvalidOperationException("UDPSocket port is out of range");
            state.Client = new UdpClient(new IPEndPoint(bindAddress, port));
            state.IsBound = true;
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("UDPSocket", "IsBound", (_, args) => Value.Bool(GetState(args).IsBound));
        vm.RegisterNativeMethod("UDPSocket", "Bind", 1, (_, args) =>
        {
            var state = GetState(args);
            var port = GetIntArgument(args, 1, "port");
            if (port < 0 || port > ushort.MaxValue) throw new InvalidOperationException("UDPSocket port is out of range");
            // The previous client is disposed before the replacement is created, and IsBound is
            // cleared in between, so it reads false if creating the new client throws.
            lock (state.Gate)
            {
                if (state.Client is { } oldClient) oldClient.Dispose();
                state.IsBound = false;
                state.Client = new UdpClient(new IPEndPoint(IPAddress.IPv6Any, port));
                state.IsBound = true;
            }
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("UDPSocket", "Close", 0, (_, args) =>
        {
            CloseSocket(GetState(args));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("UDPSocket", "SendAsync", 3, (caller, args) =>
        {
            var state = GetState(args);
            var data = GetStrArgument(args, 1, "data");
            var address = GetStrArgument(args, 2, "address");
            var timeout = GetIntArgument(args, 3, "timeout");
            _ = timeout;
            // The address is only validated here; the original string is what the send receives.
            if (!IPAddress.TryParse(address, out _)) throw new InvalidOperationException($"Invalid IP address: {address}");
            EnsureClient(state);
            var bytes = Encoding.UTF8.GetBytes(data);
            // The client and payload are captured now, so a later Close or Bind that replaces
            // state.Client does not change which client this send uses.
            var client = state.Client!;
            // The destination port comes from the instance's Port field rather than an argument,
            // and it is 0 when that field is absent.
            var port = GetIntField(args[0].AsObject, "Port", 0);
            var deadline = GetTimeout(args[0].AsObject);
            var owner = args[0];
            return SocketOperation.Start(caller, owner, deadline, async token =>
            {
                await client.SendAsync(bytes.AsMemory(), address, port, token).ConfigureAwait(false);
            });
        });
        vm.RegisterNativeMethod("UDPSocket", "ReceiveAsync", 0, (caller, args) =>
        {
            var state = GetState(args);
            // Without a prior bind, this creates an unbound client.
            EnsureClient(state);
            var timeout = GetTimeout(args[0].AsObject);
            var client = state.Client!;
            // The second callback turns the result into a Datagram: the payload is decoded as
            // UTF-8, and the sender's address and port are copied.
            return SocketOperation.Start(
                caller,
                args[0],
                timeout,
                token =>
                {
                    return client.ReceiveAsync(token).AsTask();
                },
                static (owner, result) => CreateDatagramInstance(owner, Encoding.UTF8.GetString(result.Buffer), result.RemoteEndPoint.Address.ToString(), result.RemoteEndPoint.Port));
        });
        vm.RegisterNativeMethod("UDPSocket", "JoinMulticastGroup", 1, (_, args) =>
        {
            var state = GetState(args);
            var group = GetStrArgument(args, 1, "group");
            if (!IPAddress.TryParse(group, out var address)) throw new InvalidOperationException($"Invalid IP address: {group}");
            // Like sending, joining a group creates a client if none exists.
            EnsureClient(state);
            state.Client!.JoinMulticastGroup(address);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("UDPSocket", "LeaveMulticastGroup", 1, (_, args) =>
        {
            var state = GetState(args);
            var group = GetStrArgument(args, 1, "group");
            if (!IPAddress.TryParse(group, out var address)) throw new InvalidOperationException($"Invalid IP address: {group}");
            // Leaving a group with no client does nothing instead of raising an error.
            state.Client?.DropMulticastGroup(address);
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("Datagram", "Data", static (_, args) => args[0].AsObject.TryGetField("$data", out var value) ? value : Value.NothingValue);
        vm.RegisterNativeProperty("Datagram", "Address", static (_, args) => args[0].AsObject.TryGetField("$address", out var value) ? value : Value.NothingValue);
        // Reads 0 when the field is missing.
        vm.RegisterNativeProperty("Datagram", "Port", static (_, args) => args[0].AsObject.TryGetField("$port", out var value) ? Value.Int((int)value.AsInt) : Value.Int(0));
    }

    /// <summary>
    /// Replacing an existing state closes its socket first. The new state registers a close
    /// callback with the execution's resource scope, and if storing or tracking throws, the new
    /// state's socket is closed before the exception propagates.
    /// </summary>
    private static void Attach(TelsarenInstance instance, UDPSocketState state)
    {
        if (StateTable.TryGetValue(instance, out var existing)) CloseSocket(existing);
        try
        {
            StateTable.AddOrUpdate(instance, state);
            state.Scope.Track(instance, () => CloseSocket(state));
        }
        catch
        {
            CloseSocket(state);
            throw;
        }
    }

    private static void EnsureClient(UDPSocketState state)
    {
        var s = state;
        s.Client ??= new UdpClient();
    }

    private static int GetIntField(TelsarenInstance instance, string name, int defaultValue) => instance.TryGetField(name, out var value) ? (int)value.AsInt : defaultValue;

    /// <summary>
    /// Uses a fixed default duration when the instance has no Timeout field.
    /// </summary>
    private static TimeSpan GetTimeout(TelsarenInstance instance) =>
        ConvertTimeout(instance.TryGetField("Timeout", out var value)
            ? value
            : Value.Duration(300_000_000L));

    /// <summary>
    /// Infinite durations are allowed, and finite ones are capped at int.MaxValue milliseconds by
    /// DurationBackend.
    /// </summary>
    internal static TimeSpan ConvertTimeout(Value value) =>
        DurationBackend.ToTimerTimeSpan(
            value,
            "UDPSocket.Timeout",
            allowInfinite: true,
            maximumMilliseconds: int.MaxValue);

    /// <summary>
    /// Calling this twice is harmless: the second call finds Client null and only clears IsBound
    /// again.
    /// </summary>
    private static void CloseSocket(UDPSocketState state)
    {
        lock (state.Gate)
        {
            state.Client?.Dispose();
            state.Client = null;
            state.IsBound = false;
        }
    }

    /// <summary>
    /// The $-prefixed fields are what the Datagram property natives registered above read back.
    /// </summary>
    private static Value CreateDatagramInstance(ITelsarenExecution execution, string data, string address, int port)
    {
        var value = execution.CreateNativeInstance("Datagram");
        var instance = value.AsObject;
        instance.SetField("$data", Value.Str(data));
        instance.SetField("$address", Value.Str(address));
        instance.SetField("$port", Value.Int(port));
        return value;
    }

    /// <summary>
    /// Instances that no constructor has attached a state to raise a socket-closed error.
    /// </summary>
    private static UDPSocketState GetState(ReadOnlySpan<Value> args)
        => StateTable.TryGetValue(args[0].AsObject, out var state)
            ? state
            : throw TCPClientMethods.CreateSocketError("UDPSocket has not been constructed.", TCPClientMethods.SocketErrorCode.SocketClosed);

    /// <summary>
    /// Non-integral values raise a type mismatch, and integral ones are clamped into the int range
    /// instead of wrapping.
    /// </summary>
    private static int GetIntArgument(ReadOnlySpan<Value> args, int index, string name)
        => args[index].IsIntegral
            ? (int)Math.Clamp(args[index].AsIntegral, int.MinValue, int.MaxValue)
            : throw new RuntimeError($"UDPSocket {name} must be an Integer.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>
    /// Non-string values raise a type mismatch that names the argument.
    /// </summary>
    private static string GetStrArgument(ReadOnlySpan<Value> args, int index, string name)
        => args[index].IsString
            ? args[index].AsString
            : throw new RuntimeError($"UDPSocket {name} must be a String.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.TypeMismatch);
}
