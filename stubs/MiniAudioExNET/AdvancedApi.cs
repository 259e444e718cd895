// Stand-in for MiniAudioEx's advanced API (MiniAudioEx.Core.AdvancedAPI and MiniAudioEx.Native; the
// package is not served here), with the members the Studio's audio preview calls. No engine or
// sound card is driven: a sound reads its file's format to learn its length, and while it plays its
// cursor follows a real-time clock at the decoded sample rate until it reaches the end.
using System.Diagnostics;
using System.Runtime.InteropServices;
using MiniAudioEx.Native;

namespace MiniAudioEx.Native
{
    public enum ma_result
    {
        MA_SUCCESS = 0,
        MA_ERROR = -1,
        MA_INVALID_ARGS = -2,
        MA_INVALID_OPERATION = -3,
        MA_DOES_NOT_EXIST = -7,
        MA_INVALID_FILE = -10,
        MA_NOT_IMPLEMENTED = -29,
    }

    public enum ma_format
    {
        ma_format_unknown = 0,
        ma_format_u8 = 1,
        ma_format_s16 = 2,
        ma_format_s24 = 3,
        ma_format_s32 = 4,
        ma_format_f32 = 5,
    }

    [Flags]
    public enum ma_sound_flags : uint
    {
        MA_SOUND_FLAG_STREAM = 0x00000001,
        MA_SOUND_FLAG_DECODE = 0x00000002,
        MA_SOUND_FLAG_ASYNC = 0x00000004,
    }

    public struct ma_resource_manager_config
    {
        public ma_format decodedFormat;
        public uint decodedChannels;
        public uint decodedSampleRate;
        private IntPtr[]? _customDecodingBackends;

        public void SetCustomDecodingBackendVTables(IntPtr[] vtables) => _customDecodingBackends = vtables;

        public void FreeCustomDecodingBackendVTables() => _customDecodingBackends = null;
    }

    public struct ma_engine_config
    {
        public IntPtr pResourceManager;
        public uint noAutoStart;
    }

    public static class MiniAudioNative
    {
        /// <summary>The Ogg Vorbis decoding backend; the stand-in reads Ogg files' headers itself.</summary>
        public static IntPtr ma_libvorbis_get_decoding_backend_ptr() => new(1);

        /// <summary>
        /// sound must be the Handle of a MaSound, which here is a GCHandle value rather than the
        /// address of a native ma_sound as in the library.
        /// </summary>
        public static ma_result ma_sound_get_cursor_in_pcm_frames(IntPtr sound, out ulong cursor)
        {
            cursor = 0;
            if (MiniAudioEx.Core.AdvancedAPI.MaSound.FromHandle(sound) is not { } target) return ma_result.MA_INVALID_ARGS;
            cursor = target.Cursor;
            return ma_result.MA_SUCCESS;
        }

        public static ma_result ma_sound_seek_to_pcm_frame(IntPtr sound, ulong frame)
        {
            if (MiniAudioEx.Core.AdvancedAPI.MaSound.FromHandle(sound) is not { } target) return ma_result.MA_INVALID_ARGS;
            target.Seek(frame);
            return ma_result.MA_SUCCESS;
        }
    }
}

namespace MiniAudioEx.Core.AdvancedAPI
{
    public abstract class MaHandle : IDisposable
    {
        private GCHandle _self;

        public IntPtr Handle => _self.IsAllocated ? GCHandle.ToIntPtr(_self) : IntPtr.Zero;

        protected void Allocate()
        {
            if (!_self.IsAllocated) _self = GCHandle.Alloc(this);
        }

        internal static T? FromHandle<T>(IntPtr handle) where T : MaHandle =>
            handle == IntPtr.Zero ? null : GCHandle.FromIntPtr(handle).Target as T;

        public virtual void Dispose()
        {
            if (_self.IsAllocated) _self.Free();
        }
    }

    public sealed class MaResourceManager : MaHandle
    {
        internal ma_resource_manager_config Config { get; private set; }

        /// <summary>
        /// Returns fixed values of f32, two channels and 48,000 Hz. miniaudio's default config
        /// leaves format, channels and rate at zero, meaning each source's own.
        /// </summary>
        public ma_resource_manager_config GetConfig() => new()
        {
            decodedFormat = ma_format.ma_format_f32,
            decodedChannels = 2,
            decodedSampleRate = 48_000,
        };

        public ma_result Initialize(ma_resource_manager_config config)
        {
            // Zero is refused here, though miniaudio takes a zero rate or channel count to mean
            // the source's native value.
            if (config.decodedSampleRate == 0 || config.decodedChannels == 0) return ma_result.MA_INVALID_ARGS;
            Config = config;
            Allocate();
            return ma_result.MA_SUCCESS;
        }
    }

    public sealed class MaEngine : MaHandle
    {
        internal MaResourceManager? Resources { get; private set; }
        internal bool IsStarted { get; private set; }

        public ma_engine_config GetConfig() => new();

        public ma_result Initialize(ma_engine_config config)
        {
            // A null pResourceManager fails here with MA_INVALID_ARGS, whereas miniaudio's engine
            // creates its own resource manager in that case.
            Resources = FromHandle<MaResourceManager>(config.pResourceManager);
            if (Resources is null) return ma_result.MA_INVALID_ARGS;
            IsStarted = config.noAutoStart == 0;
            Allocate();
            return ma_result.MA_SUCCESS;
        }

        public ma_result Start()
        {
            IsStarted = true;
            return ma_result.MA_SUCCESS;
        }
    }

    public sealed class MaSound : MaHandle
    {
        private readonly Stopwatch _clock = new();
        private MaEngine? _engine;
        private ulong _startCursor;
        private ulong? _length;
        private uint _sampleRate;
        private float _volume = 1;
        private bool _spatialization = true;

        internal static MaSound? FromHandle(IntPtr handle) => FromHandle<MaSound>(handle);

        public ma_result InitializeFromFile(MaEngine engine, string path, ma_sound_flags flags, object? group)
        {
            // flags and group are ignored here. The whole file is read at once only to learn its
            // length, and nothing is decoded, streamed or loaded asynchronously, whatever the
            // MA_SOUND_FLAG_STREAM or MA_SOUND_FLAG_ASYNC bits ask.
            if (engine.Resources is not { } resources) return ma_result.MA_INVALID_OPERATION;
            if (!File.Exists(path)) return ma_result.MA_DOES_NOT_EXIST;
            var format = AudioFileLength.Read(File.ReadAllBytes(path));
            if (format is null) return ma_result.MA_INVALID_FILE;
            _engine = engine;
            _sampleRate = resources.Config.decodedSampleRate;
            // Frames are counted at the decoded rate, as the decoder resamples to it.
            _length = format.Value.Frames is { } frames && format.Value.SampleRate > 0
                ? (ulong)Math.Round(frames * (double)_sampleRate / format.Value.SampleRate)
                : null;
            Allocate();
            return ma_result.MA_SUCCESS;
        }

        public ma_result GetLengthInPCMFrames(ref ulong length)
        {
            if (_length is not { } frames) return ma_result.MA_NOT_IMPLEMENTED;
            length = frames;
            return ma_result.MA_SUCCESS;
        }

        internal ulong Cursor
        {
            get
            {
                var cursor = _startCursor + (ulong)(_clock.Elapsed.TotalSeconds * _sampleRate);
                if (_length is { } length && cursor >= length)
                {
                    // Playing past the end stops the sound there.
                    _clock.Reset();
                    _startCursor = length;
                    return length;
                }
                return cursor;
            }
        }

        internal void Seek(ulong frame)
        {
            bool playing = _clock.IsRunning;
            _startCursor = _length is { } length ? Math.Min(frame, length) : frame;
            _clock.Reset();
            if (playing) _clock.Start();
        }

        public bool IsPlaying()
        {
            _ = Cursor;
            return _clock.IsRunning;
        }

        public ma_result Start()
        {
            if (_engine is not { IsStarted: true }) return ma_result.MA_INVALID_OPERATION;
            // Starting at the end plays from the start again.
            if (_length is { } length && Cursor >= length) _startCursor = 0;
            _clock.Start();
            return ma_result.MA_SUCCESS;
        }

        public ma_result Stop()
        {
            _startCursor = Cursor;
            _clock.Reset();
            return ma_result.MA_SUCCESS;
        }

        /// <summary>
        /// Volume and spatialization are only stored. No samples are ever produced, so neither
        /// setting changes anything that can be observed.
        /// </summary>
        public void SetVolume(float volume) => _volume = Math.Max(0, volume);

        public void SetSpatializationEnabled(bool enabled) => _spatialization = enabled;
    }

    /// <summary>The frame count and sample rate a file's headers give (WAV, FLAC, MP3), or an Ogg stream of unknown length.</summary>
    internal static class AudioFileLength
    {
        internal static (ulong? Frames, uint SampleRate)? Read(byte[] data)
        {
            if (data.Length >= 12 && Ascii(data, 0, "RIFF") && Ascii(data, 8, "WAVE")) return Wave(data);
            if (data.Length >= 4 && Ascii(data, 0, "fLaC")) return Flac(data);
            if (data.Length >= 4 && Ascii(data, 0, "OggS")) return (null, 0);
            return Mpeg(data);
        }

        private static bool Ascii(byte[] data, int offset, string text) =>
            offset + text.Length <= data.Length && text.Select((ch, i) => data[offset + i] == ch).All(same => same);

        private static (ulong?, uint)? Wave(byte[] data)
        {
            uint rate = 0;
            int blockAlign = 0;
            for (int offset = 12; offset + 8 <= data.Length;)
            {
                int size = BitConverter.ToInt32(data, offset + 4);
                if (size < 0) return null;
                if (Ascii(data, offset, "fmt ") && size >= 16 && offset + 24 <= data.Length)
                {
                    rate = BitConverter.ToUInt32(data, offset + 12);
                    blockAlign = BitConverter.ToUInt16(data, offset + 20);
                }
                else if (Ascii(data, offset, "data"))
                {
                    if (rate == 0 || blockAlign == 0) return null;
                    long available = Math.Min(size, data.Length - offset - 8);
                    return ((ulong)(available / blockAlign), rate);
                }
                offset += 8 + size + (size & 1);
            }
            return null;
        }

        private static (ulong?, uint)? Flac(byte[] data)
        {
            // STREAMINFO is the first metadata block: 20 bits of sample rate, then 36 bits of total samples.
            if (data.Length < 8 + 18 || (data[4] & 0x7F) != 0) return null;
            int info = 8;
            uint rate = (uint)((data[info + 10] << 12) | (data[info + 11] << 4) | (data[info + 12] >> 4));
            ulong total = ((ulong)(data[info + 13] & 0x0F) << 32) | ((ulong)data[info + 14] << 24)
                | ((ulong)data[info + 15] << 16) | ((ulong)data[info + 16] << 8) | data[info + 17];
            return rate == 0 ? null : (total == 0 ? null : total, rate);
        }

        private static readonly int[,] Mpeg1Bitrates =
        {
            { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
            { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
        };

        private static readonly int[,] Mpeg2Bitrates =
        {
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
            { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },
            { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },
        };

        private static (ulong?, uint)? Mpeg(byte[] data)
        {
            int offset = 0;
            // An ID3v2 tag (a 10-byte header and a sync-safe size) comes before the first frame.
            if (Ascii(data, 0, "ID3") && data.Length >= 10)
                offset = 10 + ((data[6] & 0x7F) << 21 | (data[7] & 0x7F) << 14 | (data[8] & 0x7F) << 7 | (data[9] & 0x7F));
            ulong frames = 0;
            uint rate = 0;
            int found = 0;
            while (offset + 4 <= data.Length)
            {
                if (data[offset] != 0xFF || (data[offset + 1] & 0xE0) != 0xE0)
                {
                    if (found > 0) break;
                    offset++;
                    continue;
                }
                int version = (data[offset + 1] >> 3) & 3; // 3 = MPEG 1, 2 = MPEG 2, 0 = MPEG 2.5
                int layer = 4 - ((data[offset + 1] >> 1) & 3); // 1, 2 or 3
                int bitrateIndex = data[offset + 2] >> 4;
                int rateIndex = (data[offset + 2] >> 2) & 3;
                int padding = (data[offset + 2] >> 1) & 1;
                if (version == 1 || layer == 4 || bitrateIndex is 0 or 15 || rateIndex == 3)
                {
                    if (found > 0) break;
                    offset++;
                    continue;
                }
                uint sampleRate = (uint)(new[] { 44_100, 48_000, 32_000 }[rateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2));
                int bitrate = (version == 3 ? Mpeg1Bitrates : Mpeg2Bitrates)[layer - 1, bitrateIndex] * 1000;
                int samples = layer == 1 ? 384 : layer == 2 || version == 3 ? 1152 : 576;
                int length = layer == 1
                    ? (12 * bitrate / (int)sampleRate + padding) * 4
                    : samples / 8 * bitrate / (int)sampleRate + padding;
                if (length <= 4) break;
                rate = sampleRate;
                frames += (ulong)samples;
                found++;
                offset += length;
            }
            return found == 0 ? null : (frames, rate);
        }
    }
}
