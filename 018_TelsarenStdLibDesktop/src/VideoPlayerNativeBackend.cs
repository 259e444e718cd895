using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace Telsaren.StdLib.Desktop;

#pragma warning disable CA1034
/// <summary>
///   Defines the playback state of a media player or video element.
/// </summary>
public enum VideoPlaybackState
{
  /// <summary>
  ///   The player has no loaded media source.
  /// </summary>
  Empty,
  /// <summary>
  ///   The backend is loading media or preparing playback.
  /// </summary>
  Loading,
  /// <summary>
  ///   The media is ready for playback.
  /// </summary>
  Ready,
  /// <summary>
  ///   Playback is unable to continue until buffering advances.
  /// </summary>
  Buffering,
  /// <summary>
  ///   Media is currently playing.
  /// </summary>
  Playing,
  /// <summary>
  ///   Playback is paused.
  /// </summary>
  Paused,
  /// <summary>
  ///   Playback has stopped and moved back to the start.
  /// </summary>
  Stopped,
  /// <summary>
  ///   Playback reached the end of the media.
  /// </summary>
  Ended,
  /// <summary>
  ///   The player encountered an error.
  /// </summary>
  Error
}

/// <summary>
///   Defines the kind of video player error.
/// </summary>
public enum VideoPlaybackError
{
  /// <summary>
  ///   No error is associated with the current state.
  /// </summary>
  None,
  /// <summary>
  ///   The native video player backend could not be created.
  /// </summary>
  BackendUnavailable,
  /// <summary>
  ///   The requested video file could not be found.
  /// </summary>
  FileNotFound,
  /// <summary>
  ///   The requested video resource could not be found.
  /// </summary>
  ResourceNotFound,
  /// <summary>
  ///   The current user is not allowed to open the video.
  /// </summary>
  AccessDenied,
  /// <summary>
  ///   The media source was found, but decoding or demuxing failed.
  /// </summary>
  LoadFailed,
  /// <summary>
  ///   Playback started, then failed before the clip finished.
  /// </summary>
  PlaybackFailed
}

/// <summary>
///   Describes the current built-in native video control indicators and timeline views
///     available to the user.
/// </summary>
/// <remarks>
///   The backend view still controls whether the current implementation can
///     display these views.
/// </remarks>
internal enum VideoPlayerControlStyle
{
  /// <summary>
  ///   Uses text captions like "play" and "pause", and groups the playtime
  ///     and cached range within the slider.
  /// </summary>
  Text,
  /// <summary>
  ///   Uses icon captions instead, and moves the cached range and play-time
  ///     outside the seek slider.
  /// </summary>
  Icons
}
#pragma warning restore CA1034
