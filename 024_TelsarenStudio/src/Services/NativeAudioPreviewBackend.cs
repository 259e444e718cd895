/*
 * Loads audio bytes into a playable preview session backed by miniaudio. LoadAsync builds a
 * Session on the thread pool. The Session copies the bytes to a temporary file and sets up a
 * resource manager, an engine and a streamed sound. It counts the length in frames at a fixed 44.1
 * kHz, which Duration, Position and Seek convert with. Dispose releases the native objects and
 * deletes the file, and it also runs when construction fails.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MiniAudioEx.Core.AdvancedAPI;
using MiniAudioEx.Native;

namespace Telsaren.Studio.Services;

internal sealed class NativeAudioPreviewBackend : IAudioPreviewBackend
{
    public Task<IAudioPreviewSession> LoadAsync(byte[] data, string path, CancellationToken cancellationToken) =>
        Task.Run<IAudioPreviewSession>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var session = new Session(data, path);
            // Cancellation that arrives while the session is being built disposes it, so its
            // native objects and temporary file are released before OperationCanceledException is
            // thrown.
            if (cancellationToken.IsCancellationRequested)
            {
                session.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
            }
            return session;
        }, cancellationToken);

    internal sealed class Session : IAudioPreviewSession
    {
        private MaResourceManager? _resources;
        private ma_resource_manager_config _resourceConfig;
        private MaEngine? _engine;
        private MaSound? _sound;
        private uint _sampleRate;
        private ulong _frames;
        private bool _disposed;

        internal string? TemporaryPath { get; private set; }

        public Session(byte[] data, string path)
        {
            try
            {
                // 67,108,864 bytes is 64 MiB (64 × 1024 × 1024); empty input is rejected as well.
                if (data.Length == 0 || data.Length > 67_108_864)
                    throw new InvalidDataException("Audio preview requires a non-empty file of at most 64 MiB.");
                if (!MediaPreview.IsAudio(path))
                    throw new InvalidDataException("Audio preview supports WAV, MP3, FLAC and OGG files.");
                // Ogg duration is read from the raw bytes here and later replaces the decoder's
                // frame count.
                var oggDuration = Path.GetExtension(path).Equals(".ogg", StringComparison.OrdinalIgnoreCase)
                    ? OggVorbisDuration.Read(data) : (double?)null;
                TemporaryPath = Path.Combine(Path.GetTempPath(), $"telsaren-media-preview-{Guid.NewGuid():N}{Path.GetExtension(path).ToLowerInvariant()}");
                using (var output = new FileStream(TemporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    output.Write(data);
                _resources = new MaResourceManager();
                _resourceConfig = _resources.GetConfig();
                // Adds the libvorbis decoding backend and converts every file to 32-bit float
                // stereo at 44,100 Hz, which is why _sampleRate is fixed to that rate below.
                _resourceConfig.SetCustomDecodingBackendVTables([MiniAudioNative.ma_libvorbis_get_decoding_backend_ptr()]);
                _resourceConfig.decodedFormat = ma_format.ma_format_f32;
                _resourceConfig.decodedChannels = 2;
                _resourceConfig.decodedSampleRate = 44_100;
                Check(_resources.Initialize(_resourceConfig), "The audio decoder could not be initialised");
                _engine = new MaEngine();
                var engineConfig = _engine.GetConfig();
                engineConfig.pResourceManager = _resources.Handle;
                // noAutoStart leaves the output device stopped until Play starts the engine.
                engineConfig.noAutoStart = 1;
                Check(_engine.Initialize(engineConfig), "No audio output device is available");
                _sound = new MaSound();
                Check(_sound.InitializeFromFile(_engine, TemporaryPath, ma_sound_flags.MA_SOUND_FLAG_STREAM, null), "This audio file could not be decoded");
                _sampleRate = 44_100;
                var lengthResult = _sound.GetLengthInPCMFrames(ref _frames);
                // An Ogg of 2.5 s gives round(2.5 × 44,100) = 110,250 frames, and checked turns an
                // out-of-range value into OverflowException. For other formats the decoder's
                // length call must succeed.
                if (oggDuration is { } exactDuration)
                    _frames = checked((ulong)Math.Round(exactDuration * _sampleRate));
                else Check(lengthResult, "The audio duration is unavailable");
                if (_frames == 0) throw new InvalidDataException("This audio file contains no playable samples.");
                _sound.SetSpatializationEnabled(false);
            }
            catch
            {
                // Dispose copes with the null fields of a half-built session, so partial native
                // state and the temporary file are released before rethrowing.
                Dispose();
                throw;
            }
        }

        public double Duration => _frames / (double)_sampleRate;
        public double Position
        {
            get
            {
                Check(MiniAudioNative.ma_sound_get_cursor_in_pcm_frames(_sound!.Handle, out var frame), "The audio position is unavailable");
                // Clamped to [0, Duration], so a cursor past the computed end never reports more
                // than the length.
                return Math.Clamp(frame / (double)_sampleRate, 0, Duration);
            }
        }
        public bool IsPlaying => _sound!.IsPlaying();
        public void Play()
        {
            Check(_engine!.Start(), "The audio output device could not be started");
            Check(_sound!.Start(), "Audio playback could not be started");
        }
        public void Pause() => Check(_sound!.Stop(), "Audio playback could not be paused");
        public void Seek(double seconds)
        {
            // Seek(10) on a 2.5 s sound clamps to 2.5 and targets frame 110,250; Math.Min keeps
            // the frame within _frames.
            var frame = (ulong)Math.Round(Math.Clamp(seconds, 0, Duration) * _sampleRate);
            Check(MiniAudioNative.ma_sound_seek_to_pcm_frame(_sound!.Handle, Math.Min(_frames, frame)), "Audio seeking failed");
        }
        public void SetVolume(double volume) => _sound!.SetVolume((float)volume);
        public void Dispose()
        {
            // Repeated calls return early. The sound, engine and resource manager are released in
            // reverse order of creation, then the decoder table is freed and the file deleted,
            // with delete errors ignored.
            if (_disposed) return;
            _disposed = true;
            _sound?.Dispose();
            _engine?.Dispose();
            _resources?.Dispose();
            _resourceConfig.FreeCustomDecodingBackendVTables();
            if (TemporaryPath is not null)
            {
                try { File.Delete(TemporaryPath); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        private static void Check(ma_result result, string message)
        {
            if (result != ma_result.MA_SUCCESS) throw new InvalidOperationException($"{message} ({result}).");
        }
    }
}
