/*
 * Hosts a video-playback control for script code: a VideoPlayer class is registered with the VM,
 * and each script instance gets a VideoPlayerState holding playback metadata, the Avalonia view
 * and a backend made by a per-VM factory. Script calls and toolbar clicks record intent
 * (_wantPlay, _wantStopped) and forward it to the backend once media has loaded. Backend reports
 * arrive through Receive and are posted through the VM callbacks to Apply, which updates metadata,
 * moves the state and fires script events. A Generation counter, advanced by Clear, makes every
 * queued report or callback from earlier media fall through without effect. UI updates are
 * snapshotted and posted to the Avalonia UI thread by RefreshView.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.VM;
using System.Runtime.CompilerServices;
namespace Telsaren.StdLib.Desktop;

internal static partial class VideoPlayerMethods
{
    /// <summary>
    /// Event names declared on the script class at registration; Apply, Fail, ChangeState and
    /// FireMetadataReset raise them by these exact strings.
    /// </summary>
    internal static readonly string[] Events =
    [
        "MediaLoaded", "PlaybackStarted", "PlaybackCompleted", "PlaybackError",
        "StateChanged", "PositionChanged", "DurationChanged"
    ];

    /// <summary>
    /// Mutable holder, so a backend factory can be replaced for a VM without re-adding the table
    /// entry.
    /// </summary>
    private sealed class BackendFactory
    {
        internal Func<IVideoPlayerBackend> Create = VideoBackendLoader.Create;
    }

    /// <summary>
    /// One factory holder per VM; entries are keyed weakly, so a VM that is no longer referenced
    /// does not stay alive because of this table.
    /// </summary>
    private static readonly ConditionalWeakTable<VM.VM, BackendFactory> Factories = [];

    /// <summary>
    /// Creates the holder for the VM on first use and replaces its delegate; states that create
    /// their backend afterwards use the new factory.
    /// </summary>
    internal static void SetBackendFactory(VM.VM vm, Func<IVideoPlayerBackend> factory)
        => Factories.GetOrCreateValue(vm).Create = factory;

    internal sealed partial class VideoPlayerState
    {
        private readonly VM.VM _vm;
        private readonly VM.TelsarenInstance _instance;
        internal VM.IExecutionNativeCallbacks? Callbacks;
        internal ControlState? ControlState;
        internal long Generation;
        internal VideoPlaybackState State = VideoPlaybackState.Empty;
        internal long PositionMilliseconds;
        /// <summary>
        /// -1 means the duration is unknown; Seek and the Position setter skip the upper bound
        /// check in that case, and HasDuration reports false.
        /// </summary>
        internal long DurationMilliseconds = -1;
        internal VideoPlaybackError ErrorCode = VideoPlaybackError.None;
        internal string ResourceName = "";
        internal string Source = "";
        internal string ErrorMessage = "";
        internal string PlayButtonCaption = "", PauseButtonCaption = "", StopButtonCaption = "";
        internal string MuteButtonCaption = "", UnmuteButtonCaption = "";
        internal VideoPlayerStrings Strings = VideoPlayerStrings.Resolve(null);
        internal bool AutoPlay, Loop, Muted, CanSeek, CanPause, HasVideo;
        internal bool ShowControls = true;
        internal double Volume = 1.0;
        internal int Stretch = 2;
        internal int VideoWidth, VideoHeight;
        private IVideoPlayerBackend? _backend;
        private CancellationTokenSource? _loading;
        private Border? _surface;
        private Grid? _toolbar;
        private Button? _playButton, _stopButton, _muteButton;
        private Slider? _position, _volume;
        private TextBlock? _time;
        /// <summary>
        /// Set while RefreshView writes slider values, so the ValueChanged handlers do not treat
        /// those writes as user seeks or volume changes.
        /// </summary>
        private bool _updatingUi;
        /// <summary>
        /// Playback intent kept apart from the reported State: _wantPlay and _wantStopped are
        /// applied when the Loaded report arrives, and _started makes PlaybackStarted fire once per
        /// run.
        /// </summary>
        private bool _loaded, _wantPlay, _wantStopped, _started;
        /// <summary>
        /// Integer flag so ReleaseNative can claim it with Interlocked.Exchange and readers on
        /// other threads see it through Volatile.Read.
        /// </summary>
        private int _released;
        /// <summary>
        /// 1 while a coalesced position callback is queued; Receive uses it to keep at most one
        /// such callback outstanding.
        /// </summary>
        private int _progressPending;
        private VideoBackendReport? _latestProgress;

        public VideoPlayerState(VM.VM vm, VM.TelsarenInstance instance)
        {
            _vm = vm; _instance = instance;
        }

        internal bool Released => Volatile.Read(ref _released) != 0;
        internal Button? PlayButton => _playButton;
        internal Grid? Toolbar => _toolbar;

        /// <summary>
        /// Must run on the UI thread, as the constructor does through Dispatcher.UIThread.Invoke;
        /// builds a fixed 320 by 220 panel with the video surface filling the space above a
        /// toolbar.
        /// </summary>
        internal void CreateView()
        {
            Strings = ResolveStrings();
            _surface = new Border { Background = Brushes.Black, ClipToBounds = true };
            var panel = new DockPanel { Width = 320, Height = 220, ClipToBounds = true };
            // Five columns hold Play, Stop, the star-sized position slider, Mute and Volume in
            // that order; the second row holds the time text across all five.
            _toolbar = new Grid
            {
                ColumnDefinitions = new("Auto,Auto,*,Auto,Auto"),
                RowDefinitions = new("Auto,Auto"),
                ColumnSpacing = 4,
                Margin = new(4)
            };
            // Disabled until RefreshView finds a source that playback can be requested for.
            _playButton = new Button { Content = Strings.PlayText, MinWidth = 50, IsEnabled = false };
            _stopButton = new Button { Content = Strings.StopText };
            _muteButton = new Button { Content = Strings.MuteText };
            // The 0 to 1 range is only a placeholder; RefreshView sets Maximum to the duration in
            // milliseconds, with at least 1.
            _position = new Slider { Minimum = 0, Maximum = 1, MinWidth = 20, IsEnabled = false };
            _volume = new Slider { Minimum = 0, Maximum = 1, Value = 1, Width = 55 };
            _time = new TextBlock { Text = "0:00 / --:--", VerticalAlignment = VerticalAlignment.Center };
            // Chooses Pause or Play from State as it is when the posted action runs, not when the
            // click happened.
            _playButton.Click += (_, _) => Ui(s =>
            {
                if (s.State == VideoPlaybackState.Playing) s.Pause(); else s.Play();
            });
            _stopButton.Click += (_, _) => Ui(s => s.Stop());
            _muteButton.Click += (_, _) => Ui(s =>
            {
                s.Muted = !s.Muted;
                s.Configure();
            });
            // The slider value is read on the UI thread before posting; the posted action seeks
            // only if the media still reports that it can seek, so a stale drag does not reach
            // Seek's exception.
            _position.ValueChanged += (_, _) =>
            {
                if (_updatingUi) return;
                var position = (long)_position.Value;
                Ui(s =>
                {
                    if (s.CanSeek) s.Seek(position);
                });
            };
            _volume.ValueChanged += (_, _) =>
            {
                if (_updatingUi) return;
                var value = _volume.Value;
                Ui(s =>
                {
                    s.Volume = value;
                    s.Configure();
                });
            };
            Control[] controls = [_playButton, _stopButton, _position, _muteButton, _volume];
            for (var column = 0; column < controls.Length; column++) { Grid.SetColumn(controls[column], column); _toolbar.Children.Add(controls[column]); }
            Grid.SetRow(_time, 1); Grid.SetColumnSpan(_time, 5); _toolbar.Children.Add(_time);
            AutomationProperties.SetName(_position, Strings.PlaybackPositionName);
            AutomationProperties.SetName(_volume, Strings.PlaybackVolumeName);
            DockPanel.SetDock(_toolbar, Dock.Bottom);
            // The toolbar is added first and docked to the bottom, so the surface, added last,
            // takes the remaining space.
            panel.Children.Add(_toolbar); panel.Children.Add(_surface);
            ControlState = new ControlState { AvaloniaControl = panel, InnerControl = _surface };
        }

        /// <summary>
        /// Every UI-originated action goes through the VM callbacks and is dropped if the player
        /// has been released by the time it runs.
        /// </summary>
        private void Ui(Action<VideoPlayerState> action)
            => Callbacks?.Post(_ => { if (!Released) action(this); });

        private void Fire(string name, params VM.Value[] arguments)
            => ControlMethods.FireEvent(_vm, _instance, "VideoPlayer", name, arguments);

        /// <summary>
        /// Fires StateChanged only on a real change. The return value tells the caller whether it
        /// may go on: false when Generation moved or the player was released while the event was
        /// being raised, in which case later steps would act on newer media.
        /// </summary>
        private bool ChangeState(VideoPlaybackState state)
        {
            var generation = Generation;
            if (State != state)
            {
                State = state;
                RefreshView();
                Fire("StateChanged");
            }
            return generation == Generation && !Released;
        }

        /// <summary>
        /// Detaches the pending load token atomically, so a concurrent caller cannot cancel or
        /// dispose it twice; cancellation and disposal finish in the background.
        /// </summary>
        private void CancelLoad()
        {
            var loading = Interlocked.Exchange(ref _loading, null);
            if (loading != null) _ = CancelLoadingAsync(loading);
        }

        /// <summary>
        /// With allowEmpty, an empty name clears the player instead of failing. Names must be
        /// forward-slash relative paths: "clips/intro.mp4" passes and maps to
        /// root/Resources/Files/clips/intro.mp4, while "/a.mp4", "clips//a.mp4", "../a.mp4", "C:x"
        /// and "a\\b" are rejected.
        /// </summary>
        internal void LoadResource(string name, bool allowEmpty = true)
        {
            if (name.Length == 0)
            {
                if (!allowEmpty) throw Invalid("LoadResource requires a resource name; use Clear to empty the player.");
                Clear();
                return;
            }
            if (name.Length > 1024 || name.Any(char.IsControl) || name.Contains('\\') || name.Contains(':') ||
                Path.IsPathRooted(name) || name.Split('/').Any(p => p.Length == 0 || p is "." or ".."))
                throw Invalid("Resource names must be canonical project-relative paths.");
            // Without a resource root set on the VM, resources resolve from the process's current
            // directory.
            var root = _vm.ResourceRootDirectory ?? Environment.CurrentDirectory;
            var path = Path.Combine(root, "Resources", "Files", name.Replace('/', Path.DirectorySeparatorChar));
            // Missing resources are reported with ResourceNotFound rather than the generic load
            // failure.
            Begin(new VideoMediaSource(path, false), name, name, VideoPlaybackError.ResourceNotFound);
        }

        internal void LoadFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl))
                throw Invalid("LoadFile requires a local file path.");
            // Relative paths are resolved against the current directory; path format exceptions
            // are turned into a script-level invalid-argument error.
            try { path = Path.GetFullPath(path); }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { throw Invalid("LoadFile requires a valid local file path."); }
            Begin(new VideoMediaSource(path, false), path, "", VideoPlaybackError.FileNotFound);
        }

        internal void LoadUrl(string text)
        {
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
                uri.Scheme is not ("http" or "https") || text.Any(char.IsControl) || !string.IsNullOrEmpty(uri.UserInfo))
                throw Invalid("LoadURL requires an HTTP or HTTPS URL without embedded credentials.");
            Begin(new VideoMediaSource(uri.AbsoluteUri, true), uri.AbsoluteUri, "", VideoPlaybackError.LoadFailed);
        }

        /// <summary>
        /// Exceptions never escape; they are posted back as failures for the same generation, so a
        /// failure from replaced media is ignored.
        /// </summary>
        private async Task Open(VideoMediaSource source, long generation, CancellationToken token)
        {
            try { await _backend!.OpenAsync(source, generation, token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                Callbacks?.Post(_ =>
                {
                    if (!Released && generation == Generation && State == VideoPlaybackState.Loading)
                        Fail(VideoPlaybackError.LoadFailed, "Opening the media exceeded 30 seconds.");
                });
            }
            catch (Exception error)
            {
                Callbacks?.Post(_ =>
                {
                    if (!Released && generation == Generation)
                    {
                        // Backend or native library load errors map to BackendUnavailable;
                        // everything else, including decode failures, maps to LoadFailed.
                        var code = error is VideoBackendUnavailableException or DllNotFoundException or BadImageFormatException ? VideoPlaybackError.BackendUnavailable : VideoPlaybackError.LoadFailed;
                        Fail(code, error is VideoBackendUnavailableException or DllNotFoundException or BadImageFormatException
                            ? "The selected video runtime could not be loaded. Repair Studio or rebuild this application with video support."
                            : "The media could not be opened or decoded.");
                    }
                });
            }
        }

        private static async Task CancelLoadingAsync(CancellationTokenSource source)
        {
            // The source is disposed even if a registered cancellation callback throws.
            try { await source.CancelAsync(); } finally { source.Dispose(); }
        }

        /// <summary>
        /// Reads the VM's factory each time it is called, so the most recent SetBackendFactory call
        /// wins.
        /// </summary>
        private IVideoPlayerBackend BackendFactory()
            => Factories.GetOrCreateValue(_vm).Create();

        private void ResetMetadata()
        {
            PositionMilliseconds = 0; DurationMilliseconds = -1;
            CanSeek = CanPause = HasVideo = false; VideoWidth = VideoHeight = 0;
            ErrorCode = VideoPlaybackError.None; ErrorMessage = "";
        }

        /// <summary>
        /// Can be called from any thread; the released check stops reports that arrive after
        /// ReleaseNative from queueing work.
        /// </summary>
        internal void Receive(VideoBackendReport report)
        {
            if (Released) return;
            if (report.Kind == VideoReportKind.Position)
            {
                // Position reports must not enqueue once per frame. Keep only the latest snapshot and at most one dispatcher callback.
                Volatile.Write(ref _latestProgress, report);
                // Only the first report since the last callback posts one; later reports just
                // overwrite _latestProgress, so ten reports before the callback runs produce one
                // Apply with the tenth.
                if (Interlocked.Exchange(ref _progressPending, 1) != 0) return;
                Callbacks?.Post(_ =>
                {
                    // The flag is cleared before the snapshot is read, so a report that lands
                    // after this point queues a fresh callback instead of being lost.
                    Interlocked.Exchange(ref _progressPending, 0);
                    if (Volatile.Read(ref _latestProgress) is { } latest) Apply(latest);
                });
                return;
            }
            // Loaded, Completed, Failed and State reports are each posted, so none is merged away.
            Callbacks?.Post(_ => Apply(report));
        }

        /// <summary>
        /// Runs through the VM callbacks. Reports from an older generation, or received while the
        /// player is Empty or in Error, are discarded before any field is touched.
        /// </summary>
        internal void Apply(VideoBackendReport report)
        {
            if (Released || report.Generation != Generation || State is VideoPlaybackState.Empty or VideoPlaybackState.Error) return;
            var oldPosition = PositionMilliseconds; var oldDuration = DurationMilliseconds;
            // Clamped so that Time's checked multiplication by 10,000 cannot overflow:
            // 922337203685477 × 10,000 stays below long.MaxValue.
            PositionMilliseconds = Math.Clamp(report.PositionMilliseconds, 0, 922337203685477);
            // Any negative duration becomes -1, the unknown marker.
            DurationMilliseconds = report.DurationMilliseconds < 0 ? -1 : Math.Min(report.DurationMilliseconds, 922337203685477);
            CanSeek = report.CanSeek; CanPause = report.CanPause; HasVideo = report.HasVideo;
            VideoWidth = report.VideoWidth; VideoHeight = report.VideoHeight;
            // Progress is a high-frequency presentation event. PositionChanged is therefore generational latest-state, not a durable queue.
            if (oldDuration != DurationMilliseconds) Fire("DurationChanged");
            // The DurationChanged handlers may have cleared, reloaded or released the player; if
            // so, the rest of this report belongs to stale media.
            if (report.Generation != Generation || Released) return;
            if (report.Kind == VideoReportKind.Failed)
            {
                // A failure after loading is a playback failure; one before loading is a load
                // failure.
                Fail(_loaded ? VideoPlaybackError.PlaybackFailed : VideoPlaybackError.LoadFailed, "The media could not be opened or decoded.");
                return;
            }
            // _loaded guards against a repeated Loaded report. The load token is cancelled so the
            // pending open cannot later be turned into a failure.
            if (report.Kind == VideoReportKind.Loaded && !_loaded)
            {
                _loaded = true; CancelLoad();
                // A Stop issued while loading leaves the media Stopped; otherwise it lands Paused
                // until Play is requested.
                if (!ChangeState(_wantStopped ? VideoPlaybackState.Stopped : VideoPlaybackState.Paused)) return;
                Fire("MediaLoaded");
                // Play is requested only if no MediaLoaded handler cleared, replaced or released
                // the media and intent still asks for playback.
                if (report.Generation == Generation && !Released && _wantPlay && State != VideoPlaybackState.Empty)
                    _backend?.Play();
            }
            else if (report.Kind == VideoReportKind.Completed)
            {
                // A completion reached after Stop was requested is ignored, so it neither loops
                // nor becomes Ended.
                if (_wantStopped) return;
                // With Loop, playback restarts only if the script still wants to play; otherwise
                // the run ends and _started resets so the next Play fires PlaybackStarted again.
                if (Loop && _wantPlay) _backend?.Play();
                else
                {
                    _wantPlay = false; _started = false;
                    if (!ChangeState(VideoPlaybackState.Ended)) return;
                    Fire("PlaybackCompleted");
                }
            }
            else if (report.Kind == VideoReportKind.State)
            {
                if (!ChangeState(report.State)) return;
                // PlaybackStarted fires on the first Playing report of a run; pause and resume
                // within a run keep _started set, while Stopped or Error end the run.
                if (report.State == VideoPlaybackState.Playing && !_started) { _started = true; Fire("PlaybackStarted"); }
                if (report.State is VideoPlaybackState.Stopped or VideoPlaybackState.Error) _started = false;
            }
            // State event handlers may have changed the media, so the position event and refresh
            // are skipped for stale data.
            if (report.Generation != Generation || Released) return;
            if (oldPosition != PositionMilliseconds) Fire("PositionChanged");
            RefreshView();
        }

        /// <summary>
        /// Runs at most once per error: later failures while already in Error are ignored until
        /// Clear or a new load leaves that state.
        /// </summary>
        private void Fail(VideoPlaybackError code, string message)
        {
            if (Released || State == VideoPlaybackState.Error) return;
            CancelLoad(); _wantPlay = false;
            ErrorCode = code; ErrorMessage = message; _backend?.Clear();
            if (!ChangeState(VideoPlaybackState.Error)) return;
            Fire("PlaybackError", VM.Value.Int((long)code), VM.Value.Str(message));
        }

        /// <summary>
        /// True when a source is set and the player is not in Error; RefreshView enables the Play
        /// button from this.
        /// </summary>
        private bool CanRequestPlayback => Source.Length > 0 && State != VideoPlaybackState.Error;

        /// <summary>
        /// Before loading, only records the intent; the Loaded branch of Apply starts playback
        /// later.
        /// </summary>
        internal void Play()
        {
            if (Source.Length == 0 || State == VideoPlaybackState.Error) return;
            _wantPlay = true; _wantStopped = false;
            if (_loaded && State != VideoPlaybackState.Playing) _backend?.Play();
        }

        /// <summary>
        /// Throws only for media that is loaded, playing and reported as not pausable; in every
        /// other case pausing is just recorded intent.
        /// </summary>
        internal void Pause()
        {
            if (_loaded && State == VideoPlaybackState.Playing && !CanPause)
                throw Invalid("This media cannot be paused.");
            var wasPlaying = _wantPlay;
            _wantPlay = false; _wantStopped = false;
            // The backend is told to pause only when it was playing, had been asked to play, or
            // has ended; a loaded but stopped player stays stopped with nothing sent.
            if (_loaded && State is not (VideoPlaybackState.Paused))
            {
                // Pausing a loading player becomes the latest intent. Do not ask a not-yet-open backend to pause behind it.
                if (wasPlaying || State is VideoPlaybackState.Playing or VideoPlaybackState.Ended)
                    _backend?.Pause();
            }
        }

        /// <summary>
        /// While loading, this makes the Loaded report land in Stopped; once loaded, the backend is
        /// stopped unless already Stopped.
        /// </summary>
        internal void Stop()
        {
            _wantPlay = false; _wantStopped = true;
            if (_loaded && State != VideoPlaybackState.Stopped) _backend?.Stop();
        }

        /// <summary>
        /// Bounds are in milliseconds: with a 60,000 ms duration, 60,000 is accepted and 60,001
        /// throws; with an unknown duration any non-negative value passes.
        /// </summary>
        internal void Seek(long milliseconds)
        {
            if (!CanSeek || !_loaded) throw Invalid("The current media cannot be sought.");
            if (milliseconds < 0 || DurationMilliseconds >= 0 && milliseconds > DurationMilliseconds)
                throw Invalid("Position is outside the current media duration.");
            _backend?.Seek(milliseconds);
        }

        /// <summary>
        /// Sends the current volume, mute flag and stretch mode together, then refreshes so the
        /// mute button face follows Muted.
        /// </summary>
        internal void Configure()
        {
            _backend?.Configure(Volume, Muted, Stretch);
            RefreshView();
        }

        /// <summary>
        /// Generation is bumped first, so every report and posted callback from the previous media
        /// is dropped by Apply, Open and ChangeState.
        /// </summary>
        internal void Clear()
        {
            var oldPosition = PositionMilliseconds; var oldDuration = DurationMilliseconds;
            Generation++;
            var generation = Generation;
            CancelLoad();
            _wantPlay = _wantStopped = _loaded = _started = false;
            _backend?.Clear();
            Source = ResourceName = ""; ResetMetadata();
            // Stops early when StateChanged or metadata event handlers loaded new media or
            // released the player, so the refresh does not show the newer media's state as
            // cleared.
            if (!ChangeState(VideoPlaybackState.Empty) || !FireMetadataReset(oldPosition, oldDuration, generation)) return;
            RefreshView();
        }

        /// <summary>
        /// Raises DurationChanged and PositionChanged only for values that actually changed,
        /// checking after each one that handlers did not move Generation or release the player.
        /// </summary>
        private bool FireMetadataReset(long oldPosition, long oldDuration, long generation)
        {
            if (oldDuration != DurationMilliseconds) Fire("DurationChanged");
            if (Released || generation != Generation) return false;
            if (oldPosition != PositionMilliseconds) Fire("PositionChanged");
            return !Released && generation == Generation;
        }

        /// <summary>
        /// The exchange makes this run once even with concurrent calls. Unsubscribing before
        /// Dispose keeps late backend reports out of Receive; the surface child is detached on the
        /// UI thread, where Avalonia controls must be changed.
        /// </summary>
        internal void ReleaseNative()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            CancelLoad();
            var backend = Interlocked.Exchange(ref _backend, null); if (backend != null) { backend.Report -= Receive; backend.Dispose(); }
            Dispatcher.UIThread.Post(() => { if (_surface != null) _surface.Child = null; });
        }

        /// <summary>
        /// A caption set to an empty or whitespace-only string falls back to the localised shared
        /// text; the accessibility names always come from the shared strings.
        /// </summary>
        private VideoPlayerStrings ResolveStrings()
        {
            var shared = VideoPlayerStrings.Resolve(_vm.LocalisationProvider);
            return new(
                CaptionOr(PlayButtonCaption, shared.PlayText), CaptionOr(PauseButtonCaption, shared.PauseText),
                CaptionOr(StopButtonCaption, shared.StopText), CaptionOr(MuteButtonCaption, shared.MuteText),
                CaptionOr(UnmuteButtonCaption, shared.UnmuteText), shared.PlaybackPositionName, shared.PlaybackVolumeName);
        }

        private static string CaptionOr(string overrideCaption, string sharedCaption)
            => string.IsNullOrWhiteSpace(overrideCaption) ? sharedCaption : overrideCaption;

        /// <summary>
        /// Values are snapshotted on the calling thread before posting, so the UI thread uses one
        /// consistent set even if the fields change before the post runs.
        /// </summary>
        internal void RefreshView()
        {
            var state = State; var position = PositionMilliseconds; var duration = DurationMilliseconds;
            var seek = CanSeek; var show = ShowControls; var volume = Volume; var muted = Muted;
            var canPlay = CanRequestPlayback;
            Strings = ResolveStrings();
            var strings = Strings; var icons = ControlStyle == VideoPlayerControlStyle.Icons;
            Dispatcher.UIThread.Post(() =>
            {
                // _toolbar is null until CreateView has run, and a released player must not touch
                // the view.
                if (Released || _toolbar is null) return;
                _updatingUi = true;
                try
                {
                    _toolbar.IsVisible = show;
                    _playButton!.Content = Face(_playButton, state == VideoPlaybackState.Playing ? strings.PauseText : strings.PlayText, state == VideoPlaybackState.Playing ? "\u23F8" : "\u25B6", icons);
                    _playButton.IsEnabled = canPlay;
                    _stopButton!.Content = Face(_stopButton, strings.StopText, "\u25A0", icons);
                    _muteButton!.Content = Face(_muteButton, muted ? strings.UnmuteText : strings.MuteText, muted ? "\U0001F507" : "\U0001F50A", icons);
                    _position!.IsEnabled = seek;
                    // Maximum is at least 1, so an unknown duration (-1) or a zero duration still
                    // gives the slider a valid range; the value is capped to that maximum.
                    _position.Maximum = Math.Max(1, duration);
                    _position.Value = Math.Min(_position.Maximum, position);
                    _volume!.Value = volume;
                    _time!.Text = FormatTime(position) + " / " + (duration >= 0 ? FormatTime(duration) : "--:--");
                    AutomationProperties.SetName(_position, strings.PlaybackPositionName);
                    AutomationProperties.SetName(_volume, strings.PlaybackVolumeName);
                }
                finally { _updatingUi = false; }
            });
        }

        /// <summary>
        /// Whole seconds, with hours only when needed: 65,000 ms gives "1:05" and 3,725,000 ms
        /// gives "1:02:05".
        /// </summary>
        private static string FormatTime(long milliseconds)
        {
            var total = milliseconds / 1000;
            return total < 3600 ? $"{total / 60}:{total % 60:00}" : $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}";
        }
    }

    /// <summary>
    /// Links each script instance to its state; entries are weak, so the state lives only as long
    /// as its instance.
    /// </summary>
    private static readonly ConditionalWeakTable<VM.TelsarenInstance, VideoPlayerState> States = [];

    /// <summary>
    /// Every property and method goes through here, so using the object before its constructor ran
    /// is reported as a script error.
    /// </summary>
    internal static VideoPlayerState GetState(VM.TelsarenInstance instance)
    {
        if (!States.TryGetValue(instance, out var state))
            throw Invalid("The control has not been constructed.");
        return state;
    }

    /// <summary>
    /// Does nothing for instances that were never constructed.
    /// </summary>
    internal static void ReleaseNativeView(VM.TelsarenInstance instance)
    {
        if (States.TryGetValue(instance, out var state)) state.ReleaseNative();
    }

    /// <summary>
    /// The class inherits from the "Control" global, so Control must be registered on the VM before
    /// this runs.
    /// </summary>
    internal static void Register(VM.VM vm)
    {
        vm.TryGetGlobal("Control", out var controlValue);
        var klass = new VM.TelsarenClass("VideoPlayer", null);
        klass.InheritFrom(controlValue.AsClass);
        foreach (var name in Events) klass.DeclareEvent(name);
        vm.RegisterBuiltInClass(klass);
        RegisterEnum<VideoPlaybackState>(vm, "VideoPlayerState");
        RegisterEnum<VideoPlaybackError>(vm, "VideoPlayerError");
        RegisterEnum<VideoPlayerControlStyle>(vm, "VideoPlayerControlStyle");
        vm.RegisterNativeMethod("VideoPlayer", "Constructor", 0, (instanceValue, _) =>
        {
            ControlMethods.ValidateConstructionSite(vm, instanceValue.AsInstance);
            // GetValue reuses an existing state for the instance, so running the constructor twice
            // keeps one state.
            var state = States.GetValue(instanceValue.AsInstance, instance => new VideoPlayerState(vm, instance));
            state.Callbacks = vm.NativeCallbacks;
            // Invoke blocks until the view exists, so ControlState is set when it is attached on
            // the next line.
            Dispatcher.UIThread.Invoke(state.CreateView);
            ControlMethods.AttachWithEvents(vm, instanceValue.AsInstance, state.ControlState!);
            // The finalizer disposes the callbacks object taken from the VM at construction.
            vm.RegisterNativeFinalizer(instanceValue.AsInstance, (_, _) => ((IDisposable)state.Callbacks!).Dispose());
            return VM.Value.Nil;
        });
        Property(vm, "ResourceName", state => VM.Value.Str(state.ResourceName),
            (state, value) => state.LoadResource(value.AsString));
        Property(vm, "Source", state => VM.Value.Str(state.Source));
        Property(vm, "ControlStyle", state => VM.Value.Int((long)state.ControlStyle), (state, value) =>
        {
            // Any value other than Icons selects Text, so out-of-range integers never throw.
            state.ControlStyle = value.AsInt == (long)VideoPlayerControlStyle.Icons ? VideoPlayerControlStyle.Icons : VideoPlayerControlStyle.Text;
            state.RefreshView();
        });
        Property(vm, "PlayButtonCaption", state => VM.Value.Str(state.PlayButtonCaption),
            (state, value) => { state.PlayButtonCaption = value.AsString; state.RefreshView(); });
        Property(vm, "PauseButtonCaption", state => VM.Value.Str(state.PauseButtonCaption),
            (state, value) => { state.PauseButtonCaption = value.AsString; state.RefreshView(); });
        Property(vm, "StopButtonCaption", state => VM.Value.Str(state.StopButtonCaption),
            (state, value) => { state.StopButtonCaption = value.AsString; state.RefreshView(); });
        Property(vm, "MuteButtonCaption", state => VM.Value.Str(state.MuteButtonCaption),
            (state, value) => { state.MuteButtonCaption = value.AsString; state.RefreshView(); });
        Property(vm, "UnmuteButtonCaption", state => VM.Value.Str(state.UnmuteButtonCaption),
            (state, value) => { state.UnmuteButtonCaption = value.AsString; state.RefreshView(); });
        Property(vm, "AutoPlay", state => VM.Value.Bool(state.AutoPlay), (state, value) => state.AutoPlay = value.AsBool);
        Property(vm, "ShowControls", state => VM.Value.Bool(state.ShowControls),
            (state, value) => { state.ShowControls = value.AsBool; state.RefreshView(); });
        Property(vm, "Loop", state => VM.Value.Bool(state.Loop), (state, value) => state.Loop = value.AsBool);
        Property(vm, "Muted", state => VM.Value.Bool(state.Muted), (state, value) => { state.Muted = value.AsBool; state.Configure(); });
        Property(vm, "Volume", state => VM.Value.Dbl(state.Volume), (state, value) =>
        {
            if (!double.IsFinite(value.AsNumber)) throw Invalid("Volume requires a finite Double.");
            // Non-finite values throw; finite ones are clamped, so 1.5 becomes 1 and -0.2 becomes
            // 0.
            state.Volume = Math.Clamp(value.AsNumber, 0, 1); state.Configure();
        });
        Property(vm, "Stretch", state => VM.Value.Int(state.Stretch), (state, value) =>
        {
            // Accepts 0 through 3; the number is passed to the backend unchanged through
            // Configure.
            if (value.AsInt is < 0 or > 3) throw Invalid("Stretch requires an ImageStretch value.");
            state.Stretch = (int)value.AsInt; state.Configure();
        });
        Property(vm, "Position", state => Time(state.PositionMilliseconds),
            (state, value) =>
            {
                // The value is in units of 10,000 per millisecond, as the bound check shows;
                // 15,000 units rounds away from zero to a 2 ms seek.
                var nanoseconds = DurationBackend.RequireFiniteTicks(value, "VideoPlayer.Position");
                if (nanoseconds < 0 || state.DurationMilliseconds >= 0 && nanoseconds > state.DurationMilliseconds * 10_000)
                    throw Invalid("Position is outside the current media duration.");
                state.Seek((long)Math.Round(nanoseconds / 10000.0, MidpointRounding.AwayFromZero));
            });
        // An unknown duration reads as zero; HasDuration is how scripts tell that apart from real
        // zero-length media.
        Property(vm, "Duration", state => Time(Math.Max(0, state.DurationMilliseconds)));
        Property(vm, "HasDuration", state => VM.Value.Bool(state.DurationMilliseconds >= 0));
        Property(vm, "CanSeek", state => VM.Value.Bool(state.CanSeek));
        Property(vm, "CanPause", state => VM.Value.Bool(state.CanPause));
        Property(vm, "HasVideo", state => VM.Value.Bool(state.HasVideo));
        Property(vm, "VideoWidth", state => VM.Value.Int(state.VideoWidth));
        Property(vm, "VideoHeight", state => VM.Value.Int(state.VideoHeight));
        Property(vm, "State", state => VM.Value.Int((long)state.State));
        Property(vm, "IsPlaying", state => VM.Value.Bool(state.State == VideoPlaybackState.Playing));
        Property(vm, "ErrorCode", state => VM.Value.Int((long)state.ErrorCode));
        Property(vm, "ErrorMessage", state => VM.Value.Str(state.ErrorMessage));
        Method(vm, "LoadFile", 1, (state, arguments) => state.LoadFile(arguments[0].AsString));
        Method(vm, "LoadResource", 1, (state, arguments) => state.LoadResource(arguments[0].AsString));
        Method(vm, "LoadURL", 1, (state, arguments) => state.LoadUrl(arguments[0].AsString));
        Method(vm, "Play", 0, (state, _) => state.Play());
        Method(vm, "Pause", 0, (state, _) => state.Pause());
        Method(vm, "Stop", 0, (state, _) => state.Stop());
        Method(vm, "Clear", 0, (state, _) => state.Clear());
    }

    /// <summary>
    /// Converts milliseconds to the VM's duration units at 10,000 per millisecond; checked makes an
    /// overflow throw instead of wrapping.
    /// </summary>
    private static Value Time(long milliseconds) => Value.Duration(checked(milliseconds * 10_000));

    private delegate void VideoMethod(VideoPlayerState state, ReadOnlySpan<VM.Value> arguments);

    /// <summary>
    /// Adapts a state-level action into a native method that looks up the instance's state and
    /// returns Nil.
    /// </summary>
    private static void Method(VM.VM vm, string name, int arity, VideoMethod action)
        => vm.RegisterNativeMethod("VideoPlayer", name, arity, (instance, arguments) =>
        {
            action(GetState(instance.AsInstance), arguments.Span); return VM.Value.Nil;
        });

    /// <summary>
    /// Getters can be read from anywhere, but setters first validate that the caller is allowed to
    /// modify this instance, as checked by ValidateCallerConstructionSite.
    /// </summary>
    private static void Property(VM.VM vm, string name, Func<VideoPlayerState, VM.Value> get,
        Action<VideoPlayerState, VM.Value>? set = null)
    {
        vm.RegisterNativeProperty("VideoPlayer", name, (instance, _) => get(GetState(instance.AsInstance)));
        if (set != null) vm.RegisterNativePropertySetter("VideoPlayer", name,
            (instance, arguments) =>
            {
                ControlMethods.ValidateCallerConstructionSite(vm, instance.AsInstance, "VideoPlayer");
                set(GetState(instance.AsInstance), arguments.Span[0]); return VM.Value.Nil;
            });
    }

    /// <summary>
    /// Exposes each enum member as a field on an abstract script enum class, with the member's
    /// integer value.
    /// </summary>
    private static void RegisterEnum<T>(VM.VM vm, string name) where T : struct, Enum
    {
        var klass = new VM.TelsarenClass(name) { IsAbstract = true, IsEnum = true };
        foreach (var value in Enum.GetValues<T>())
            klass.AddDeclaredField(value.ToString()!, VM.Value.Int(Convert.ToInt32(value)));
        vm.RegisterBuiltInClass(klass);
    }

    /// <summary>
    /// The message gets the class name as a prefix, so "LoadFile requires a local file path."
    /// reaches scripts as "VideoPlayer.LoadFile requires a local file path."
    /// </summary>
    private static RuntimeError Invalid(string message)
        => new("VideoPlayer." + message, SourceLocation.None, ErrorCategory.InvalidArgument);
}
