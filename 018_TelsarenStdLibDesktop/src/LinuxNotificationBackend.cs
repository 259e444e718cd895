/*
 * Shows desktop notifications over the D-Bus session bus, either through the desktop notification
 * portal or through the freedesktop notification daemon. The portal is used only when the identity
 * has a desktop entry name and a matching .desktop file is installed. GetRouteAsync builds a Route
 * lazily under a single-permit semaphore, and rebuilds it once the service's owner changes.
 * ShowAsync and GetPermissionAsync obtain the route through GetRouteAsync, while DismissAsync only
 * uses a route that already exists. Signal handlers raise Clicked for default actions and Retired
 * when a delivery closes or its owner goes away, and every bus step is bounded by a three-second
 * deadline linked to the caller's token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// A portal-native notification backend, with the native desktop service as a fallback.
/// </summary>
internal sealed class LinuxNotificationBackend : IDesktopNotificationBackend, IAsyncDisposable
{
    /// <summary>
    /// One connection bound to one unique owner of either the portal or the native service. Dispose
    /// releases the connection, the name watcher and the signal matches together. It tracks which
    /// notifications it delivered, so that clicks and closes can be mapped back to caller
    /// identifiers.
    /// </summary>
    private sealed class Route : IDisposable
    {
        private readonly NameOwnerWatcher _watcher;
        private readonly CancellationTokenRegistration _ownerRegistration;
        private readonly Action<string> _retired;
        private readonly List<IDisposable> _matches = [];

        /// <summary>
        /// Maps each uint id returned by Notify to the caller's identifier. Showing one identifier
        /// twice adds two ids for it.
        /// </summary>
        public ConcurrentDictionary<uint, string> NativeDeliveries { get; } = new();
        /// <summary>
        /// The portal takes caller identifiers directly, so only the keys matter here. Keys are
        /// compared ordinally.
        /// </summary>
        public ConcurrentDictionary<string, byte> PortalDeliveries { get; } = new(StringComparer.Ordinal);

        public Route(DBusConnection connection, NameOwnerWatcher watcher, string owner, bool portal,
            Action<string> retired)
        {
            Connection = connection;
            _watcher = watcher;
            Owner = owner;
            Portal = portal;
            _retired = retired;
            // The token is cancelled when the watched name changes owner. The registration then
            // retires every delivery still tracked, because the new owner knows nothing of them.
            OwnerChanged = watcher.GetOwnerChangedCancellationToken(owner);
            _ownerRegistration = OwnerChanged.Register(RetireAll);
        }
        public DBusConnection Connection { get; }
        public string Owner { get; }
        public bool Portal { get; }
        public CancellationToken OwnerChanged { get; }
        public bool Actions { get; set; }
        public bool BodyMarkup { get; set; }

        /// <summary>
        /// Subscribes to one signal. Sender is set to the owner's unique name, so signals from a
        /// later owner of the same well-known name never match this route. The match is kept until
        /// Dispose.
        /// </summary>
        public async Task ObserveAsync<T>(string path, string @interface, string member, MessageValueReader<T> reader,
            Action<T> handler, CancellationToken cancellation)
        {
            var rule = new MatchRule
            {
                Type = MessageType.Signal,
                Sender = Owner,
                Path = path,
                Interface = @interface,
                Member = member,
            };
            // A notification without a value carries a failure rather than a signal body, so it is
            // dropped here.
            var match = await Connection.AddMatchAsync(rule, reader, notification =>
            {
                // A transport failure cannot be surfaced through an actionless match.
                if (notification.HasValue)
                    handler(notification.Value);
            }, false).AsTask().WaitAsync(cancellation).ConfigureAwait(false);
            _matches.Add(match);
        }
        /// <summary>
        /// TryRemove makes each identifier retire at most once, even when this runs from the owner
        /// callback, from Dispose and from ShowAsync, or races a NotificationClosed handler.
        /// Enumerating a ConcurrentDictionary tolerates removal during the loop.
        /// </summary>
        public void RetireAll()
        {
            foreach (var (id, identifier) in NativeDeliveries)
                if (NativeDeliveries.TryRemove(id, out _))
                    _retired(identifier);
            foreach (var identifier in PortalDeliveries.Keys)
                if (PortalDeliveries.TryRemove(identifier, out _))
                    _retired(identifier);
        }
        /// <summary>
        /// Drops tracking for an identifier without raising Retired. For native routes it removes
        /// every id mapped to that identifier.
        /// </summary>
        public void Forget(string identifier)
        {
            if (Portal)
            {
                PortalDeliveries.TryRemove(identifier, out _);
                return;
            }
            foreach (var (id, owned) in NativeDeliveries)
                if (owned == identifier)
                    NativeDeliveries.TryRemove(id, out _);
        }
        public void Dispose()
        {
            // The owner callback is unregistered first, and the transport is torn down after it.
            // RetireAll runs last, so deliveries still outstanding are reported retired exactly
            // once.
            _ownerRegistration.Dispose();
            foreach (var match in _matches)
                match.Dispose();
            _watcher.Dispose();
            Connection.Dispose();
            RetireAll();
        }
    }

    private const string NativeInterface = "org.freedesktop.Notifications";
    private const string NativePath = "/org/freedesktop/Notifications";
    private const string PortalService = "org.freedesktop.portal.Desktop";
    private const string PortalPath = "/org/freedesktop/portal/desktop";
    private const string PortalInterface = "org.freedesktop.portal.Notification";
    private const string PortalRegistry = "org.freedesktop.host.portal.Registry";
    /// <summary>
    /// Sent as the portal's default-action and matched in ActionInvoked to recognise a click.
    /// </summary>
    private const string PortalAction = "telsaren.default";

    private DesktopNotificationIdentity _identity;
    /// <summary>
    /// Serialises route creation and disposal. It has one permit.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Written only under _gate. DismissAsync reads it without the gate through Volatile.Read.
    /// </summary>
    private Route? _route;
    private bool _disposed;

    public LinuxNotificationBackend(DesktopNotificationIdentity identity)
    {
        _identity = identity;
        _gate = new SemaphoreSlim(1);
    }
    public event Action<string>? Clicked;
    public event Action<string>? Retired;

    /// <summary>
    /// A missing session bus, no reachable service or a route-creation timeout all yield a null
    /// route and so Unsupported. Denied errors are not swallowed by TryConnectAsync and map to
    /// Denied here. Other exceptions propagate to the caller.
    /// </summary>
    public async Task<DesktopNotificationPermission> GetPermissionAsync(
        bool request, CancellationToken cancellation)
    {
        try
        {
            return await GetRouteAsync(cancellation).ConfigureAwait(false) is null
                ? DesktopNotificationPermission.Unsupported
                : DesktopNotificationPermission.Granted;
        }
        catch (DBusErrorReplyException error) when (IsDenied(error))
        {
            return DesktopNotificationPermission.Denied;
        }
    }

    public async Task<DesktopNotificationResult> ShowAsync(
        string identifier, DesktopNotificationContent content, string? replaces, CancellationToken cancellation)
    {
        // Bounds the whole show, including route creation, which nests its own three-second
        // deadline linked to this one.
        using var deadline = Deadline(cancellation);
        try
        {
            var route = await GetRouteAsync(deadline.Token).ConfigureAwait(false);
            if (route is null)
                return DesktopNotificationResult.Unsupported;
            if (route.Portal)
            {
                // Recorded before the call so that an ActionInvoked arriving early is already
                // recognised. The entry is removed again if the call fails.
                route.PortalDeliveries.TryAdd(identifier, 0);
                try
                {
                    await route.Connection.CallMethodAsync(CreatePortalShow(route, identifier, content))
                        .WaitAsync(deadline.Token).ConfigureAwait(false);
                }
                catch
                {
                    route.PortalDeliveries.TryRemove(identifier, out _);
                    throw;
                }
            }
            else
            {
                // Notify is sent with replaces-id 0, so the daemon assigns a fresh uint id. That
                // id becomes the key under which clicks and closes are later looked up.
                var nativeIdentifier = await route.Connection.CallMethodAsync(
                    CreateNativeShow(route, content), static (message, _) => message.GetBodyReader().ReadUInt32())
                    .WaitAsync(deadline.Token).ConfigureAwait(false);
                route.NativeDeliveries[nativeIdentifier] = identifier;
            }
            // A confirmation already ruled late is retired without another daemon request.
            if (route.OwnerChanged.IsCancellationRequested)
            {
                // Retires this delivery along with every other one the stale route tracked.
                route.RetireAll();
                return DesktopNotificationResult.Failed;
            }
            // The new notification is shown before the old one is dismissed. Inside DismissAsync
            // the token is this deadline, so its expiry or the caller's cancellation surfaces as
            // OperationCanceledException and is ignored. The new show still counts as accepted.
            // Forget then drops any entry the dismissal left behind, without raising Retired.
            if (replaces is not null)
            {
                try
                {
                    await DismissAsync(replaces, deadline.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                route.Forget(replaces);
            }
            return DesktopNotificationResult.Accepted;
        }
        catch (DBusErrorReplyException error) when (IsDenied(error))
        {
            // Raised from the show call itself, or from TryConnectAsync, which lets denied errors
            // through.
            return DesktopNotificationResult.PermissionDenied;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // This operation's deadline, not its caller, expired.
            return DesktopNotificationResult.Failed;
        }
        catch (DBusOwnerChangedException)
        {
            return DesktopNotificationResult.Failed;
        }
        catch (DBusConnectionClosedException)
        {
            return DesktopNotificationResult.Failed;
        }
    }

    /// <summary>
    /// Never connects. It returns false when there is no current route, when the owner has changed,
    /// when the identifier is untracked, or on a bus error or timeout. Caller cancellation still
    /// propagates.
    /// </summary>
    public async Task<bool> DismissAsync(string identifier, CancellationToken cancellation)
    {
        var route = Volatile.Read(ref _route);
        if (route is null || route.OwnerChanged.IsCancellationRequested)
            return false;
        using var deadline = Deadline(cancellation);
        try
        {
            if (route.Portal)
            {
                // Only a delivery this Route delivered may be removed.
                if (!route.PortalDeliveries.ContainsKey(identifier))
                    return false;
                // Tracking is cleared only after the portal accepts the removal. A failed call
                // leaves the entry in place.
                await route.Connection.CallMethodAsync(CreateRemoveMessage(route, identifier))
                    .WaitAsync(deadline.Token).ConfigureAwait(false);
                route.PortalDeliveries.TryRemove(identifier, out _);
                return true;
            }
            // Linear scan for the first native id owned by the identifier. Only that one id is
            // closed.
            foreach (var (id, owned) in route.NativeDeliveries)
                if (owned == identifier)
                {
                    await route.Connection.CallMethodAsync(CreateCloseMessage(route, id))
                        .WaitAsync(deadline.Token).ConfigureAwait(false);
                    route.NativeDeliveries.TryRemove(id, out _);
                    return true;
                }
            return false;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return false; }
        catch (DBusExceptionBase) { return false; }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits without a token, so it blocks until any route creation in progress finishes. After
        // this, GetRouteAsync returns null, and disposing the route raises Retired for outstanding
        // deliveries.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _disposed = true;
            _route?.Dispose();
            _route = null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the current route while its owner is unchanged. Otherwise it disposes the stale
    /// route and tries the portal first, then the native daemon. Its own deadline also covers
    /// waiting for the gate. Expiry of that deadline yields null, while caller cancellation
    /// propagates.
    /// </summary>
    private async Task<Route?> GetRouteAsync(CancellationToken cancellation)
    {
        using var deadline = Deadline(cancellation);
        await _gate.WaitAsync(deadline.Token).ConfigureAwait(false);
        try
        {
            if (_disposed)
                return null;
            var current = _route;
            if (current is not null && !current.OwnerChanged.IsCancellationRequested)
                return current;
            // A stale route was already retired by its owner callback. Disposing it again raises
            // nothing twice, because RetireAll removes entries before raising.
            _route?.Dispose();
            _route = null;
            var address = DBusAddress.Session;
            if (string.IsNullOrEmpty(address))
                return null;
            if (_identity.DesktopEntryName is { } desktopEntry && HasInstalledPortalIdentity(desktopEntry))
                _route = await TryConnectAsync(address, portal: true, deadline.Token).ConfigureAwait(false);
            // A null portal attempt falls back to the native daemon on a fresh connection.
            return _route ??=
                await TryConnectAsync(address, portal: false, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return null; }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Connects, watches the service name, starts the service if it is unowned, and binds a Route
    /// to the resulting unique owner. Expected transport and bus failures return null. Denied
    /// replies propagate so callers can report denial. The retained flag ensures every exit except
    /// success disposes what was created; once a Route exists, its Dispose owns the connection and
    /// the watcher.
    /// </summary>
    private async Task<Route?> TryConnectAsync(string address, bool portal, CancellationToken cancellation)
    {
        var connection = new DBusConnection(address);
        NameOwnerWatcher? watcher = null;
        Route? route = null;
        var retained = false;
        try
        {
            await connection.ConnectAsync().AsTask().WaitAsync(cancellation).ConfigureAwait(false);
            var service = portal ? PortalService : NativeInterface;
            watcher = await connection.WatchNameOwnerAsync(service).WaitAsync(cancellation)
                .ConfigureAwait(false);
            if (watcher.GetCurrentOwner() is null)
                // A well-known name is activatable; once owned, it may begin without Telsaren.
                await connection.CallMethodAsync(CreateStartServiceMessage(connection, service))
                    .WaitAsync(cancellation).ConfigureAwait(false);
            // Re-read after a possible activation. If the name is still unowned, the service is
            // treated as unavailable.
            var owner = watcher.GetCurrentOwner();
            if (owner is null)
                return null;
            // The lambda reads Retired when it fires, so handlers subscribed after connecting are
            // still reached.
            route = new Route(connection, watcher, owner, portal, id => Retired?.Invoke(id));
            if (portal)
            {
                await RegisterPortalAsync(route, cancellation).ConfigureAwait(false);
                // Only the first two strings of the signal body are read. A click is raised only
                // for the default action on an identifier this route delivered.
                await route.ObserveAsync(PortalPath, PortalInterface, "ActionInvoked",
                    static (message, _) =>
                    {
                        var body = message.GetBodyReader();
                        return (id: body.ReadString(), action: body.ReadString());
                    }, value =>
                    {
                        if (value.action == PortalAction && route.PortalDeliveries.ContainsKey(value.id))
                            Clicked?.Invoke(value.id);
                    }, cancellation).ConfigureAwait(false);
            }
            else
            {
                // The daemon's capability strings decide two things. They decide whether an action
                // is attached and a click signal watched, and whether the body is escaped as
                // markup.
                var capabilities = await connection.CallMethodAsync(CreateCapabilitiesMessage(route),
                    static (message, _) => message.GetBodyReader().ReadArrayOfString()).WaitAsync(cancellation)
                    .ConfigureAwait(false);
                route.Actions = Array.Exists(capabilities, static value => value == "actions");
                route.BodyMarkup = Array.Exists(capabilities, static value => value == "body-markup");
                if (route.Actions)
                    await route.ObserveAsync(NativePath, NativeInterface, "ActionInvoked",
                        static (signal, _) =>
                        {
                            var body = signal.GetBodyReader();
                            return (id: body.ReadUInt32(), action: body.ReadString());
                        }, value =>
                        {
                            if (value.action == "default" && route.NativeDeliveries.TryGetValue(value.id, out var identifier))
                                Clicked?.Invoke(identifier);
                        }, cancellation).ConfigureAwait(false);
                // TryRemove ensures each id retires once, and ids this route never delivered are
                // ignored. Only the id is read from the signal body.
                await route.ObserveAsync(NativePath, NativeInterface, "NotificationClosed",
                    static (signal, _) => signal.GetBodyReader().ReadUInt32(),
                    id =>
                    {
                        if (route.NativeDeliveries.TryRemove(id, out var identifier))
                            Retired?.Invoke(identifier);
                    }, cancellation).ConfigureAwait(false);
            }
            retained = true;
            return route;
        }
        catch (DBusErrorReplyException exception) when (!IsDenied(exception)) { return null; }
        catch (DBusOwnerChangedException) { return null; }
        catch (DBusConnectionClosedException) { return null; }
        catch (DBusConnectionException) { return null; }
        catch (IOException) { return null; }
        catch (SocketException) { return null; }
        finally
        {
            // Runs for failures and for the null return alike.
            if (!retained)
            {
                if (route is not null)
                    route.Dispose();
                else
                {
                    watcher?.Dispose();
                    connection.Dispose();
                }
            }
        }
    }
    /// <summary>
    /// Registers the desktop entry with the host registry and then reads the portal's version
    /// property. A version of 0 throws IOException, which TryConnectAsync turns into null, so
    /// GetRouteAsync falls back to the native daemon.
    /// </summary>
    private async Task RegisterPortalAsync(Route route, CancellationToken cancellation)
    {
        await route.Connection.CallMethodAsync(CreatePortalRegistryMessage(route)).WaitAsync(cancellation)
            .ConfigureAwait(false);
        var version = await route.Connection.CallMethodAsync(CreatePortalVersionMessage(route),
            static (message, _) => message.GetBodyReader().ReadVariantValue().GetUInt32()).WaitAsync(cancellation)
            .ConfigureAwait(false);
        if (version < 1)
            throw new IOException("The notification portal has no supported API version.");
    }
    /// <summary>
    /// The null-forgiving read holds because portal routes are only attempted when DesktopEntryName
    /// is set. The options dictionary is sent empty.
    /// </summary>
    private MessageBuffer CreatePortalRegistryMessage(Route route)
    {
        using var message = route.Connection.GetMessageWriter();
        message.WriteMethodCallHeader(route.Owner, PortalPath, PortalRegistry, "Register", "sa{sv}");
        message.WriteString(_identity.DesktopEntryName!);
        message.WriteDictionary(Array.Empty<KeyValuePair<string, VariantValue>>());
        return message.CreateMessage();
    }
    private static MessageBuffer CreatePortalVersionMessage(Route route)
    {
        using var message = route.Connection.GetMessageWriter();
        message.WriteMethodCallHeader(route.Owner, PortalPath, "org.freedesktop.DBus.Properties", "Get", "ss");
        message.WriteString(PortalInterface);
        message.WriteString("version");
        return message.CreateMessage();
    }
    private static MessageBuffer CreateRemoveMessage(Route route, string identifier)
    {
        using var message = route.Connection.GetMessageWriter();
        message.WriteMethodCallHeader(route.Owner, PortalPath, PortalInterface, "RemoveNotification", "s");
        message.WriteString(identifier);
        return message.CreateMessage();
    }
    private static MessageBuffer CreateCloseMessage(Route route, uint identifier)
    {
        using var message = route.Connection.GetMessageWriter();
        message.WriteMethodCallHeader(route.Owner, NativePath, NativeInterface, "CloseNotification", "u");
        message.WriteUInt32(identifier);
        return message.CreateMessage();
    }
    private static MessageBuffer CreateCapabilitiesMessage(Route route)
    {
        using var message = route.Connection.GetMessageWriter();
        message.WriteMethodCallHeader(route.Owner, NativePath, NativeInterface, "GetCapabilities");
        return message.CreateMessage();
    }
    /// <summary>
    /// Addressed to the bus daemon itself rather than to a route owner, with flags 0.
    /// </summary>
    private static MessageBuffer CreateStartServiceMessage(DBusConnection connection, string service)
    {
        using var message = connection.GetMessageWriter();
        message.WriteMethodCallHeader("org.freedesktop.DBus", "/org/freedesktop/DBus",
            "org.freedesktop.DBus", "StartServiceByName", "su");
        message.WriteString(service);
        message.WriteUInt32(0);
        return message.CreateMessage();
    }
    /// <summary>
    /// The caller's identifier is the portal notification id. default-action makes a click emit
    /// ActionInvoked carrying PortalAction.
    /// </summary>
    private static MessageBuffer CreatePortalShow(Route route, string identifier, DesktopNotificationContent content)
    {
        using var message = route.Connection.GetMessageWriter();
        message.WriteMethodCallHeader(route.Owner, PortalPath, PortalInterface, "AddNotification", "sa{sv}");
        message.WriteString(identifier);
        message.WriteDictionary(new Dictionary<string, VariantValue>
        {
            ["title"] = content.Title,
            ["body"] = content.Message,
            ["default-action"] = PortalAction,
        });
        return message.CreateMessage();
    }
    /// <summary>
    /// The arguments in order are app name, replaces-id 0, icon, summary, body, actions, hints and
    /// an expire timeout of -1. In the notification spec, -1 leaves expiry to the server. The icon
    /// prefers a path, then a name, then an empty string.
    /// </summary>
    private MessageBuffer CreateNativeShow(Route route, DesktopNotificationContent content)
    {
        using var message = route.Connection.GetMessageWriter();
        message.WriteMethodCallHeader(route.Owner, NativePath, NativeInterface, "Notify", "susssasa{sv}i");
        message.WriteString(_identity.DisplayName);
        message.WriteUInt32(0);
        message.WriteString(_identity.IconPath ?? _identity.IconName ?? "");
        message.WriteString(content.Title);
        // Escaping keeps markup-parsing daemons from interpreting the text. For example, "a<b & c"
        // is sent as "a&lt;b &amp; c".
        message.WriteString(route.BodyMarkup ? SecurityElement.Escape(content.Message) : content.Message);
        // Actions are sent as key/label pairs; the key "default" with an empty label marks the
        // click action.
        message.WriteArray(route.Actions ? new[] { "default", "" } : Array.Empty<string>());
        var hints = new Dictionary<string, VariantValue>();
        if (_identity.DesktopEntryName is { } desktopEntry)
            hints["desktop-entry"] = desktopEntry;
        message.WriteDictionary(hints);
        message.WriteInt32(-1);
        return message.CreateMessage();
    }
    /// <summary>
    /// Accepts only names shaped like an application id: at most 255 characters and at least one
    /// dot. Each dot-separated element must be non-empty, must not start with a digit, and may use
    /// only ASCII letters, digits, '_' and '-'. "com.example.Viewer" passes, while "com..Viewer"
    /// and "1com.Viewer" fail.
    /// </summary>
    private static bool HasInstalledPortalIdentity(string entry)
    {
        if (entry.Length > 255 || !entry.Contains('.'))
            return false;
        foreach (var part in entry.Split('.'))
        {
            if (part.Length == 0 || char.IsAsciiDigit(part[0]) ||
                part.Any(static c => !char.IsAsciiLetterOrDigit(c) && c is not ('_' or '-')))
                return false;
        }
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(dataHome))
            dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local", "share");
        var dataDirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
        if (string.IsNullOrEmpty(dataDirs))
            dataDirs = "/usr/local/share:/usr/share";
        // The user data directory is checked first, then each system directory in order. Relative
        // entries are skipped, and the first existing applications/<entry>.desktop file satisfies
        // the check.
        return dataDirs.Split(':').Prepend(dataHome).Any(directory =>
            Path.IsPathFullyQualified(directory) &&
            File.Exists(Path.Combine(directory, "applications", entry + ".desktop")));
    }
    /// <summary>
    /// The bus's access-denied error and the portal's not-allowed error are the only replies
    /// treated as denial.
    /// </summary>
    private static bool IsDenied(DBusErrorReplyException error)
        => error.ErrorName is "org.freedesktop.DBus.Error.AccessDenied" or "org.freedesktop.portal.Error.NotAllowed";
    /// <summary>
    /// Linked to the caller's token and cancelled after three seconds, whichever comes first.
    /// Callers dispose it through using.
    /// </summary>
    private static CancellationTokenSource Deadline(CancellationToken cancellation)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        source.CancelAfter(TimeSpan.FromSeconds(3));
        return source;
    }
}
