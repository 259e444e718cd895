/*
 * Connects the VM's built-in AudioPlayer, BarcodeScanner and ComboBox classes to one browser page.
 * Script calls run as native methods on the VM thread. They change per-object state, then publish
 * a snapshot or a show message through public events. Browser reports come back through async
 * methods that run on the VM thread through RunOnVmThreadAsync. Each report is checked against the
 * current page's activation id before it changes anything. A barcode scan lives in a single
 * lock-guarded slot, and it ends with a BarcodeScanResult posted to the native operation waiting
 * on it.
 */
using System.Threading;
using Telsaren.Compiler;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.StdLib.Web.ComboBox;
using Telsaren.StdLib.Web.Dialogs;
using Telsaren.StdLib.Web.Notifications;
using Telsaren.StdLib.Web.ListBox;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.StdLib.Web.Uploads;
using Telsaren.VM;
using Telsaren.WebCanvas.Client;
using System.Text.Json;
using Telsaren.StdLib;

namespace Telsaren.StdLib.Web;

/// <summary>
/// Owns one browser page.  All VM access still happens on one execution
/// thread, but the page-owned UI tree stays alive across patches.
/// </summary>
public sealed partial class WebRuntimeSession : IDisposable
{
    /// <summary>
    /// Set to the page most recently passed to PrepareAudioPlayersForPage.
    /// </summary>
    private Telsaren.VM.TelsarenInstance? _audioActivatingPage;
    /// <summary>
    /// False until the first PrepareAudioForDelivery call; after that, each delivery pauses every
    /// player first.
    /// </summary>
    private bool _audioPresented;
    /// <summary>
    /// The one pending scan, or null. It is read and replaced only under _barcodeLock, because the
    /// timeout timer clears it from a timer thread.
    /// </summary>
    private PendingBarcodeScan? _barcodeScan;
    private readonly Telsaren.VM.VM _vm;
    private readonly WebDeploymentInput _deployment;
    private readonly WebDragDataRuntime _dragData;
    private readonly WebListBoxCopyDataRuntime _listBoxCopyData;
    private WebCanvasGraphicsRecorderRuntime? _canvasGraphics;
    private WebCanvasPictureRuntime? _canvasPictures;
    private WebCanvasTextLayoutService? _canvasTextLayout;
    private WebControlState? _paintingCanvas;
    /// <summary>
    /// The page being shown. Its ActivationId tags outgoing messages and is compared with incoming
    /// requests to drop ones from an older page.
    /// </summary>
    private WebPageSession? _current;
    private long _activationCounter;
    private long _patchSequence;
    private Telsaren.VM.TelsarenInstance? _activationFocusRequest;
    private int _dispatchDepth;
    private WebRenderDocument? _replacementDuringDispatch;
    private bool _attached;
    private bool _detached;
    private bool _lifecycleEnded;
    private bool _patchNotificationPosted;
    private WebInAppNotificationRuntime? _inAppNotifications;
    private const int MaximumRetainedMarkdownImageTokens = 16;
    private WebMessageDialogRuntime? _dialogs;
    private WebNotificationRuntime? _notifications;
    private const int MaximumTrackedSelections = 64;
    private const long MinimumProgressIntervalBytes = 65536L;
    private WebFileUploadRuntime? _fileUploads;
    private WebSessionUploadStorage? _uploadStorage;
    private long _sessionUploadBytes;
    private bool _uploadsDisposed;
    private static long SharedStorageUploadBytes;

    public event Action<WebAudioPlayersMessage>? AudioPlayersChanged;
    /// <summary>
    /// Volatile.Read pairs with the Volatile.Write calls, so a thread other than the VM thread sees
    /// the latest snapshot the VM thread published.
    /// </summary>
    public WebAudioPlayersMessage CurrentAudioPlayers
        => Volatile.Read(ref _audioSnapshot);
    private static RuntimeError AudioError(string reason)
        => new(reason, SourceLocation.None, ErrorCategory.General);
    /// <summary>
    /// Every AudioPlayer native member goes through here. A receiver that is not an object, is not
    /// in _audioStates, or has been retired raises a script error instead of touching stale state.
    /// </summary>
    private AudioState Audio(Value receiver)
    {
        if (!receiver.IsObject ||
            !_audioStates.TryGetValue(receiver.AsObject, out var state) ||
            state.Retired)
        {
            throw AudioError("This AudioPlayer no longer belongs to an active Web page.");
        }
        return state;
    }
    private void InitialiseAudioPlayers()
    {
        // Declares the three events raised later by FailAudioLoad and DispatchAudioReportAsync.
        var player = new TelsarenClass("AudioPlayer");
        foreach (var e in new[] { "PlaybackStarted", "PlaybackCompleted", "PlaybackError" })
        {
            player.DeclareEvent(e);
        }
        _vm.RegisterBuiltInClass(player);
        // Constructor and LoadResource always throw, so a script cannot create or bind a player on
        // its own.
        _vm.RegisterNativeMethod("AudioPlayer", "Constructor", 0,
            static (_, _) => throw new RuntimeError(
                "Web AudioPlayer instances are created only by WebCanvasPage.GetPlayer.",
                SourceLocation.None));
        _vm.RegisterNativeMethod("AudioPlayer", "LoadResource", 1,
            static (_, _) => throw new RuntimeError(
                "Web AudioPlayer resources are bound only by WebCanvasPage.GetPlayer.",
                SourceLocation.None));
        foreach (var name in new[] { "Play", "Pause", "Stop" })
        {
            // Play, Pause and Stop share one closure that branches on the captured name. Play
            // needs a loaded asset and bumps PlayRevision, so a repeated Play still counts as a
            // new request. Pause and Stop both release playback; Stop also rewinds to 0 and bumps
            // SeekRevision.
            _vm.RegisterNativeMethod("AudioPlayer", name, 0, (_, args) =>
            {
                var state = Audio(args[0]);
                if (name == "Play")
                {
                    if (state.Asset is null)
                    {
                        throw AudioError(
                            "AudioPlayer must load an audio resource before calling Play.");
                    }
                    // The Retained flag keeps the instance in native storage at most once while
                    // playback is requested. ReleaseAudioPlayback undoes it.
                    if (!state.Retained)
                    {
                        _vm.RetainValueForNativeStorage(Value.Obj(state.Instance));
                        state.Retained = true;
                    }
                    state.Action = "play";
                    state.PlayRevision++;
                }
                else
                {
                    state.Action = "pause";
                    ReleaseAudioPlayback(state);
                    if (name == "Stop")
                    {
                        state.Position = 0;
                        state.SeekRevision++;
                    }
                }
                AudioChanged(state);
                return Value.NothingValue;
            });
        }

        _vm.RegisterNativeProperty("AudioPlayer", "ResourceName",
            (_, args) => Value.Str(Audio(args[0]).Asset?.LogicalName ?? ""));
        _vm.RegisterNativeProperty("AudioPlayer", "Duration", (_, args) => Value.Dbl(Audio(args[0]).Duration));
        _vm.RegisterNativeProperty("AudioPlayer", "Position", (_, args) => Value.Dbl(Audio(args[0]).Position));
        _vm.RegisterNativeProperty("AudioPlayer", "Volume", (_, args) => Value.Dbl(Audio(args[0]).Volume));
        _vm.RegisterNativeProperty("AudioPlayer", "Loop", (_, args) => Value.Bool(Audio(args[0]).Loop));
        _vm.RegisterNativeProperty("AudioPlayer", "IsPlaying", (_, args) => Value.Bool(Audio(args[0]).IsPlaying));
        _vm.RegisterNativePropertySetter("AudioPlayer", "Loop",
            (_, args) =>
            {
                var state = Audio(args[0]);
                // Any value is accepted and read by truthiness.
                state.Loop = args[1].IsTruthy;
                AudioChanged(state);
                return Value.NothingValue;
            });
        foreach (var name in new[] { "Volume", "Position" })
        {
            _vm.RegisterNativePropertySetter("AudioPlayer", name, (_, args) =>
            {
                var state = Audio(args[0]);
                // Only Volume and Position reach this check; a non-number raises a script error.
                if (!args[1].IsNumber)
                {
                    throw AudioError($"AudioPlayer.{name} must be a number.");
                }
                var value = args[1].AsDouble;
                if (name == "Volume")
                {
                    // Clamped to [0, 1]: 1.5 becomes 1 and -0.2 becomes 0.
                    state.Volume = Math.Min(1, Math.Max(0, value));
                }
                else
                {
                    // With a known duration the position is clamped to [0, Duration]: with
                    // Duration 30, setting 45 gives 30. With Duration 0 only the lower bound
                    // applies, so 45 stays 45.
                    state.Position = Math.Min(state.Duration > 0 ? state.Duration : double.MaxValue,
                        Math.Max(0, value));
                    state.SeekRevision++;
                }
                AudioChanged(state);
                return Value.NothingValue;
            });
        }
    }
    /// <summary>
    /// Revision is what browser reports must echo. Bumping it makes DispatchAudioReportAsync drop
    /// reports that were based on the previous state.
    /// </summary>
    private void AudioChanged(AudioState state)
    {
        state.Revision++;
        RefreshAudioSnapshot();
    }
    /// <summary>
    /// Puts the player back to an unloaded, paused state and writes an error line. It then queues
    /// PlaybackError on the VM callback queue rather than raising it inline.
    /// </summary>
    private void FailAudioLoad(AudioState state)
    {
        var source = Value.Obj(state.Instance);
        // The event is engine-originated.  Keep the object alive until its
        // callback owner settles.
        _vm.RetainValueForNativeStorage(source);
        ReleaseAudioPlayback(state);
        state.Asset = null;
        state.ResourceRevision++;
        // Both fields are zeroed in one chained assignment.
        state.Position = state.Duration = 0;
        state.Action = "pause";
        state.PlayRevision = 0;
        state.SeekRevision++;
        AudioChanged(state);
        _vm.SendErrorOutput("AudioPlayer: the bundled audio resource could not be loaded.\n");
        _vm.EnqueueCallback(vm =>
        {
            // When the player or session has gone away, no event is raised, but the retention
            // taken above is still released.
            if (state.Retired || _detached || _lifecycleEnded)
            {
                vm.ReleaseValueFromNativeStorage(source);
                return;
            }
            // In hosted web execution the event runs asynchronously. The retention is released in
            // its completion callback, and any script error is rethrown there.
            if (vm.IsHostedWebExecution || vm.HostedWebWorkAvailable is not null)
            {
                vm.BeginInvokeEventForHostedWeb(
                    source,
                    "AudioPlayer",
                    "PlaybackError",
                    [],
                    (_, error, _) =>
                    {
                        vm.ReleaseValueFromNativeStorage(source);
                        if (error is not null)
                        {
                            throw error;
                        }
                    });
                return;
            }
            try
            {
                // Outside hosted execution the event runs synchronously, and the finally block
                // releases the retention even if the handler throws.
                vm.InvokeEventForHost(
                    source,
                    "AudioPlayer",
                    "PlaybackError",
                    []);
            }
            finally
            {
                vm.ReleaseValueFromNativeStorage(source);
            }
        });
    }
    private void RefreshAudioSnapshot()
    {
        var page = _current;
        // The activation id is 0 when no page is shown, and only players owned by the current page
        // go into the message; with no page the list is empty.
        var snapshot = new WebAudioPlayersMessage(
            page?.ActivationId ?? 0,
            _audioPlayers.Values
                .Where(state => page is not null && ReferenceEquals(
                    state.Owner,
                    page.Page))
                .Select(state => state.Snapshot()).ToArray());
        Volatile.Write(ref _audioSnapshot, snapshot);
        // The snapshot is stored even after detaching, but the event is raised only while attached
        // and a page exists.
        if (!_detached && page is not null)
        {
            AudioPlayersChanged?.Invoke(snapshot);
        }
    }
    /// <summary>
    /// Players referenced by a field of the new page, or not yet owned by a
    /// page, move to the new page; players still owned by another page are
    /// retired.
    /// </summary>
    private void PrepareAudioPlayersForPage(TelsarenInstance page)
    {
        _audioActivatingPage = page;
        // The dictionary is copied because RetireAudioPlayer removes entries during the loop.
        foreach (var state in _audioPlayers.Values.ToArray())
        {
            // A player counts as kept when any field of the new page holds that exact instance.
            var retained = page.EnumerateFields().Any(field =>
                field.Value.IsObject &&
                ReferenceEquals(field.Value.AsObject, state.Instance));
            if (retained || state.Owner is null)
            {
                state.Owner = page;
            }
            else if (!ReferenceEquals(state.Owner, page))
            {
                RetireAudioPlayer(state);
            }
        }
    }
    /// <summary>
    /// IsPlaying is always cleared, but the native-storage release happens only while Retained is
    /// set. Repeated calls therefore release once.
    /// </summary>
    private void ReleaseAudioPlayback(AudioState state)
    {
        state.IsPlaying = false;
        if (!state.Retained)
        {
            return;
        }
        state.Retained = false;
        _vm.ReleaseValueFromNativeStorage(Value.Obj(state.Instance));
    }
    /// <summary>
    /// The Retired flag makes the method run its body once. Removing the player by Id hides it from
    /// reports, and the flag makes Audio() reject script references that are still held.
    /// </summary>
    private void RetireAudioPlayer(AudioState state)
    {
        if (state.Retired)
        {
            return;
        }
        state.Retired = true;
        state.Asset = null;
        _audioPlayers.Remove(state.Id);
        ReleaseAudioPlayback(state);
        RefreshAudioSnapshot();
    }
    private void RetireAllAudioPlayers()
    {
        foreach (var state in _audioPlayers.Values.ToArray())
        {
            RetireAudioPlayer(state);
        }
    }
    /// <summary>
    /// Every player is paused. LastSequence is reset to 0 so the browser's sequence numbers are
    /// accepted from the start again. Bumping Revision drops reports made against the earlier
    /// state.
    /// </summary>
    private void PauseAudioPlayers()
    {
        foreach (var state in _audioPlayers.Values.ToArray())
        {
            state.Action = "pause";
            state.LastSequence = 0;
            ReleaseAudioPlayback(state);
            state.Revision++;
        }
        RefreshAudioSnapshot();
    }
    private void PrepareAudioForDelivery()
    {
        if (_audioPresented)
        {
            PauseAudioPlayers();
        }
        _audioPresented = true;
    }
    /// <summary>
    /// Runs the pause on the VM thread; the null result only satisfies the generic signature.
    /// </summary>
    public Task PauseAudioForDisconnectAsync(CancellationToken ct)
        => RunOnVmThreadAsync<object?>(_ =>
        {
            PauseAudioPlayers();
            return null;
        }, ct);
    /// <summary>
    /// The VM-thread callback returns a Task that is unwrapped, so the returned task completes only
    /// after a hosted event handler finishes. WaitAsync lets the caller stop waiting when the token
    /// is cancelled.
    /// </summary>
    public Task DispatchAudioReportAsync(WebAudioReportRequest request, CancellationToken ct)
        => RunOnVmThreadAsync<Task>(_ =>
        {
            // Reports are silently dropped when the session is gone or when they are stale. Stale
            // means a different activation, an unknown, foreign-owned or unloaded player, a
            // revision mismatch, or a sequence not above the last one: with LastSequence 5,
            // sequence 5 is dropped and 6 is accepted. A non-finite, negative or above-3.16224e7
            // position or duration is also dropped.
            if (_detached || _lifecycleEnded ||
                _current?.ActivationId != request.ActivationId ||
                !_audioPlayers.TryGetValue(request.PlayerId, out var state) ||
                !ReferenceEquals(state.Owner, _current.Page) ||
                state.Asset is null ||
                request.Revision != state.Revision ||
                request.Sequence <= state.LastSequence ||
                !double.IsFinite(request.Position) ||
                !double.IsFinite(request.Duration) ||
                request.Position < 0 ||
                request.Duration < 0 ||
                request.Position > 3.16224e7 || request.Duration > 3.16224e7)
            {
                return Task.CompletedTask;
            }
            state.LastSequence = request.Sequence;
            state.Duration = request.Duration;
            // A report of position 40 with duration 30 stores 30; with duration 0 the position is
            // kept as reported.
            state.Position = request.Duration > 0
                ? Math.Min(request.Position, request.Duration)
                : request.Position;
            string? eventName = null;
            // PlaybackStarted fires once per requested play, since IsPlaying stays true until
            // released. Ended raises PlaybackCompleted only for a non-looping player. Error codes
            // outside the three listed update only position and duration.
            if (request.Kind == "playing" && state.Action == "play" && !state.IsPlaying)
            {
                state.IsPlaying = true;
                eventName = "PlaybackStarted";
            }
            else if (request.Kind == "ended" && state.Action == "play" &&
                     state.IsPlaying && !state.Loop)
            {
                state.Action = "pause";
                eventName = "PlaybackCompleted";
            }
            else if (request.Kind is "error" && request.Error is "interaction" or "unsupported" or "failed")
            {
                state.Action = "pause";
                eventName = "PlaybackError";
                _vm.SendErrorOutput(request.Error == "interaction"
                    ? "AudioPlayer: playback requires a user interaction first.\n"
                    : request.Error == "unsupported"
                        ? "AudioPlayer: this browser cannot play the audio format.\n"
                        : "AudioPlayer: the audio resource could not be played.\n");
            }
            var dispatch = Task.CompletedTask;
            if (eventName is not null)
            {
                // The retention is taken before the event and released when delivery ends, on
                // either path below.
                var source = Value.Obj(state.Instance);
                // The native owner remains live while its event is delivered.
                _vm.RetainValueForNativeStorage(source);
                // Completed and Error release the playback retention and bump Revision. Started
                // leaves Revision as it is, so the browser's next reports still match.
                if (eventName != "PlaybackStarted")
                {
                    ReleaseAudioPlayback(state);
                    AudioChanged(state);
                }
                if (_vm.IsHostedWebExecution ||_vm.HostedWebWorkAvailable is not null)
                {
                    // RunContinuationsAsynchronously stops code awaiting the returned task from
                    // running inline inside the VM's completion callback.
                    var completion = new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    dispatch = completion.Task;
                    _vm.BeginInvokeEventForHostedWeb(
                        source,
                        "AudioPlayer",
                        eventName,
                        [],
                        (_, error, _) =>
                        {
                            _vm.ReleaseValueFromNativeStorage(source);
                            if (error is not null)
                            {
                                completion.TrySetException(error);
                            }
                            else
                            {
                                completion.TrySetResult();
                            }
                            return;
                        });
                }
                else
                {
                    try
                    {
                        _vm.InvokeEventForHost(
                            source,
                            "AudioPlayer",
                            eventName,
                            []);
                    }
                    finally
                    {
                        _vm.ReleaseValueFromNativeStorage(source);
                    }
                }
            }
            var page = _current;
            // The reported position and duration become visible through CurrentAudioPlayers.
            // Unlike RefreshAudioSnapshot, no AudioPlayersChanged event is raised here.
            Volatile.Write(ref _audioSnapshot, new WebAudioPlayersMessage(
                page?.ActivationId ?? 0,
                _audioPlayers.Values
                    .Where(player => page is not null && ReferenceEquals(
                        player.Owner,
                        page.Page))
                    .Select(player => player.Snapshot()).ToArray()));
            return dispatch;
        }, ct).Unwrap().WaitAsync(ct);
    public event Action<WebBarcodeScanShowMessage>? BarcodeScanShowReady;
    public event Action<string>? BarcodeScanStopReady;
    private void InitialiseBarcodeScanner()
    {
        // Each enum becomes a script class whose fields carry the enum's integer values.
        RegisterBarcodeEnum<WebBarcodeScanFormat>("BarcodeScanFormat");
        RegisterBarcodeEnum<WebBarcodeScanStatus>("BarcodeScanStatus");
        _vm.RegisterBuiltInClass(new TelsarenClass("BarcodeScanner"));
        _vm.RegisterBuiltInClass(new TelsarenClass("BarcodeScanResult") { IsAbstract = true });

        _vm.RegisterNativeMethod("BarcodeScanner", "Constructor", 0, (_, _) =>
            _vm.NativeExecution.CreateNativeInstance("BarcodeScanner"));
        // GetOrCreateValue creates a default configuration on first access, so reading before any
        // write returns the defaults.
        _vm.RegisterNativeProperty("BarcodeScanner", "PreferredCameraId",
            (_, args) => Value.Str(_barcodeScanners.GetOrCreateValue(args[0].AsObject).PreferredCameraId));
        _vm.RegisterNativePropertySetter("BarcodeScanner", "PreferredCameraId", (_, args) =>
        {
            _barcodeScanners.GetOrCreateValue(args[0].AsObject).PreferredCameraId = args[1].AsString;
            return Value.NothingValue;
        });
        _vm.RegisterNativeProperty("BarcodeScanner", "Format",
            (_, args) => Value.Int((int)_barcodeScanners.GetOrCreateValue(args[0].AsObject).Format));
        _vm.RegisterNativePropertySetter("BarcodeScanner", "Format",
            (_, args) =>
            {
                // The number is cast through int, which truncates any fraction, before it becomes
                // the enum.
                _barcodeScanners.GetOrCreateValue(args[0].AsObject).Format =
                    (WebBarcodeScanFormat)(int)args[1].AsDouble;
                return Value.NothingValue;
            });
        _vm.RegisterNativeMethod("BarcodeScanner", "Scan", 0, (_, args) => StartBarcodeScan(args[0]));
        // Cancel ignores its receiver and ends whatever scan is pending with status Cancelled.
        _vm.RegisterNativeMethod("BarcodeScanner", "Cancel", 0, (_, _) =>
        {
            CancelBarcodeScanForPresentationLoss();
            return Value.NothingValue;
        });

        _vm.RegisterNativeProperty("BarcodeScanResult", "Text",
            (_, args) => Value.Str(BarcodeResult(args[0]).Text));
        _vm.RegisterNativeProperty(
            "BarcodeScanResult",
            "CameraId",
            (_, args) => Value.Str(BarcodeResult(args[0]).CameraId));
        _vm.RegisterNativeProperty(
            "BarcodeScanResult",
            "Format",
            (_, args) => Value.Int((int)Enum.Parse<WebBarcodeScanFormat>(BarcodeResult(args[0]).Format)));
        _vm.RegisterNativeProperty(
            "BarcodeScanResult",
            "Status",
            (_, args) => Value.Int((int)Enum.Parse<WebBarcodeScanStatus>(BarcodeResult(args[0]).Status)));
    }

    /// <summary>
    /// Only objects made by CreateBarcodeResult have an entry, so any other receiver raises a
    /// script error.
    /// </summary>
    private WebBarcodeScanResultRequest BarcodeResult(Value receiver)
    {
        if (!_barcodeResults.TryGetValue(receiver.AsObject, out var result))
        {
            throw new RuntimeError(
                "BarcodeScanResult is created only by BarcodeScanner.Scan.",
                SourceLocation.None,
                ErrorCategory.General);
        }
        return result;
    }

    private void RegisterBarcodeEnum<T>(string name) where T : struct, Enum
    {
        var type = new TelsarenClass(name) { IsAbstract = true, IsEnum = true };
        foreach (var value in Enum.GetValues<T>())
        {
            // Convert.ToInt32 turns the boxed enum member into its underlying number.
            type.AddDeclaredField(value.ToString(), Value.Int(Convert.ToInt32(value)));
        }
        _vm.RegisterBuiltInClass(type);
    }

    public bool IsBarcodeScanPending(string scanId)
    {
        lock (_barcodeLock)
        {
            // Compared under the lock because the timer thread may clear the slot at the same
            // time.
            return _barcodeScan?.Show.ScanId == scanId;
        }
    }

    /// <summary>
    /// Returns the operation's task to the script at once; the result arrives later through
    /// PostResult.
    /// </summary>
    private Value StartBarcodeScan(Value scanner)
    {
        if (_current is null || _detached || _lifecycleEnded)
        {
            throw new RuntimeError(
                "BarcodeScanner.Scan requires an active Web page.",
                SourceLocation.None,
                ErrorCategory.General);
        }
        var activationId = _current.ActivationId;
        var configuration = _barcodeScanners.GetOrCreateValue(scanner.AsObject);
        var id = Guid.NewGuid().ToString("N");
        // The callback clears the slot and disposes its timer only when the slot still holds this
        // scan's id, so it cannot end a newer scan.
        var operation = _vm.NativeExecution.BeginNativeOperation([scanner], () =>
        {
            lock (_barcodeLock)
            {
                if (_barcodeScan?.Show.ScanId != id)
                {
                    return;
                }
                _barcodeScan.Timeout?.Dispose();
                _barcodeScan = null;
            }
        });
        var task = operation.BorrowedTask;
        WebBarcodeScanShowMessage? show = null;
        WebBarcodeScanStatus? immediateStatus = null;
        lock (_barcodeLock)
        {
            // Exactly one outcome is chosen under the lock: no connection gives NotConnected, an
            // existing pending scan gives Busy, otherwise this scan takes the slot.
            if (_vm.WebSessionContext?.IsConnected != true)
            {
                immediateStatus = WebBarcodeScanStatus.NotConnected;
            }
            else if (_barcodeScan is not null)
            {
                immediateStatus = WebBarcodeScanStatus.Busy;
            }
            else
            {
                show = new WebBarcodeScanShowMessage(
                    id,
                    activationId,
                    configuration.Format.ToString(),
                    configuration.PreferredCameraId);
                var pending = new PendingBarcodeScan(show, scanner.AsObject, operation);
                _barcodeScan = pending;
                // A one-shot two-minute timer that ends the scan as TimedOut unless it is disposed
                // first.
                pending.Timeout = new Timer(
                    _ => FinishBarcodeScan(id, WebBarcodeScanStatus.TimedOut),
                    null,
                    TimeSpan.FromMinutes(2),
                    Timeout.InfiniteTimeSpan);
            }
        }
        if (immediateStatus is { } status)
        {
            // An immediate result has empty text and camera id and format "Any". It is posted
            // outside the lock.
            operation.PostResult(
                execution => CreateBarcodeResult(
                    execution,
                    new WebBarcodeScanResultRequest(id, activationId, status.ToString(), "", "Any", "")),
                null);
        }
        else
        {
            // show is non-null here because it is set on the only branch that leaves
            // immediateStatus null.
            BarcodeScanShowReady?.Invoke(show!);
        }
        return task;
    }

    private Value CreateBarcodeResult(ITelsarenExecution execution, WebBarcodeScanResultRequest result)
    {
        var instance = execution.CreateNativeInstance("BarcodeScanResult");
        // Links the script object to its data so the BarcodeScanResult property getters can find
        // it.
        _barcodeResults.Add(instance.AsObject, result);
        return instance;
    }

    public void CompleteBarcodeScan(WebBarcodeScanResultRequest result)
    {
        if (!WebProtocolSerializer.IsValidBarcodeResult(result))
        {
            return;
        }
        PendingBarcodeScan? pending;
        lock (_barcodeLock)
        {
            pending = _barcodeScan;
            // A result is ignored unless it matches the pending scan's id and activation. A
            // Success result must also match the requested format unless "Any" was requested.
            if (pending is null ||
                pending.Show.ScanId != result.ScanId ||
                pending.Show.ActivationId != result.ActivationId ||
                result.Status == "Success" &&
                pending.Show.Format != "Any" &&
                pending.Show.Format != result.Format)
            {
                return;
            }
            // The slot is cleared inside the lock, so a racing timeout or cancel finds nothing to
            // finish. Disposing the timer and posting the result happen after the lock is
            // released.
            _barcodeScan = null;
        }
        pending.Timeout?.Dispose();
        pending.Operation.PostResult(execution => CreateBarcodeResult(execution, result), null);
    }

    private void FinishBarcodeScan(string id, WebBarcodeScanStatus status)
    {
        PendingBarcodeScan? pending;
        lock (_barcodeLock)
        {
            pending = _barcodeScan;
            // A scan already finished or replaced makes this a no-op, which covers a timer firing
            // after completion.
            if (pending?.Show.ScanId != id)
            {
                return;
            }
            _barcodeScan = null;
        }
        pending!.Timeout?.Dispose();
        // Tells the browser side to stop scanning before the script receives its result.
        BarcodeScanStopReady?.Invoke(id);
        pending.Operation.PostResult(
            execution => CreateBarcodeResult(
                execution,
                new WebBarcodeScanResultRequest(id, pending.Show.ActivationId, status.ToString(), "", "Any", "")),
            null);
    }

    public void CancelBarcodeScanForPresentationLoss(bool disconnected = false)
    {
        string? scanId;
        lock (_barcodeLock)
        {
            // Only the id is read under the lock. FinishBarcodeScan checks it again, so a scan
            // that completes in between is left alone.
            scanId = _barcodeScan?.Show.ScanId;
        }
        if (scanId is not null)
        {
            FinishBarcodeScan(
                scanId,
                disconnected ? WebBarcodeScanStatus.NotConnected : WebBarcodeScanStatus.Cancelled);
        }
    }

    private Task<WebDispatchResult> DispatchHostedComboBoxChangeAsync(
        WebComboBoxChangeRequest request,
        CancellationToken cancellationToken)
    {
        var completion = new TaskCompletionSource<WebDispatchResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // In hosted execution the change runs as a ComboBoxChangeRuntime on the VM callback queue,
        // and its result arrives through the completion source.
        _vm.EnqueueCallback(new ComboBoxChangeRuntime(this, request, completion, cancellationToken).Run);
        return completion.Task;
    }

    public Task<WebDispatchResult> DispatchComboBoxChangeAsync(
        WebComboBoxChangeRequest request,
        CancellationToken cancellationToken)
    {
        if (_vm.IsHostedWebExecution || _vm.HostedWebWorkAvailable is not null)
        {
            return DispatchHostedComboBoxChangeAsync(request, cancellationToken);
        }
        return RunOnVmThreadAsync<WebDispatchResult>(token =>
        {
            // Pending debugger commands are handled before the browser event is prepared.
            _vm.PumpDebuggerCommands();
            // PrepareComboBoxEvent either returns an event to dispatch on this thread or gives a
            // final result through the out parameter.
            var browserEvent = PrepareComboBoxEvent(request, out var result);
            if (browserEvent is not null)
            {
                return DispatchOnVmThread(browserEvent, token);
            }
            return result;
        }, cancellationToken);
    }

    public Task<WebComboBoxSuggestionWindow?> ReadComboBoxSuggestionsAsync(
        WebComboBoxSuggestionRequest request,
        CancellationToken cancellationToken)
        => RunOnVmThreadAsync<WebComboBoxSuggestionWindow?>(_ =>
        {
            var page = _current;
            // Returns null for a stale activation, an unknown control, a control that is not a
            // combo box, or a disabled one. Otherwise the combo box's data builds the suggestion
            // window.
            if (page is null ||
                page.ActivationId != request.ActivationId ||
                !page.ById.TryGetValue(request.ControlId, out var control) ||
                !control.IsComboBox ||
                !control.GetProperty("Enabled").BooleanValue)
            {
                return null;
            }
            return WebComboBoxMethods.GetData(_vm, this, control.Instance).Suggestions(
                request.ActivationId,
                request.ControlId,
                request.RequestId,
                request.InputRevision,
                request.Text);
        }, cancellationToken);
}
