/*
 * Connects desktop notifications to a Telsaren VM. The runtime registers script classes, enums and
 * native members, and sends shows and dismissals to a backend that Configure supplies after
 * Register. Each VM gets one runtime, kept in a weak table. Script calls get a VM task back at
 * once: RunOperation awaits background work and posts the value or a cancellation to that task. A
 * one-permit semaphore keeps show, dismiss and shutdown from reaching the backend at the same
 * time, and _gate guards the tracking state they share. Backend click and retire callbacks can
 * arrive while a show is waiting on the backend; the pending fields hold them until ShowAsync
 * learns whether the show was accepted.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

internal sealed class DesktopNotificationRuntime
{
    /// <summary>
    /// Caps how many shown notifications are tracked at once, and is also the longest allowed tag
    /// length in StartShow.
    /// </summary>
    private const int MaximumActive = 128;
    /// <summary>
    /// Sliding-window rate limit: if 20 shows pass between t=0s and t=2s, a 21st at t=5s gets
    /// RateLimited, and a slot frees once the t=0s timestamp is 10 seconds old.
    /// </summary>
    private const int MaximumShowsPerWindow = 20;
    private static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Keyed weakly by VM, so a runtime lives only as long as its VM.
    /// </summary>
    private static readonly ConditionalWeakTable<VM.VM, DesktopNotificationRuntime> Runtimes = [];
    /// <summary>
    /// Shared fallbacks that GetValue returns for instances with no stored content or receipt.
    /// </summary>
    private static readonly DesktopNotificationContent Empty = new("", "", "");
    private static readonly Receipt Failed = new(DesktopNotificationResult.Failed);

    private readonly VM.VM _vm;
    private readonly TelsarenClass _serviceClass = new("DesktopNotificationService") { IsAbstract = true };
    private readonly TelsarenClass _receiptClass = new("DesktopNotificationReceipt") { IsAbstract = true };
    /// <summary>
    /// Content records are immutable; the Message and Tag setters swap in a changed copy.
    /// </summary>
    private readonly ConditionalWeakTable<TelsarenInstance, DesktopNotificationContent> _content = [];
    private readonly ConditionalWeakTable<TelsarenInstance, Receipt> _receipts = [];
    /// <summary>
    /// Maps each active identifier to its tag, or to "" when untagged; ShowAsync searches it to
    /// find a same-tag notification to replace.
    /// </summary>
    private readonly Dictionary<string, string> _active = new(StringComparer.Ordinal);
    /// <summary>
    /// Identifiers with a dismissal underway, so a second Dismiss of the same one returns false at
    /// once.
    /// </summary>
    private readonly HashSet<string> _dismissals = new(StringComparer.Ordinal);
    /// <summary>
    /// Identifiers already reported as clicked, so each tracked notification fires
    /// NotificationClicked at most once.
    /// </summary>
    private readonly HashSet<string> _clicked = new(StringComparer.Ordinal);
    private readonly Queue<long> _recentShows = [];
    /// <summary>
    /// One permit: show, dismiss and shutdown each hold it while they talk to the backend.
    /// </summary>
    private readonly SemaphoreSlim _delivery = new(1);
    private readonly CancellationTokenSource _ending = new();
    private readonly object _gate = new();

    private IDesktopNotificationBackend? _backend;
    private TelsarenInstance? _service;
    private Task<DesktopNotificationPermission>? _permissionRequest;
    private Task? _probe;
    private Task? _shutdown;
    private DesktopNotificationPermission _permission;
    /// <summary>
    /// Describe the single show awaiting the backend, whose identifier is not yet in _active.
    /// </summary>
    private string? _pendingIdentifier;
    private bool _pendingClick;
    private bool _pendingRetirement;
    private bool _stopped;

    private DesktopNotificationRuntime(VM.VM vm)
    {
        _vm = vm;
        _serviceClass.DeclareEvent("NotificationClicked");
        vm.RegisterBuiltInClass(_serviceClass);
        vm.RegisterBuiltInClass(_receiptClass);
        vm.RegisterBuiltInClass(new TelsarenClass("DesktopNotification"));
        RegisterEnum<DesktopNotificationPermission>(vm);
        RegisterEnum<DesktopNotificationResult>(vm);

        vm.RegisterNativeProperty("DesktopApplication", "Notifications", (_, _) => GetService());

        vm.RegisterNativeProperty("DesktopNotificationService", "Permission", (_, _) =>
        {
            lock (_gate)
            {
                // The first read starts a background probe. Until a check completes, this returns
                // the enum's default value.
                _probe ??= Task.Run(ProbeAsync);
                return Value.Int((int)_permission);
            }
        });

        vm.RegisterNativeMethod("DesktopNotificationService", "RequestPermission", 0, (_, _) =>
        {
            Task<DesktopNotificationPermission> request;
            lock (_gate)
            {
                // An unfinished request is shared, so overlapping calls wait on one prompt; a
                // finished or absent request is replaced by a new one.
                if (_permissionRequest is not { IsCompleted: false })
                    _permissionRequest = Task.Run(() => CheckPermissionAsync(true));
                request = _permissionRequest;
            }

            return RunOperation(request, permission => Value.Int((int)permission),
                DesktopNotificationPermission.Unknown);
        });

        // args[0] is the receiver and args[1] the first script argument.
        vm.RegisterNativeMethod("DesktopNotificationService", "Show", 1, (_, args) => StartShow(args[1]));
        vm.RegisterNativeMethod("DesktopNotificationService", "Dismiss", 1,
            (_, args) => StartDismiss(args[1].AsString));

        vm.RegisterNativeMethod("DesktopNotification", "Constructor", 1, (_, args) =>
        {
            // Only the title is set here; message and tag start empty, and Title has no setter.
            if (args[0].IsObject)
            {
                _content.AddOrUpdate(args[0].AsObject, new DesktopNotificationContent(
                    args[1].AsString,
                    "",
                    ""));
            }

            return Value.NothingValue;
        });

        vm.RegisterNativeProperty("DesktopNotification", "Title",
            (_, args) => Value.Str(args[0].IsObject ? _content.GetValue(args[0].AsObject, EmptyContent).Title : ""));
        vm.RegisterNativeProperty("DesktopNotification", "Message",
            (_, args) => Value.Str(args[0].IsObject ? _content.GetValue(args[0].AsObject, EmptyContent).Message : ""));
        vm.RegisterNativeProperty("DesktopNotification", "Tag",
            (_, args) => Value.Str(args[0].IsObject ? _content.GetValue(args[0].AsObject, EmptyContent).Tag : ""));
        vm.RegisterNativePropertySetter("DesktopNotification", "Message", (_, args) =>
        {
            if (args[0].IsObject)
            {
                DesktopNotificationContent current = _content.GetValue(args[0].AsObject, EmptyContent);
                // An instance with no stored content starts from Empty, whose title is blank, so
                // Show would reject it as invalid.
                _content.AddOrUpdate(args[0].AsObject, current with { Message = args[1].AsString });
            }

            return Value.NothingValue;
        });
        vm.RegisterNativePropertySetter("DesktopNotification", "Tag", (_, args) =>
        {
            if (args[0].IsObject)
            {
                DesktopNotificationContent current = _content.GetValue(args[0].AsObject, EmptyContent);
                _content.AddOrUpdate(args[0].AsObject, current with { Tag = args[1].AsString });
            }

            return Value.NothingValue;
        });

        vm.RegisterNativeProperty("DesktopNotificationReceipt", "Identifier",
            (_, args) => Value.Str(args[0].IsObject ? _receipts.GetValue(args[0].AsObject, FailedReceipt).Identifier : ""));
        vm.RegisterNativeProperty("DesktopNotificationReceipt", "Result",
            (_, args) => Value.Int((int)(args[0].IsObject
                ? _receipts.GetValue(args[0].AsObject, FailedReceipt).Result
                : DesktopNotificationResult.Failed)));
        vm.ExecutionEnded += () => StopAsync();
    }

    internal static void Register(VM.VM vm) => Runtimes.Add(vm, new DesktopNotificationRuntime(vm));

    internal static void Configure(VM.VM vm, IDesktopNotificationBackend backend)
    {
        // The factory throws, so calling Configure before Register fails instead of creating a
        // runtime.
        DesktopNotificationRuntime runtime = Runtimes.GetValue(vm, _ =>
            throw new InvalidOperationException("Register the desktop library first."));
        runtime._backend = backend;
        backend.Clicked += runtime.OnClicked;
        backend.Retired += runtime.Retire;
    }

    internal static Task ShutdownAsync(VM.VM vm) =>
        Runtimes.TryGetValue(vm, out DesktopNotificationRuntime? runtime)
            ? runtime.StopAsync()
            : Task.CompletedTask;

    private static DesktopNotificationContent EmptyContent(TelsarenInstance _) => Empty;
    private static Receipt FailedReceipt(TelsarenInstance _) => Failed;

    private Value GetService()
    {
        // The service is created once and retained for native storage so the VM keeps it alive
        // while native code refers to it.
        if (_service is not null) return Value.Obj(_service);

        _service = new TelsarenInstance(_serviceClass);
        _vm.TrackInstance(_service);
        Value value = Value.Obj(_service);
        _vm.RetainValueForNativeStorage(value);
        lock (_gate) _probe ??= Task.Run(ProbeAsync);
        return value;
    }

    private async Task ProbeAsync()
    {
        // Probe failures are only traced; cancellation during shutdown is ignored.
        try { await CheckPermissionAsync(false).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Trace.WriteLine(exception); }
    }

    private async Task<DesktopNotificationPermission> CheckPermissionAsync(bool request)
    {
        // Read once so the null check and the call use the same backend.
        IDesktopNotificationBackend? backend = _backend;
        DesktopNotificationPermission result = backend is null
            ? DesktopNotificationPermission.Unsupported
            : await backend.GetPermissionAsync(request, _ending.Token).ConfigureAwait(false);
        // Every check, prompting or not, overwrites the cached permission.
        lock (_gate) return _permission = result;
    }

    private Value StartShow(Value value)
    {
        DesktopNotificationContent content = value.IsObject
            ? _content.GetValue(value.AsObject, EmptyContent)
            : Empty;
        // Validation runs before rate limiting, so rejected notifications use no slot. The title
        // must contain non-whitespace and fit in 256 chars; the message fits in 2048 and may hold
        // line breaks or tabs.
        if (string.IsNullOrWhiteSpace(content.Title) ||
            !ValidText(content.Title, 256) ||
            !ValidText(content.Message, 2048, allowLineBreaks: true) ||
            !ValidText(content.Tag, MaximumActive))
        {
            return _vm.NativeExecution.CreateCompletedTask(CreateReceipt(new Receipt(
                DesktopNotificationResult.InvalidNotification)));
        }

        lock (_gate)
        {
            long now = Stopwatch.GetTimestamp();
            // Drops timestamps at least a window old, oldest first.
            while (_recentShows.TryPeek(out long past) && Stopwatch.GetElapsedTime(past, now) >= RateWindow)
                _recentShows.Dequeue();
            if (_recentShows.Count >= MaximumShowsPerWindow)
            {
                return _vm.NativeExecution.CreateCompletedTask(CreateReceipt(new Receipt(
                    DesktopNotificationResult.RateLimited)));
            }

            // The slot counts once this check passes, even if the show later fails or is refused.
            _recentShows.Enqueue(now);
        }

        return RunOperation(Task.Run(() => ShowAsync(content)), CreateReceipt, Failed);
    }

    private async Task<Receipt> ShowAsync(DesktopNotificationContent content)
    {
        // Waiting happens before the try, so a cancelled wait never releases a permit it did not
        // take.
        await _delivery.WaitAsync(_ending.Token).ConfigureAwait(false);
        try
        {
            // Permission is rechecked without prompting before every show.
            DesktopNotificationPermission permission = await CheckPermissionAsync(false).ConfigureAwait(false);
            if (permission == DesktopNotificationPermission.Prompt) return new(DesktopNotificationResult.PermissionRequired);
            if (permission == DesktopNotificationPermission.Denied) return new(DesktopNotificationResult.PermissionDenied);
            if (permission == DesktopNotificationPermission.Unsupported || _backend is null)
                return new(DesktopNotificationResult.Unsupported);

            string identifier = Guid.NewGuid().ToString("N");
            string? replaces;
            lock (_gate)
            {
                // A tagged show replaces the first active notification with the same tag; a
                // replacement may still go ahead when the cap is reached.
                replaces = content.Tag.Length == 0
                    ? null
                    : _active.FirstOrDefault(item => item.Value == content.Tag).Key;
                if (replaces is null && _active.Count >= MaximumActive)
                    return new(DesktopNotificationResult.RateLimited);
                // Published before the backend call so clicks or retirements for this identifier
                // during the call land in the pending flags.
                _pendingIdentifier = identifier;
            }

            DesktopNotificationResult result = await _backend.ShowAsync(identifier, content, replaces, _ending.Token)
                .ConfigureAwait(false);
            if (result == DesktopNotificationResult.PermissionDenied)
                lock (_gate) _permission = DesktopNotificationPermission.Denied;
            if (result != DesktopNotificationResult.Accepted) return new(result);

            lock (_gate)
            {
                // Monitor locks are reentrant, so Retire can take _gate again here.
                if (replaces is not null) Retire(replaces);
                // If the backend retired the new notification during the call, it is never
                // tracked.
                if (!_pendingRetirement) _active.Add(identifier, content.Tag);
                if (_pendingClick)
                {
                    // A click seen during the call is still delivered, but it is recorded only if
                    // the notification stays tracked.
                    if (!_pendingRetirement) _clicked.Add(identifier);
                    QueueClick(identifier);
                }
            }

            return new(result, identifier);
        }
        finally
        {
            // Pending state is cleared whether the show was accepted, refused or threw.
            lock (_gate)
            {
                _pendingIdentifier = null;
                _pendingClick = false;
                _pendingRetirement = false;
            }

            _delivery.Release();
        }
    }

    private Value StartDismiss(string identifier)
    {
        lock (_gate)
        {
            // Unknown identifiers and ones already being dismissed complete with false without
            // touching the backend.
            if (!_active.ContainsKey(identifier) || !_dismissals.Add(identifier))
                return _vm.NativeExecution.CreateCompletedTask(Value.Bool(false));
        }

        return RunOperation(Task.Run(() => DismissAsync(identifier)), Value.Bool, false);
    }

    private async Task<bool> DismissAsync(string identifier)
    {
        try
        {
            await _delivery.WaitAsync(_ending.Token).ConfigureAwait(false);
            try
            {
                // Checked again after waiting, because a retirement may have come in while this
                // call was queued.
                lock (_gate) if (!_active.ContainsKey(identifier)) return false;
                if (_backend is null || !await _backend.DismissAsync(identifier, _ending.Token).ConfigureAwait(false))
                    return false;

                Retire(identifier);
                return true;
            }
            finally
            {
                _delivery.Release();
            }
        }
        finally
        {
            // The outer finally clears the dismissal marker even when the wait itself was
            // cancelled.
            lock (_gate) _dismissals.Remove(identifier);
        }
    }

    private void OnClicked(string identifier)
    {
        lock (_gate)
        {
            if (_stopped) return;
            // A click on a tracked notification fires once. A click on the in-flight show is
            // deferred to ShowAsync. Any other click is dropped.
            if (_active.ContainsKey(identifier) && _clicked.Add(identifier))
                QueueClick(identifier);
            else if (identifier == _pendingIdentifier && !_pendingRetirement)
                _pendingClick = true;
        }
    }

    private void QueueClick(string identifier) =>
        _vm.EnqueueCallback(_ =>
        {
            // The callback runs later on the VM, so it checks again in case shutdown began in
            // between.
            lock (_gate) if (_stopped) return;
            if (_service is not null)
                ControlMethods.FireEvent(_vm, _service, _serviceClass.Name, "NotificationClicked",
                    [Value.Str(identifier)]);
        });

    private void Retire(string identifier)
    {
        lock (_gate)
        {
            // Marks the in-flight show so ShowAsync will not add an identifier the backend already
            // retired.
            if (identifier == _pendingIdentifier) _pendingRetirement = true;
            _active.Remove(identifier);
            _clicked.Remove(identifier);
        }
    }

    private Task StopAsync()
    {
        lock (_gate)
        {
            _stopped = true;
            // Later calls return the same shutdown task instead of starting another.
            return _shutdown ??= Task.Run(async () =>
            {
                // Cancelling first makes queued waiters fail and in-flight backend calls stop, so
                // the untimed wait below can get the permit.
                await _ending.CancelAsync().ConfigureAwait(false);
                await _delivery.WaitAsync().ConfigureAwait(false);
                try
                {
                    IDesktopNotificationBackend? backend = _backend;
                    if (backend is null) return;
                    backend.Clicked -= OnClicked;
                    backend.Retired -= Retire;
                    using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(1));
                    string[] active;
                    // Copied under the lock so the loop does not enumerate _active while callbacks
                    // might change it.
                    lock (_gate) active = [.. _active.Keys];
                    foreach (string identifier in active)
                    {
                        try { await backend.DismissAsync(identifier, timeout.Token).ConfigureAwait(false); }
                        catch (Exception exception) { Trace.WriteLine(exception); }
                        if (timeout.IsCancellationRequested) break;
                    }

                    await backend.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception exception) { Trace.WriteLine(exception); }
                finally { _delivery.Release(); }
            });
        }
    }

    private Value RunOperation<T>(Task<T> work, Func<T, Value> create, T fallback)
    {
        // The VM task is returned at once; Deliver completes it when the work finishes.
        IExecutionNativeOperation operation = _vm.NativeExecution.BeginNativeOperation();
        _ = Deliver();
        return operation.BorrowedTask;

        async Task Deliver()
        {
            try
            {
                T result = await work.ConfigureAwait(false);
                // The value is built inside the posted callback, not on the background thread.
                operation.PostResult(_ => create(result));
            }
            catch (OperationCanceledException) { operation.PostCancellation(); }
            catch (Exception exception)
            {
                Trace.WriteLine(exception);
                // Any other failure is traced and reported as the fallback value, so the script
                // sees a result instead of an exception.
                operation.PostResult(_ => create(fallback));
            }
        }
    }

    private Value CreateReceipt(Receipt receipt)
    {
        TelsarenInstance instance = new(_receiptClass);
        _receipts.Add(instance, receipt);
        _vm.TrackInstance(instance);
        return Value.Obj(instance);
    }

    private sealed record Receipt(DesktopNotificationResult Result, string Identifier = "");

    private static bool ValidText(string text, int maximum, bool allowLineBreaks = false)
    {
        if (text.Length > maximum) return false;

        ReadOnlySpan<char> remaining = text.AsSpan();
        while (!remaining.IsEmpty)
        {
            if (Rune.DecodeFromUtf16(remaining, out Rune rune, out int consumed) != OperationStatus.Done)
                return false;
            if (Rune.IsControl(rune) && !(allowLineBreaks && rune.Value is '\n' or '\r' or '\t'))
                return false;
            remaining = remaining[consumed..];
        }

        return true;
    }

    private static void RegisterEnum<T>(VM.VM vm) where T : struct, Enum
    {
        string typeName = typeof(T).Name;
        vm.RegisterBuiltInClass(new TelsarenClass(typeName) { IsAbstract = true, IsEnum = true });
        foreach (T value in Enum.GetValues<T>())
        {
            // Each value's number is captured separately, so every shared property returns its own
            // member's value.
            long raw = Convert.ToInt64(value);
            vm.RegisterNativeSharedProperty(typeName, value.ToString(), (_, _) => Value.Int(raw));
        }
    }
}
