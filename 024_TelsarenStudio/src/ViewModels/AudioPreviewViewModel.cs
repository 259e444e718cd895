/*
 * Drives an audio preview for one selected clip. Select stores the selection, bytes and path,
 * checks the extension and the data, and starts an asynchronous decode through the backend. When
 * the load completes, the session is published and the play, pause, stop and seek commands turn
 * on. While playing, a dispatcher timer calls Poll to mirror the session position and to detect
 * the end. Each Release bumps a generation counter, so a late load knows it is stale and disposes
 * its own session. Session calls run through Execute, which resets on failure but keeps the
 * selection so Retry can reload.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// The small transport projection for one active audio document. This type
/// owns the decode/play/seek operations of the selected clip and their lifetime.
/// </summary>
public sealed partial class AudioPreviewViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Shared by all instances. It holds the preview that is playing now. TogglePlayback stops that
    /// preview before starting another, so only one plays through these commands.
    /// </summary>
    private static AudioPreviewViewModel? _playingPreview;

    private readonly IAudioPreviewBackend _backend;
    private readonly DispatcherTimer _timer;
    private CancellationTokenSource? _loadCancellation;
    private IAudioPreviewSession? _session;
    /// <summary>
    /// LoadAsync compares the value it started with against this counter. A load for an older
    /// selection then neither publishes its session nor clears IsLoading.
    /// </summary>
    private int _generation;
    private bool _disposed;
    /// <summary>
    /// True while SetPosition writes Position. This lets OnPositionChanged tell an internal update
    /// from a user seek, so it does not seek the session back.
    /// </summary>
    private bool _updatingPosition;
    private object? _selection;
    private byte[]? _data;
    private string? _path;
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private bool _isReady;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private bool _isSeeking;
    [ObservableProperty] private double _duration;
    [ObservableProperty] private double _position;
    [ObservableProperty] private double _volume = 0.8d;
    [ObservableProperty] private string _message = "";
    /// <summary>
    /// The task of the latest load started by Select, or Task.CompletedTask if none has run.
    /// </summary>
    internal Task PendingLoad { get; private set; } = Task.CompletedTask;

    public AudioPreviewViewModel() : this(new NativeAudioPreviewBackend()) { }

    internal AudioPreviewViewModel(IAudioPreviewBackend backend)
    {
        _backend = backend;
        // Ticks every 50 ms. The timer runs only between Play and pause, stop, completion or
        // release.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _timer.Tick += OnTick;
    }

    public string PlayLabel => IsPlaying ? "Pause" : "Play";
    public string TimeSummary => $"{FormatTime(Position)} / {FormatTime(Duration)}";

    internal void Select(object? selection, byte[]? data, string? path)
    {
        if (_disposed) return;

        var previousPath = _path;
        // The check uses reference equality, so a new array with the same bytes counts as a
        // change. Because extensions are compared, clip.wav to clip.mp3 reloads, while clip.wav to
        // take2.WAV keeps playing.
        if (ReferenceEquals(_selection, selection)
            && ReferenceEquals(_data, data)
            && string.Equals(Path.GetExtension(previousPath), Path.GetExtension(path), StringComparison.OrdinalIgnoreCase))
        {
            // The same selection and bytes keep the current playback; only the
            // path is retargeted. A new selection object or byte snapshot resets.
            _path = path;
            return;
        }

        // Release clears all state and bumps the generation before the new values are stored. This
        // invalidates any load still in flight.
        Release();
        _selection = selection;
        _data = data;
        _path = path;
        // Every audio extension makes the panel visible. Extensions that cannot be previewed only
        // get a message.
        IsVisible = path is not null
            && (MediaPreview.IsAudio(path) || MediaPreview.IsOtherAudio(path));
        if (!IsVisible || _disposed)
        {
            return;
        }
        if (!MediaPreview.IsAudio(path!))
        {
            Message = "Audio preview supports WAV, MP3, FLAC and OGG files.";
            return;
        }
        if (data is not { Length: > 0 })
        {
            Message = "This audio file is empty.";
            return;
        }

        Message = "Loading audio…";
        IsLoading = true;
        _loadCancellation = new CancellationTokenSource();
        // _generation already holds the value after Release's increment. LoadAsync checks against
        // this value.
        PendingLoad = LoadAsync(data, path!, _generation, _loadCancellation.Token);
    }

    /// <summary>
    /// Retry is offered only after a failed or unfinished load of non-empty audio that can be
    /// previewed.
    /// </summary>
    private bool CanRetry => !_disposed && IsVisible && !IsReady && !IsLoading
        && _data is { Length: > 0 } && _path is not null
        && MediaPreview.IsAudio(_path);

    [RelayCommand(CanExecute = nameof(CanRetry))]
    private void Retry()
    {
        var selection = _selection;
        var data = _data;
        var path = _path;

        // Retry restarts the load for the same selection.
        _selection = null;
        // With _selection cleared, the same-selection shortcut in Select no longer matches. Select
        // therefore releases and starts a fresh load.
        Select(selection, data, path);
    }

    [RelayCommand(CanExecute = nameof(IsReady))]
    private void TogglePlayback() => Execute(() =>
    {
        if (IsPlaying)
        {
            _session!.Pause();
            SetPosition(_session.Position);
            IsPlaying = false;
            _timer.Stop();
            Message = "Paused";
        }
        else
        {
            if (!ReferenceEquals(_playingPreview, this))
            {
                _playingPreview?.Stop();
            }

            _playingPreview = this;
            // After completion, for example Position 12.0 of Duration 12.0, Play rewinds to zero
            // instead of ending at once.
            if (Position >= Duration)
            {
                _session!.Seek(0);
                SetPosition(0);
            }

            _session!.Play();
            IsPlaying = true;
            Message = "Playing";
            _timer.Start();
        }
    });

    [RelayCommand(CanExecute = nameof(IsReady))]
    private void Stop()
    {
        // If the session calls throw, Execute has already released. The UI reset below still runs.
        Execute(() =>
        {
            _session!.Pause();
            _session.Seek(0);
        });

        _timer.Stop();
        IsPlaying = false;
        SetPosition(0);
        if (ReferenceEquals(_playingPreview, this))
        {
            _playingPreview = null;
        }

        // Only a ready preview reports Stopped, so an error message set by Execute stays visible.
        if (IsReady)
        {
            Message = "Stopped";
        }
    }

    internal void Poll()
    {
        if (!IsPlaying || _session is null) return;

        Execute(() =>
        {
            // While the user drags (IsSeeking), the session position is not written, so the drag
            // is not overwritten.
            if (!IsSeeking)
            {
                SetPosition(_session.Position);
            }

            // The session stopped by itself, so it reached the end. The display is snapped to, for
            // example, 0:12.00 / 0:12.00.
            if (!_session.IsPlaying)
            {
                IsPlaying = false;
                _timer.Stop();
                if (!IsSeeking)
                {
                    SetPosition(Duration);
                }

                Message = "Completed";
                if (ReferenceEquals(_playingPreview, this))
                {
                    _playingPreview = null;
                }
            }
        });
    }

    private void OnTick(object? sender, EventArgs e) => Poll();

    partial void OnIsVisibleChanged(bool value) => RetryCommand.NotifyCanExecuteChanged();
    partial void OnIsReadyChanged(bool value)
    {
        TogglePlaybackCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        RetryCommand.NotifyCanExecuteChanged();
    }
    partial void OnIsLoadingChanged(bool value) => RetryCommand.NotifyCanExecuteChanged();
    partial void OnIsPlayingChanged(bool value) => OnPropertyChanged(nameof(PlayLabel));
    partial void OnDurationChanged(double value) => OnPropertyChanged(nameof(TimeSummary));
    partial void OnPositionChanged(double value)
    {
        OnPropertyChanged(nameof(TimeSummary));
        // Only user changes reach the seek. Writes made through SetPosition, and changes with no
        // session, stop here.
        if (_updatingPosition || _session is null) return;

        // The value is clamped and written back, for example 15 with Duration 12 becomes 12, and
        // NaN becomes 0. _updatingPosition keeps that write from coming back here.
        double bounded = double.IsFinite(value) ? Math.Clamp(value, 0, Duration) : 0;
        SetPosition(bounded);
        Execute(() => _session!.Seek(bounded));
    }

    private void SetPosition(double value)
    {
        _updatingPosition = true;
        try
        {
            Position = value;
        }
        finally
        {
            _updatingPosition = false;
        }
    }

    private void Execute(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // Keep the selection so the failure stays visible and Retry can reload it.
            var selection = _selection;
            var data = _data;
            var path = _path;
            Release();
            _selection = selection;
            _data = data;
            _path = path;
            IsVisible = true;
            Message = ex.Message;
            RetryCommand.NotifyCanExecuteChanged();
        }
    }

    partial void OnVolumeChanged(double value)
    {
        // For example, 1.5 is assigned back as 1. That re-enters this handler with a value in
        // range, which then reaches the session. The early return avoids applying it twice.
        double bounded = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
        if (value != bounded)
        {
            Volume = bounded;
            return;
        }

        if (_session is not null)
        {
            Execute(() => _session!.SetVolume(bounded));
        }
    }

    private async Task LoadAsync(byte[] data, string path, int generation, CancellationToken token)
    {
        IAudioPreviewSession? loaded = null;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, where the property writes
            // below take place.
            loaded = await _backend.LoadAsync(data, path, token).ConfigureAwait(true);
            if (_disposed || generation != _generation || token.IsCancellationRequested)
            {
                // A stale load is disposed in finally; the latest selection wins.
                return;
            }

            if (!double.IsFinite(loaded.Duration) || loaded.Duration <= 0)
            {
                // The catch below shows this message, and finally disposes the rejected session.
                throw new InvalidDataException("This audio file contains no playable samples.");
            }

            // Apply the live control state to the newly decoded stream, then
            // publish the session.
            loaded.SetVolume(Volume);
            _session = loaded;
            // Nulling the local hands ownership to _session, so finally does not dispose it.
            loaded = null; // retained
            Duration = _session.Duration;
            IsReady = true;
            Message = "Ready — playback starts when you press Play.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Only the current load on a live instance reports its error. Once IsLoading drops,
            // Retry becomes available.
            if (!_disposed && generation == _generation)
            {
                Message = ex.Message;
            }
        }
        finally
        {
            loaded?.Dispose();

            // A stale load leaves IsLoading to the load that replaced it.
            if (generation == _generation)
            {
                IsLoading = false;
            }
        }
    }

    internal void Release()
    {
        // Incrementing first marks any load in flight as stale before it is cancelled.
        _generation++;
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        _timer.Stop();
        _session?.Dispose();
        _session = null;

        _selection = null;
        _data = null;
        _path = null;
        IsVisible = false;
        IsLoading = false;
        IsReady = false;
        IsPlaying = false;
        IsSeeking = false;
        Duration = 0;
        SetPosition(0);
        Message = "";
        if (ReferenceEquals(_playingPreview, this))
        {
            _playingPreview = null;
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing. _disposed also makes later Select calls and pending loads
        // return early.
        if (_disposed) return;
        _disposed = true;
        Release();
        _timer.Tick -= OnTick;
    }

    private static string FormatTime(double seconds)
    {
        var value = TimeSpan.FromSeconds(seconds);
        // The hour format applies only from 3600 s. For example, 75.5 s shows 1:15.50 and 3725 s
        // shows 1:02:05.00.
        return value.ToString(seconds >= 3600 ? @"h\:mm\:ss\.ff" : @"m\:ss\.ff");
    }
}
