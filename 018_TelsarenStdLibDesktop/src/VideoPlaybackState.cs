/*
 * Lifecycle states of a video player, from Empty through Loading to Ended or Error.
 */
using Avalonia.Controls;

namespace Telsaren.StdLib.Desktop;

public enum VideoPlaybackState
{
    Empty,
    Loading,
    Ready,
    Buffering,
    Playing,
    Paused,
    Stopped,
    Ended,
    Error
}
