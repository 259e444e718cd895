/*
 * Streams synthesised speech samples to an audio output device, with backpressure. On the first
 * Write it creates a one-second buffer, copies samples in as space frees up, and opens the device
 * only once 250 ms of audio is queued. Finish starts the device for utterances too short to reach
 * that level, then waits for the buffer to drain. Abort also runs from the cancellation token's
 * callback, possibly on another thread, so every shared field is read and written under _gate.
 */
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

using VM = Telsaren.VM.VM;

internal sealed class SpeechPlaybackPump : IDisposable
{
    /// <summary>
    /// Amount of audio queued before the device starts, so playback does not underrun at once; at
    /// 22050 Hz this is 22050 * 250 / 1000 = 5512 frames.
    /// </summary>
    private const int PrimerMs = 250;
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(10);
    private readonly VM _vm;
    private readonly CancellationToken _cancellation;
    private readonly CancellationTokenRegistration _cancellationRegistration;
    private AudioOutputBuffer? _buffer;
    private IAudioOutputDevice? _device;
    private int _sampleRate;
    private bool _started;
    private bool _aborted;
    private readonly object _gate = new();

    internal SpeechPlaybackPump(VM vm, CancellationToken cancellation)
    {
        _vm = vm;
        _cancellation = cancellation;
        // If the token is already cancelled, Register runs Abort immediately, and the pump starts
        // out aborted.
        _cancellationRegistration =
            cancellation.Register(static state => ((SpeechPlaybackPump)state!).Abort(), this);
    }

    internal void Write(int sampleRate, ReadOnlySpan<float> samples)
    {
        _cancellation.ThrowIfCancellationRequested();
        EnsureBuffer(sampleRate);
        var written = 0;
        while (written < samples.Length)
        {
            _cancellation.ThrowIfCancellationRequested();
            int accepted;
            lock (_gate)
            {
                // After an abort, the remaining samples are dropped without error; this check also
                // covers EnsureBuffer returning early and leaving _buffer null.
                if (_aborted) break;
                accepted = _buffer!.Write(samples, written, samples.Length - written);
            }
            // A full buffer accepts fewer frames than offered, and the rest is retried every 10 ms
            // while the device drains it.
            written += accepted;
            StartWhenPrimed();
            if (written < samples.Length) Thread.Sleep(PollInterval); // backpressure
        }
    }

    internal void Finish()
    {
        _cancellation.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_aborted) return;
            // Utterances shorter than the primer never start the device in Write, so it starts
            // here; with no buffer, nothing was written.
            if (_buffer != null && !_started) StartDeviceLocked();
        }
        while (true)
        {
            _cancellation.ThrowIfCancellationRequested();
            lock (_gate)
            {
                // Returns once the device has consumed every buffered frame, or once an abort has
                // emptied the buffer.
                if (_aborted || _buffer == null || _buffer.BufferedFrames == 0) break;
            }
            Thread.Sleep(PollInterval);
        }
    }

    internal void Abort()
    {
        lock (_gate)
        {
            if (_aborted) return;
            _aborted = true;
            if (_device != null)
                try { _device.Stop(); } catch { }
            _buffer?.Clear();
        }
    }

    public void Dispose()
    {
        _cancellationRegistration.Dispose();
        Abort();
        lock (_gate) _device?.Dispose();
    }

    private void EnsureBuffer(int sampleRate)
    {
        lock (_gate)
        {
            if (_aborted) return;
            if (_buffer != null)
            {
                // The buffer and device are sized for the first rate, so later calls must match
                // it.
                if (sampleRate != _sampleRate)
                    throw new SpeechBackendException(
                        $"The speech engine changed its sample rate from {_sampleRate} to {sampleRate}.");
                return;
            }
            _sampleRate = sampleRate;
            // One second of headroom; the device is created only once primed.
            var capacityFrames = Math.Max(sampleRate, sampleRate / 10);
            _buffer = new AudioOutputBuffer(1, capacityFrames);
            _buffer.Playing = true;
        }
    }

    private void StartWhenPrimed()
    {
        lock (_gate)
        {
            if (_started || _aborted || _buffer == null) return;
            if (_buffer.BufferedFrames < _sampleRate * PrimerMs / 1000) return;
            StartDeviceLocked();
        }
    }

    private void StartDeviceLocked()
    {
        // The device period is a hundredth of the rate with a floor of 64: 22050 Hz gives 220 and
        // 6000 Hz gives 64.
        _device = AudioOutputMethods.CreateDevice(_vm, _buffer!, _sampleRate, Math.Max(64, _sampleRate / 100));
        try
        {
            _device.Start();
            _started = true;
        }
        catch
        {
            _device.Dispose();
            _device = null;
            throw;
        }
    }
}
