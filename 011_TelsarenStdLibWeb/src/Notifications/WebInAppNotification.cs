/*
 * Exposes in-app notifications to Telsaren scripts. It registers two enums, an InAppNotification
 * class with validated properties, and an abstract service reached through
 * WebApplication.InAppNotifications. Each accepted change is turned into a protocol message raised
 * through the Ready events. A script instance is tied to a side record in a weak table, and the
 * record moves from Configuring to Shown, after which its setters refuse changes. Shown records
 * sit in a lock-guarded dictionary keyed by a fresh GUID, and a generation counter stamps every
 * message so that dismissals reported for an earlier connection can be ignored.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using Telsaren.VM;
using Telsaren.Compiler;
using Telsaren.StdLib.Web.Protocol;

namespace Telsaren.StdLib.Web.Notifications;

/// <summary>
/// Implements OS.Web.In-App Notifications. Each service instance owns a live registry of shown notifications,
/// bounded by a fixed maximum, and scoped to the current connection generation.
///
/// Each shown notification is keyed by its 32-lower-hex-digit GUID notification identifier and stores the
/// VM-owned <see cref="WebInAppNotificationRecord"/> until dismissal or session disconnection. The
/// record is the object that was created and passed to <c>Show</c>, so later <c>Dismiss</c> calls simply
/// look up that same record.
/// </summary>
public sealed class WebInAppNotificationRuntime : IDisposable
{
    /// <summary>
    /// The index of each name is the integer value of the enum member, so the Kind setters bound
    /// values to 0 through 3.
    /// </summary>
    private static readonly string[] KindNames =
        { "Information", "Success", "Warning", "Error" };

    /// <summary>
    /// The order must match PositionWireName: index 0 is TopLeading and index 5 is BottomTrailing.
    /// </summary>
    private static readonly string[] PositionNames =
    {
        "TopLeading", "TopCentre", "TopTrailing",
        "BottomLeading", "BottomCentre", "BottomTrailing"
    };

    private readonly VM.VM _vm;
    private readonly VM.TelsarenClass _serviceClass;
    private readonly VM.TelsarenClass _notificationClass;
    /// <summary>
    /// Attaches a record to each notification instance without keeping the instance alive. The
    /// entry goes away once the instance is collected.
    /// </summary>
    private readonly ConditionalWeakTable<VM.TelsarenInstance, WebInAppNotificationRecord> _records = new();
    /// <summary>
    /// Guards _live, _generation and _disposed. CurrentPositionMessage also reads _position under
    /// it.
    /// </summary>
    private readonly object _liveSync = new();
    /// <summary>
    /// Holds only notifications that are currently shown, keyed by GUID strings in "N" format.
    /// </summary>
    private readonly Dictionary<string, WebInAppNotificationRecord> _live = new(StringComparer.Ordinal);

    private VM.Value _serviceValue;
    private bool _serviceCreated;
    /// <summary>
    /// Stamped on every outgoing message and bumped by ResetForDisconnect. It starts at 1.
    /// </summary>
    private int _generation = 1;
    /// <summary>
    /// Index 4 in PositionNames, so placement starts at BottomCentre.
    /// </summary>
    private int _position = 4;
    private bool _disposed;

    /// <summary>Occurs when a valid <c>Show</c> transaction must be sent to the current browser window.</summary>
    public event Action<WebInAppNotificationShowMessage>? ShowReady;
    /// <summary>Occurs when Telsaren dismissal must close a browser notification without a response.</summary>
    public event Action<WebInAppNotificationDismissMessage>? DismissReady;
    /// <summary>Occurs when Telsaren dismissal must clear the browser notification layer without a response.</summary>
    public event Action<WebInAppNotificationDismissAllMessage>? DismissAllReady;
    /// <summary>Occurs when the service-placement property changes.</summary>
    public event Action<WebInAppNotificationPositionMessage>? PositionReady;

    /// <summary>Registers the notification classes, enums and members on one VM.</summary>
    public WebInAppNotificationRuntime(VM.VM vm)
    {
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));

        // Enums are registered before the classes. Each member becomes a shared property that
        // returns its index.
        RegisterEnum(vm, "InAppNotificationKind", KindNames);
        RegisterEnum(vm, "InAppNotificationPosition", PositionNames);

        // The service is abstract. Scripts obtain its single instance only through the
        // InAppNotifications property registered below.
        _serviceClass = new VM.TelsarenClass("InAppNotificationService") { IsAbstract = true };
        vm.RegisterBuiltInClass(_serviceClass);
        _notificationClass = new VM.TelsarenClass("InAppNotification");
        vm.RegisterBuiltInClass(_notificationClass);

        // The one constructor argument is the message. It goes through CreateNotification, so it
        // must be a non-blank String of at most 2048 characters, and Kind starts at 0.
        vm.RegisterNativeMethod("InAppNotification", "Constructor", 1, (_, args) =>
            VM.Value.Obj(CreateNotification(args[0])));
        // Title may be empty and holds up to 256 characters. Message must be non-blank and holds
        // up to 2048.
        RegisterTextProperty("Title", 256, false);
        RegisterTextProperty("Message", 2048, true);
        // In these native callbacks, args[0] is always the receiver and args[1] is the assigned
        // value.
        vm.RegisterNativeProperty("InAppNotification", "Kind", (_, args) =>
            VM.Value.Int(Record(args[0]).Kind));
        vm.RegisterNativePropertySetter("InAppNotification", "Kind", (_, args) =>
        {
            ConfigurableRecord(args[0]).Kind = RequireEnumValue(args[1], "Kind", 4);
            return args[1];
        });
        vm.RegisterNativeProperty("InAppNotification", "Symbol", (_, args) =>
            VM.Value.Int(Record(args[0]).Symbol));
        vm.RegisterNativePropertySetter("InAppNotification", "Symbol", (_, args) =>
        {
            // The upper bound is the symbol registry count. Symbol 0 is allowed and yields an
            // empty symbol name when shown.
            ConfigurableRecord(args[0]).Symbol = RequireEnumValue(
                args[1], "Symbol", SystemSymbolRegistry.All.Count);
            return args[1];
        });
        vm.RegisterNativeProperty("InAppNotification", "Duration", (_, args) =>
            VM.Value.Duration(Record(args[0]).DurationTicks));
        vm.RegisterNativePropertySetter("InAppNotification", "Duration", (_, args) =>
        {
            Value duration = args[1];
            if (!duration.IsDuration)
            {
                throw new RuntimeError("InAppNotification.Duration requires a Duration value.",
                    SourceLocation.None, ErrorCategory.TypeMismatch);
            }
            ConfigurableRecord(args[0]).SetDuration(duration.AsDuration, _vm);
            return duration;
        });
        vm.RegisterNativeProperty("InAppNotification", "ShowCountdownBar", (_, args) =>
            VM.Value.Bool(Record(args[0]).ShowCountdownBar));
        vm.RegisterNativePropertySetter("InAppNotification", "ShowCountdownBar", (_, args) =>
        {
            ConfigurableRecord(args[0]).ShowCountdownBar = RequireBoolean(args[1],
                "ShowCountdownBar");
            return args[1];
        });
        vm.RegisterNativeProperty("InAppNotification", "DismissOnClick", (_, args) =>
            VM.Value.Bool(Record(args[0]).DismissOnClick));
        vm.RegisterNativePropertySetter("InAppNotification", "DismissOnClick", (_, args) =>
        {
            ConfigurableRecord(args[0]).DismissOnClick = RequireBoolean(args[1], "DismissOnClick");
            return args[1];
        });
        // Calling Dismiss on a notification that was never shown, or is already dismissed, does
        // nothing.
        vm.RegisterNativeMethod("InAppNotification", "Dismiss", 0, (_, args) =>
        {
            Dismiss(args[0]);
            return VM.Value.NothingValue;
        });

        vm.RegisterNativeProperty("WebApplication", "InAppNotifications", (_, _) => GetServiceValue());
        vm.RegisterNativeProperty("InAppNotificationService", "Position", (_, _) =>
            VM.Value.Int(_position));
        vm.RegisterNativePropertySetter("InAppNotificationService", "Position", (_, args) =>
        {
            // A PositionReady message is raised only when the value actually changes. Assigning
            // the current position sends nothing.
            int nextPosition = RequireEnumValue(args[1], "Position", PositionNames.Length);
            if (nextPosition != _position)
            {
                _position = nextPosition;
                PositionReady?.Invoke(new WebInAppNotificationPositionMessage(
                    CurrentGeneration, PositionWireName(nextPosition)));
            }

            return args[1];
        });

        // With one argument, a String builds a fresh notification of Kind 0, and any other value
        // must be an InAppNotification instance. Both paths return the notification.
        vm.RegisterNativeMethod("InAppNotificationService", "Show", 1, (_, args) =>
            Show(args[1].IsString ? CreateNotification(args[1]) : RequireNotificationInstance(args[1])));
        // The two-argument form takes a message and a kind, for example Show("Saved", 1), which
        // shows a Success notification.
        vm.RegisterNativeMethod("InAppNotificationService", "Show", 2, (_, args) =>
        {
            VM.TelsarenInstance notification = CreateNotification(
                args[1], RequireEnumValue(args[2], "Kind", 4));
            Show(notification);
            return VM.Value.Obj(notification);
        });
        vm.RegisterNativeMethod("InAppNotificationService", "DismissAll", 0, (_, _) => DismissAll());
    }

    /// <summary>Clears the live notifications and releases callbacks.</summary>
    public void Dispose()
    {
        // The disposed check under the lock makes a second Dispose return early. The events are
        // cleared after the lock is released.
        lock (_liveSync)
        {
            if (_disposed)
                return;

            _disposed = true;
            _live.Clear();
        }

        ShowReady = null;
        DismissReady = null;
        DismissAllReady = null;
        PositionReady = null;
    }

    /// <summary>Gets the current service-placement message, for the first browser configuration send of a connection.</summary>
    public WebInAppNotificationPositionMessage CurrentPositionMessage
    {
        get
        {
            lock (_liveSync)
                return new WebInAppNotificationPositionMessage(_generation, PositionWireName(_position));
        }
    }

    /// <summary>Completes a client-initiated, already-applied local removal when its generation is still current.</summary>
    public void CompleteClientDismissal(int generation, string notificationId)
    {
        lock (_liveSync)
        {
            // Reports from an older connection are ignored. An unknown id is harmless because
            // Dictionary.Remove only returns false.
            if (_disposed || generation != _generation)
                return;

            _live.Remove(notificationId);
        }
    }

    /// <summary>Clears the connection-scoped domain for a new or replacing browser using the same live context.</summary>
    public void ResetForDisconnect()
    {
        lock (_liveSync)
        {
            if (_disposed)
                return;

            _live.Clear();
            // Bumping the generation makes later client dismissals stamped with the old value
            // no-ops in CompleteClientDismissal.
            _generation++;
        }
    }

    /// <summary>
    /// Validates a notification and registers it under a new id. It then freezes the notification
    /// and raises ShowReady with a snapshot of its settings.
    /// </summary>
    private VM.Value Show(VM.TelsarenInstance notification)
    {
        WebInAppNotificationRecord record = Record(VM.Value.Obj(notification));
        // A notification is single-use: once it is Shown, a second Show fails even after it has
        // been dismissed.
        if (record.State != WebInAppNotificationState.Configuring)
        {
            throw new RuntimeError("InAppNotificationService.Show requires a notification that has not been shown; an InAppNotification is single-use.",
                SourceLocation.None, ErrorCategory.General);
        }

        // The connection is checked before any validation and again under the lock, because it can
        // drop in between.
        if (_vm.WebSessionContext?.IsConnected != true)
        {
            throw new RuntimeError("InAppNotificationService.Show requires a connected browser; notifications are never replayed after a reconnect.",
                SourceLocation.None, ErrorCategory.General);
        }

        // This final text check mirrors the setter limits. The message must hold 1 to 2048
        // characters, counted without trimming, and the title at most 256, and neither may contain
        // display control characters.
        if (record.Message.Length > 2048 || record.Message.Length == 0
            || record.Title.Length > 256
            || WebProtocolSerializer.HasDisplayControlCharacters(record.Message)
            || WebProtocolSerializer.HasDisplayControlCharacters(record.Title))
        {
            throw new RuntimeError("InAppNotificationService.Show requires bounded message and title text without control characters.",
                SourceLocation.None, ErrorCategory.General);
        }

        string id;
        int generation;
        lock (_liveSync)
        {
            if (_disposed)
            {
                throw new RuntimeError("InAppNotificationService.Show requires a connected browser; the session is ending.",
                    SourceLocation.None, ErrorCategory.General);
            }
            if (_vm.WebSessionContext?.IsConnected != true)
            {
                throw new RuntimeError("InAppNotificationService.Show requires a connected browser; notifications are never replayed after a reconnect.",
                    SourceLocation.None, ErrorCategory.General);
            }
            // At most 32 notifications can be live per connection. Dismissing one, DismissAll or a
            // reset frees slots.
            if (_live.Count >= 32)
            {
                throw new RuntimeError("InAppNotificationService.Show cannot queue more than 32 notifications in one session. " +
                    "Dismiss existing notifications first.", SourceLocation.None, ErrorCategory.General);
            }

            // The "N" format gives 32 lowercase hex digits with no hyphens.
            id = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
            generation = _generation;
            _live.Add(id, record);
        }

        // The state changes after the lock is released and the event is raised outside it. A
        // handler that calls back into the runtime therefore never runs while _liveSync is held.
        record.State = WebInAppNotificationState.Shown;
        Action<WebInAppNotificationShowMessage>? callback = ShowReady;
        // An infinite duration is sent as null. Any other duration is sent as whole milliseconds,
        // via DurationMilliseconds.
        callback?.Invoke(new WebInAppNotificationShowMessage(
            generation,
            id,
            record.Message,
            record.Kind,
            SymbolName(record.Symbol),
            record.IsInfiniteDuration ? null : DurationMilliseconds(record.DurationTicks),
            record.ShowCountdownBar,
            record.DismissOnClick,
            record.Title));
        return VM.Value.Obj(notification);
    }

    private void Dismiss(VM.Value notification)
    {
        // Records do not store their id, so the live map is scanned by reference to find it.
        WebInAppNotificationRecord record = Record(notification);
        if (record.State != WebInAppNotificationState.Shown)
            return;

        string? id = null;
        lock (_liveSync)
        {
            if (_disposed)
                return;

            foreach (KeyValuePair<string, WebInAppNotificationRecord> entry in _live)
            {
                if (ReferenceEquals(entry.Value, record))
                {
                    id = entry.Key;
                    break;
                }
            }

            if (id is not null)
                _live.Remove(id);
        }

        // The generation is read again after the lock is released. If a reset happens in between,
        // the message carries the new generation.
        if (id is not null)
            DismissReady?.Invoke(new WebInAppNotificationDismissMessage(CurrentGeneration, id));
    }

    private VM.Value DismissAll()
    {
        bool wasNonEmpty;
        int generation;
        lock (_liveSync)
        {
            // After Dispose the map is still cleared, but no DismissAllReady message is raised. An
            // empty map also produces no message.
            wasNonEmpty = !_disposed && _live.Count > 0;
            generation = _generation;
            _live.Clear();
        }

        if (wasNonEmpty)
            DismissAllReady?.Invoke(new WebInAppNotificationDismissAllMessage(generation));
        return VM.Value.NothingValue;
    }

    private VM.TelsarenInstance CreateNotification(VM.Value message, int? kind = null)
    {
        // The instance is tracked with the VM before its record is attached. Each call creates a
        // new instance, so _records.Add never meets a duplicate key.
        VM.TelsarenInstance notification = new(_notificationClass);
        _vm.TrackInstance(notification);
        var record = new WebInAppNotificationRecord
        {
            Message = RequireDisplayText(message, "Message", requiresNonEmpty: true,
                2048, "InAppNotificationService.Show"),
            Kind = kind ?? 0
        };
        _records.Add(notification, record);
        return notification;
    }

    private VM.TelsarenInstance RequireNotificationInstance(VM.Value value)
    {
        // Instances of classes derived from InAppNotification pass this check. An instance without
        // an entry in _records still fails the next check.
        if (!value.IsObject || !IsNotificationClass(((TelsarenObject)value.AsObject!).Class))
        {
            throw new RuntimeError("InAppNotificationService.Show requires an InAppNotification value or a String message.",
                SourceLocation.None, ErrorCategory.TypeMismatch);
        }
        if (!_records.TryGetValue(value.AsObject!, out _))
        {
            throw new RuntimeError("The InAppNotification instance is not initialised.", SourceLocation.None,
                ErrorCategory.General);
        }
        return value.AsObject!;
    }

    private WebInAppNotificationRecord Record(VM.Value receiver)
    {
        // Every property getter and setter uses this lookup. Non-objects and unregistered objects
        // raise the same "not initialised" error.
        if (!receiver.IsObject || !_records.TryGetValue(receiver.AsObject!, out var record))
        {
            throw new RuntimeError("The InAppNotification instance is not initialised.", SourceLocation.None,
                ErrorCategory.General);
        }
        return record;
    }

    private WebInAppNotificationRecord ConfigurableRecord(VM.Value receiver)
    {
        WebInAppNotificationRecord record = Record(receiver);
        // Setters go through this method, so after Show every property becomes read-only for
        // scripts.
        if (record.State != WebInAppNotificationState.Configuring)
        {
            throw new RuntimeError("The InAppNotification configuration is frozen once the notification is shown.",
                SourceLocation.None, ErrorCategory.General);
        }
        return record;
    }

    /// <summary>
    /// Registers a getter and setter pair keyed by the property name. The record reads and stores
    /// the text under that same name through GetText and SetText.
    /// </summary>
    private void RegisterTextProperty(string name, int maximumLength, bool requiresNonEmpty)
    {
        _vm.RegisterNativeProperty("InAppNotification", name, (_, args) =>
            VM.Value.Str(Record(args[0]).GetText(name)));
        _vm.RegisterNativePropertySetter("InAppNotification", name, (_, args) =>
        {
            WebInAppNotificationRecord record = ConfigurableRecord(args[0]);
            string text = RequireDisplayText(args[1], name, requiresNonEmpty, maximumLength, "InAppNotification." + name);
            record.SetText(name, text);
            return args[1];
        });
    }

    /// <summary>
    /// The service instance is created on first access, retained for native storage and cached.
    /// Later calls return the same value.
    /// </summary>
    private VM.Value GetServiceValue()
    {
        if (!_serviceCreated)
        {
            VM.TelsarenInstance instance = new(_serviceClass);
            _vm.TrackInstance(instance);
            _serviceValue = VM.Value.Obj(instance);
            _vm.RetainValueForNativeStorage(_serviceValue);
            _serviceCreated = true;
        }
        return _serviceValue;
    }

    private int CurrentGeneration
    {
        get
        {
            lock (_liveSync)
                return _generation;
        }
    }

    /// <summary>
    /// Any value other than 0 to 4 falls through to bottomTrailing, which also covers 5.
    /// </summary>
    private static string PositionWireName(int position) => position switch
    {
        0 => "topLeading",
        1 => "topCentre",
        2 => "topTrailing",
        3 => "bottomLeading",
        4 => "bottomCentre",
        _ => "bottomTrailing"
    };

    /// <summary>
    /// Converts ticks to milliseconds, rounding half up, then clamps to the range 1 to 600000. For
    /// example, 15000 ticks become (15000 + 5000) / 10000 = 2 ms, and 0 ticks round to 0, which is
    /// clamped to 1.
    /// </summary>
    private static long DurationMilliseconds(long ticks)
    {
        // A negative duration becomes the minimum of 1 ms.
        if (ticks < 0)
            return 1;

        const long ticksPerMillisecond = TimeSpan.TicksPerMillisecond;
        long rounded = (ticks + (ticksPerMillisecond / 2)) / ticksPerMillisecond;
        return Math.Clamp(rounded, 1, 600000L);
    }

    private static string SymbolName(int symbol)
    {
        // Symbol 0, or a value the registry does not define, is sent as an empty name.
        return symbol > 0 && SystemSymbolRegistry.TryGetDefinition(symbol, out SystemSymbolDefinition? definition)
            && definition is not null
                ? definition.Name
                : "";
    }

    private string RequireDisplayText(VM.Value value, string name, bool requiresNonEmpty, int maximumLength,
        string member)
    {
        if (!value.IsString)
        {
            throw new RuntimeError($"{member} requires a String value.", SourceLocation.None, ErrorCategory.TypeMismatch);
        }

        string text = value.AsString;
        // The blank test trims, so a whitespace-only message is rejected, while the length limit
        // counts the untrimmed text. With requiresNonEmpty false, as for Title, an empty string
        // passes.
        if ((requiresNonEmpty && text.Trim().Length == 0) || text.Length > maximumLength)
        {
            string requirement = requiresNonEmpty ? $"1 to {maximumLength}" : $"at most {maximumLength} characters";
            throw new RuntimeError($"{member} requires {requirement}.", SourceLocation.None, ErrorCategory.General);
        }

        if (WebProtocolSerializer.HasDisplayControlCharacters(text))
        {
            throw new RuntimeError($"{member} cannot contain control characters.",
                SourceLocation.None, ErrorCategory.General);
        }

        return text;
    }

    private static bool RequireBoolean(VM.Value value, string name)
    {
        if (!value.IsBool)
        {
            throw new RuntimeError($"InAppNotification.{name} requires a Boolean value.",
                SourceLocation.None, ErrorCategory.TypeMismatch);
        }
        return value.AsBool;
    }

    /// <summary>
    /// Accepts only integers from 0 up to, but not including, exclusiveMaximum. For example,
    /// Position accepts 0 to 5 because the bound is PositionNames.Length, which is 6.
    /// </summary>
    private static int RequireEnumValue(VM.Value value, string name, int exclusiveMaximum)
    {
        if (!value.IsInt || value.AsInt < 0 || value.AsInt >= exclusiveMaximum)
        {
            throw new RuntimeError($"InAppNotification.{name} is outside its permitted range.",
                SourceLocation.None, ErrorCategory.General);
        }
        return (int)value.AsInt;
    }

    private static bool IsNotificationClass(VM.TelsarenClass klass)
    {
        // Walks the superclass chain and compares names ignoring case, so a class of any depth
        // under InAppNotification matches.
        for (VM.TelsarenClass? current = klass; current is not null; current = current.Superclass)
        {
            if (current.Name.Equals("InAppNotification", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static void RegisterEnum(VM.VM vm, string name, IReadOnlyList<string> members)
    {
        var klass = new VM.TelsarenClass(name) { IsAbstract = true, IsEnum = true };
        vm.RegisterBuiltInClass(klass);
        for (int i = 0; i < members.Count; i++)
        {
            // Copying i into a local gives each closure its own value. Capturing the loop variable
            // directly would give every member the final value of i.
            int value = i;
            vm.RegisterNativeSharedProperty(name, members[i], (_, _) => VM.Value.Int(value));
        }
    }
}

/// <summary>Limits for browser notifications.</summary>
public static class WebNotificationLimits
{
    /// <summary>
    /// A fixed set of limits: counts, text lengths, and a rate limit of 20 shows per 10-second
    /// window.
    /// </summary>
    public const int MaximumActiveNotifications = 128;
    public const int MaximumTitleLength = 256;
    public const int MaximumMessageLength = 2048;
    public const int MaximumTagLength = 128;
    public const int MaximumIconAssetNameLength = 512;
    public const int MaximumShowsPerWindow = 20;
    public static readonly TimeSpan ShowRateLimitWindow = TimeSpan.FromSeconds(10);
}

/// <summary>Configuration of a browser notification.</summary>
public sealed class WebNotificationRecord
{
    /// <summary>
    /// Identifier and Title must be set at initialisation and cannot change afterwards. The other
    /// members are settable and default to empty or false.
    /// </summary>
    public required string Identifier { get; init; }
    public required string Title { get; init; }
    public string Message { get; set; } = "";
    public bool Silent { get; set; }
    public string IconAssetName { get; set; } = "";
    public string Tag { get; set; } = "";
}
