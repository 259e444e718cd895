/*
 * Reasons video playback can fail, with None meaning no error.
 */
namespace Telsaren.StdLib.Desktop;

public enum VideoPlaybackError
{
    None,
    BackendUnavailable,
    FileNotFound,
    ResourceNotFound,
    AccessDenied,
    LoadFailed,
    PlaybackFailed
}
