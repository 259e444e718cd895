/*
 * Text-to-speech backend for Linux that drives a bundled sherpa-onnx VITS model through its C API
 * by P/Invoke. Voice names come from a speakers file in a Speech folder beside the assembly.
 * Availability needs both that list and a loadable native library, which a once-installed
 * DllImport resolver looks for in a runtime-identifier subfolder before falling back to normal
 * lookup. EnsureEngine creates the native engine lazily, caches it, and Dispose frees it. Each
 * request gets its own session, whose chunk handler copies native float samples, scales them by
 * volume and passes them to a playback pump or a WAV writer.
 */
namespace Telsaren.StdLib.Desktop;

using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

internal sealed partial class LinuxSpeechBackend : ISpeechBackend
{
    /// <summary>
    /// Shared by all instances so the resolver is registered once per process. SetDllImportResolver
    /// throws if a resolver is already set for the assembly, so the flag below must be checked and
    /// set under this lock.
    /// </summary>
    private static readonly object InitGate = new();
    private static bool _resolverInstalled;

    private readonly string[] _voices;
    /// <summary>
    /// Native engine handle, zero until EnsureEngine succeeds and again after Dispose.
    /// </summary>
    private nint _engine;
    private int _sampleRate;
    /// <summary>
    /// Latches a failed start so later requests fail fast instead of retrying creation.
    /// </summary>
    private bool _engineFailed;
    private bool _disposed;

    internal LinuxSpeechBackend()
    {
        // Read once at construction, so edits to the speakers file are not seen by an existing
        // instance.
        _voices = LoadVoiceNames();
    }

    private static string PayloadRoot
        => Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!, "Speech");

    private static string ModelRoot => Path.Combine(PayloadRoot, "model");

    /// <summary>
    /// For example, a runtime identifier of linux-x64 gives Speech/linux-x64.
    /// </summary>
    private string NativeDirectory => Path.Combine(PayloadRoot, RuntimeInformation.RuntimeIdentifier);

    /// <summary>
    /// Checking for the native library also installs the resolver and loads the library as a side
    /// effect.
    /// </summary>
    public bool IsEngineAvailable => OperatingSystem.IsLinux() && _voices.Length > 0 && NativeLibraryPresent();

    public IReadOnlyList<string> GetVoices() => _voices;

    /// <summary>
    /// An empty name means the default voice, which VoiceIndex maps to speaker 0. Matching ignores
    /// case.
    /// </summary>
    public bool IsValidVoice(string name)
        => name.Length == 0 || _voices.Contains(name, StringComparer.OrdinalIgnoreCase);

    public void SpeakAloud(SpeechRequest request, SpeechPlaybackPump playback, CancellationToken cancellation)
    {
        var session = new LinuxSpeechSession(request, playback, null, cancellation);
        Generate(session, request, cancellation);
        // Finish runs only when Generate returns normally. An exception skips it and propagates to
        // the caller.
        playback.Finish();
    }

    public void SaveWave(SpeechRequest request, string path, CancellationToken cancellation)
    {
        using var writer = new SpeechWavWriter(path);
        var session = new LinuxSpeechSession(request, null, writer, cancellation);
        try
        {
            Generate(session, request, cancellation);
            // Complete is reached only after generation succeeds. On any failure the file is
            // abandoned and the exception rethrown, and the using statement disposes the writer on
            // both paths.
            writer.Complete();
        }
        catch
        {
            writer.Abandon();
            throw;
        }
    }

    public void Dispose()
    {
        // Idempotent: a second call does nothing.
        if (_disposed)
            return;
        _disposed = true;
        if (_engine != nint.Zero)
        {
            SherpaOnnxDestroyOfflineTts(_engine);
            _engine = nint.Zero;
        }
    }

    /// <summary>
    /// Per-request state handed to the native generator. It owns a reusable scratch buffer and
    /// forwards audio to whichever of playback or writer is non-null.
    /// </summary>
    private sealed class LinuxSpeechSession
    {
        private readonly SpeechRequest _request;
        private readonly SpeechPlaybackPump? _playback;
        private readonly SpeechWavWriter? _writer;
        private readonly CancellationToken _cancellation;
        private readonly float[] _scratch = new float[8192];
        /// <summary>
        /// Set by the caller before generation starts, and passed with every write so the sinks
        /// know the sample format.
        /// </summary>
        internal int SampleRate;
        /// <summary>
        /// Records that a sink threw inside the callback, since the exception itself cannot be
        /// rethrown there.
        /// </summary>
        internal bool Failed;

        public LinuxSpeechSession(
            SpeechRequest request,
            SpeechPlaybackPump? playback,
            SpeechWavWriter? writer,
            CancellationToken cancellation)
        {
            _request = request;
            _playback = playback;
            _writer = writer;
            _cancellation = cancellation;
        }

        internal int OnChunk(nint samples, int count)
        {
            // Returning 0 from the callback asks the native generator to stop, so cancellation
            // takes effect at the next chunk.
            if (_cancellation.IsCancellationRequested)
                return 0;
            try
            {
                var remaining = count;
                var offset = 0;
                while (remaining > 0)
                {
                    // Large chunks are split to fit the scratch buffer. For example, 20000 samples
                    // go out as 8192, 8192 and 3616.
                    var batch = Math.Min(remaining, _scratch.Length);
                    // The offset counts samples, so it is scaled by four bytes per float to
                    // advance the native pointer.
                    Marshal.Copy(samples + offset * sizeof(float), _scratch, 0, batch);
                    if (_request.Volume != 1.0)
                    {
                        // Gain is applied and then clamped to [-1, 1]. For example, at volume 1.5
                        // a sample of 0.8 becomes 1.2 and is clamped to 1.
                        for (var index = 0; index < batch; index++)
                            _scratch[index] = Math.Clamp(
                                _scratch[index] * (float)_request.Volume,
                                -1f,
                                1f);
                    }
                    _playback?.Write(SampleRate, _scratch.AsSpan(0, batch));
                    _writer?.Write(SampleRate, _scratch.AsSpan(0, batch));
                    remaining -= batch;
                    offset += batch;
                }
                return 1;
            }
            catch
            {
                // Exceptions must not escape into native code, because unwinding through an
                // UnmanagedCallersOnly frame ends the process. The failure is flagged and
                // generation is stopped instead.
                Failed = true;
                return 0;
            }
        }
    }

    private static string[] LoadVoiceNames()
    {
        if (!OperatingSystem.IsLinux())
            return Array.Empty<string>();
        var path = Path.Combine(ModelRoot, "speakers.txt");
        try
        {
            // Each non-blank trimmed line is one voice. Its position in the file is the speaker
            // index that VoiceIndex returns.
            return File.ReadLines(path)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToArray();
        }
        catch
        {
            // Any read error, including a missing file, yields no voices, which makes
            // IsEngineAvailable false.
            return Array.Empty<string>();
        }
    }

    private bool NativeLibraryPresent()
    {
        if (!OperatingSystem.IsLinux())
            return false;
        try
        {
            InstallResolver();
            var directory = NativeDirectory;
            if (!File.Exists(Path.Combine(directory, "libsherpa-onnx-c-api.so")))
                return NativeLibrary.TryLoad("libsherpa-onnx-c-api", out _);
            var runtime = Path.Combine(directory, "libonnxruntime.so");
            // The ONNX runtime is loaded first, so it is already in the process when the sherpa
            // library that depends on it loads.
            if (File.Exists(runtime))
                NativeLibrary.Load(runtime);
            NativeLibrary.Load(Path.Combine(directory, "libsherpa-onnx-c-api.so"));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void InstallResolver()
    {
        lock (InitGate)
        {
            if (_resolverInstalled)
                return;
            NativeLibrary.SetDllImportResolver(
                typeof(LinuxSpeechBackend).Assembly,
                ResolveSherpaLibrary);
            _resolverInstalled = true;
        }
    }

    private static nint ResolveSherpaLibrary(
        string libraryName,
        System.Reflection.Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        // Returning zero leaves other library names to the runtime's default probing.
        if (libraryName != "libsherpa-onnx-c-api" && libraryName != "libsherpa-onnx-c-api.so")
            return nint.Zero;
        var runtimeIdentifier = RuntimeInformation.RuntimeIdentifier;
        var directory = Path.Combine(PayloadRoot, runtimeIdentifier);
        var path = Path.Combine(directory, "libsherpa-onnx-c-api.so");
        if (File.Exists(path))
        {
            var runtime = Path.Combine(directory, "libonnxruntime.so");
            if (File.Exists(runtime))
                NativeLibrary.Load(runtime);
            return NativeLibrary.Load(path);
        }
        // A zero handle here likewise falls back to default probing, which may then fail at the
        // first P/Invoke call.
        return NativeLibrary.TryLoad("libsherpa-onnx-c-api", out var handle)
            ? handle
            : nint.Zero;
    }

    private nint EnsureEngine()
    {
        if (!OperatingSystem.IsLinux())
            throw new SpeechBackendException("The bundled speech engine only supports Linux.");
        if (_engine != nint.Zero)
            return _engine;
        if (_engineFailed)
            throw new SpeechBackendException("The bundled speech engine could not be started.");

        // The resolver must be in place before the first DllImport call below binds the library.
        InstallResolver();
        var model = Path.Combine(ModelRoot, "vits-vctk.onnx");
        var lexicon = Path.Combine(ModelRoot, "lexicon.txt");
        var tokens = Path.Combine(ModelRoot, "tokens.txt");
        // Only the model file is checked. A missing lexicon or tokens file shows up as a creation
        // failure instead.
        if (!File.Exists(model))
            throw new SpeechBackendException("The bundled speech model is missing. Rebuild or republish the application with speech support.");

        // Default zeroes every other model section, so the native side sees only the VITS settings
        // as configured.
        SherpaOnnxOfflineTtsConfig config = default;
        try
        {
            var modelPointer = Utf8Pointer(model);
            var lexiconPointer = Utf8Pointer(lexicon);
            var tokensPointer = Utf8Pointer(tokens);
            var provider = Utf8Pointer("cpu");
            try
            {
                config.Model.Vits.Model = modelPointer;
                config.Model.Vits.Lexicon = lexiconPointer;
                config.Model.Vits.Tokens = tokensPointer;
                config.Model.NumThreads = 2;
                config.Model.Provider = provider;
                config.SilenceScale = 0.2f;
                _engine = SherpaOnnxCreateOfflineTts(ref config);
            }
            finally
            {
                // The strings are freed as soon as creation returns, so the native engine must not
                // need these pointers afterwards.
                Marshal.FreeHGlobal(modelPointer);
                Marshal.FreeHGlobal(lexiconPointer);
                Marshal.FreeHGlobal(tokensPointer);
                Marshal.FreeHGlobal(provider);
            }
        }
        catch (Exception ex)
        {
            _engineFailed = true;
            throw new SpeechBackendException(
                "The bundled speech engine could not be started: " + ex.Message);
        }
        if (_engine == nint.Zero)
        {
            _engineFailed = true;
            throw new SpeechBackendException("The bundled speech engine could not be started.");
        }
        // Cached once per engine for use by the generation code.
        _sampleRate = SherpaOnnxOfflineTtsSampleRate(_engine);
        return _engine;
    }

    private int VoiceIndex(string voice)
    {
        // Empty selects speaker 0. Otherwise the case-insensitive position in the voice list is
        // the speaker id, and an unknown name throws.
        if (voice.Length == 0)
            return 0;
        for (var index = 0; index < _voices.Length; index++)
            if (string.Equals(_voices[index], voice, StringComparison.OrdinalIgnoreCase))
                return index;
        throw new SpeechBackendException("The voice '" + voice + "' is not available.");
    }

    private static nint Utf8Pointer(string value)
    {
        // The appended NUL makes a C string. The caller owns the returned block and must release
        // it with FreeHGlobal.
        var bytes = Encoding.UTF8.GetBytes(value + "\0");
        var pointer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        return pointer;
    }

    /// <summary>
    /// Static native entry point for generation progress. The argument is a GCHandle to the
    /// session, which must stay allocated for the whole call. The progress value is not used.
    /// </summary>
    [UnmanagedCallersOnly]
    private static int OnChunk(nint samples, int count, float progress, nint argument)
    {
        var handle = GCHandle.FromIntPtr(argument);
        var session = (LinuxSpeechSession)handle.Target!;
        return session.OnChunk(samples, count);
    }

    /// <summary>
    /// These imports bind through the resolver installed above, by the base library name.
    /// </summary>
    [DllImport("libsherpa-onnx-c-api", EntryPoint = "SherpaOnnxCreateOfflineTts", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SherpaOnnxCreateOfflineTts(ref SherpaOnnxOfflineTtsConfig config);

    [DllImport("libsherpa-onnx-c-api", EntryPoint = "SherpaOnnxDestroyOfflineTts", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SherpaOnnxDestroyOfflineTts(nint tts);

    [DllImport("libsherpa-onnx-c-api", EntryPoint = "SherpaOnnxOfflineTtsSampleRate", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SherpaOnnxOfflineTtsSampleRate(nint tts);

    [DllImport("libsherpa-onnx-c-api", EntryPoint = "SherpaOnnxOfflineTtsNumSpeakers", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SherpaOnnxOfflineTtsNumSpeakers(nint tts);

    [DllImport("libsherpa-onnx-c-api", EntryPoint = "SherpaOnnxDestroyOfflineTtsGeneratedAudio", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SherpaOnnxDestroyOfflineTtsGeneratedAudio(nint audio);

    /// <summary>
    /// These structs mirror the native C structs by sequential layout, so field order and types
    /// must match the native headers exactly. Reordering or dropping a field shifts every later
    /// offset.
    /// </summary>
    private struct SherpaOnnxOfflineTtsVitsModelConfig
    {
        public nint Model;
        public nint Lexicon;
        public nint Tokens;
        public nint DataDir;
        public float NoiseScale;
        public float NoiseScaleW;
        public float LengthScale;
        public nint DictDir;
    }

    private struct SherpaOnnxOfflineTtsMatchaModelConfig
    {
        public nint AcousticModel;
        public nint Vocoder;
        public nint Lexicon;
        public nint Tokens;
        public nint DataDir;
        public float NoiseScale;
        public float LengthScale;
        public nint DictDir;
    }

    private struct SherpaOnnxOfflineTtsKokoroModelConfig
    {
        public nint Model;
        public nint Voices;
        public nint Tokens;
        public nint DataDir;
        public float LengthScale;
        public nint DictDir;
        public nint Lexicon;
        public nint Lang;
    }

    private struct SherpaOnnxOfflineTtsKittenModelConfig
    {
        public nint Model;
        public nint Voices;
        public nint Tokens;
        public nint DataDir;
        public float LengthScale;
        public nint Lexicon;
    }

    private struct SherpaOnnxOfflineTtsZipvoiceModelConfig
    {
        public nint Tokens;
        public nint Encoder;
        public nint Decoder;
        public nint Vocoder;
        public nint DataDir;
        public nint Lexicon;
        public float FeatScale;
        public float TShift;
        public float TargetRms;
        public float GuidanceScale;
    }

    private struct SherpaOnnxOfflineTtsPocketModelConfig
    {
        public nint LmFlow;
        public nint LmMain;
        public nint Encoder;
        public nint Decoder;
        public nint TextConditioner;
        public nint VocabJson;
        public nint TokenScoresJson;
        public int VoiceEmbeddingCacheCapacity;
    }

    private struct SherpaOnnxOfflineTtsSupertonicModelConfig
    {
        public nint DurationPredictor;
        public nint TextEncoder;
        public nint VectorEstimator;
        public nint Vocoder;
        public nint TtsJson;
        public nint UnicodeIndexer;
        public nint VoiceStyle;
    }

    /// <summary>
    /// The Vits section comes first, with the thread count, debug flag and provider between it and
    /// the remaining sections, matching the native order.
    /// </summary>
    private struct SherpaOnnxOfflineTtsModelConfig
    {
        public SherpaOnnxOfflineTtsVitsModelConfig Vits;
        public int NumThreads;
        public int Debug;
        public nint Provider;
        public SherpaOnnxOfflineTtsMatchaModelConfig Matcha;
        public SherpaOnnxOfflineTtsKokoroModelConfig Kokoro;
        public SherpaOnnxOfflineTtsKittenModelConfig Kitten;
        public SherpaOnnxOfflineTtsZipvoiceModelConfig Zipvoice;
        public SherpaOnnxOfflineTtsPocketModelConfig Pocket;
        public SherpaOnnxOfflineTtsSupertonicModelConfig Supertonic;
    }

    private struct SherpaOnnxOfflineTtsConfig
    {
        public SherpaOnnxOfflineTtsModelConfig Model;
        public nint RuleFsts;
        public int MaxNumSentences;
        public nint RuleFars;
        public float SilenceScale;
    }

    /// <summary>
    /// Per-call generation settings, where Sid is the speaker index and Speed scales the speaking
    /// rate.
    /// </summary>
    private struct SherpaOnnxGenerationConfig
    {
        public float SilenceScale;
        public float Speed;
        public int Sid;
        public nint ReferenceAudio;
        public int ReferenceAudioLen;
        public int ReferenceSampleRate;
        public nint ReferenceText;
        public int NumSteps;
        public nint Extra;
        public nint PhonemeCodepoints;
        public nint PhonemeCodepointsLens;
        public int PhonemeCodepointsNumSentences;
        public nint Tokens;
        public nint TokensLens;
        public int TokensNumSentences;
    }
}
