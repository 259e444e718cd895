using MiniAudioExNET;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The default AudioOutput device: a MiniAudioExNET playback device whose data callback drains
/// the AudioOutputBuffer one period at a time.
/// </summary>
internal sealed class MiniAudioOutputDevice : IAudioOutputDevice
{
    private readonly AudioDevice _device;

    internal MiniAudioOutputDevice(AudioOutputBuffer buffer, int sampleRate, int periodFrames)
    {
        _device = new AudioDevice(sampleRate, buffer.Channels, periodFrames, buffer.Read);
    }

    public bool IsPlaying => _device.IsStarted;

    public void Start() => _device.Start();

    public void Stop() => _device.Stop();

    public void Dispose() => _device.Dispose();
}
