using System.Buffers.Binary;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The queue between a producer (AudioOutput.Write, the speech pump) and the output device: a
/// ring of interleaved float frames. The device reads whole periods; while Playing, a read that
/// finds too few frames is padded with silence and counted as an underrun.
/// </summary>
internal sealed class AudioOutputBuffer
{
    private readonly object _gate = new();
    private readonly float[] _samples;
    private int _readFrame;
    private int _bufferedFrames;
    private long _underruns;
    private volatile bool _playing;

    internal AudioOutputBuffer(int channels, int capacityFrames)
    {
        if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels));
        if (capacityFrames < 1) throw new ArgumentOutOfRangeException(nameof(capacityFrames));
        Channels = channels;
        CapacityFrames = capacityFrames;
        _samples = new float[checked(channels * capacityFrames)];
    }

    internal AudioOutputBuffer(int channels, int sampleRate, int capacityFrames)
        : this(channels, capacityFrames)
    {
        SampleRate = sampleRate;
    }

    internal int Channels { get; }

    internal int SampleRate { get; }

    internal int CapacityFrames { get; }

    internal bool Playing
    {
        get => _playing;
        set => _playing = value;
    }

    internal int BufferedFrames
    {
        get { lock (_gate) return _bufferedFrames; }
    }

    internal int AvailableFrames
    {
        get { lock (_gate) return CapacityFrames - _bufferedFrames; }
    }

    internal long UnderrunCount => Interlocked.Read(ref _underruns);

    internal void Clear()
    {
        lock (_gate)
        {
            _readFrame = 0;
            _bufferedFrames = 0;
        }
    }

    /// <summary>Queues frames of Double samples; returns how many frames fitted.</summary>
    internal int Write(TelsarenArray samples, int offsetFrames, int frameCount) =>
        WriteFrames(offsetFrames, frameCount, index => (float)samples[index].AsNumber);

    /// <summary>
    /// Queues frames of packed samples, little-endian Float32 (format 0) or Signed16 (format 1);
    /// returns how many frames fitted.
    /// </summary>
    internal int Write(byte[] bytes, int sampleFormat, int offsetFrames, int frameCount) =>
        sampleFormat == AudioOutputMethods.Float32
            ? WriteFrames(offsetFrames, frameCount,
                index => BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(index * 4, 4)))
            : WriteFrames(offsetFrames, frameCount,
                index => BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(index * 2, 2)) / 32768f);

    /// <summary>Queues interleaved float frames; returns how many frames fitted.</summary>
    internal int Write(ReadOnlySpan<float> samples, int offsetFrames, int frameCount)
    {
        lock (_gate)
        {
            var frames = Math.Min(frameCount, CapacityFrames - _bufferedFrames);
            for (var frame = 0; frame < frames; frame++)
                for (var channel = 0; channel < Channels; channel++)
                    _samples[SlotOf(_bufferedFrames + frame, channel)] =
                        samples[(offsetFrames + frame) * Channels + channel];
            _bufferedFrames += frames;
            return frames;
        }
    }

    /// <summary>
    /// Fills the device's period with interleaved frames. Missing frames become silence, and while
    /// Playing such a shortfall counts as one underrun.
    /// </summary>
    internal void Read(Span<float> destination)
    {
        var wanted = destination.Length / Channels;
        lock (_gate)
        {
            var frames = Math.Min(wanted, _bufferedFrames);
            for (var frame = 0; frame < frames; frame++)
                for (var channel = 0; channel < Channels; channel++)
                    destination[frame * Channels + channel] = _samples[SlotOf(frame, channel)];
            destination[(frames * Channels)..].Clear();
            _readFrame = (_readFrame + frames) % CapacityFrames;
            _bufferedFrames -= frames;
            if (frames < wanted && _playing) Interlocked.Increment(ref _underruns);
        }
    }

    private int WriteFrames(int offsetFrames, int frameCount, Func<int, float> sample)
    {
        lock (_gate)
        {
            var frames = Math.Min(frameCount, CapacityFrames - _bufferedFrames);
            for (var frame = 0; frame < frames; frame++)
                for (var channel = 0; channel < Channels; channel++)
                    _samples[SlotOf(_bufferedFrames + frame, channel)] =
                        sample((offsetFrames + frame) * Channels + channel);
            _bufferedFrames += frames;
            return frames;
        }
    }

    private int SlotOf(int frameFromRead, int channel) =>
        (_readFrame + frameFromRead) % CapacityFrames * Channels + channel;
}
