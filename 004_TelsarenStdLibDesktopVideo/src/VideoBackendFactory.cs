namespace Telsaren.StdLib.Desktop.Video;

/// <summary>Creates the native video backend used by the desktop runtime.</summary>
public sealed class VideoBackendFactory : IVideoPlayerBackendFactory
{
    /// <summary>Creates a native video player backend.</summary>
    public IVideoPlayerBackend Create() => new LibVlcVideoBackend();
}
