/*
 * Drives the macOS speech synthesiser through Objective-C messaging and turns its streamed audio
 * buffers into float chunks, which go to live playback or to a WAV file. SpeakAloud and SaveWave
 * each create a session, publish it in _session, submit an utterance, and then drain the session
 * on the calling thread until the engine signals completion or failure. The native write callback
 * reaches OnBuffer through a GCHandle stored in the block. OnBuffer copies the first channel's
 * samples and queues them on the session, so the callback and the drainer share only that queue
 * and its flags. Each call clears _session when it ends, so any late buffers are ignored.
 */
namespace Telsaren.StdLib.Desktop;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Synthesises through the macOS <c>AVSpeechSynthesizer</c> <c>write(_:toBufferCallback:)</c> API,
/// which streams PCM buffers into playback or a WAV writer as they arrive.
/// </summary>
internal sealed class MacSpeechBackend : ISpeechBackend, IDisposable {
    /// <summary>
    /// MapRate multiplies the request's speaking rate by DefaultRate and clamps the product between
    /// MinimumRate and MaximumRate.
    /// </summary>
    private const double DefaultRate = 0.5;
    private const double MinimumRate = 0.141;
    private const double MaximumRate = 0.62;

    /// <summary>
    /// Sequential layout lets the struct be read straight from the native stream description
    /// pointer; only SampleRate is used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioStreamBasicDescription {
        public double SampleRate;
        public uint FormatID;
        public uint FormatFlags;
        public uint BytesPerPacket;
        public uint FramesPerPacket;
        public uint BytesPerFrame;
        public uint ChannelsPerFrame;
        public uint BitsPerChannel;
        public uint Reserved;
    }
    /// <summary>
    /// Its Target is set to this instance; Dispatch reads the handle back from the block to route
    /// callbacks here.
    /// </summary>
    private readonly GCHandle _selfHandle;
    private readonly nint _block;
    /// <summary>
    /// Set from the probe in the constructor; it selects the callback signature, the write
    /// selector, and how the end of the stream is detected.
    /// </summary>
    private readonly bool _modernWriteApi;
    private nint _synthesizer;
    private readonly Lazy<MacSpeechVoiceCatalogue> _voices;
    private MacSpeechSession? _session;

    /// <summary>
    /// Stays zero off macOS or when the symbol cannot be resolved.
    /// </summary>
    private static readonly nint DefaultRunLoopMode;
    static MacSpeechBackend() {
        if (!OperatingSystem.IsMacOS()) return;
        // Framework symbols resolve only after the hosted runtime loads its framework.
        try {
            NativeLibrary.Load("/System/Library/Frameworks/AVFoundation.framework/AVFoundation");
        } catch { }
        // The run loop mode is resolved after the framework load, which brings in Foundation.
        DefaultRunLoopMode = LoadDefaultRunLoopMode();
    }

    /// <summary>Creates the synthesiser and its callback block on macOS; voices are loaded lazily.</summary>
    internal unsafe MacSpeechBackend(MacSpeechVoiceCatalogue? voices = null) {
        // Voice loading is deferred because LoadVoices checks _block, which is assigned later in
        // this constructor.
        _voices = new Lazy<MacSpeechVoiceCatalogue>(() => voices ?? LoadVoices());
        if (!OperatingSystem.IsMacOS()) return;
        _modernWriteApi = MacObjectiveCBlock.RespondsToSelector(
            MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("AVSpeechSynthesizer"), "alloc"), "writeUtterance:toBufferCallback:"
        );
        // The unmanaged entry point matches the probed API; only the legacy callback receives a
        // completion byte.
        _block = MacObjectiveCBlock.Create(
            _modernWriteApi
                ? (nint)(delegate* unmanaged<nint, nint, void>)&WriteBlockInvokeModern
                : (nint)(delegate* unmanaged<nint, nint, byte, void>)&WriteBlockInvokeLegacy,
            out _selfHandle);
        // Without a block no synthesiser is created, so IsEngineAvailable stays false.
        if (_block == nint.Zero) return;
        _selfHandle.Target = this;
        nint allocated = MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("AVSpeechSynthesizer"), "alloc");
        _synthesizer = MacObjectiveC.SendIntPtr(allocated, "init");
    }

    /// <summary>
    /// Reading the voice list loads the catalogue on first use, so a machine with no installed
    /// voices counts as unavailable.
    /// </summary>
    public bool IsEngineAvailable => OperatingSystem.IsMacOS() && _synthesizer != nint.Zero && _block != nint.Zero && GetVoices().Count > 0;
    /// <summary>The system voices the engine offers.</summary>
    internal MacSpeechVoiceCatalogue VoiceCatalogue => _voices.Value;
    public IReadOnlyList<string> GetVoices() => VoiceCatalogue.Labels;
    /// <summary>
    /// An empty name is accepted because CreateUtterance then leaves the utterance's voice unset.
    /// </summary>
    public bool IsValidVoice(string name) => name.Length == 0 || VoiceCatalogue.TryResolve(name, out _);

    public void SpeakAloud(SpeechRequest request, SpeechPlaybackPump playback, CancellationToken cancellation) {
        EnsureAvailable();
        // The token stops the synthesiser from whatever thread fires it, and DrainSession throws
        // at its next cancellation check.
        using var registration = cancellation.Register(CancelCurrent);
        var session = new MacSpeechSession();
        try {
            Start(request, session);
            // Audio is written as it arrives; only the main thread must pump the run loop for delivery.
            DrainSession(session, playback, null, request.Volume, cancellation);
            // Checked after draining, so a failure reported by the callback becomes an exception
            // and Finish is skipped.
            if (session.Failed) throw new SpeechBackendException("The macOS speech engine failed to synthesise the text.");
            playback.Finish();
        } finally {
            // Cleared before the session is disposed, so OnBuffer cannot queue into a disposed
            // session.
            Volatile.Write(ref _session, null);
            session.Dispose();
        }
    }

    public void SaveWave(SpeechRequest request, string path, CancellationToken cancellation) {
        EnsureAvailable();
        using var registration = cancellation.Register(CancelCurrent);
        using var writer = new SpeechWavWriter(path);
        var session = new MacSpeechSession();
        try {
            Start(request, session);
            DrainSession(session, null, writer, request.Volume, cancellation);
            if (session.Failed) throw new SpeechBackendException("The macOS speech engine failed to synthesise the text.");
            writer.Complete();
        } catch {
            // Any exception, cancellation included, abandons the partial file; Complete runs only
            // after a clean drain.
            writer.Abandon();
            throw;
        } finally {
            Volatile.Write(ref _session, null);
            session.Dispose();
        }
    }

    public void Dispose() {
        // Cleared first, so buffers produced while stopping are dropped rather than queued.
        Volatile.Write(ref _session, null);
        if (_synthesizer != nint.Zero) {
            CancelCurrent();
            MacObjectiveC.SendVoid(_synthesizer, "release");
            _synthesizer = nint.Zero;
        }
        // The block and its handle are freed only after the synthesiser that invokes the block has
        // been released.
        if (_block != nint.Zero) Marshal.FreeHGlobal(_block);
        if (_selfHandle.IsAllocated) _selfHandle.Free();
    }

    private void CancelCurrent() {
        // Uses stopSpeakingAtBoundary: when the synthesiser responds to it, otherwise the
        // word-boundary selector, passing 0 to either.
        string selector = MacObjectiveC.SendBool(_synthesizer, "respondsToSelector:", MacObjectiveC.GetSelector("stopSpeakingAtBoundary:"))
            ? "stopSpeakingAtBoundary:"
            : "stopSpeakingAtWordBoundary:";
        MacObjectiveC.SendVoidNInt(_synthesizer, selector, 0);
    }

    private static void DrainSession(MacSpeechSession session, SpeechPlaybackPump? playback, SpeechWavWriter? writer, double volume, CancellationToken cancellation) {
        bool pumpRunLoop = MacObjectiveC.IsMainThread();
        nint runLoop = pumpRunLoop ? MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("NSRunLoop"), "currentRunLoop") : nint.Zero;
        while (true) {
            cancellation.ThrowIfCancellationRequested();
            bool wroteChunk = false;
            while (session.TryDequeue(out var chunk)) {
                cancellation.ThrowIfCancellationRequested();
                // Scales in place with clamping: at volume 2, a sample of 0.7 becomes 1.4 and is
                // clamped to 1. A volume of exactly 1 skips the loop.
                if (volume != 1) {
                    for (int i = 0; i < chunk.Item2.Length; i++)
                        chunk.Item2[i] = float.Clamp(chunk.Item2[i] * (float)volume, -1f, 1f);
                }
                playback?.Write(chunk.Item1, chunk.Item2);
                writer?.Write(chunk.Item1, chunk.Item2);
                wroteChunk = true;
            }
            cancellation.ThrowIfCancellationRequested();
            if (session.Failed) return;
            // Exit requires the end flag, an empty queue and a pass that wrote nothing, so chunks
            // queued just before completion are still written on one more pass.
            if (session.IsEnded && !wroteChunk && session.IsEmpty) return;
            if (pumpRunLoop) {
                // Runs the default mode for at most 0.05 seconds, letting pending callbacks be
                // delivered before the queue is checked again.
                nint untilDate = MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("NSDate"), "dateWithTimeIntervalSinceNow:", 0.05);
                MacObjectiveC.SendBool(runLoop, "runMode:beforeDate:", DefaultRunLoopMode, untilDate);
            }
            else session.Wait(10);
        }
    }

    private static nint LoadDefaultRunLoopMode() {
        nint symbol = MacObjectiveCBlock.ResolveSymbol("NSDefaultRunLoopMode");
        // The symbol is the address of a global holding the mode object, so it is dereferenced
        // once.
        return symbol != nint.Zero ? Marshal.ReadIntPtr(symbol) : nint.Zero;
    }

    /// <summary>Throws when the macOS speech engine is unavailable (no system voices installed).</summary>
    private void EnsureAvailable() {
        if (!IsEngineAvailable)
            throw new SpeechBackendException("The macOS speech engine is unavailable. Install a system voice in System Settings.");
    }
    /// <summary>
    /// A nonzero completion byte marks the final buffer.
    /// </summary>
    [UnmanagedCallersOnly] private static void WriteBlockInvokeLegacy(nint block, nint buffer, byte isComplete) => Dispatch(block, buffer, isComplete != 0);
    // The modern callback has no final-buffer flag; an empty buffer marks the end.
    [UnmanagedCallersOnly] private static void WriteBlockInvokeModern(nint block, nint buffer) => Dispatch(block, buffer, false);
    /// <summary>
    /// Reads the GCHandle pointer at offset 32 of the block and forwards the buffer to the backend
    /// it targets.
    /// </summary>
    private static void Dispatch(nint block, nint buffer, bool isComplete) =>
        ((MacSpeechBackend)GCHandle.FromIntPtr(Marshal.ReadIntPtr(block, 32)).Target!).OnBuffer(buffer, isComplete);

    private void OnBuffer(nint buffer, bool isComplete) {
        MacSpeechSession? session = Volatile.Read(ref _session);
        // With no call in progress, the buffer is dropped.
        if (session is null) return;
        try {
            // A null buffer counts as zero frames; the checked cast makes an oversized length
            // throw, which the catch turns into a failure.
            int frames = buffer == nint.Zero ? 0 : checked((int)MacObjectiveC.SendNUInt(buffer, "frameLength"));
            if (buffer != nint.Zero && frames > 0) {
                nint channels = MacObjectiveC.SendIntPtr(buffer, "floatChannelData");
                nint firstChannel = channels == nint.Zero ? nint.Zero : Marshal.ReadIntPtr(channels);
                if (firstChannel != nint.Zero) {
                    // Only the first channel is copied, into a fresh array that the session queue
                    // then holds.
                    var samples = new float[frames];
                    Marshal.Copy(firstChannel, samples, 0, frames);
                    session.Deliver(ReadSampleRate(buffer), samples);
                }
            }
            // With the legacy API, the flag ends the stream; with the modern API, a zero-frame
            // buffer does.
            if (isComplete || (_modernWriteApi && frames == 0)) session.SetCompleted();
        } catch {
            // Failure also completes the session, so a waiting drainer wakes up and returns.
            session.SetFailed();
        }
    }

    private static int ReadSampleRate(nint buffer) {
        nint format = MacObjectiveC.SendIntPtr(MacObjectiveC.SendIntPtr(buffer, "format"), "streamDescription");
        // Falls back to 22050 when there is no stream description; the double rate is truncated to
        // an int.
        return format != nint.Zero ? (int)Marshal.PtrToStructure<AudioStreamBasicDescription>(format).SampleRate : 22050;
    }

    /// <summary>
    /// One session per call: the callback thread queues chunks and sets flags, while the draining
    /// thread dequeues them and, off the main thread, waits on the event.
    /// </summary>
    private sealed class MacSpeechSession {
        private readonly ConcurrentQueue<(int SampleRate, float[] Samples)> _chunks = new();
        private readonly ManualResetEventSlim _completed = new(false);
        private int _ended;
        internal volatile bool Failed;

        internal bool IsEnded => Volatile.Read(ref _ended) != 0;
        internal bool IsEmpty => _chunks.IsEmpty;
        internal void Deliver(int sampleRate, float[] samples) => _chunks.Enqueue((sampleRate, samples));
        internal bool TryDequeue(out (int SampleRate, float[] Samples) chunk) => _chunks.TryDequeue(out chunk);
        internal void SetCompleted() { Volatile.Write(ref _ended, 1); _completed.Set(); }
        internal void SetFailed() { Failed = true; SetCompleted(); }
        internal bool Wait(int milliseconds) => _completed.Wait(milliseconds);
        internal void Dispose() => _completed.Dispose();
    }

    private void Start(SpeechRequest request, MacSpeechSession session) {
        // Create and drain an autorelease pool around the submission.
        nint pool = MacObjectiveC.AllocInit("NSAutoreleasePool");
        try {
            nint utterance = CreateUtterance(request);
            // Published just before submission, so buffers delivered during or after the write
            // call reach this session.
            Volatile.Write(ref _session, session);
            MacObjectiveC.SendVoid(_synthesizer, _modernWriteApi ? "writeUtterance:toBufferCallback:" : "write:toBufferCallback:", utterance, _block);
        } finally { MacObjectiveC.SendVoid(pool, "drain"); }
    }

    internal nint CreateUtterance(SpeechRequest request) {
        nint text = MacObjectiveC.CreateNSString(request.Text);
        nint utterance;
        try {
            utterance = MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("AVSpeechUtterance"), "speechUtteranceWithString:", text);
        } finally {
            MacObjectiveC.SendVoid(text, "release");
        }
        MacObjectiveC.SendVoid(utterance, "setRate:", (float)MapRate(request.SpeakingRate));
        if (request.Voice.Length > 0) {
            // Names are matched against the catalogue first, so an unknown name throws before any
            // native voice lookup.
            if (!VoiceCatalogue.TryResolve(request.Voice, out var voiceId)) {
                throw new SpeechBackendException("The voice '" + request.Voice + "' is not available.");
            }
            nint identifier = MacObjectiveC.CreateNSString(voiceId);
            try {
                nint voice = MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("AVSpeechSynthesisVoice"), "voiceWithIdentifier:", identifier);
                // The catalogue can list an identifier that the system no longer returns a voice
                // for.
                if (voice == nint.Zero) throw new SpeechBackendException("The voice '" + request.Voice + "' is no longer available.");
                MacObjectiveC.SendVoid(utterance, "setVoice:", voice);
            } finally {
                MacObjectiveC.SendVoid(identifier, "release");
            }
        }
        return utterance;
    }

    /// <summary>
    /// For example, a speaking rate of 1 gives 0.5; a rate of 2 gives 1.0, clamped to 0.62; and a
    /// rate of 0.2 gives 0.1, raised to 0.141.
    /// </summary>
    private static double MapRate(double speakingRate) => Math.Clamp(DefaultRate * speakingRate, MinimumRate, MaximumRate);

    private MacSpeechVoiceCatalogue LoadVoices() {
        // Returns an empty catalogue off macOS or without a block, which keeps IsEngineAvailable
        // false.
        if (!OperatingSystem.IsMacOS() || _block == nint.Zero) return new MacSpeechVoiceCatalogue(Array.Empty<MacSpeechVoice>());
        nint pool = MacObjectiveC.AllocInit("NSAutoreleasePool");
        try {
            nint voices = GetVoicesArray();
            // A missing array gives a count of 0. Null identifier, name or language strings become
            // empty strings.
            int count = voices == nint.Zero ? 0 : checked((int)MacObjectiveC.SendNUInt(voices, "count"));
            var entries = new MacSpeechVoice[count];
            for (int i = 0; i < count; i++) {
                nint voice = MacObjectiveC.SendIntPtr(voices, "objectAtIndex:", (nuint)i);
                entries[i] = new MacSpeechVoice(
                    MacObjectiveC.SendString(voice, "identifier") ?? "",
                    MacObjectiveC.SendString(voice, "name") ?? "",
                    MacObjectiveC.SendString(voice, "language") ?? "",
                    MacObjectiveC.SendNInt(voice, "quality")
                );
            }
            return new MacSpeechVoiceCatalogue(entries);
        } finally {
            MacObjectiveC.SendVoid(pool, "drain");
        }
    }

    private static nint GetVoicesArray() {
        nint voiceClass = MacObjectiveC.GetClass("AVSpeechSynthesisVoice");
        if (voiceClass == nint.Zero) return nint.Zero;
        // Uses speakingVoices when the class responds to it, otherwise speechVoices.
        return MacObjectiveC.SendBool(voiceClass, "respondsToSelector:", MacObjectiveC.GetSelector("speakingVoices"))
            ? MacObjectiveC.SendIntPtr(voiceClass, "speakingVoices")
            : MacObjectiveC.SendIntPtr(voiceClass, "speechVoices");
    }
}
