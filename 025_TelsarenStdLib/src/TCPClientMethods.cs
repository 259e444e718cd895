/*
 * Registers the native members of the script-level TCPClient type and keeps each instance's
 * socket, stream wrapper and remote endpoint in a weak table keyed by that instance. The
 * constructor attaches empty state. ConnectAsync opens the socket, and optionally TLS, inside a
 * SocketOperation, then publishes the stream wrapper under the state's lock. Reads and writes
 * check that the client is connected, capture the current wrapper and hand the I/O to
 * SocketOperation.Start. Close clears the state and raises the Closed event. Already-accepted
 * sockets enter through CreateFromAccepted with their state filled at once, and failures become IO
 * RuntimeErrors with a numeric Code field.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static partial class TCPClientMethods
{
    /// <summary>
    /// Register TCPClient methods in the VM
    /// </summary>
    public static void Register(VM.VM vm)
    {
        // Wraps the VM in a registry adapter so both overloads share one registration body.
        Register((IExecutionNativeRegistry)new VmNativeRegistry(vm));
    }

    /// <summary>
    /// In every handler args[0] is the instance, and the declared arity counts only the arguments
    /// after it; ConnectAsync's arity of 2 covers args[1] and args[2].
    /// </summary>
    internal static void Register(IExecutionNativeRegistry vm)
    {
        // Constructor: TCPClient(. . .)
        vm.RegisterNativeMethod("TCPClient", "Constructor", 0, (execution, args) =>
        {
            // No arguments; the connection state is attached here and filled by Connect.
            StateTable.AddOrUpdate(args[0].AsObject, new TCPClientState(NativeResourceScope.For(execution)));
            // AddOrUpdate replaces any state already attached to this instance.
            return Value.NothingValue;
        });

        // IsConnected property (getter)
        vm.RegisterNativeProperty("TCPClient", "IsConnected", (execution, args) =>
        {
            var state = GetState(args);
            // For TLS connections Io is published before the handshake finishes, so this can
            // report true while the handshake is still running.
            var connected = state.Io != null && state.Client?.Connected == true;
            return Value.Bool(connected);
        });

        vm.RegisterNativeProperty("TCPClient", "RemoteAddress", (_, args) =>
        {
            // Holds the host string exactly as passed to ConnectAsync, which may be a name rather
            // than an IP, or the peer IP for accepted sockets; it is empty after Close.
            return Value.Str(GetState(args).RemoteAddress);
        });

        vm.RegisterNativeProperty("TCPClient", "RemotePort", (_, args) =>
        {
            return Value.Int(GetState(args).RemotePort);
        });

        vm.RegisterNativeProperty("TCPClient", "LocalAddress", (_, args) =>
        {
            // Reads the live socket's local endpoint and falls back to an empty string when there
            // is no socket or the endpoint is not an IP endpoint.
            if (GetState(args).Client?.Client?.LocalEndPoint is System.Net.IPEndPoint local)
                return Value.Str(local.Address.ToString());
            return Value.Str("");
        });

        vm.RegisterNativeProperty("TCPClient", "LocalPort", (_, args) =>
        {
            if (GetState(args).Client?.Client?.LocalEndPoint is System.Net.IPEndPoint local)
                return Value.Int(local.Port);
            return Value.Int(0);
        });

        vm.RegisterNativeProperty("TCPClient", "BytesAvailable", (_, args) =>
        {
            var state = GetState(args);
            // Adds bytes still queued in the socket to bytes the wrapper has already buffered but
            // not returned; for example 10 queued plus 5 buffered gives 15.
            return Value.Int((state.Client?.Available ?? 0) + (state.Io?.BufferedCount ?? 0));
        });

        // ConnectAsync(host, port)
        vm.RegisterNativeMethod("TCPClient", "ConnectAsync", 2, (execution, args) =>
        {
            var state = GetState(args);
            var host = GetString(args[1], "TCPClient.host");
            var port = ToPort(args[2], "TCPClient.port");
            // Only a live or in-progress connection is rejected; Close nulls both fields, so the
            // same instance can connect again.
            if (state.Client != null || state.Io != null)
            {
                throw CreateSocketError("TCPClient already connected.", SocketErrorCode.AlreadyConnected);
            }

            var instance = GetTargetInstance(args[0], "TCPClient");
            // Missing UseTLS or ValidateCertificate fields read as false, and a missing Timeout
            // defaults to 30 seconds.
            var useTls = GetBoolField(instance, "UseTLS");
            var validateCert = GetBoolField(instance, "ValidateCertificate");
            var timeout = GetTimeout(instance);

            if (state.Client != null)
            {
                throw CreateSocketError("TCPClient already connected.", SocketErrorCode.AlreadyConnected);
            }
            var client = new TcpClient();
            // The client is stored before any await so a concurrent Close can clear it; the
            // ReferenceEquals checks below detect that the attempt was superseded.
            state.Client = client;
            // The timeout covers the whole connect, including the TLS handshake; a cancellation
            // maps to the Timeout code, and the last argument turns any thrown exception into a
            // socket RuntimeError.
            return SocketOperation.Start(execution, args[0], timeout, async token =>
            {
                try
                {
                    var connect = client.ConnectAsync(host, port, token);
                    await connect.ConfigureAwait(false);
                    System.IO.Stream stream = client.GetStream();
                    TCPConnectionIo connection;
                    if (useTls)
                    {
                        // With validation off the callback accepts any certificate; otherwise it
                        // accepts one only when there are no policy errors.
                        var ssl = new System.Net.Security.SslStream(
                            stream,
                            false,
                            (_, _, _, errors) => !validateCert || errors == System.Net.Security.SslPolicyErrors.None);
                        stream = ssl;
                        connection = new TCPConnectionIo(stream);
                        // The wrapper is published before the handshake so that a Close issued
                        // during it finds and closes the TLS stream.
                        lock (state.Gate)
                        {
                            // If Close ran while connecting, the fresh stream is closed and the
                            // attempt fails instead of reattaching to a closed instance.
                            if (!ReferenceEquals(state.Client, client))
                            {
                                connection.Close();
                                throw new ObjectDisposedException(nameof(TcpClient));
                            }

                            state.Io = connection;
                        }

                        await ssl.AuthenticateAsClientAsync(
                            new System.Net.Security.SslClientAuthenticationOptions { TargetHost = host },
                            token).ConfigureAwait(false);
                    }
                    else
                    {
                        connection = new TCPConnectionIo(stream);
                    }

                    // This final publish sets the remote endpoint only on success; for TLS it
                    // stores the same wrapper again.
                    lock (state.Gate)
                    {
                        if (!ReferenceEquals(state.Client, client))
                        {
                            connection.Close();
                            throw new ObjectDisposedException(nameof(TcpClient));
                        }

                        state.Io = connection;
                        state.RemoteAddress = host;
                        state.RemotePort = port;
                    }
                }
                catch
                {
                    lock (state.Gate)
                    {
                        // Tears down shared state only if it still belongs to this attempt, so a
                        // failed stale attempt cannot wipe a newer connection.
                        if (ReferenceEquals(state.Client, client))
                        {
                            CloseConnection(state);
                        }
                    }
                    // The client is disposed on every failure path, and the rethrow lets the error
                    // mapper build the script error.
                    client.Dispose();
                    throw;
                }
            }, ex => CreateSocketError(
                MapSocketMessage(ex, host, port),
                MapToSocketError(ex)));
        });

        // WriteAsync(strOrBytes)
        vm.RegisterNativeMethod("TCPClient", "WriteAsync", 1, (execution, args) =>
        {
            var state = GetState(args);
            EnsureConnected(state);
            // The argument is always converted to a string and encoded as UTF-8.
            var payload = System.Text.Encoding.UTF8.GetBytes(ConvertToString(args[1]));
            var io = state.Io!;
            // Writes have no timeout, and the lambda captures this wrapper so a later Close that
            // clears state.Io does not change which stream it uses.
            return SocketOperation.Start(execution, args[0], Timeout.InfiniteTimeSpan, token => io.WriteAsync(payload, token));
        });

        // WriteLineAsync(str)
        vm.RegisterNativeMethod("TCPClient", "WriteLineAsync", 1, (execution, args) =>
        {
            var state = GetState(args);
            EnsureConnected(state);
            // Appends a single LF, not CRLF.
            var payload = System.Text.Encoding.UTF8.GetBytes(ConvertToString(args[1]) + "\n");
            var io = state.Io!;
            return SocketOperation.Start(execution, args[0], Timeout.InfiniteTimeSpan, token => io.WriteAsync(payload, token));
        });

        // WriteBytesAsync(bytes)
        vm.RegisterNativeMethod("TCPClient", "WriteBytesAsync", 1, (execution, args) =>
        {
            var state = GetState(args);
            EnsureConnected(state);
            // The bytes are taken from the argument before the operation starts.
            var payload = MemoryBlockMethods.CopyBytes(args[1]);
            var io = state.Io!;
            return SocketOperation.Start(execution, args[0], Timeout.InfiniteTimeSpan, token => io.WriteAsync(payload, token));
        });

        // ReadAsync(count)
        vm.RegisterNativeMethod("TCPClient", "ReadAsync", 1, (execution, args) =>
        {
            var state = GetState(args);
            EnsureConnected(state);
            var io = state.Io!;
            var byteCount = ReadCountAllowZero(args[1], "TCPClient.read length");
            return SocketOperation.Start(
                execution,
                args[0],
                Timeout.InfiniteTimeSpan,
                token => io.ReadCountAsync(byteCount, token),
                (_, bytes) =>
                {
                    // Convert bytes to string
                    return Value.Str(System.Text.Encoding.UTF8.GetString(bytes));
                });
        });

        // ReadBytesAsync(count)
        vm.RegisterNativeMethod("TCPClient", "ReadBytesAsync", 1, (execution, args) =>
        {
            var state = GetState(args);
            EnsureConnected(state);
            var io = state.Io!;
            var byteCount = ReadCountAllowZero(args[1], "TCPClient.read length");
            return SocketOperation.Start(
                execution,
                args[0],
                Timeout.InfiniteTimeSpan,
                token => io.ReadCountAsync(byteCount, token),
                (owner, bytes) => MemoryBlockMethods.CreateInstance(owner, bytes, false, true));
        });

        // ReadLineAsync()
        vm.RegisterNativeMethod("TCPClient", "ReadLineAsync", 0, (execution, args) =>
        {
            var state = GetState(args);
            EnsureConnected(state);
            var io = state.Io!;
            return SocketOperation.Start(
                execution,
                args[0],
                Timeout.InfiniteTimeSpan,
                io.ReadLineAsync,
                (_, text) => Value.Str(text));
        });

        // ReadUntilAsync(delimiter)
        vm.RegisterNativeMethod("TCPClient", "ReadUntilAsync", 1, (execution, args) =>
        {
            var state = GetState(args);
            EnsureConnected(state);
            var io = state.Io!;
            // Any value is accepted as the delimiter and converted to its string form.
            var delimiter = ConvertToString(args[1]);
            return SocketOperation.Start(
                execution,
                args[0],
                Timeout.InfiniteTimeSpan,
                token => io.ReadUntilAsync(delimiter, token),
                (_, text) => Value.Str(text));
        });

        // ReadAllAsync()
        vm.RegisterNativeMethod("TCPClient", "ReadAllAsync", 0, (execution, args) =>
        {
            var state = GetState(args);
            EnsureConnected(state);
            var io = state.Io!;
            return SocketOperation.Start(
                execution,
                args[0],
                Timeout.InfiniteTimeSpan,
                io.ReadAllAsync,
                (_, text) => Value.Str(text));
        });

        // Close()
        vm.RegisterNativeMethod("TCPClient", "Close", 0, (execution, args) =>
        {
            var state = GetState(args);
            // CloseConnection tolerates an already-closed state, so repeated calls do no harm.
            CloseConnection(state);
            // The Closed event is raised on every call, including when no connection was open.
            FireClosedEvent(execution, args[0].AsObject);
            return Value.NothingValue;
        });
    }

    /// <summary>
    /// Create a TCPClient instance from an accepted socket
    /// </summary>
    internal static Value CreateFromAccepted(VM.VM vm, TcpClient client)
    {
        // Uses the VM's native execution context.
        return CreateFromAccepted(vm.NativeExecution, client);
    }

    internal static Value CreateFromAccepted(ITelsarenExecution execution, TcpClient client)
    {
        try
        {
            var instance = execution.CreateNativeInstance("TCPClient");
            // Disables Nagle's algorithm so small writes are sent without coalescing delay.
            client.NoDelay = true;
            // A non-IP remote endpoint leaves the address empty and the port 0.
            var remoteEndPoint = client.Client.RemoteEndPoint as System.Net.IPEndPoint;
            var state = new TCPClientState(NativeResourceScope.For(execution))
            {
                Client = client,
                RemoteAddress = remoteEndPoint?.Address.ToString() ?? "",
                RemotePort = remoteEndPoint?.Port ?? 0,
                Io = new TCPConnectionIo(client.GetStream())
            };

            StateTable.AddOrUpdate(instance.AsObject, state);
            // Registers CloseConnection with the execution's resource scope for this instance.
            state.Scope.Track(instance.AsObject, () => CloseConnection(state));
            return instance;
        }
        catch
        {
            // No state owns the accepted socket if construction fails, so it is disposed here
            // before the rethrow.
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// ConditionalWeakTable does not keep instances alive, and each state becomes collectable
    /// together with its instance.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, TCPClientState> StateTable = new();

    /// <summary>
    /// Gate serializes the swaps of Client, Io and the remote endpoint made by connect and close;
    /// the property getters read these fields without taking it.
    /// </summary>
    internal sealed class TCPClientState
    {
        public TCPClientState(NativeResourceScope scope)
        {
            Scope = scope;
            Gate = new object();
            RemoteAddress = "";
        }

        public NativeResourceScope Scope { get; }
        public object Gate { get; }
        public TcpClient? Client;
        public TCPConnectionIo? Io;
        public string RemoteAddress;
        public int RemotePort;
    }

    private static void EnsureConnected(TCPClientState state)
    {
        // TcpClient.Connected reflects the outcome of the last socket operation, so a peer that
        // dropped silently may still pass this check until an I/O call fails.
        if (state.Client == null || !state.Client.Connected || state.Io == null)
        {
            throw CreateSocketError("TCPClient is not connected.", SocketErrorCode.NotConnected);
        }
    }

    private static void CloseConnection(TCPClientState state)
    {
        TCPConnectionIo? io;
        TcpClient? client;

        // Fields are swapped out under the lock and the blocking teardown runs outside it; a
        // second call sees nulls and does nothing.
        lock (state.Gate)
        {
            io = state.Io;
            client = state.Client;
            state.Io = null;
            state.Client = null;
            state.RemoteAddress = "";
            state.RemotePort = 0;
        }

        var socket = client?.Client;
        if (socket != null)
        {
            try
            {
                // Half-closes the sending side so the peer sees end of stream; exceptions are
                // ignored because the socket may already be dead.
                socket.Shutdown(System.Net.Sockets.SocketShutdown.Send);
            }
            catch
            {
            }
        }

        // The wrapper is closed before the client is disposed.
        io?.Close();
        client?.Dispose();
    }

    private static void FireClosedEvent(ITelsarenExecution execution, TelsarenInstance instance)
    {
        ExecutionEvents.Raise(execution, Value.Obj(instance), "TCPClient", "Closed", default);
    }

    private static bool GetBoolField(TelsarenInstance instance, string name)
    {
        // A missing field reads as false.
        return instance.TryGetField(name, out var value) && value.AsBool;
    }

    private static int GetIntField(TelsarenInstance instance, string name, int defaultValue = 0)
    {
        // A missing field yields defaultValue; a present one is cast to int.
        return instance.TryGetField(name, out var value) ? (int)value.AsInt : defaultValue;
    }

    private static TimeSpan GetTimeout(TelsarenInstance instance)
    {
        // The default is 30 × TicksPerSecond = 300,000,000 ticks, that is 30 seconds.
        Value timeout = instance.TryGetField("Timeout", out var value) ? value : Value.Duration(30 * TimeSpan.TicksPerSecond);
        return ConvertTimeout(timeout);
    }

    internal static TimeSpan ConvertTimeout(Value value) =>
        DurationBackend.ToTimerTimeSpan(value, "TCPClient.Timeout", minimumMilliseconds: 1);

    /// <summary>
    /// These numeric values reach scripts through the error's Code field, so changing them changes
    /// what scripts see.
    /// </summary>
    internal enum SocketErrorCode
    {
        ConnectionFailed = 0,
        ConnectionRefused = 1,
        ConnectionReset = 2,
        Timeout = 3,
        DNSResolutionFailed = 4,
        SSLError = 5,
        AddressInUse = 6,
        NotConnected = 7,
        AlreadyConnected = 8,
        SocketClosed = 9,
        InvalidAddress = 10,
        WebSocketError = 11
    }

    internal static RuntimeError CreateSocketError(string message, SocketErrorCode code)
    {
        // Socket errors carry no source location and are categorized as IO.
        return new RuntimeError(message, SourceLocation.None, ErrorCategory.IO)
        {
            ExtraFields = new Dictionary<string, Value>
            {
                ["Code"] = Value.Int((int)code)
            }
        };
    }

    /// <summary>
    /// An IOException that wraps a SocketException is unwrapped, so a reset during a read maps to
    /// ConnectionReset. Any cancellation, including the connect timeout, maps to Timeout, and
    /// unknown exceptions map to ConnectionFailed.
    /// </summary>
    internal static SocketErrorCode MapToSocketError(Exception ex)
    {
        return ex switch
        {
            SocketException sockEx => sockEx.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => SocketErrorCode.ConnectionRefused,
                SocketError.ConnectionReset => SocketErrorCode.ConnectionReset,
                SocketError.TimedOut => SocketErrorCode.Timeout,
                SocketError.HostNotFound => SocketErrorCode.DNSResolutionFailed,
                SocketError.AddressAlreadyInUse => SocketErrorCode.AddressInUse,
                SocketError.NotConnected => SocketErrorCode.NotConnected,
                SocketError.IsConnected => SocketErrorCode.AlreadyConnected,
                _ => SocketErrorCode.ConnectionFailed
            },
            System.Security.Authentication.AuthenticationException => SocketErrorCode.SSLError,
            OperationCanceledException => SocketErrorCode.Timeout,
            System.IO.IOException ioEx when ioEx.InnerException is SocketException sockEx2 => MapToSocketError(sockEx2),
            _ => SocketErrorCode.ConnectionFailed
        };
    }

    internal static string MapSocketMessage(Exception ex, string host, int port)
    {
        // Codes without their own message, such as NotConnected, use the generic text. For
        // example, HostNotFound for host "h" gives "DNS resolution failed: h" with no port.
        var code = MapToSocketError(ex);
        return code switch
        {
            SocketErrorCode.ConnectionRefused => $"Connection refused: {host}:{port}",
            SocketErrorCode.ConnectionReset => $"Connection reset: {host}:{port}",
            SocketErrorCode.Timeout => $"Connection timed out: {host}:{port}",
            SocketErrorCode.DNSResolutionFailed => $"DNS resolution failed: {host}",
            SocketErrorCode.SSLError => $"TLS/SSL error connecting to {host}:{port}: {ex.Message}",
            SocketErrorCode.AddressInUse => $"Address already in use: {host}:{port}",
            _ => $"Connection failed: {host}:{port}: {ex.Message}"
        };
    }
}
