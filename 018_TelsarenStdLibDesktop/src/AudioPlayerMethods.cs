/*
 * Decodes a RIFF WAVE file into interleaved float samples and plays them through a PlayerState
 * kept for each script instance, which the registered AudioPlayer methods and properties look up
 * by their receiver. Play builds the buffer and device on first use, writes every sample from the
 * current frame onward in one Write, and starts a 20 ms timer. Its Poll treats an empty buffer as
 * the end: it requeues from frame zero when Loop is set, or pauses and raises PlaybackCompleted.
 * Position is the first frame queued plus the frames written, minus those still buffered. Clear,
 * which the finalizer also runs, drops the timer, device, buffer and samples, so the next Play
 * builds them afresh.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The desktop AudioPlayer: a loaded WAV file's samples are queued on an AudioOutputBuffer that the
/// audio output device (MiniAudioOutputDevice) drains in real time; the frames it has taken are the
/// player's position. A 20 ms poll notices the end, where the player loops or completes.
/// </summary>
internal static class AudioPlayerMethods
{
    private const string Type = "AudioPlayer";
    /// <summary>
    /// Keyed weakly by the script instance, so a state lasts only as long as its instance.
    /// Constructor fills the table, and Get throws for an instance that has no entry.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, PlayerState> States = new();

    private sealed class PlayerState(VM.VM vm, TelsarenInstance instance)
    {
        private AudioOutputBuffer? _buffer;
        private IAudioOutputDevice? _device;
        private Timer? _poll;
        /// <summary>
        /// The frame where the last Queue began writing. Together with _written and BufferedFrames
        /// it gives the frame the device has reached.
        /// </summary>
        private long _startFrame;
        /// <summary>
        /// The frame count the last Write returned.
        /// </summary>
        private int _written;

        internal float[] Samples = [];
        internal int Channels = 2, Rate = 44100;
        internal string Name = "";
        internal double Volume = 1, Pan;
        internal bool Loop, Playing;

        internal long Frames => Samples.Length / Channels;

        internal double Position
        {
            // Example: with a start of 44100, 88200 frames written and 22050 still buffered at
            // 44100 Hz, the position is (44100 + 88200 - 22050) / 44100 = 2.5 s. A rate of 0
            // yields 0 rather than a division.
            get { lock (this) return Rate == 0 ? 0 : (_startFrame + _written - (_buffer?.BufferedFrames ?? 0)) / (double)Rate; }
            set
            {
                lock (this)
                {
                    _buffer?.Clear();
                    _written = 0;
                    // A seek discards queued audio and clamps the target frame into 0..Frames, so
                    // -1 s gives 0 and a time past the end gives Frames. Because _written is now
                    // 0, Queue starts exactly at the new frame.
                    _startFrame = Math.Clamp((long)(value * Rate), 0, Frames);
                    if (Playing) Queue();
                }
            }
        }

        internal void Load(byte[] bytes, string name)
        {
            Clear();
            // Clear runs first, so a file that fails to decode leaves the player empty, and the
            // Load methods then report false.
            if (DecodeWave(bytes) is not var (samples, channels, rate)) return;
            lock (this) { Samples = samples; Channels = channels; Rate = rate; Name = name; }
        }

        internal void Play()
        {
            lock (this)
            {
                // With nothing loaded, the player raises PlaybackError and does not start.
                if (Samples.Length == 0) { ControlMethods.QueueEvent(vm, instance, "PlaybackError"); return; }
                if (Playing) return;
                if (_buffer is null)
                {
                    // The buffer takes the clip's channels and rate and is sized from its frame
                    // count, at least 1. A later Load goes through Clear, which nulls the buffer,
                    // so the next Play builds a buffer matching the new clip.
                    _buffer = new AudioOutputBuffer(Channels, Rate, (int)Math.Max(1, Frames));
                    _device = AudioOutputMethods.CreateDevice(vm, _buffer, Rate, 512);
                }
                // If the last run reached the end and nothing is left buffered, playback restarts
                // from frame 0. Otherwise Play resumes where Pause left off.
                if (_startFrame + _written >= Frames && _buffer.BufferedFrames == 0) { _startFrame = 0; _written = 0; }
                // A resumed pause still holds its buffered frames, so samples are written only
                // when the buffer is empty; writing again would queue them twice.
                if (_buffer.BufferedFrames == 0) Queue();
                Playing = _buffer.Playing = true;
                _device!.Start();
                // The timer is created once and lives until Clear. Pause only parks it with an
                // infinite period.
                _poll ??= new Timer(_ => Poll());
                _poll.Change(20, 20);
            }
            // The event is queued after the lock is released, as in Poll.
            ControlMethods.QueueEvent(vm, instance, "PlaybackStarted");
        }

        internal void Pause()
        {
            lock (this)
            {
                Playing = false;
                if (_buffer != null) _buffer.Playing = false;
                _device?.Stop();
                _poll?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        internal void Stop()
        {
            lock (this)
            {
                // Stop is Pause plus discarding the queued audio and rewinding. The nested calls
                // take the same lock again, which Monitor allows on the owning thread.
                Pause();
                _buffer?.Clear();
                _startFrame = 0;
                _written = 0;
            }
        }

        internal void Clear()
        {
            lock (this)
            {
                Stop();
                _poll?.Dispose();
                _device?.Dispose();
                (_poll, _device, _buffer) = (null, null, null);
                Samples = [];
                Name = "";
            }
        }

        /// <summary>Queues the samples from the position to the end.</summary>
        private void Queue()
        {
            // The start advances past what the previous Write placed, so after the buffer drains
            // the next Write continues from there. Seek and loop zero _written first to start at
            // an exact frame.
            _startFrame += _written;
            _written = _buffer!.Write(Samples, (int)_startFrame, (int)(Frames - _startFrame));
        }

        private void Poll()
        {
            lock (this)
            {
                // Poll acts only while playing and once the buffer has drained to zero frames. A
                // null buffer also returns here.
                if (!Playing || _buffer is not { BufferedFrames: 0 }) return;
                if (Loop)
                {
                    (_startFrame, _written) = (0, 0);
                    // A loop restarts from frame 0 and raises no event.
                    Queue();
                    return;
                }
                Pause();
            }
            // Pause has already stopped the timer, so each run-out raises PlaybackCompleted once.
            ControlMethods.QueueEvent(vm, instance, "PlaybackCompleted");
        }
    }

    internal static void Register(VM.VM vm)
    {
        var player = new TelsarenClass(Type);
        if (vm.TryGetGlobal("Object", out var baseClass)) player.InheritFrom(baseClass.AsClass);
        foreach (var name in new[] { "PlaybackStarted", "PlaybackCompleted", "PlaybackError" }) player.DeclareEvent(name);
        vm.RegisterBuiltInClass(player);
        vm.RegisterNativeMethod(Type, "Constructor", 0, (v, args) =>
        {
            // The method takes no arguments, so args[0] is the receiver instance.
            var state = new PlayerState(v, args[0].AsObject);
            States.AddOrUpdate(args[0].AsObject, state);
            // When the script object is finalised, Clear releases the timer and device.
            v.RegisterNativeFinalizer(args[0].AsObject, (_, _) => state.Clear());
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod(Type, "Load", 2, (_, args) =>
        {
            var state = Get(args[0]);
            // args[1] holds the bytes and args[2] the name. The result is false when the data did
            // not decode.
            state.Load(MemoryBlockMethods.GetBytes(args[1]), ControlMethods.RequireStringPropertyValue(args[2], Type, "Load"));
            return Value.Bool(state.Samples.Length > 0);
        });
        vm.RegisterNativeMethod(Type, "LoadResource", 1, (v, args) =>
        {
            var state = Get(args[0]);
            var name = ControlMethods.RequireStringPropertyValue(args[1], Type, "LoadResource");
            // Resources resolve under Resources/Files inside the VM's resource root, or inside the
            // current directory when the VM has none.
            var root = Path.GetFullPath(Path.Combine(v.ResourceRootDirectory ?? Environment.CurrentDirectory, "Resources", "Files"));
            var path = Path.GetFullPath(Path.Combine(root, name));
            byte[] bytes = [];
            // After normalisation, the path must still lie inside that folder, so a name climbing
            // out with ".." reads nothing. Read errors also leave the bytes empty, and Load then
            // clears the player and the call returns false.
            try { if (path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) bytes = File.ReadAllBytes(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            state.Load(bytes, name);
            return Value.Bool(state.Samples.Length > 0);
        });
        foreach (var (name, action) in new (string, Action<PlayerState>)[] { ("Play", s => s.Play()), ("Pause", s => s.Pause()), ("Stop", s => s.Stop()), ("Clear", s => s.Clear()) })
            vm.RegisterNativeMethod(Type, name, 0, (_, args) => { action(Get(args[0])); return Value.NothingValue; });
        vm.RegisterNativeProperty(Type, "ResourceName", (_, args) => Value.Str(Get(args[0]).Name));
        // Duration in seconds is Frames / Rate; for example, 88200 frames at 44100 Hz give 2.0.
        vm.RegisterNativeProperty(Type, "Duration", (_, args) => Get(args[0]) is var s && s.Rate > 0 ? Value.Dbl(s.Frames / (double)s.Rate) : Value.Dbl(0));
        vm.RegisterNativeProperty(Type, "IsPlaying", (_, args) => Value.Bool(Get(args[0]).Playing));
        Setting(vm, "Position", s => Value.Dbl(s.Position), (s, v) => s.Position = ControlMethods.RequireFloatPropertyValue(v, Type, "Position"));
        // Volume is clamped to 0..1 and Pan to -1..1 before being stored.
        Setting(vm, "Volume", s => Value.Dbl(s.Volume), (s, v) => s.Volume = Math.Clamp(ControlMethods.RequireFloatPropertyValue(v, Type, "Volume"), 0, 1));
        Setting(vm, "Pan", s => Value.Dbl(s.Pan), (s, v) => s.Pan = Math.Clamp(ControlMethods.RequireFloatPropertyValue(v, Type, "Pan"), -1, 1));
        Setting(vm, "Loop", s => Value.Bool(s.Loop), (s, v) => s.Loop = ControlMethods.RequireBoolPropertyValue(v, Type, "Loop"));
    }

    private static void Setting(VM.VM vm, string name, Func<PlayerState, Value> get, Action<PlayerState, Value> set)
    {
        vm.RegisterNativeProperty(Type, name, (_, args) => get(Get(args[0])));
        // The setter hands the assigned value back as its result.
        vm.RegisterNativePropertySetter(Type, name, (_, args) => { set(Get(args[0]), args[1]); return args[1]; });
    }

    /// <summary>
    /// Throws when the Constructor never ran for this instance.
    /// </summary>
    private static PlayerState Get(Value receiver) => States.TryGetValue(receiver.AsObject, out var state)
        ? state : throw new RuntimeError("The AudioPlayer has not been initialised.", Telsaren.Compiler.SourceLocation.None);

    /// <summary>
    /// The interleaved samples of a RIFF WAVE file in PCM (8, 16, 24 or 32 bits) or 32-bit float,
    /// with its channel count and sample rate; null for any other file.
    /// </summary>
    internal static (float[] Samples, int Channels, int Rate)? DecodeWave(byte[] data)
    {
        // The 12-byte header is "RIFF", a size, then "WAVE". Chunks begin at byte 12.
        if (data.Length < 12 || !data.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !data.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return null;
        int format = 0, channels = 0, rate = 0, bits = 0;
        for (var offset = 12; offset + 8 <= data.Length;)
        {
            // Each chunk is a 4-byte id and a 4-byte little-endian size, followed by its body. A
            // size that reads as negative rejects the file.
            var size = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset + 4));
            if (size < 0) return null;
            // The body is cut to the bytes actually present, so a truncated data chunk still
            // decodes whatever it holds.
            var body = data.AsSpan(offset + 8, Math.Min(size, data.Length - offset - 8));
            if (data.AsSpan(offset, 4).SequenceEqual("fmt "u8) && body.Length >= 16)
            {
                // The fmt fields are read from fixed offsets: format tag at 0, channels at 2,
                // sample rate at 4 and bits per sample at 14.
                format = BinaryPrimitives.ReadUInt16LittleEndian(body);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
                // WAVE_FORMAT_EXTENSIBLE names the real format in its sub-format's first two bytes.
                if (format == 0xFFFE && body.Length >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(body[24..]);
            }
            else if (data.AsSpan(offset, 4).SequenceEqual("data"u8))
            {
                var width = bits / 8;
                // The fmt chunk must precede data; otherwise channels stays 0 and the file is
                // rejected. Only integer PCM (format 1) of 1 to 4 bytes or 4-byte float (format 3)
                // is accepted.
                if (channels < 1 || rate < 1 || !(format == 1 && width is >= 1 and <= 4 || format == 3 && width == 4)) return null;
                // The length rounds down to whole frames. Example: 1003 bytes of 16-bit stereo
                // give 1003 / 2 = 501, then / 2 = 250 frames, so 500 samples.
                var samples = new float[body.Length / width / channels * channels];
                for (var i = 0; i < samples.Length; i++)
                {
                    var sample = body.Slice(i * width, width);
                    // 8-bit samples are unsigned and centred on 128. The other widths are signed
                    // and scaled by 2^(bits-1). The 24-bit case sign-extends its top byte through
                    // sbyte, so bytes 00 00 80 give -8388608, which is -1.0.
                    samples[i] = format == 3 ? BinaryPrimitives.ReadSingleLittleEndian(sample) : width switch
                    {
                        1 => (sample[0] - 128) / 128f,
                        2 => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768f,
                        3 => (sample[0] | sample[1] << 8 | (sbyte)sample[2] << 16) / 8388608f,
                        _ => BinaryPrimitives.ReadInt32LittleEndian(sample) / 2147483648f,
                    };
                }
                // Data holding no whole frame counts as an undecodable file.
                return samples.Length == 0 ? null : (samples, channels, rate);
            }
            // The next chunk follows the 8-byte header, the body and a pad byte after an odd size.
            // A size of 7 therefore advances 16 bytes.
            offset += 8 + size + (size & 1);
        }
        return null;
    }
}
