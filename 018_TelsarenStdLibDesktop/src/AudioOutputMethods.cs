/*
 * Exposes an AudioOutput class and an AudioSampleFormat enum to scripts on the VM, backing each
 * script instance with an AudioOutputState that pairs a sample buffer with a playback device.
 * Write pushes interleaved frames into the buffer under the state's Gate, while Start, Stop, Clear
 * and Close drive the device and a 20 ms timer. The timer thread polls the buffer's underrun
 * counter and enqueues at most one pending VM callback, which raises the script's Underrun event.
 * Static tables map instances to states and VMs to device factories, and a locked set of live
 * states lets Shutdown close the outputs of one VM or of every VM.
 */
using System.Runtime.CompilerServices;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// User-space realtime audio playback: games own synthesis; the VM owns queue and device lifetime.
/// </summary>
internal static class AudioOutputMethods
{
    /// <summary>
    /// Format codes seen by scripts; Float32 samples take 4 bytes and Signed16 samples take 2 in
    /// every size and stride calculation below.
    /// </summary>
    internal const int Float32 = 0;
    internal const int Signed16 = 1;

    private static readonly ConditionalWeakTable<TelsarenInstance, AudioOutputState> States = new();
    private static readonly ConditionalWeakTable<Telsaren.VM.VM, DeviceFactory> Factories = new();
    /// <summary>
    /// Every state opened and not yet closed through the static Close, so Shutdown can find them;
    /// guarded by ActiveGate.
    /// </summary>
    private static readonly HashSet<AudioOutputState> ActiveStates = [];
    private static readonly object ActiveGate = new();

    private sealed class DeviceFactory
    {
        /// <summary>
        /// Default device factory; SetDeviceFactory replaces it for one VM only.
        /// </summary>
        internal Func<AudioOutputBuffer, int, int, IAudioOutputDevice> Create = (buffer, rate, period)
            => new MiniAudioOutputDevice(buffer, rate, period);
    }

    internal static void SetDeviceFactory(Telsaren.VM.VM vm,
        Func<AudioOutputBuffer, int, int, IAudioOutputDevice> factory)
    {
        Factories.GetOrCreateValue(vm).Create = factory;
    }

    internal static IAudioOutputDevice CreateDevice(Telsaren.VM.VM vm,
        AudioOutputBuffer buffer, int rate, int period)
    {
        return Factories.GetOrCreateValue(vm).Create(buffer, rate, period);
    }

    public static void Register(Telsaren.VM.VM vm)
    {
        var format = new TelsarenClass("AudioSampleFormat") { IsAbstract = true, IsEnum = true };
        format.AddDeclaredField("Float32", Value.Int(Float32));
        format.AddDeclaredField("Signed16", Value.Int(Signed16));
        vm.RegisterBuiltInClass(format);

        var audio = new TelsarenClass("AudioOutput");
        if (vm.TryGetGlobal("Object", out var obj)) audio.InheritFrom(obj.AsClass);
        audio.DeclareEvent("Underrun");
        vm.RegisterBuiltInClass(audio);

        // Arities exclude the receiver a[0]: 0 uses defaults, 3 supplies rate, channels and
        // format, and 4 adds the period in frames.
        foreach (int arity in new[] { 0, 3, 4 })
            vm.RegisterNativeMethod("AudioOutput", "Constructor", arity, (_, a) =>
            {
                var instance = (TelsarenInstance)a[0].AsObject;
                // Re-running the constructor on the same instance closes its previous device
                // before a new one replaces it.
                if (States.TryGetValue(instance, out var previous)) Close(previous);
                int rate = a.Length > 1 ? (int)a[1].AsInt : 48000, channels = a.Length > 2 ? (int)a[2].AsInt : 2, format = a.Length >= 4 ? (int)a[3].AsInt : Float32;
                int period = a.Length == 5 ? (int)a[4].AsInt : 512;
                // Bytes per period are multiplied with BigMul so large inputs cannot overflow; the
                // default 512 × 2 channels × 4 bytes is 4096, well under the 1 MiB limit.
                if (rate is < 8000 or > 192000 || channels < 1 || channels > 8 || period <= 0 ||
                    format is not (Float32 or Signed16) ||
                    Math.BigMul(period, Math.BigMul(channels, format == Float32 ? 4 : 2)) > 1_048_576L)
                    throw Invalid("requires a legal sample rate, channel count, sample format, and period.");
                // The third argument is rate / 10, e.g. 4800 frames at 48000 Hz.
                var buffer = new AudioOutputBuffer(channels, rate, rate / 10);
                var output = new AudioOutputState(vm, instance, buffer,
                    CreateDevice(vm, buffer, rate, period), rate, format);
                States.AddOrUpdate(instance, output);
                lock (ActiveGate) ActiveStates.Add(output);
                // If the script object is finalized without Close, its device is still released.
                vm.RegisterNativeFinalizer(instance, (_, finalized) =>
                {
                    if (States.TryGetValue(finalized, out var state)) Close(state);
                });
                return Value.NothingValue;
            });
        vm.RegisterNativeMethod("AudioOutput", "Close", 0, (_, a) => { Close(GetState(a[0])); return Value.NothingValue; });
        vm.RegisterNativeMethod("AudioOutput", "Start", 0, (_, a) => { GetState(a[0]).Start(); return Value.NothingValue; });
        vm.RegisterNativeMethod("AudioOutput", "Stop", 0, (_, a) => { GetState(a[0]).Stop(); return Value.NothingValue; });
        vm.RegisterNativeMethod("AudioOutput", "Clear", 0, (_, a) => { GetState(a[0]).Clear(); return Value.NothingValue; });
        foreach (int arity in new[] { 1, 3 })
            vm.RegisterNativeMethod("AudioOutput", "Write", arity, (_, a) =>
            {
                var state = GetState(a[0]);
                // Holding Gate keeps Close from disposing the buffer's device while frames are
                // being copied.
                lock (state.Gate)
                {
                    state.RequireOpen();
                    var input = a[1];
                    // An array is treated as one value per sample; anything else is read as a
                    // memory block in the output's sample format.
                    bool floats = input.Type == TelsarenType.Array;
                    var bytes = floats ? null : MemoryBlockMethods.GetBytes(input);
                    int inputSamples = floats ? input.AsArray.Count : bytes!.Length / (state.SampleFormat == Float32 ? 4 : 2);
                    int stride = state.Buffer.Channels * (state.SampleFormat == Float32 ? 4 : 2);
                    // Frames must be whole: for stereo Float32 the stride is 8 bytes, so a
                    // 100-byte block leaves 4 bytes over and is rejected.
                    if (floats ? inputSamples % state.Buffer.Channels != 0 : bytes!.Length % stride != 0)
                        throw Invalid("Write() requires complete interleaved frames.");
                    int frames = inputSamples / state.Buffer.Channels;
                    // offset may equal frames, and count is then limited to 0, so an empty tail
                    // write is legal.
                    int offset = a.Length == 2 ? 0 : RequireInteger(a[2], 0, frames, "offsetFrames");
                    int count = a.Length == 2 ? frames : RequireInteger(a[3], 0, frames - offset, "frameCount");
                    return Value.Int(floats
                        ? state.Buffer.Write(input.AsArray, offset, count)
                        : state.Buffer.Write(bytes!, state.SampleFormat, offset, count));
                }
            });
        vm.RegisterNativeProperty("AudioOutput", "SampleRate",
            (_, a) => Value.Int(GetState(a[0]).SampleRate));
        vm.RegisterNativeProperty("AudioOutput", "Channels",
            (_, a) => Value.Int(GetState(a[0]).Buffer.Channels));
        vm.RegisterNativeProperty("AudioOutput", "SampleFormat",
            (_, a) => Value.Int(GetState(a[0]).SampleFormat));
        vm.RegisterNativeProperty("AudioOutput", "CapacityFrames",
            (_, a) => Value.Int(GetState(a[0]).Buffer.CapacityFrames));
        vm.RegisterNativeProperty("AudioOutput", "BufferedFrames",
            (_, a) => Value.Int(GetState(a[0]).BufferedFrames));
        vm.RegisterNativeProperty("AudioOutput", "AvailableFrames",
            (_, a) => Value.Int(GetState(a[0]).AvailableFrames));
        vm.RegisterNativeProperty("AudioOutput", "UnderrunCount",
            (_, a) => Value.Int(GetState(a[0]).Buffer.UnderrunCount));
        vm.RegisterNativeProperty("AudioOutput", "IsOpen",
            (_, a) => Value.Bool(GetState(a[0]).IsOpen));
        vm.RegisterNativeProperty("AudioOutput", "IsPlaying",
            (_, a) => Value.Bool(GetState(a[0]).IsPlaying));
    }

    internal static void Shutdown(Telsaren.VM.VM? vm)
    {
        AudioOutputState[] states;
        // Copying the set first lets Close remove entries without modifying the set while it is
        // being enumerated.
        lock (ActiveGate) states = [.. ActiveStates];
        foreach (var state in states)
            if (vm is null || state.BelongsTo(vm)) Close(state);
    }

    private static void Close(AudioOutputState state)
    {
        // The state leaves ActiveStates even when its own Close throws.
        try { state.Close(); }
        finally { lock (ActiveGate) ActiveStates.Remove(state); }
    }

    internal static AudioOutputState GetState(Value receiver)
        => States.TryGetValue(receiver.AsObject, out var state)
            ? state
            : throw Invalid("has not been initialised.");

    /// <summary>
    /// Both bounds are inclusive, and non-integer values are rejected.
    /// </summary>
    private static int RequireInteger(Value value, int minimum, int maximum, string name)
    {
        if (value.IsInt && value.AsInt >= minimum && value.AsInt <= maximum) return (int)value.AsInt;
        throw Invalid($"{name} must be an Integer from {minimum} to {maximum}.");
    }

    internal static RuntimeError Invalid(string message)
        => new("AudioOutput " + message, Telsaren.Compiler.SourceLocation.None);
}

internal sealed class AudioOutputState
{
    /// <summary>
    /// Weak references keep a state from holding its VM or script instance alive.
    /// </summary>
    private readonly WeakReference<Telsaren.VM.VM> _vm;
    private readonly WeakReference<TelsarenInstance> _instance;
    private readonly IAudioOutputDevice _device;
    private readonly Action<Telsaren.VM.VM> _deliverUnderrun;
    private Timer? _timer;
    /// <summary>
    /// Set to 1 once by Interlocked.Exchange so that Close runs its teardown only once.
    /// </summary>
    private int _closed;
    /// <summary>
    /// 1 while an underrun callback is queued on the VM, so the timer never queues a second one.
    /// </summary>
    private int _eventPending;
    /// <summary>
    /// Underrun count already reported to the script; a poll only acts when the buffer's count
    /// differs.
    /// </summary>
    private long _deliveredUnderruns;

    internal object Gate { get; } = new();
    internal AudioOutputBuffer Buffer { get; }
    internal int SampleRate { get; }
    internal int SampleFormat { get; }
    internal bool IsOpen => Volatile.Read(ref _closed) == 0;
    internal bool IsPlaying
    {
        get { lock (Gate) return IsOpen && _device.IsPlaying; }
    }
    internal int BufferedFrames
    {
        get { lock (Gate) return Buffer.BufferedFrames; }
    }
    internal int AvailableFrames
    {
        get { lock (Gate) return Buffer.AvailableFrames; }
    }

    internal AudioOutputState(Telsaren.VM.VM vm, TelsarenInstance instance, AudioOutputBuffer buffer,
        IAudioOutputDevice device, int sampleRate, int sampleFormat)
    {
        _vm = new(vm);
        _instance = new(instance);
        Buffer = buffer;
        _device = device;
        SampleRate = sampleRate;
        SampleFormat = sampleFormat;
        _deliverUnderrun = vm =>
        {
            try
            {
                // Conditions are checked again on the VM side because the output may have stopped,
                // closed or lost its instance since the poll queued this callback.
                if (!IsOpen || !Buffer.Playing || !_instance.TryGetTarget(out var instance) ||
                    instance.IsFinalized || instance.RefCount == 0) return;
                Volatile.Write(ref _deliveredUnderruns, Buffer.UnderrunCount);
                ControlMethods.FireEvent(vm, instance, "AudioOutput", "Underrun");
            }
            finally { Volatile.Write(ref _eventPending, 0); }
        };
    }

    internal bool BelongsTo(Telsaren.VM.VM vm) => _vm.TryGetTarget(out var owner) && owner == vm;
    internal void RequireOpen() { if (!IsOpen) throw AudioOutputMethods.Invalid("is closed."); }

    internal void Start()
    {
        lock (Gate)
        {
            RequireOpen();
            if (_device.IsPlaying) return;
            // Playing is set before the device starts; if starting fails, both are rolled back and
            // the exception is rethrown.
            Buffer.Playing = true;
            try
            {
                _device.Start();
                // The timer is created once and then only rescheduled; it calls PollUnderruns
                // every 20 ms on a timer thread.
                _timer ??= new(_ => PollUnderruns());
                _timer.Change(dueTime: 20, period: 20);
            }
            catch { Buffer.Playing = false; _device.Stop(); throw; }
        }
    }

    internal void Stop()
    {
        lock (Gate)
        {
            RequireOpen();
            _device.Stop();
            Buffer.Playing = false;
            // The timer is suspended, not disposed, so Start can resume it.
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    internal void Clear()
    {
        lock (Gate)
        {
            RequireOpen();
            bool wasPlaying = _device.IsPlaying;
            // Stop and Start take Gate again, which Monitor allows on the thread already holding
            // it; playback resumes only if it was running before.
            Stop();
            Buffer.Clear();
            if (wasPlaying) Start();
        }
    }

    internal void Close()
    {
        lock (Gate)
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            Buffer.Playing = false; _timer?.Dispose(); _timer = null; _device.Dispose(); Buffer.Clear();
        }
    }

    internal void PollUnderruns()
    {
        // Runs on the timer thread without Gate, so only cheap reads happen here and
        // CompareExchange claims the pending flag before anything is queued.
        if (!IsOpen || !Buffer.Playing || Buffer.UnderrunCount == Volatile.Read(ref _deliveredUnderruns) ||
            !_vm.TryGetTarget(out var vm) || Interlocked.CompareExchange(ref _eventPending, 1, 0) != 0) return;
        vm.EnqueueCallback(_deliverUnderrun);
    }
}
