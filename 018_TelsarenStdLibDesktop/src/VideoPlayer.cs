using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Skia;
using SkiaSharp;
using MiniAudioExNET;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Thrown when video playback cannot be started because no backend could be created.
/// </summary>
public sealed class VideoBackendUnavailableException(string message, Exception inner)
    : Exception(message, inner);

/// <summary>
/// User-facing media source: a local file path or a full media URL.
/// </summary>
///
/// <param name="Location">
/// Local path or URL.
/// </param>
/// <param name="IsUrl">
/// Whether <paramref name="Location"/> should be opened as a remote media URL.
/// </param>
public sealed record VideoMediaSource(string Location, bool IsUrl);

/// <summary>
/// Immutable snapshot delivered from a backend worker to the UI thread.
/// </summary>
///
/// <param name="Generation">Player media generation associated with the report.</param>
/// <param name="Kind">Event classification.</param>
/// <param name="State">Playback state after applying the report.</param>
/// <param name="PositionMilliseconds">Current playback timestamp in milliseconds.</param>
/// <param name="DurationMilliseconds">Media duration in milliseconds; negative when unknown.</param>
/// <param name="CanSeek">Whether the current backend reports seekable media.</param>
/// <param name="CanPause">Whether the current backend reports pauseable media.</param>
/// <param name="HasVideo">Whether the backend has found a video track or surface.</param>
/// <param name="VideoWidth">Reported video width in pixels, or zero when unknown.</param>
/// <param name="VideoHeight">Reported video height in pixels, or zero when unknown.</param>
/// <param name="ErrorMessage">Human-readable diagnostic for failure reports; empty for success.</param>
public sealed record VideoBackendReport(
    long Generation,
    VideoReportKind Kind,
    VideoPlaybackState State,
    long PositionMilliseconds = 0,
    long DurationMilliseconds = -1,
    bool CanSeek = false,
    bool CanPause = false,
    bool HasVideo = false,
    int VideoWidth = 0,
    int VideoHeight = 0,
    string ErrorMessage = "");
