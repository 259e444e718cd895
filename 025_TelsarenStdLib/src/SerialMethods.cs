/*
 * Connects script SerialDevice and SerialConnection objects to serial ports through
 * ISerialBackend. Devices come from DeviceEnumerator and carry their SerialDeviceInfo in a weak
 * table. Each connection's SerialConnectionState holds the port name, the open backend and an
 * input buffer. Open reads the script's fields into SerialConnectionOptions, opens a backend from
 * BackendFactory and starts PumpAsync, which copies incoming bytes into the buffer and calls
 * Signal. Synchronous reads take whatever is buffered, while async reads wait on the Arrived task
 * until enough bytes or a delimiter are present; Close detaches the backend and signals so that
 * waiting reads end.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The script SerialDevice and SerialConnection classes over ISerialBackend. The connection's
/// settings are the instance fields the VM declares (BaudRate, DataBits, Parity, StopBits,
/// FlowControl, NewLine, ReadTimeout, WriteTimeout, InputBufferSize); Open applies them. Once
/// open, a pump reads the port into the connection's input buffer, from which Read, ReadAll and
/// the async line reads take their bytes. Text is UTF-8.
/// </summary>
internal static class SerialMethods
{
    /// <summary>
    /// Called once per Open with the port name. Because it is settable, another backend can be
    /// supplied for every later Open.
    /// </summary>
    internal static Func<string, ISerialBackend> BackendFactory { get; set; } = portName => new SystemSerialBackend(portName);
    /// <summary>
    /// Asked afresh on every Devices, WithName and WithPort call; nothing is cached.
    /// </summary>
    internal static ISerialDeviceEnumerator DeviceEnumerator { get; set; } = new SystemSerialDeviceEnumerator();

    /// <summary>
    /// Only SerialDevice instances made by CreateDevice have an entry here, so only they answer
    /// property reads.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, SerialDeviceInfo> Devices = new();
    /// <summary>
    /// One state per constructed SerialConnection, dropped when the script object is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, SerialConnectionState> Connections = new();

    private sealed class SerialConnectionState(string portName)
    {
        public readonly string PortName = portName;
        /// <summary>
        /// Guards Input, Backend, Pump, InputLimit and the swapping of Arrived. The pump thread and
        /// script calls touch these fields concurrently.
        /// </summary>
        public readonly object Gate = new();
        public readonly List<byte> Input = [];
        public ISerialBackend? Backend;
        public CancellationTokenSource? Pump;
        /// <summary>
        /// The default until Open replaces it with the InputBufferSize field.
        /// </summary>
        public int InputLimit = 64 * 1024;
        /// <summary>
        /// The RequestToSend and DataTerminalReady flags are remembered while closed and passed
        /// into the options at the next Open.
        /// </summary>
        public bool RequestToSend;
        public bool DataTerminalReady;
        /// <summary>Completed and replaced whenever bytes arrive or the port closes.</summary>
        public TaskCompletionSource Arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public static void Register(VM.VM vm)
    {
        var registry = new VmNativeRegistry(vm);
        RegisterSerialDevice(registry);
        RegisterSerialConnection(registry);
    }

    internal static void RegisterSerialDevice(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeSharedMethod("SerialDevice", "Devices", 0, (execution, _) =>
            execution.CreateArray(DeviceEnumerator.GetDevices().Select(device => CreateDevice(execution, device)).ToArray()));
        vm.RegisterNativeSharedMethod("SerialDevice", "WithName", 1, (execution, args) =>
        {
            var name = args[0].AsString;
            return FindDevice(execution, device => string.Equals(device.Name, name, StringComparison.OrdinalIgnoreCase));
        });
        vm.RegisterNativeSharedMethod("SerialDevice", "WithPort", 1, (execution, args) =>
        {
            var portName = args[0].AsString;
            return FindDevice(execution, device => string.Equals(device.PortName, portName, StringComparison.OrdinalIgnoreCase));
        });
        DeviceProperty(vm, "Name", device => Value.Str(device.Name));
        DeviceProperty(vm, "PortName", device => Value.Str(device.PortName));
        DeviceProperty(vm, "Path", device => Value.Str(device.Path));
        DeviceProperty(vm, "Manufacturer", device => Value.Str(device.Manufacturer));
        DeviceProperty(vm, "VendorID", device => Value.Str(device.VendorID));
        DeviceProperty(vm, "ProductID", device => Value.Str(device.ProductID));
        DeviceProperty(vm, "SerialNumber", device => Value.Str(device.SerialNumber));
        DeviceProperty(vm, "Transport", device => Value.Int((int)device.Transport));
        DeviceProperty(vm, "IsUSB", device => Value.Bool(device.Transport == SerialTransportCode.USB));
        DeviceProperty(vm, "IsBluetooth", device => Value.Bool(device.Transport == SerialTransportCode.Bluetooth));
    }

    internal static void RegisterSerialConnection(IExecutionNativeRegistry vm)
    {
        // New SerialConnection(portName) or New SerialConnection(device).
        vm.RegisterNativeMethod("SerialConnection", "Constructor", 1, (_, args) =>
        {
            // args[0] is the new object and args[1] is the argument: either a port name or a
            // listed SerialDevice, whose port name is used.
            var portName = args[1].IsString
                ? args[1].AsString
                : args[1].IsObject && Devices.TryGetValue(args[1].AsObject, out var device)
                    ? device.PortName
                    : throw Error("SerialConnection needs a port name or a SerialDevice.", SerialErrorCode.InvalidConfiguration);
            // AddOrUpdate, so constructing the same object again replaces its state.
            Connections.AddOrUpdate(args[0].AsObject, new SerialConnectionState(portName));
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("SerialConnection", "PortName", (_, args) => Value.Str(State(args).PortName));
        // IsOpen, BytesPendingWrite and the line states ask the backend directly, and read False
        // or 0 when there is no backend.
        vm.RegisterNativeProperty("SerialConnection", "IsOpen", (_, args) => Value.Bool(State(args).Backend?.IsOpen == true));
        vm.RegisterNativeProperty("SerialConnection", "BytesAvailable", (_, args) =>
        {
            var state = State(args);
            // Locked because the pump adds bytes concurrently.
            lock (state.Gate) return Value.Int(state.Input.Count);
        });
        vm.RegisterNativeProperty("SerialConnection", "BytesPendingWrite", (_, args) => Value.Int(State(args).Backend?.BytesPendingWrite ?? 0));
        vm.RegisterNativeProperty("SerialConnection", "ClearToSend", (_, args) => Value.Bool(State(args).Backend?.ClearToSend == true));
        vm.RegisterNativeProperty("SerialConnection", "DataSetReady", (_, args) => Value.Bool(State(args).Backend?.DataSetReady == true));
        vm.RegisterNativeProperty("SerialConnection", "DataCarrierDetect", (_, args) => Value.Bool(State(args).Backend?.DataCarrierDetect == true));
        vm.RegisterNativeProperty("SerialConnection", "RingIndicator", (_, args) => Value.Bool(State(args).Backend?.RingIndicator == true));
        vm.RegisterNativeProperty("SerialConnection", "RequestToSend", (_, args) => Value.Bool(State(args).RequestToSend));
        vm.RegisterNativePropertySetter("SerialConnection", "RequestToSend", (_, args) =>
        {
            var state = State(args);
            state.RequestToSend = args[1].AsBool;
            // The flag is always stored, and it is pushed to the port only while a backend is
            // open.
            if (state.Backend?.IsOpen == true) state.Backend.RequestToSend = state.RequestToSend;
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("SerialConnection", "DataTerminalReady", (_, args) => Value.Bool(State(args).DataTerminalReady));
        vm.RegisterNativePropertySetter("SerialConnection", "DataTerminalReady", (_, args) =>
        {
            var state = State(args);
            state.DataTerminalReady = args[1].AsBool;
            if (state.Backend?.IsOpen == true) state.Backend.DataTerminalReady = state.DataTerminalReady;
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("SerialConnection", "Open", 0, (_, args) =>
        {
            Open(args[0].AsObject, State(args));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("SerialConnection", "Close", 0, (_, args) =>
        {
            Close(State(args));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("SerialConnection", "Read", 1, (_, args) =>
            Value.Str(Encoding.UTF8.GetString(Take(OpenState(args), Count(args[1])))));
        vm.RegisterNativeMethod("SerialConnection", "ReadAll", 0, (_, args) =>
            Value.Str(Encoding.UTF8.GetString(Take(OpenState(args), int.MaxValue))));
        vm.RegisterNativeMethod("SerialConnection", "ReadBytes", 1, (execution, args) =>
            MemoryBlockMethods.CreateInstance(execution, Take(OpenState(args), Count(args[1])), false, false));
        vm.RegisterNativeMethod("SerialConnection", "ReadAllBytes", 0, (execution, args) =>
            MemoryBlockMethods.CreateInstance(execution, Take(OpenState(args), int.MaxValue), false, false));
        vm.RegisterNativeMethod("SerialConnection", "Write", 1, (_, args) =>
            Write(OpenState(args), Encoding.UTF8.GetBytes(args[1].AsString)));
        vm.RegisterNativeMethod("SerialConnection", "WriteLine", 1, (_, args) =>
            Write(OpenState(args), Encoding.UTF8.GetBytes(args[1].AsString + NewLine(args[0].AsObject))));
        vm.RegisterNativeMethod("SerialConnection", "WriteByte", 1, (_, args) =>
        {
            var value = args[1].AsIntegral;
            // Checked before the open check, so an out-of-range value fails even on a closed
            // connection.
            if (value is < 0 or > 255) throw Error($"WriteByte value {value} is not a byte.", SerialErrorCode.InvalidConfiguration);
            return Write(OpenState(args), [(byte)value]);
        });
        vm.RegisterNativeMethod("SerialConnection", "WriteBytes", 1, (_, args) =>
            Write(OpenState(args), MemoryBlockMethods.CopyBytes(args[1])));
        vm.RegisterNativeMethod("SerialConnection", "Flush", 0, (_, args) => Run(OpenState(args), backend => backend.Flush()));
        vm.RegisterNativeMethod("SerialConnection", "DiscardInput", 0, (_, args) =>
        {
            var state = OpenState(args);
            // The local buffer is cleared as well, because the pump has already moved received
            // bytes out of the port.
            lock (state.Gate) state.Input.Clear();
            return Run(state, backend => backend.DiscardInput());
        });
        vm.RegisterNativeMethod("SerialConnection", "DiscardOutput", 0, (_, args) => Run(OpenState(args), backend => backend.DiscardOutput()));
        vm.RegisterNativeMethod("SerialConnection", "SetBreak", 0, (_, args) => Run(OpenState(args), backend => backend.SetBreak(true)));
        vm.RegisterNativeMethod("SerialConnection", "ClearBreak", 0, (_, args) => Run(OpenState(args), backend => backend.SetBreak(false)));

        // The async reads finish when the delimiter has arrived; the delimiter is not returned.
        vm.RegisterNativeMethod("SerialConnection", "ReadLineAsync", 0, (execution, args) =>
            ReadUntil(execution, args[0], OpenState(args), NewLine(args[0].AsObject), Timeout(args[0].AsObject, "ReadTimeout"), default));
        vm.RegisterNativeMethod("SerialConnection", "ReadLineAsync", 1, (execution, args) =>
            ReadUntil(execution, args[0], OpenState(args), NewLine(args[0].AsObject), Timeout(args[0].AsObject, "ReadTimeout"), execution.GetCancellationToken(args[1])));
        vm.RegisterNativeMethod("SerialConnection", "ReadUntilAsync", 1, (execution, args) =>
            ReadUntil(execution, args[0], OpenState(args), args[1].AsString, Timeout(args[0].AsObject, "ReadTimeout"), default));
        vm.RegisterNativeMethod("SerialConnection", "ReadUntilAsync", 2, (execution, args) =>
            ReadUntil(execution, args[0], OpenState(args), args[1].AsString, Timeout(args[0].AsObject, "ReadTimeout"), execution.GetCancellationToken(args[2])));
        vm.RegisterNativeMethod("SerialConnection", "WriteAsync", 1, (execution, args) =>
            WriteAsync(execution, args[0], OpenState(args), Encoding.UTF8.GetBytes(args[1].AsString), default));
        vm.RegisterNativeMethod("SerialConnection", "WriteAsync", 2, (execution, args) =>
            WriteAsync(execution, args[0], OpenState(args), Encoding.UTF8.GetBytes(args[1].AsString), execution.GetCancellationToken(args[2])));
        vm.RegisterNativeMethod("SerialConnection", "WriteBytesAsync", 1, (execution, args) =>
            WriteAsync(execution, args[0], OpenState(args), MemoryBlockMethods.CopyBytes(args[1]), default));
        vm.RegisterNativeMethod("SerialConnection", "WriteBytesAsync", 2, (execution, args) =>
            WriteAsync(execution, args[0], OpenState(args), MemoryBlockMethods.CopyBytes(args[1]), execution.GetCancellationToken(args[2])));
        vm.RegisterNativeMethod("SerialConnection", "OpenAsync", 0, (execution, args) => OpenAsync(execution, args[0], State(args), default));
        vm.RegisterNativeMethod("SerialConnection", "OpenAsync", 1, (execution, args) =>
            OpenAsync(execution, args[0], State(args), execution.GetCancellationToken(args[1])));
        vm.RegisterNativeMethod("SerialConnection", "DrainAsync", 0, (execution, args) => DrainAsync(execution, args[0], OpenState(args), default));
        vm.RegisterNativeMethod("SerialConnection", "DrainAsync", 1, (execution, args) =>
            DrainAsync(execution, args[0], OpenState(args), execution.GetCancellationToken(args[1])));
        // The "up to" reads finish once a byte is buffered, the Exact reads once byteCount bytes are.
        foreach (var (name, exact, bytes) in new[]
        {
            ("ReadAsync", false, false), ("ReadExactAsync", true, false), ("ReadBytesAsync", false, true), ("ReadExactBytesAsync", true, true)
        })
        {
            vm.RegisterNativeMethod("SerialConnection", name, 1, (execution, args) =>
                ReadCount(execution, args[0], OpenState(args), Count(args[1]), exact, bytes, default));
            vm.RegisterNativeMethod("SerialConnection", name, 2, (execution, args) =>
                ReadCount(execution, args[0], OpenState(args), Count(args[1]), exact, bytes, execution.GetCancellationToken(args[2])));
        }
    }

    /// <summary>Opens as Open does; the Task completes once the port is open.</summary>
    private static Value OpenAsync(ITelsarenExecution execution, Value owner, SerialConnectionState state, CancellationToken cancellation)
        => SocketOperation.Start(execution, owner, System.Threading.Timeout.InfiniteTimeSpan, _ =>
        {
            cancellation.ThrowIfCancellationRequested();
            Open(owner.AsObject, state);
            return Task.CompletedTask;
        }, MapError);

    private static Value DrainAsync(ITelsarenExecution execution, Value owner, SerialConnectionState state, CancellationToken cancellation)
    {
        // The backend is captured at call time, so a later Close or Open does not redirect this
        // drain. OpenState has already checked that it is open.
        var backend = state.Backend!;
        return SocketOperation.Start(execution, owner, Timeout(owner.AsObject, "WriteTimeout"), async token =>
        {
            // Linking lets either the operation's own token or the script's cancellation end the
            // wait.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation);
            await backend.DrainAsync(linked.Token).ConfigureAwait(false);
        }, MapError);
    }

    private static Value ReadCount(
        ITelsarenExecution execution,
        Value owner,
        SerialConnectionState state,
        int count,
        bool exact,
        bool bytes,
        CancellationToken cancellation)
        => SocketOperation.Start(execution, owner, Timeout(owner.AsObject, "ReadTimeout"), async token =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation);
            while (true)
            {
                Task arrived;
                lock (state.Gate)
                {
                    // The threshold is count for exact reads and min(1, count) otherwise. A count
                    // of 0 therefore returns an empty result at once.
                    if (state.Input.Count >= (exact ? count : Math.Min(1, count)))
                        return Take(state, count);
                    // Buffered bytes are served even after Close, and only then does a closed
                    // connection raise NotOpen.
                    if (state.Backend is null) throw Error("The serial connection is not open.", SerialErrorCode.NotOpen);
                    // The task is captured under the same lock as the check. Bytes that arrive
                    // afterwards replace Arrived only after completing this task, so no wake-up is
                    // lost.
                    arrived = state.Arrived.Task;
                }

                await arrived.WaitAsync(linked.Token).ConfigureAwait(false);
            }
        }, (e, read) => bytes ? MemoryBlockMethods.CreateInstance(e, read, false, false) : Value.Str(Encoding.UTF8.GetString(read)), MapError);

    private static void Open(TelsarenInstance instance, SerialConnectionState state)
    {
        // A second Open on an open connection raises AlreadyOpen. A backend whose port has stopped
        // reporting IsOpen may be replaced.
        if (state.Backend?.IsOpen == true) throw Error("The serial connection is already open.", SerialErrorCode.AlreadyOpen);
        // A missing or non-integral field falls back to the defaults given here: 9600 baud, 8 data
        // bits, code 0 for parity, stop bits and flow control, and a 64 KiB buffer.
        var options = new SerialConnectionOptions(
            state.PortName,
            (int)IntField(instance, "BaudRate", 9600),
            (int)IntField(instance, "DataBits", 8),
            (SerialParityCode)IntField(instance, "Parity", 0),
            (SerialStopBitsCode)IntField(instance, "StopBits", 0),
            (SerialFlowControlCode)IntField(instance, "FlowControl", 0),
            Milliseconds(Timeout(instance, "ReadTimeout")),
            Milliseconds(Timeout(instance, "WriteTimeout")),
            (int)IntField(instance, "InputBufferSize", 64 * 1024),
            state.RequestToSend,
            state.DataTerminalReady);
        var backend = BackendFactory(state.PortName);
        try
        {
            backend.Open(options);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // A backend that failed to open is disposed and never stored. Exception types outside
            // the filter propagate unchanged.
            backend.Dispose();
            // FileNotFoundException passes the filter as an IOException and then maps to
            // PortNotFound. Any other IOException or InvalidOperationException maps to Unknown.
            throw Error(exception.Message, exception switch
            {
                UnauthorizedAccessException => SerialErrorCode.AccessDenied,
                FileNotFoundException => SerialErrorCode.PortNotFound,
                ArgumentException => SerialErrorCode.InvalidConfiguration,
                _ => SerialErrorCode.Unknown
            });
        }

        var pump = new CancellationTokenSource();
        lock (state.Gate)
        {
            state.Backend = backend;
            state.Pump = pump;
            // An InputBufferSize of zero or less becomes 1, so the buffer always keeps at least
            // the newest byte.
            state.InputLimit = Math.Max(1, options.InputBufferSize);
            // Bytes left over from an earlier session are dropped.
            state.Input.Clear();
        }

        // The pump starts only after the state is published, and its task is not awaited.
        _ = Task.Run(() => PumpAsync(state, backend, pump.Token));
    }

    /// <summary>Moves bytes from the port into the input buffer until the port closes.</summary>
    private static async Task PumpAsync(SerialConnectionState state, ISerialBackend backend, CancellationToken token)
    {
        var buffer = new byte[4096];
        try
        {
            while (!token.IsCancellationRequested)
            {
                // A result of zero or less ends the loop, as does cancellation through Close.
                var read = await backend.ReadAsync(buffer, token).ConfigureAwait(false);
                if (read <= 0) break;
                lock (state.Gate)
                {
                    state.Input.AddRange(buffer.AsSpan(0, read));
                    // Past the limit the oldest bytes give way to the newest.
                    if (state.Input.Count > state.InputLimit)
                        state.Input.RemoveRange(0, state.Input.Count - state.InputLimit);
                }

                // Signalled outside the lock, after the bytes are visible, so woken readers find
                // them.
                Signal(state);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
        finally
        {
            // The listed exceptions are swallowed so that the unawaited task ends quietly. The
            // final Signal wakes readers so they re-check the state.
            Signal(state);
        }
    }

    private static void Signal(SerialConnectionState state)
    {
        TaskCompletionSource arrived;
        lock (state.Gate)
        {
            arrived = state.Arrived;
            // Every waiter that captured the old task wakes exactly once; later waiters get the
            // new task.
            state.Arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        arrived.TrySetResult();
    }

    private static void Close(SerialConnectionState state)
    {
        ISerialBackend? backend;
        CancellationTokenSource? pump;
        lock (state.Gate)
        {
            backend = state.Backend;
            pump = state.Pump;
            state.Backend = null;
            // The backend and pump are detached under the lock first, so reads that start
            // concurrently see a closed connection.
            state.Pump = null;
        }

        // The pump is cancelled before the port closes, and the final Signal lets pending reads
        // fail with NotOpen. Closing a connection that is already closed only signals.
        pump?.Cancel();
        backend?.Close();
        backend?.Dispose();
        pump?.Dispose();
        Signal(state);
    }

    private static byte[] Take(SerialConnectionState state, int count)
    {
        lock (state.Gate)
        {
            // A count larger than the buffer takes everything; int.MaxValue is how ReadAll asks
            // for all of it.
            var taken = state.Input.GetRange(0, Math.Min(count, state.Input.Count)).ToArray();
            state.Input.RemoveRange(0, taken.Length);
            return taken;
        }
    }

    private static Value ReadUntil(
        ITelsarenExecution execution,
        Value owner,
        SerialConnectionState state,
        string delimiter,
        TimeSpan timeout,
        CancellationToken cancellation)
    {
        var pattern = Encoding.UTF8.GetBytes(delimiter);
        return SocketOperation.Start(execution, owner, timeout, async token =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation);
            while (true)
            {
                Task arrived;
                lock (state.Gate)
                {
                    // An empty delimiter never matches, so such a read ends only by timeout,
                    // cancellation or close.
                    var found = pattern.Length == 0 ? -1 : CollectionsMarshal.AsSpan(state.Input).IndexOf(pattern);
                    if (found >= 0)
                    {
                        var text = Encoding.UTF8.GetString(CollectionsMarshal.AsSpan(state.Input)[..found]);
                        // The delimiter is consumed but not returned. With "OK\r\nX" buffered and
                        // "\r\n" as the delimiter, found is 2, the result is "OK" and "X" stays
                        // buffered.
                        state.Input.RemoveRange(0, found + pattern.Length);
                        return text;
                    }

                    if (state.Backend is null) throw Error("The serial connection is not open.", SerialErrorCode.NotOpen);
                    arrived = state.Arrived.Task;
                }

                await arrived.WaitAsync(linked.Token).ConfigureAwait(false);
            }
        }, static (_, text) => Value.Str(text), MapError);
    }

    private static Value WriteAsync(ITelsarenExecution execution, Value owner, SerialConnectionState state, byte[] bytes, CancellationToken cancellation)
    {
        var backend = state.Backend!;
        return SocketOperation.Start(execution, owner, Timeout(owner.AsObject, "WriteTimeout"), async token =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation);
            await backend.WriteAsync(bytes, linked.Token).ConfigureAwait(false);
        }, MapError);
    }

    /// <summary>
    /// RuntimeErrors raised inside an operation, such as NotOpen, pass through. Timeouts and script
    /// cancellations both surface as OperationCanceledException and get the Timeout code, and
    /// anything else gets ReadFailed.
    /// </summary>
    private static RuntimeError MapError(Exception exception) => exception switch
    {
        RuntimeError error => error,
        OperationCanceledException => Error("The serial operation timed out or was cancelled.", SerialErrorCode.Timeout),
        TimeoutException => Error(exception.Message, SerialErrorCode.Timeout),
        _ => Error(exception.Message, SerialErrorCode.ReadFailed)
    };

    private static Value Write(SerialConnectionState state, byte[] bytes) => Run(state, backend => backend.Write(bytes));

    private static Value Run(SerialConnectionState state, Action<ISerialBackend> action)
    {
        try
        {
            // OpenState has run first, so Backend is set here. Flush, discard and break failures
            // get WriteFailed too, unless they are timeouts.
            action(state.Backend!);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or InvalidOperationException)
        {
            throw Error(exception.Message, exception is TimeoutException ? SerialErrorCode.Timeout : SerialErrorCode.WriteFailed);
        }

        return Value.NothingValue;
    }

    private static SerialConnectionState State(ReadOnlySpan<Value> args)
        => args[0].IsObject && Connections.TryGetValue(args[0].AsObject, out var state)
            ? state
            : throw Error("SerialConnection has not been constructed.", SerialErrorCode.NotOpen);

    /// <summary>
    /// Adds the open check to State; used by every member that needs the port.
    /// </summary>
    private static SerialConnectionState OpenState(ReadOnlySpan<Value> args)
    {
        var state = State(args);
        return state.Backend?.IsOpen == true ? state : throw Error("The serial connection is not open.", SerialErrorCode.NotOpen);
    }

    private static int Count(Value value)
    {
        var count = value.AsIntegral;
        // Negative counts are refused, and larger ones are clamped: 5000000000 becomes
        // int.MaxValue.
        return count < 0 ? throw Error("byteCount must not be negative.", SerialErrorCode.InvalidConfiguration) : (int)Math.Min(count, int.MaxValue);
    }

    private static long IntField(TelsarenInstance instance, string name, long fallback)
        => instance.TryGetField(name, out var value) && value.IsIntegral ? value.AsIntegral : fallback;

    private static string NewLine(TelsarenInstance instance)
        => instance.TryGetField("NewLine", out var value) && value.IsString && value.AsString.Length > 0 ? value.AsString : "\n";

    /// <summary>A Duration field; the largest Duration means no limit.</summary>
    private static TimeSpan Timeout(TelsarenInstance instance, string name)
        => instance.TryGetField(name, out var value) && value.IsDuration && value.AsDuration is > 0 and < long.MaxValue
            ? TimeSpan.FromTicks(value.AsDuration)
            : System.Threading.Timeout.InfiniteTimeSpan;

    private static int Milliseconds(TimeSpan timeout)
        => timeout == System.Threading.Timeout.InfiniteTimeSpan ? System.IO.Ports.SerialPort.InfiniteTimeout : (int)Math.Min(int.MaxValue, timeout.TotalMilliseconds);

    private static Value CreateDevice(ITelsarenExecution execution, SerialDeviceInfo device)
    {
        var instance = execution.CreateNativeInstance("SerialDevice");
        Devices.AddOrUpdate(instance.AsObject, device);
        return instance;
    }

    private static Value FindDevice(ITelsarenExecution execution, Func<SerialDeviceInfo, bool> match)
        => DeviceEnumerator.GetDevices().FirstOrDefault(match) is { } device ? CreateDevice(execution, device) : Value.NothingValue;

    private static void DeviceProperty(IExecutionNativeRegistry vm, string name, Func<SerialDeviceInfo, Value> read)
        => vm.RegisterNativeProperty("SerialDevice", name, (_, args) =>
            args[0].IsObject && Devices.TryGetValue(args[0].AsObject, out var device)
                ? read(device)
                : throw Error("SerialDevice was not listed by SerialDevice.Devices.", SerialErrorCode.Unknown));

    /// <summary>
    /// Every serial error carries its SerialErrorCode as the integer extra field Code.
    /// </summary>
    private static RuntimeError Error(string message, SerialErrorCode code)
        => new(message, SourceLocation.None, ErrorCategory.Serial)
        {
            ExtraFields = new Dictionary<string, Value> { ["Code"] = Value.Int((int)code) }
        };
}
