using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Defines the backend responsible for a native multimedia/video control surface.
/// </summary>
public interface IVideoPlayerBackend : IDisposable
{
  /// <summary>
  ///   The native visual control representing the player surface.
  /// </summary>
  Control View { get; }

  /// <summary>
  ///   An event that indicates a report for native or backend messages.
  /// </summary>
  event Action<VideoBackendReport> Report;

  /// <summary>
  ///   Asynchronously opens a source for loading.
  /// </summary>
  /// <param name="source">The video source to load.</param>
  /// <param name="generation">The mono-incrementing integer associated with how
  ///   often this video control's source has changed in its lifetime.</param>
  /// <param name="cancellationToken">The cancellation.</param>
  /// <returns>A task that completes when the open operation finishes.</returns>
  Task OpenAsync
  (
    VideoMediaSource source,
    long generation,
    CancellationToken cancellationToken
  );

  /// <summary>
  ///   Plays the currently loaded media clip, or initiates loading.
  /// </summary>
  void Play();

  /// <summary>
  ///   Represents the pausing of the current media clip.
  /// </summary>
  void Pause();

  /// <summary>
  ///   Stops the current media clip.
  /// </summary>
  void Stop();

  /// <summary>
  ///   Clears the cache and any media playing or paused.
  /// </summary>
  void Clear();

  /// <summary>
  ///   Seeks to the requested timeline position in milliseconds.
  /// </summary>
  /// <param name="milliseconds">The timeline target position in milliseconds.</param>
  void Seek(long milliseconds);

  /// <summary>
  ///   Configures native player behaviour and overlay controls.
  /// </summary>
  /// <param name="volume">The desired volume.</param>
  /// <param name="muted">Whether the volume is muted.</param>
  /// <param name="stretch">The video surface stretch strategy setting.</param>
  void Configure
  (
    double volume,
    bool muted,
    int stretch
  );
}

/// <summary>
///   Provides a design surface for the specific native video player control backend.
/// </summary>
public interface IVideoPlayerBackendFactory
{
  /// <summary>
  ///   Creates the backend responsible for the native video player control.
  /// </summary>
  /// <returns>The created backend.</returns>
  IVideoPlayerBackend Create();
}

/// <summary>
///   Describes the kinds of reports that video player backends raise.
/// </summary>
public enum VideoReportKind
{
  /// <summary>
  ///   Indicates a load operation has finished.
  /// </summary>
  Loaded,
  /// <summary>
  ///   Indicates a change in the current playback state.
  /// </summary>
  State,
  /// <summary>
  ///   Indicates a change in playback position.
  /// </summary>
  Position,
  /// <summary>
  ///   Indicates the duration is available for the currently loaded media
  ///     source.
  /// </summary>
  Duration,
  /// <summary>
  ///   Indicates media playback reached EOF.
  /// </summary>
  Completed,
  /// <summary>
  ///   Indicates media playback encountered error.
  /// </summary>
  Failed
}
