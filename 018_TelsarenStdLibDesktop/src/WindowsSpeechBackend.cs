/*
 * Speaks request text through the Windows speech synthesizer, or renders it to a WAV file, after
 * mapping the request's voice, rate and volume onto the synthesizer's settings. The names of
 * installed, enabled voices are read once and cached for the whole process under a static lock. On
 * non-Windows systems, or when enumeration throws, the cache holds an empty list. Each instance
 * lazily creates one synthesizer and reuses it; both output paths take an instance lock, redirect
 * output, apply settings, then block, polling until the prompt they started completes or
 * cancellation is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using System.Threading;

namespace Telsaren.StdLib.Desktop;

[SupportedOSPlatform("windows")]
internal sealed class WindowsSpeechBackend : ISpeechBackend, IDisposable
{
    /// <summary>
    /// Static, so every instance shares this gate and the voice cache it protects.
    /// </summary>
    private static readonly object VoiceCacheGate = new();
    /// <summary>
    /// Null means not yet queried; once set, even to an empty array, the cache is never refreshed.
    /// </summary>
    private static string[]? _cachedVoices;
    private readonly object _gate = new();
    private SpeechSynthesizer? _synthesizer;

    /// <summary>
    /// The first call may create a temporary synthesizer just to enumerate voices.
    /// </summary>
    public bool IsEngineAvailable => OperatingSystem.IsWindows() && GetVoices().Count > 0;

    public IReadOnlyList<string> GetVoices()
    {
        lock (VoiceCacheGate)
        {
            if (_cachedVoices != null)
                return _cachedVoices;

            if (!OperatingSystem.IsWindows())
            {
                _cachedVoices = [];
                return _cachedVoices;
            }

            try
            {
                using var synthesizer = new SpeechSynthesizer();
                _cachedVoices = synthesizer.GetInstalledVoices()
                    .Where(voice => voice.Enabled)
                    .Select(voice => voice.VoiceInfo.Name)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch
            {
                // A failed enumeration is cached as empty, so later calls do not retry and
                // IsEngineAvailable reports false.
                _cachedVoices = [];
            }

            return _cachedVoices;
        }
    }

    /// <summary>
    /// An empty name is accepted because ApplySettings then skips SelectVoice; other names match
    /// ignoring case.
    /// </summary>
    public bool IsValidVoice(string name) =>
        name.Length == 0 ||
        GetVoices().Contains(name, StringComparer.OrdinalIgnoreCase);

    public void SpeakAloud(
        SpeechRequest request,
        SpeechPlaybackPump playback,
        CancellationToken cancellation)
    {
        SpeechSynthesizer synthesizer = EnsureSynthesizer();
        // Serializes use of the shared synthesizer so one request's output target and settings
        // cannot change while another is speaking.
        lock (_gate)
        {
            // Output must be set on every call because SaveWave leaves the synthesizer pointed at
            // null output.
            synthesizer.SetOutputToDefaultAudioDevice();
            ApplySettings(synthesizer, request);
            WaitUntilSpoken(synthesizer, request.Text, cancellation);
        }
    }

    public void SaveWave(
        SpeechRequest request,
        string path,
        CancellationToken cancellation)
    {
        SpeechSynthesizer synthesizer = EnsureSynthesizer();
        lock (_gate)
        {
            try
            {
                // 22,050 Hz, 16-bit mono; failures such as an unwritable path surface as
                // SpeechBackendException.
                synthesizer.SetOutputToWaveFile(
                    path,
                    new SpeechAudioFormatInfo(
                        22050,
                        AudioBitsPerSample.Sixteen,
                        AudioChannel.Mono));
            }
            catch (Exception error)
            {
                throw new SpeechBackendException(
                    "The WAV file could not be created: " + error.Message);
            }

            try
            {
                ApplySettings(synthesizer, request);
                WaitUntilSpoken(synthesizer, request.Text, cancellation);
            }
            finally
            {
                // Runs even on failure or cancellation, detaching the file so the next request
                // does not write into it.
                synthesizer.SetOutputToNull();
            }
        }
    }

    public void Dispose() => _synthesizer?.Dispose();

    private SpeechSynthesizer EnsureSynthesizer()
    {
        if (!OperatingSystem.IsWindows())
            throw new SpeechBackendException("The Windows speech engine is only available on Windows.");

        if (_synthesizer != null)
            return _synthesizer;

        try
        {
            return _synthesizer = new SpeechSynthesizer();
        }
        catch (Exception error)
        {
            throw new SpeechBackendException(
                "The Windows speech engine could not be started: " + error.Message);
        }
    }

    private static void ApplySettings(
        SpeechSynthesizer synthesizer,
        SpeechRequest request)
    {
        // With an empty voice, the synthesizer keeps whatever voice it already has, which may be
        // one selected by an earlier request.
        if (request.Voice.Length > 0)
        {
            try { synthesizer.SelectVoice(request.Voice); }
            catch (Exception)
            {
                throw new SpeechBackendException(
                    "The voice '" + request.Voice + "' is not available.");
            }
        }

        // A speaking rate of 1.0 maps to 0, and each 0.1 step is one unit: 1.25 gives 2.5, which
        // rounds to 3; 0.4 gives -6; 3.0 gives 20, which is clamped to 10.
        synthesizer.Rate = Math.Clamp(
            (int)Math.Round(
                (request.SpeakingRate - 1.0) * 10.0,
                MidpointRounding.AwayFromZero),
            -10,
            10);
        // Volume is a 0–1 fraction scaled to 0–100: 0.125 gives 12.5, which rounds to 13; 1.5 is
        // clamped to 100 and negatives to 0.
        synthesizer.Volume = Math.Clamp(
            (int)Math.Round(
                request.Volume * 100.0,
                MidpointRounding.AwayFromZero),
            0,
            100);
    }

    private static void WaitUntilSpoken(
        SpeechSynthesizer synthesizer,
        string text,
        CancellationToken cancellation)
    {
        var done = new ManualResetEventSlim(false);
        Prompt? prompt = new Prompt(text);
        EventHandler<SpeakCompletedEventArgs> completed = (_, args) =>
        {
            // Only the prompt started here signals completion; the prompt is created before
            // SpeakAsync is called, so a completion raised before SpeakAsync returns is still seen.
            if (!ReferenceEquals(prompt, null) &&
                ReferenceEquals(args.Prompt, prompt))
                done.Set();
        };

        // Subscribed before SpeakAsync, so a fast completion cannot be missed.
        synthesizer.SpeakCompleted += completed;
        try
        {
            synthesizer.SpeakAsync(prompt);
            // The 50 ms wait bounds how long a cancellation request goes unnoticed.
            while (!done.Wait(50))
            {
                if (!cancellation.IsCancellationRequested)
                    continue;
                synthesizer.SpeakAsyncCancelAll();
                // Gives the cancelled prompt up to 5 seconds to report completion before the lock
                // is released and the handler removed.
                done.Wait(TimeSpan.FromSeconds(5));
                throw new OperationCanceledException(cancellation);
            }
        }
        finally
        {
            // Unsubscribing keeps handlers from piling up on the reused synthesizer.
            synthesizer.SpeakCompleted -= completed;
        }
    }
}
