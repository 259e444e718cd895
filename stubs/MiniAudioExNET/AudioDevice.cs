// Stand-in for MiniAudioExNET's playback device (the package is not served here). It stands for
// a sound card: once started, a background clock asks the data callback for one period of
// interleaved float frames every period, at the device's sample rate, and the frames are then
// discarded, as no audio output is driven.
namespace MiniAudioExNET;

public delegate void AudioDataCallback(Span<float> interleavedFrames);

public sealed class AudioDevice : IDisposable
{
    private readonly int _channels;
    private readonly int _periodFrames;
    private readonly TimeSpan _period;
    private readonly AudioDataCallback _callback;
    private CancellationTokenSource? _running;
    private Thread? _clock;

    public AudioDevice(int sampleRate, int channels, int periodFrames, AudioDataCallback callback)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channels <= 0) throw new ArgumentOutOfRangeException(nameof(channels));
        if (periodFrames <= 0) throw new ArgumentOutOfRangeException(nameof(periodFrames));
        _channels = channels;
        _periodFrames = periodFrames;
        _period = TimeSpan.FromSeconds((double)periodFrames / sampleRate);
        _callback = callback ?? throw new ArgumentNullException(nameof(callback));
    }

    public bool IsStarted => _running is not null;

    public void Start()
    {
        if (_running is not null) return;
        var running = new CancellationTokenSource();
        _running = running;
        _clock = new Thread(() => Pump(running.Token)) { IsBackground = true, Name = "Audio device" };
        _clock.Start();
    }

    public void Stop()
    {
        var running = Interlocked.Exchange(ref _running, null);
        if (running is null) return;
        running.Cancel();
        if (_clock != Thread.CurrentThread) _clock?.Join();
        _clock = null;
        running.Dispose();
    }

    public void Dispose() => Stop();

    private void Pump(CancellationToken token)
    {
        var period = new float[_periodFrames * _channels];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long periods = 0;
        while (!token.IsCancellationRequested)
        {
            _callback(period);
            periods++;
            var due = _period * periods - clock.Elapsed;
            if (due > TimeSpan.Zero) token.WaitHandle.WaitOne(due);
        }
    }
}
