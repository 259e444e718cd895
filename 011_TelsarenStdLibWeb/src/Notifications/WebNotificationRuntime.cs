/*
 * Registers the BrowserNotification class, a single BrowserNotificationService instance and two
 * integer-valued enums with the VM, and connects them to a browser client through the ShowReady
 * and PermissionRequestReady events. Notification data lives in a weak table keyed by script
 * instance. Show validates a record, checks permission, connection and rate limits, then raises
 * ShowReady with a fresh id kept in _shown. Permission and click, close or failure reports come
 * back from the host and are raised as service events carrying the record's Identifier.
 * _permissionSync guards permission, pending-request and shown-notification state.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.Notifications;

/// <summary>
/// Exposes browser notification authority and request lifetimes through the VM's generic
/// post-operation machinery. It does not delegate or surrender Telsaren permission gating.
/// </summary>
public sealed partial class WebNotificationRuntime : IDisposable {
    private readonly VM.VM _vm;
    private readonly WebRuntimeSession _session;
    private readonly TelsarenClass _serviceClass;
    private readonly TelsarenClass _notificationClass;
    /// <summary>
    /// Valid only once _serviceCreated is set; GetServiceValue writes both without taking the lock.
    /// </summary>
    private Value _serviceValue;
    private bool _serviceCreated;
    /// <summary>
    /// Id of the single outstanding browser prompt; RequestPermission calls made while it is set
    /// join _pendingPermissionTasks instead of starting another prompt.
    /// </summary>
    private string? _pendingRequestId;
    private readonly List<IExecutionNativeOperation> _pendingPermissionTasks = [];
    private WebNotificationPermissionValue _permission = WebNotificationPermissionValue.Prompt;
    private bool _disposed;
    /// <summary>
    /// Set by ReportPermissionState and cleared by CancelPendingPermissionRequest; volatile because
    /// IsConnected reads it outside the lock.
    /// </summary>
    private volatile bool _clientReady;
    public event Action<WebNotificationShowMessage>? ShowReady;
    public event Action<WebNotificationPermissionRequestMessage>? PermissionRequestReady;
    /// <summary>
    /// Weak keys let a record go away together with its script instance.
    /// </summary>
    private readonly ConditionalWeakTable<TelsarenInstance, WebNotificationRecord> _records = new();
    /// <summary>
    /// TickCount64 values of recent shows, oldest first, pruned in Show to the rate-limit window;
    /// this queue is not guarded by the lock.
    /// </summary>
    private readonly Queue<long> _showTicks = new();
    /// <summary>
    /// Maps the protocol id sent to the client to the record's Identifier and whether a click for
    /// it has already been dispatched.
    /// </summary>
    private readonly Dictionary<string, (string Identifier, bool Clicked)> _shown = new(StringComparer.Ordinal);
    private readonly object _permissionSync = new();

    public WebNotificationRuntime(VM.VM vm, WebRuntimeSession session) {
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        // Members take their list index as value, while Permission and Show return the cast
        // numbers of WebNotificationPermissionValue and WebNotificationResultValue, so these
        // orders must line up with those enums.
        RegisterEnum(vm, "BrowserNotificationPermission", ["Unsupported", "Prompt", "Granted", "Denied"]);
        RegisterEnum(vm, "BrowserNotificationResult", ["Shown", "PermissionDenied", "Unsupported", "NotConnected", "InvalidNotification", "RateLimited"]);
        _serviceClass = new TelsarenClass("BrowserNotificationService") { IsAbstract = true };
        _serviceClass.DeclareEvent("NotificationClicked");
        _serviceClass.DeclareEvent("NotificationClosed");
        _serviceClass.DeclareEvent("NotificationFailed");
        vm.RegisterBuiltInClass(_serviceClass);
        _notificationClass = new TelsarenClass("BrowserNotification");
        vm.RegisterBuiltInClass(_notificationClass);
        // Native handlers get the receiver in args[0], so the declared arity leaves it out and
        // arguments start at args[1].
        vm.RegisterNativeMethod("BrowserNotification", "Constructor", 1, ConstructNotification);
        vm.RegisterNativeProperty("BrowserNotification", "Title", (_, args) => Value.Str(Record(args[0]).Title));
        vm.RegisterNativeProperty("BrowserNotification", "Identifier", (_, args) => Value.Str(Record(args[0]).Identifier));
        vm.RegisterNativeProperty("BrowserNotification", "Message", (_, args) => Value.Str(Record(args[0]).Message));
        // Setters validate before storing, so invalid text throws and leaves the record unchanged;
        // the assigned value is returned.
        vm.RegisterNativePropertySetter("BrowserNotification", "Message", (_, args) => {
            Record(args[0]).Message = RequireDisplayText(args[1], "Message", false, 2048, "BrowserNotification.Message");
            return args[1];
        });
        vm.RegisterNativeProperty("BrowserNotification", "IconAssetName", (_, args) => Value.Str(Record(args[0]).IconAssetName));
        vm.RegisterNativePropertySetter("BrowserNotification", "IconAssetName", (_, args) => {
            Record(args[0]).IconAssetName = RequireDisplayText(args[1], "IconAssetName", false, 512, "BrowserNotification.IconAssetName");
            return args[1];
        });
        vm.RegisterNativeProperty("BrowserNotification", "Tag", (_, args) => Value.Str(Record(args[0]).Tag));
        vm.RegisterNativePropertySetter("BrowserNotification", "Tag", (_, args) => {
            Record(args[0]).Tag = RequireDisplayText(args[1], "Tag", false, 128, "BrowserNotification.Tag");
            return args[1];
        });
        vm.RegisterNativeProperty("BrowserNotification", "Silent", (_, args) => Value.Bool(Record(args[0]).Silent));
        vm.RegisterNativePropertySetter("BrowserNotification", "Silent", SetSilent);
        vm.RegisterNativeProperty("WebApplication", "BrowserNotifications", (_, _) => GetServiceValue());
        vm.RegisterNativeProperty("BrowserNotificationService", "Permission", (_, _) => Value.Int((int)CurrentPermission));
        vm.RegisterNativeMethod("BrowserNotificationService", "RequestPermission", 0, (_, _) => StartPermissionRequest());
        // Most failures come back as a BrowserNotificationResult code rather than an exception.
        vm.RegisterNativeMethod("BrowserNotificationService", "Show", 1, (_, args) => Value.Int((int)Show(args[1])));
    }

    /// <summary>
    /// Repeated calls return early; handlers are cleared after the lock so no further messages are
    /// raised to the client.
    /// </summary>
    public void Dispose() {
        lock (_permissionSync) {
            if (_disposed) return;
            _disposed = true;
            _pendingPermissionTasks.Clear();
            _pendingRequestId = null;
            _shown.Clear();
        }
        ShowReady = null;
        PermissionRequestReady = null;
    }

    /// <summary>
    /// The first report also marks the client ready, which IsConnected needs before any prompt or
    /// show is attempted.
    /// </summary>
    public void ReportPermissionState(string state) {
        lock (_permissionSync) {
            if (_disposed) return;
            _permission = MapPermission(state);
            _clientReady = true;
        }
    }

    /// <summary>
    /// Reports whose id does not match the outstanding request are ignored; waiting tasks are
    /// resolved only after the lock is released.
    /// </summary>
    public void CompletePermissionRequest(string requestId, string permission) {
        IExecutionNativeOperation[] tasks;
        lock (_permissionSync) {
            if (_disposed || _pendingRequestId is null || !string.Equals(_pendingRequestId, requestId, StringComparison.Ordinal)) return;
            tasks = _pendingPermissionTasks.ToArray();
            _pendingPermissionTasks.Clear();
            _pendingRequestId = null;
            _permission = MapPermission(permission);
        }
        var resolved = MapPermission(permission);
        // Every task that joined this prompt gets the same result, e.g. three RequestPermission
        // calls during one prompt all resolve to Granted.
        foreach (var task in tasks) task.PostResult(_ => Value.Int((int)resolved), null);
    }

    /// <summary>
    /// Readiness and shown ids are cleared even when disposed or nothing is waiting, so later click
    /// or close reports for earlier notifications are ignored.
    /// </summary>
    public void CancelPendingPermissionRequest() {
        IExecutionNativeOperation[] tasks;
        lock (_permissionSync) {
            _clientReady = false;
            _shown.Clear();
            if (_disposed || _pendingPermissionTasks.Count == 0) return;
            tasks = _pendingPermissionTasks.ToArray();
            _pendingPermissionTasks.Clear();
            _pendingRequestId = null;
        }
        foreach (var task in tasks) {
            // Tasks are cancelled directly on the VM thread and by posting from any other thread.
            if (_vm.IsOnVmThread) task.Cancel();
            else task.PostCancellation();
        }
    }

    internal void DispatchNotificationClicked(string notificationId)
        => DispatchNotificationCallback("NotificationClicked", notificationId);

    internal void DispatchNotificationClosed(string notificationId)
        => DispatchNotificationCallback("NotificationClosed", notificationId);

    internal void DispatchNotificationFailed(string notificationId, string permission) {
        lock (_permissionSync) {
            if (_disposed || !_shown.ContainsKey(notificationId)) return;
            _permission = MapPermission(permission);
        }
        DispatchNotificationCallback("NotificationFailed", notificationId);
    }

    /// <summary>
    /// A click is dispatched at most once per shown id and keeps the entry so a later close still
    /// arrives; close and failure remove it. Handlers receive the record's Identifier, not the
    /// protocol id.
    /// </summary>
    private void DispatchNotificationCallback(string eventName, string notificationId) {
        lock (_permissionSync) {
            if (_disposed || !_shown.TryGetValue(notificationId, out var entry)) return;
            if (eventName == "NotificationClicked") {
                if (entry.Clicked) return;
                _shown[notificationId] = (entry.Identifier, true);
            } else _shown.Remove(notificationId);
            notificationId = entry.Identifier;
        }
        var service = GetServiceValue();
        // Hosted web execution queues the event and rethrows any handler error from the completion
        // callback; otherwise the event is invoked directly on the host.
        if (_vm.IsHostedWebExecution || _vm.HostedWebWorkAvailable is not null) {
            _vm.BeginInvokeEventForHostedWeb(
                service,
                "BrowserNotificationService",
                eventName,
                [Value.Str(notificationId)],
                static (_, error, _) => { if (error is not null) throw error; },
                CancellationToken.None);
        } else {
            _vm.InvokeEventForHost(service, "BrowserNotificationService", eventName, [Value.Str(notificationId)]);
        }
    }

    /// <summary>
    /// With permission still Prompt and a connected client, returns a borrowed task finished by
    /// CompletePermissionRequest or CancelPendingPermissionRequest; only the first caller creates a
    /// request id and raises PermissionRequestReady. In every other case, including after disposal,
    /// the current permission comes back as an already completed task.
    /// </summary>
    private Value StartPermissionRequest() {
        WebNotificationPermissionRequestMessage? request = null;
        WebNotificationPermissionValue resolved;
        IExecutionNativeOperation? task = null;
        lock (_permissionSync) {
            resolved = _permission;
            if (!_disposed && resolved == WebNotificationPermissionValue.Prompt && IsConnected) {
                task = _vm.NativeExecution.BeginNativeOperation();
                if (_pendingRequestId is null) {
                    _pendingRequestId = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
                    request = new WebNotificationPermissionRequestMessage(_pendingRequestId);
                }
                _pendingPermissionTasks.Add(task);
            }
        }
        if (task is not null) {
            var result = task.BorrowedTask;
            if (request is not null) PermissionRequestReady?.Invoke(request);
            return result;
        }
        return _vm.NativeExecution.CreateCompletedTask(Value.Int((int)resolved));
    }

    /// <summary>
    /// A non-notification value throws, but an unregistered instance or broken field limits return
    /// InvalidNotification; the limits repeat those of the constructor and setters.
    /// </summary>
    private WebNotificationResultValue Show(Value notification) {
        if (!notification.IsObject || !IsNotificationClass(notification.AsObject.Class))
            throw new RuntimeError("BrowserNotificationService.Show requires a BrowserNotification value.", Compiler.SourceLocation.None, ErrorCategory.InvalidArgument);
        if (!_records.TryGetValue(notification.AsObject, out var record)) return WebNotificationResultValue.InvalidNotification;
        if (record.Title.Length is 0 or > 256
            || WebProtocolSerializer.HasDisplayControlCharacters(record.Title)
            || record.Message.Length > 2048
            || WebProtocolSerializer.HasDisplayControlCharacters(record.Message)
            || record.Tag.Length > 128
            || WebProtocolSerializer.HasDisplayControlCharacters(record.Tag)
            || record.IconAssetName.Length > 512
            || WebProtocolSerializer.HasDisplayControlCharacters(record.IconAssetName))
            return WebNotificationResultValue.InvalidNotification;
        // A non-empty icon name must resolve to an image in the session's deployment.
        if (record.IconAssetName.Length > 0 && _session.Deployment.FindImage(record.IconAssetName) is null)
            return WebNotificationResultValue.InvalidNotification;
        var permission = CurrentPermission;
        // Unsupported is reported first; both Prompt and Denied give PermissionDenied.
        if (permission == WebNotificationPermissionValue.Unsupported) return WebNotificationResultValue.Unsupported;
        if (permission != WebNotificationPermissionValue.Granted) return WebNotificationResultValue.PermissionDenied;
        if (!IsConnected) return WebNotificationResultValue.NotConnected;
        var now = Environment.TickCount64;
        var windowMilliseconds = (long)WebNotificationLimits.ShowRateLimitWindow.TotalMilliseconds;
        while (_showTicks.Count > 0 && now - _showTicks.Peek() > windowMilliseconds) _showTicks.Dequeue();
        if (_showTicks.Count >= 20)
            return WebNotificationResultValue.RateLimited;
        string notificationId;
        lock (_permissionSync) {
            // Checked again under the lock because disposal or cancellation may have happened
            // since the earlier connection check.
            if (_disposed || !IsConnected) return WebNotificationResultValue.NotConnected;
            // At most 128 live ids; entries leave only on close, failure, cancellation or
            // disposal, so notifications that are never closed keep counting.
            if (_shown.Count >= 128)
                return WebNotificationResultValue.RateLimited;
            notificationId = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
            _shown.Add(notificationId, (record.Identifier, false));
        }
        // Recorded only after the id is reserved, so rejected shows do not count toward the rate
        // limit.
        _showTicks.Enqueue(now);
        ShowReady?.Invoke(new WebNotificationShowMessage(notificationId, record.Title, record.Message,
            record.IconAssetName, record.Tag, record.Silent));
        return WebNotificationResultValue.Shown;
    }

    /// <summary>
    /// Created once and retained for native storage, so later calls and all raised events use the
    /// same service instance.
    /// </summary>
    private Value GetServiceValue() {
        if (_serviceCreated) return _serviceValue;
        var service = new TelsarenInstance(_serviceClass);
        _vm.TrackInstance(service);
        _serviceValue = Value.Obj(service);
        _vm.RetainValueForNativeStorage(_serviceValue);
        _serviceCreated = true;
        return _serviceValue;
    }

    /// <summary>
    /// Needs both a permission report from the client and a connected web session.
    /// </summary>
    private bool IsConnected => _clientReady && (_vm.WebSessionContext?.IsConnected ?? false);

    private WebNotificationPermissionValue CurrentPermission {
        get { lock (_permissionSync) return _permission; }
    }

    private WebNotificationRecord Record(Value receiver) {
        if (!receiver.IsObject || !_records.TryGetValue(receiver.AsObject, out var record))
            throw new RuntimeError("The BrowserNotification instance is not initialised.", Compiler.SourceLocation.None);
        return record;
    }

    /// <summary>BrowserNotification(title): a notification with a fresh identifier.</summary>
    private Value ConstructNotification(VM.VM vm, ReadOnlySpan<Value> args) {
        // Running the constructor again on the same instance replaces its record, with a new
        // Identifier and default fields.
        _records.AddOrUpdate(args[0].AsObject, new WebNotificationRecord {
            Identifier = Guid.NewGuid().ToString("N"),
            Title = RequireDisplayText(args[1], "Title", true, 256, "BrowserNotification.Title"),
        });
        return Value.NothingValue;
    }

    private Value SetSilent(VM.VM vm, ReadOnlySpan<Value> args) {
        if (!args[1].IsBool) throw new RuntimeError("BrowserNotification.Silent requires a Boolean value.", Compiler.SourceLocation.None, ErrorCategory.InvalidArgument);
        Record(args[0]).Silent = args[1].AsBool;
        return args[1];
    }

    /// <summary>
    /// Blankness is tested on trimmed text but length on the raw text; e.g. "   " throws for Title
    /// yet is stored as a Tag.
    /// </summary>
    private string RequireDisplayText(Value value, string name, bool requiresNonEmpty, int maximumLength, string member) {
        if (!value.IsString) throw new RuntimeError($"{member} requires a String value.", Compiler.SourceLocation.None, ErrorCategory.InvalidArgument);
        var text = value.AsString;
        if ((requiresNonEmpty && text.Trim().Length == 0) || text.Length > maximumLength)
            throw new RuntimeError(member + $" requires {(requiresNonEmpty ? $"1 to {maximumLength}" : $"at most {maximumLength} characters")}.", Compiler.SourceLocation.None);
        if (WebProtocolSerializer.HasDisplayControlCharacters(text))
            throw new RuntimeError(member + " cannot contain control characters.", Compiler.SourceLocation.None);
        return text;
    }

    /// <summary>
    /// Walks the superclass chain case-insensitively, so subclasses of BrowserNotification are
    /// accepted.
    /// </summary>
    private static bool IsNotificationClass(TelsarenClass klass) {
        for (TelsarenClass? current = klass; current is not null; current = current.Superclass)
            if (current.Name.Equals("BrowserNotification", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Matching is case-sensitive, and any other string maps to Prompt.
    /// </summary>
    private static WebNotificationPermissionValue MapPermission(string state) => state switch {
        "unsupported" => WebNotificationPermissionValue.Unsupported,
        "granted" => WebNotificationPermissionValue.Granted,
        "denied" => WebNotificationPermissionValue.Denied,
        _ => WebNotificationPermissionValue.Prompt
    };

    private static void RegisterEnum(VM.VM vm, string name, IReadOnlyList<string> members) {
        var enumeration = new TelsarenClass(name) { IsAbstract = true, IsEnum = true };
        vm.RegisterBuiltInClass(enumeration);
        for (var index = 0; index < members.Count; index++) {
            // Copied per iteration so each getter closure returns its own index.
            var value = index;
            vm.RegisterNativeSharedProperty(name, members[index], (_, _) => Value.Int(value));
        }
    }
}
