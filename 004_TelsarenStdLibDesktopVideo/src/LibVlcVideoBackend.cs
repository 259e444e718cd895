/*
 * Drives a LibVLC media player behind an Avalonia native surface. Every player operation goes
 * through one bounded command channel, and a single owner task drains it in order, so the player,
 * media and playback fields are only changed on that task. Public calls, surface callbacks, a 100
 * ms poll timer and LibVLC events all post closures to the channel. Events carry the generation of
 * the open that registered them and are ignored once a later open replaces it. Settings and bounds
 * updates coalesce to their newest value, and state leaves through Report. Dispose completes the
 * channel, and the owner task then releases the media and the shared engine.
 */
using System.Diagnostics;
using System.Threading.Channels;
using Avalonia.Controls;
using Avalonia.Platform;
using LibVLCSharp.Shared;

namespace Telsaren.StdLib.Desktop.Video;

internal sealed class LibVlcVideoBackend : IVideoPlayerBackend, IDisposable
{
    private readonly NativeVideoSurface _view;
    private readonly Task _owner;
    private readonly Timer _poll;
    private LibVLC? _engine; private Media? _media; private MediaPlayer? _player;
    /// <summary>
    /// With capacity 64, TryWrite fails instead of waiting when the queue is full, and callers turn
    /// that into exceptions or dropped polls. Only Forward's WriteAsync waits for room, until the
    /// lifetime token cancels.
    /// </summary>
    private readonly Channel<Func<Task>> _commands = Channel.CreateBounded<Func<Task>>(new BoundedChannelOptions(64) { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait });
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// A _duration of -1 means no length is known yet; parsing or polling replaces it.
    /// </summary>
    private long _generation, _position, _duration = -1;
    /// <summary>
    /// Each pending flag is 0 or 1, so at most one coalesced settings command and one bounds
    /// command sit in the queue at once.
    /// </summary>
    private int _settingsPending, _boundsPending, _lastVideoOutputs;
    private double _volume = 1, _viewWidth = 320, _viewHeight = 180, _scaling = 1;
    /// <summary>
    /// Stretch codes as read by ApplyConfiguration: 0 uses the surface scaling, 1 forces the view's
    /// aspect ratio, and 3 crops to the view. Any other value, including the default 2, leaves all
    /// three unset.
    /// </summary>
    private int _stretch = 2, _width, _height, _disposed, _pollPending;
    /// <summary>
    /// _state follows what the player reported, while _desired is what the caller last asked for;
    /// event handlers compare the two before changing _state.
    /// </summary>
    private VideoPlaybackState _state, _desired;
    /// <summary>
    /// _pendingSurfacePlay records a Play that arrived before any surface handle existed, for
    /// UpdateHandle to carry out later.
    /// </summary>
    private bool _hasVideo, _muted, _pendingSurfacePlay;
    private IPlatformHandle? _handle;
    private VolumeSettings _latestSettings = new(1, false, 2);
    private SurfaceBounds _latestBounds = new(320, 180, 1);
    internal int VideoOutputCount => Volatile.Read(ref _lastVideoOutputs);
    /// <summary>
    /// The read is queued, so it sees the player after all earlier commands have run. It yields 0
    /// and nulls when nothing is loaded, and it fails at once if the queue refuses the write.
    /// </summary>
    internal Task<(float Scale, string? Aspect, string? Crop)> ReadPresentationAsync()
    {
        var result = new TaskCompletionSource<(float, string?, string?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_commands.Writer.TryWrite(() => { result.TrySetResult((_player?.Scale ?? 0, _player?.AspectRatio, _player?.CropGeometry)); return Task.CompletedTask; }))
            result.TrySetException(new InvalidOperationException("The video command owner is unavailable."));
        return result.Task;
    }

    public Control View => _view;
    internal Task Completion => _owner;
    public event Action<VideoBackendReport>? Report;

    internal LibVlcVideoBackend()
    {
        _view = new NativeVideoSurface(SetHandle, SetBounds);
        _owner = Task.Run(OwnCommands);
        _poll = new Timer(_ =>
        {
            // A tick is skipped while disposed or while a poll is still queued, so a slow owner
            // never collects more than one poll.
            if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _pollPending, 1) != 0) return;
            // The flag is cleared before Poll runs so the next tick can queue again; if the write
            // fails, it is reset here instead.
            if (!_commands.Writer.TryWrite(() => { Interlocked.Exchange(ref _pollPending, 0); Poll(); return Task.CompletedTask; }))
                Interlocked.Exchange(ref _pollPending, 0);
        }, null, 100, 100);
    }

    private async Task OwnCommands()
    {
        // However the loop ends, the finally releases the media and drops the engine reference,
        // both on this task.
        try
        {
            // ReadAllAsync finishes only after Dispose completes the writer and every queued
            // command has run.
            await foreach (var command in _commands.Reader.ReadAllAsync())
            {
                // A throwing command reports Failed and the loop continues, while cancellation is
                // ignored quietly.
                try { await command().ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception) { Emit(VideoReportKind.Failed); }
            }
        }
        finally { ReleaseMedia(); if (_engine is not null) { SharedVideoEngine.Release(); _engine = null; } _lifetime.Dispose(); }
    }

    private void Enqueue(Action action)
    {
        if (Volatile.Read(ref _disposed) != 0) return;  // shutting down - drop stale UI updates
        // The disposed check is repeated inside the closure because commands queued before Dispose
        // still run while the channel drains.
        if (!_commands.Writer.TryWrite(() => { if (Volatile.Read(ref _disposed) == 0) action(); return Task.CompletedTask; }))
            throw new InvalidOperationException("The video command queue is full. Wait for the current operation before issuing more commands.");
    }

    /// <summary>
    /// Discarding the task lets LibVLC's event callback return without waiting for queue room.
    /// </summary>
    private void Event(long generation, Action action) => _ = Forward(generation, action);

    private async Task Forward(long generation, Action action)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // This waits for room so events are not lost. When the command runs, the generation
        // captured at registration must still equal _generation, so events from a replaced player
        // do nothing.
        try { await _commands.Writer.WriteAsync(() => { if (generation == _generation && Volatile.Read(ref _disposed) == 0) action(); return Task.CompletedTask; }, _lifetime.Token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is OperationCanceledException or ChannelClosedException) { }
    }

    public Task OpenAsync(VideoMediaSource source, long generation, CancellationToken cancellationToken)
    {
        // The returned task completes only when the queued open command has finished, failed or
        // been cancelled.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_commands.Writer.TryWrite(async () =>
        {
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
                linked.Token.ThrowIfCancellationRequested();
                // The previous media is released and the new generation set before any await, so
                // the old player's late events no longer match.
                ReleaseMedia(); _generation = generation; _desired = _state = VideoPlaybackState.Loading; _position = 0; _duration = -1;
                // The engine is acquired once per backend and returned in the owner's finally.
                if (_engine is null)
                    try { _engine = SharedVideoEngine.Acquire(); }
                    catch (Exception ex) { throw new VideoBackendUnavailableException("The bundled native video runtime could not be initialised.", ex); }
                var media = source.IsUrl ? new Media(_engine, source.Location, FromType.FromLocation) : new Media(_engine, source.Location, FromType.FromPath);
                _media = media;
                Trace.WriteLine("Video: preparing media metadata.");
                MediaParsedStatus status;
                // The parse is given 30 000 ms. The yield in finally makes the rest of the command
                // continue on a thread-pool thread instead of the thread that finished the parse.
                try
                {
                    status = await media.Parse(source.IsUrl ? MediaParseOptions.ParseNetwork : MediaParseOptions.ParseLocal, 30_000, linked.Token).ConfigureAwait(false);
                }
                finally { await Task.Yield(); }
                Trace.WriteLine("Video: media metadata preparation returned " + status + ".");
                linked.Token.ThrowIfCancellationRequested();
                // A local file must parse fully. For a URL, a timeout or failed parse is tolerated
                // and playback is tried anyway.
                if (status != MediaParsedStatus.Done && !source.IsUrl)
                    throw new InvalidDataException("Media preparation failed.");
                var tracks = media.Tracks;
                if (status == MediaParsedStatus.Done && !tracks.Any(track => track.TrackType is TrackType.Audio or TrackType.Video))
                    throw new InvalidDataException("Media preparation found no playable audio or video streams.");
                _duration = media.Duration;
                var videoTrack = tracks.FirstOrDefault(track => track.TrackType == TrackType.Video);
                // The TrackType comparison, not a null test, decides whether a video track was
                // found.
                _hasVideo = videoTrack.TrackType == TrackType.Video;
                // The checked casts throw on sizes above int.MaxValue, and the catch below turns
                // that into a failed open.
                _width = _hasVideo ? checked((int)videoTrack.Data.Video.Width) : 0;
                _height = _hasVideo ? checked((int)videoTrack.Data.Video.Height) : 0;
                var player = _player = new MediaPlayer(_engine) { Media = media, EnableKeyInput = false, EnableMouseInput = false };
                // If pause is wanted, for example after UpdateHandle restarts a paused video, the
                // player is paused again as soon as it plays.
                player.Playing += (_, _) => Event(generation, () =>
                {
                    if (_desired == VideoPlaybackState.Paused) { player.SetPause(true); return; }
                    if (_desired != VideoPlaybackState.Playing) return;
                    _state = VideoPlaybackState.Playing; Emit(VideoReportKind.State);
                });
                // ApplyConfiguration here restores the volume and mute that UpdateHandle silenced
                // while it restored a paused video.
                player.Paused += (_, _) => Event(generation, () =>
                {
                    if (_desired != VideoPlaybackState.Paused) return;
                    _state = VideoPlaybackState.Paused; ApplyConfiguration(); Emit(VideoReportKind.State);
                });
                // The state toggles at 100 % cache: Cache 40 while Playing gives Buffering, and a
                // later Cache 100 gives Playing again.
                player.Buffering += (_, e) => Event(generation, () =>
                {
                    if (_desired != VideoPlaybackState.Playing) return;
                    if (e.Cache >= 100 && _state == VideoPlaybackState.Buffering) { _state = VideoPlaybackState.Playing; Emit(VideoReportKind.State); }
                    if (e.Cache < 100 && _state == VideoPlaybackState.Playing) { _state = VideoPlaybackState.Buffering; Emit(VideoReportKind.State); }
                });
                // End of media after a Stop, when _desired is Stopped, reports nothing.
                player.EndReached += (_, _) => Event(generation, () =>
                {
                    if (_desired is VideoPlaybackState.Playing or VideoPlaybackState.Paused) { _state = VideoPlaybackState.Ended; Emit(VideoReportKind.Completed); }
                });
                player.EncounteredError += (_, _) => Event(generation, () => { _state = VideoPlaybackState.Error; Emit(VideoReportKind.Failed); });
                // The handle and configuration are applied before the player first plays; playback
                // then waits for an explicit Play.
                ApplyHandle();
                ApplyConfiguration();
                _desired = _state = VideoPlaybackState.Ready;
                Emit(VideoReportKind.Loaded);
                completion.TrySetResult();
            }
            catch (OperationCanceledException ex) { ReleaseMedia(); completion.TrySetCanceled(ex.CancellationToken); }
            catch (Exception ex) { ReleaseMedia(); completion.TrySetException(ex); }
        })) completion.TrySetException(new InvalidOperationException("The video command queue is full."));
        return completion.Task;
    }

    public void Play() => Enqueue(() =>
    {
        if (_player is null) return;
        _desired = VideoPlaybackState.Playing;
        // Without a surface, the request is remembered, and UpdateHandle starts playback once a
        // handle arrives.
        if (_handle is null) { _pendingSurfacePlay = true; return; }
        _pendingSurfacePlay = false; ApplyConfiguration();
        if (_state == VideoPlaybackState.Playing) return;
        // From Ended the player is stopped before Play is called again.
        if (_state == VideoPlaybackState.Ended) _player.Stop();
        if (!_player.Play()) { _state = VideoPlaybackState.Error; Emit(VideoReportKind.Failed); }
    });
    /// <summary>
    /// If the player is not yet playing, the Playing handler pauses it later because _desired is
    /// Paused.
    /// </summary>
    public void Pause() => Enqueue(() => { _pendingSurfacePlay = false; _desired = VideoPlaybackState.Paused; if (_player?.IsPlaying == true) _player.SetPause(true); });
    /// <summary>
    /// Stop reports Stopped directly instead of waiting for a player event.
    /// </summary>
    public void Stop() => Enqueue(() => { if (_player is null) return; _pendingSurfacePlay = false; _desired = VideoPlaybackState.Stopped; _player.Stop(); _position = 0; _state = VideoPlaybackState.Stopped; Emit(VideoReportKind.State); });
    /// <summary>
    /// The seek is dropped when no player is loaded or the media cannot seek.
    /// </summary>
    public void Seek(long milliseconds) => Enqueue(() => { if (_player is { IsSeekable: true }) _player.Time = milliseconds; });
    /// <summary>
    /// Clear resets state without emitting a report.
    /// </summary>
    public void Clear() => Enqueue(() => { ReleaseMedia(); _state = _desired = VideoPlaybackState.Empty; });

    public void Configure(double volume, bool muted, int stretch)
    {
        Volatile.Write(ref _latestSettings, new VolumeSettings(volume, muted, stretch));
        // Only the call that moves the flag from 0 to 1 queues a command. That command reads the
        // newest values when it runs, so three quick calls apply once, with the last values. If
        // Enqueue throws, the flag is reset so a later call can queue again.
        if (Interlocked.Exchange(ref _settingsPending, 1) != 0) return;
        try { Enqueue(() => { Interlocked.Exchange(ref _settingsPending, 0); var value = Volatile.Read(ref _latestSettings); _volume = value.Volume; _muted = value.Muted; _stretch = value.Stretch; ApplyConfiguration(); }); }
        catch { Interlocked.Exchange(ref _settingsPending, 0); throw; }
    }

    private sealed record VolumeSettings(double Volume, bool Muted, int Stretch);

    private void ApplyConfiguration()
    {
        if (_player is null) return;
        // A volume of 0.75 becomes 75.
        _player.Volume = (int)Math.Round(_volume * 100); _player.Mute = _muted;
        _player.Scale = _stretch == 0 ? (float)_scaling : 0;
        // For a 320×180 view at scaling 1.5 this gives 480:270; each side is clamped to at least
        // 1.
        var width = Math.Max(1, (int)Math.Round(_viewWidth * _scaling)); var height = Math.Max(1, (int)Math.Round(_viewHeight * _scaling));
        _player.AspectRatio = _stretch == 1 ? width + ":" + height : null;
        _player.CropGeometry = _stretch == 3 ? width + ":" + height : null;
    }

    private sealed record SurfaceBounds(double Width, double Height, double Scaling);

    /// <summary>
    /// Uses the same coalescing scheme as Configure, for the surface size and scaling.
    /// </summary>
    private void SetBounds(double width, double height, double scaling)
    {
        Volatile.Write(ref _latestBounds, new SurfaceBounds(width, height, scaling));
        if (Interlocked.Exchange(ref _boundsPending, 1) != 0) return;
        try { Enqueue(() => { Interlocked.Exchange(ref _boundsPending, 0); var value = Volatile.Read(ref _latestBounds); _viewWidth = value.Width; _viewHeight = value.Height; _scaling = value.Scaling; ApplyConfiguration(); }); }
        catch { Interlocked.Exchange(ref _boundsPending, 0); throw; }
    }

    private void SetHandle(IPlatformHandle? handle)
    {
        // Attaching a handle is queued without waiting. Detaching (null) blocks the caller until
        // the owner task has stopped the player and cleared its window; after disposal it waits
        // for the owner task to end instead.
        var detached = handle is null ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        if (Volatile.Read(ref _disposed) != 0)
        {
            if (handle is null) _owner.GetAwaiter().GetResult();
            return;
        }
        if (!_commands.Writer.TryWrite(() =>
        {
            try
            {
                UpdateHandle(handle);
                detached?.TrySetResult();
            }
            catch (Exception ex)
            {
                detached?.TrySetException(ex);
                // The rethrow lets the owner loop also report Failed, while the blocked caller
                // gets the same exception.
                throw;
            }
            return Task.CompletedTask;
        }))
            throw new InvalidOperationException("The video surface could not be detached because its command queue is full.");
        detached?.Task.GetAwaiter().GetResult();
    }

    private void UpdateHandle(IPlatformHandle? handle)
    {
        // On detach the current position is saved and the player stopped. For example, a video
        // paused at 42 000 ms is later resumed at that time.
        if (handle is null && _player is not null)
        {
            _position = Math.Max(0, _player.Time);
            _player.Stop();
        }
        _handle = handle;
        ApplyHandle();
        // Playback is restarted only if rendering had begun or a Play was waiting for the surface;
        // a pending Play from Ready starts without a seek.
        var renderingPrepared = _state is VideoPlaybackState.Playing or VideoPlaybackState.Paused or VideoPlaybackState.Buffering;
        if (handle is not null && _player is not null && (renderingPrepared || _pendingSurfacePlay))
        {
            _pendingSurfacePlay = false;
            if (_state == VideoPlaybackState.Ended) _player.Stop();
            // While a paused video is restored it stays muted until the Paused event reapplies the
            // configuration.
            if (_desired == VideoPlaybackState.Paused) _player.Mute = true;
            else ApplyConfiguration();
            if (!_player.Play()) { _state = VideoPlaybackState.Error; Emit(VideoReportKind.Failed); return; }
            if (renderingPrepared) _player.Time = _position;
            if (_desired == VideoPlaybackState.Paused) _player.SetPause(true);
        }
    }

    private void ApplyHandle()
    {
        if (_player is null) return;
        // With no handle, IntPtr.Zero is passed so the player drops its window. On Linux the X
        // window id is narrowed to uint.
        var value = _handle?.Handle ?? IntPtr.Zero;
        if (OperatingSystem.IsWindows()) _player.Hwnd = value;
        else if (OperatingSystem.IsMacOS()) _player.NsObject = value;
        else if (OperatingSystem.IsLinux()) _player.XWindow = (uint)value.ToInt64();
    }

    private void Poll()
    {
        // Polling is skipped until playback has begun and after errors.
        if (_player is null || _state is VideoPlaybackState.Empty or VideoPlaybackState.Loading or VideoPlaybackState.Ready or VideoPlaybackState.Error) return;
        Volatile.Write(ref _lastVideoOutputs, (int)_player.VoutCount);
        // Negative Time or Length readings are ignored, so the last good values are kept.
        var time = _player.Time; if (time >= 0) _position = time;
        var length = _player.Length; if (length >= 0) _duration = length;
        // If video outputs appear for media whose parse found no video track, for instance an
        // unparsed URL, the size is read late.
        if (!_hasVideo && _player.VoutCount > 0 && _media is not null)
        {
            var video = _media.Tracks.FirstOrDefault(track => track.TrackType == TrackType.Video);
            if (video.TrackType == TrackType.Video)
            {
                _hasVideo = true; _width = (int)video.Data.Video.Width; _height = (int)video.Data.Video.Height;
            }
        }
        Emit(VideoReportKind.Position);
    }

    /// <summary>
    /// Runs on the owner task, so Report handlers run there synchronously, with a snapshot of
    /// current fields.
    /// </summary>
    private void Emit(VideoReportKind kind) =>
        Report?.Invoke(new VideoBackendReport(_generation, kind, _state, _position, _duration, _player?.IsSeekable ?? false, _player?.CanPause ?? false, _hasVideo, _width, _height, ""));
    private void ReleaseMedia()
    {
        var player = _player;
        // The field is cleared before Stop and Dispose so nothing else reaches a player that is
        // being torn down.
        _player = null;
        if (player is not null)
        {
            player.Stop();
            player.Dispose();
        }
        var media = _media;
        if (media is not null)
        {
            Trace.WriteLine("Video: joining media preparation before release.");
            // Parsing is stopped before the media is disposed. Repeated calls find both fields
            // null and only reset the metadata below.
            media.ParseStop();
            Trace.WriteLine("Video: media preparation joined.");
            media.Dispose();
            _media = null;
            Trace.WriteLine("Video: media released.");
        }
        _width = _height = 0; _hasVideo = false; Volatile.Write(ref _lastVideoOutputs, 0);
        _pendingSurfacePlay = false;
    }

    public void Dispose()
    {
        // The exchange makes repeat calls do nothing. Dispose does not wait: queued Enqueue
        // commands see the flag and skip, and Completion finishes after the owner's finally has
        // released everything.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _poll.Dispose();
        _lifetime.CancelAsync();
        _commands.Writer.TryComplete();
    }
}
