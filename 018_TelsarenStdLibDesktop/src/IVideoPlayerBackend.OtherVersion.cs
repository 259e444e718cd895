/*
 * Abstracts a video engine behind an Avalonia control. A factory creates the backend, and
 * OpenAsync loads a source tagged with a generation number. The transport methods then drive
 * playback, and results come back through Report events.
 */
using Avalonia.Controls;

namespace Telsaren.StdLib.Desktop;

public interface IVideoPlayerBackend : IDisposable
{
    Control View { get; }

    event Action<VideoBackendReport> Report;

    Task OpenAsync(
        VideoMediaSource source,
        long generation,
        CancellationToken cancellationToken);

    void Play();

    void Pause();

    void Stop();

    void Clear();

    void Seek(long milliseconds);

    void Configure(double volume, bool muted, int stretch);
}

public interface IVideoPlayerBackendFactory
{
    IVideoPlayerBackend Create();
}
