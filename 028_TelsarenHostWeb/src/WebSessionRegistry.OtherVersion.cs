/*
 * Keeps a map of logical Web sessions keyed by a random identifier, each paired with a reconnect
 * ticket, and admits at most one WebSocket connection per session at a time. TryAcquire either
 * builds a new hosted session through the factory or checks an identifier and ticket, then
 * reserves the connection slot and returns a lease. BindConnection turns that reservation into a
 * live connection, and ReleaseConnection clears it. A background sweep on a periodic timer expires
 * sessions left disconnected or idle too long; expiry and shutdown both go through StopEntryAsync,
 * which notifies the socket, stops the hosted session and disposes it. Shared state is guarded by
 * _gate, while factory calls, session start and disposal run outside the lock.
 */
using System.Security.Cryptography;
using System.Text;
using Telsaren.StdLib.Web;

namespace Telsaren.Host.Web;

/// <summary>
/// Owns the logical Web sessions selected by browser URLs and protects their WebSocket connections.
/// </summary>
public sealed class WebSessionRegistry : IAsyncDisposable
{
    /// <summary>
    /// The factory receives the new identifier, a callback that ends the session, and the request
    /// query string. Its result must expose a WebSessionContext through Vm, or admission throws.
    /// </summary>
    private readonly Func<string, Action, string, WebHostedSession> _sessionFactory;
    private readonly WebSessionRegistryOptions _options;
    private readonly object _gate = new();
    /// <summary>
    /// Ordinal keys, so identifiers match exactly. Removing an entry under _gate is what commits a
    /// session to being stopped, so only one caller ever stops it.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task _sweeper;
    /// <summary>
    /// Counts sessions being built outside the lock, so concurrent creators cannot together pass
    /// MaximumSessions. With a maximum of 2, one entry and one pending creation, a third request
    /// sees 1 + 1 &gt;= 2 and gets Capacity.
    /// </summary>
    private int _pendingCreations;
    /// <summary>
    /// Set once under _gate by DisposeAsync. TryAcquire checks it both before and after building a
    /// session, because disposal can begin while the factory runs.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Upper bound that ExpireAsync waits for a reserved but not yet bound connection.
    /// </summary>
    private static readonly TimeSpan AdmissionHandoffTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Thirty-two random bytes encode to 44 Base64 characters with one '=' pad, and trimming the
    /// pad leaves 43. Identifier and ticket are checked against this length before any lookup.
    /// </summary>
    private const int CredentialLength = 43;

    public WebSessionRegistry(Func<string, Action, string, WebHostedSession> sessionFactory, WebSessionRegistryOptions options)
    {
        _sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Validation runs before the sweeper starts, so rejected options throw before any
        // background task exists.
        _options.Validate();
        // The sweeper runs until DisposeAsync cancels _stopping.
        _sweeper = Task.Run(SweepLoopAsync);
    }

    public int SessionCount { get { lock (_gate) return _entries.Count; } }
    public event Action? ConnectionEnded;

    public bool HasActiveConnection
    {
        get
        {
            lock (_gate)
            {
                // A reservation counts as active, so a connection still in its handoff keeps
                // WhenNoConnectionsAsync waiting.
                return _entries.Values.Any(entry => entry.Connection is not null || entry.ConnectionReserved);
            }
        }
    }

    public bool TryAcquire(
        string? identifier,
        string? reconnectTicket,
        string queryString,
        out WebSessionConnectionLease? lease,
        out WebSessionAdmissionFailure failure,
        Action<WebSessionContext>? initialiseSession = null)
    {
        ArgumentNullException.ThrowIfNull(queryString);
        lease = null;
        failure = WebSessionAdmissionFailure.None;
        // Only a fully blank pair creates a session. Supplying just one of the two values takes
        // the reconnect path and fails with InvalidCredentials.
        var createsIdentity = string.IsNullOrWhiteSpace(identifier) && string.IsNullOrWhiteSpace(reconnectTicket);
        Entry? restrictedEntry = null;
        if (createsIdentity)
        {
            lock (_gate)
            {
                if (_disposed) { failure = WebSessionAdmissionFailure.HostStopping; return false; }
                if (_entries.Count + _pendingCreations >= _options.MaximumSessions) { failure = WebSessionAdmissionFailure.Capacity; return false; }
                _pendingCreations++;
            }
            try
            {
                identifier = CreateCredential();
                // The callback lets the session end itself; it expires the entry in the background
                // and notifies any connection.
                var hostedSession = _sessionFactory(identifier, () => RequestEnd(identifier), queryString);
                var context = hostedSession.Vm.WebSessionContext as WebSessionContext
                    ?? throw new InvalidOperationException("The Web session factory did not attach a WebSessionContext.");
                initialiseSession?.Invoke(context);
                // The handler is kept in the entry so StopEntryAsync and the stopping path below
                // can unsubscribe exactly this delegate.
                Action identityChangedHandler = () => RotateTicket(identifier);
                context.IdentityChanged += identityChangedHandler;
                var now = DateTimeOffset.UtcNow;
                restrictedEntry = new Entry
                {
                    Identifier = identifier,
                    HostedSession = hostedSession,
                    Context = context,
                    IdentityChangedHandler = identityChangedHandler,
                    Ticket = CreateCredential(),
                    TicketExpiresAt = now + _options.ReconnectTicketLifetime,
                    LastActivityAt = now
                };
            }
            catch
            {
                // Gives back the reserved capacity slot when the factory, the context check or the
                // initialiser throws; the exception still propagates.
                lock (_gate) _pendingCreations--;
                throw;
            }
        }

        var hostStopping = false;
        // Second lock: the entry is added only if the registry was not disposed while the session
        // was being built.
        lock (_gate)
        {
            if (_disposed)
            {
                if (createsIdentity) _pendingCreations--;
                failure = WebSessionAdmissionFailure.HostStopping;
                hostStopping = true;
            }
            else
            {
                Entry entry;
                if (createsIdentity)
                {
                    _pendingCreations--;
                    entry = restrictedEntry!;
                    _entries.Add(entry.Identifier, entry);
                }
                else
                {
                    // Cheap length checks reject malformed input before the dictionary lookup; the
                    // ticket is then compared with CredentialsEqual.
                    if (string.IsNullOrWhiteSpace(identifier) || string.IsNullOrWhiteSpace(reconnectTicket)
                        || identifier.Length != CredentialLength || reconnectTicket.Length != CredentialLength
                        || !_entries.TryGetValue(identifier, out entry!)
                        || !CredentialsEqual(entry.Ticket, reconnectTicket))
                    {
                        failure = WebSessionAdmissionFailure.InvalidCredentials;
                        return false;
                    }
                    // Expiry is checked only after the ticket matched, so a wrong ticket and a
                    // stale one give different failures.
                    if (entry.TicketExpiresAt <= DateTimeOffset.UtcNow)
                    {
                        failure = WebSessionAdmissionFailure.ExpiredCredentials;
                        return false;
                    }
                }
                // Either a pending reservation or a bound connection blocks another admission for
                // the same session.
                if (entry.ConnectionReserved || entry.Connection is not null)
                {
                    failure = WebSessionAdmissionFailure.AlreadyConnected;
                    return false;
                }
                // Every admission issues a fresh ticket, which the lease carries, so the ticket
                // just presented cannot be used again.
                RotateTicketLocked(entry);
                entry.ConnectionReserved = true;
                entry.DisconnectedAt = null;
                entry.LastActivityAt = DateTimeOffset.UtcNow;
                // The session is marked connected from the moment of reservation, before the
                // socket is bound.
                entry.Context.SetConnected(true);
                lease = new WebSessionConnectionLease(this, entry.Identifier, entry.Ticket, entry.HostedSession, entry.Context);
            }
        }
        // A newly built session that was never added is unhooked and disposed here, blocking until
        // disposal finishes.
        if (hostStopping)
        {
            if (restrictedEntry is not null)
            {
                restrictedEntry.Context.IdentityChanged -= restrictedEntry.IdentityChangedHandler;
                restrictedEntry.HostedSession.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            return false;
        }
        // Only newly created sessions are started; reconnects reuse a session that is already
        // running. If start fails, the entry is expired in the background and the caller sees
        // HostStopping.
        if (restrictedEntry is not null && !restrictedEntry.HostedSession.Start())
        {
            RequestEnd(restrictedEntry.Identifier);
            lease?.Dispose();
            lease = null;
            failure = WebSessionAdmissionFailure.HostStopping;
            return false;
        }
        return true;
    }

    /// <summary>
    /// The lease must still point at a live entry with the same HostedSession instance, holding a
    /// reservation and no connection; otherwise it throws. Binding clears the reservation.
    /// </summary>
    internal void BindConnection(WebSessionConnectionLease lease, WebSocketSession connection)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(lease.Identifier, out var entry)
                || !ReferenceEquals(entry.HostedSession, lease.HostedSession)
                || !entry.ConnectionReserved
                || entry.Connection is not null)
            {
                throw new InvalidOperationException("The logical Web session connection reservation is no longer valid.");
            }
            entry.ConnectionReserved = false;
            entry.Connection = connection;
            entry.LastActivityAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// A lease whose entry was already removed by expiry or shutdown is ignored without raising
    /// ConnectionEnded. Setting DisconnectedAt starts the clock that the sweep compares with
    /// DisconnectedSessionLifetime.
    /// </summary>
    internal void ReleaseConnection(WebSessionConnectionLease lease)
    {
        var connectionEnded = false;
        lock (_gate)
        {
            if (!_entries.TryGetValue(lease.Identifier, out var entry)
                || !ReferenceEquals(entry.HostedSession, lease.HostedSession))
            {
                return;
            }
            entry.ConnectionReserved = false;
            entry.Connection = null;
            entry.Context.SetConnected(false);
            entry.DisconnectedAt = DateTimeOffset.UtcNow;
            entry.LastActivityAt = DateTimeOffset.UtcNow;
            connectionEnded = true;
        }
        // Raised after the lock is released so handlers never run while holding _gate.
        if (connectionEnded) ConnectionEnded?.Invoke();
    }

    /// <summary>
    /// The length check rejects malformed tokens without scanning. Otherwise every session's
    /// runtime is asked in turn, and the first match wins.
    /// </summary>
    public bool TryGetByMarkdownImageToken(string token, out WebHostedSession? hostedSession)
    {
        hostedSession = null;
        if (string.IsNullOrEmpty(token) || token.Length != 32)
            return false;

        lock (_gate)
        {
            foreach (var entry in _entries.Values)
            {
                if (entry.HostedSession.Runtime.IsMarkdownImageToken(token))
                {
                    hostedSession = entry.HostedSession;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Same lookup as the image token, with its own length check and the runtime's PDF capability
    /// test.
    /// </summary>
    public bool TryGetByPdfCapability(string capability, out WebHostedSession? hostedSession)
    {
        hostedSession = null;
        if (string.IsNullOrEmpty(capability) || capability.Length != 64)
            return false;

        lock (_gate)
        {
            foreach (var entry in _entries.Values)
            {
                if (entry.HostedSession.Runtime.IsPdfCapability(capability))
                {
                    hostedSession = entry.HostedSession;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Refreshes the timestamp that the sweep compares with ConnectedIdleLifetime; unknown
    /// identifiers are ignored.
    /// </summary>
    internal void Touch(string identifier)
    { lock (_gate) if (_entries.TryGetValue(identifier, out var entry)) entry.LastActivityAt = DateTimeOffset.UtcNow; }

    /// <summary>
    /// Runs when the session's identity changes. The new ticket is sent outside the lock, and only
    /// to a bound connection.
    /// </summary>
    private void RotateTicket(string identifier)
    {
        WebSocketSession? connection = null;
        string? ticket = null;
        lock (_gate)
        {
            if (!_entries.TryGetValue(identifier, out var entry)) return;
            RotateTicketLocked(entry);
            connection = entry.Connection;
            ticket = entry.Ticket;
        }
        connection?.NotifyReconnectTicketRotated(ticket!);
    }

    /// <summary>
    /// Callers must hold _gate. Each rotation also restarts the ticket lifetime from now.
    /// </summary>
    private void RotateTicketLocked(Entry entry)
    {
        entry.Ticket = CreateCredential();
        entry.TicketExpiresAt = DateTimeOffset.UtcNow + _options.ReconnectTicketLifetime;
    }
    /// <summary>
    /// Fire-and-forget: the returned task is discarded and not awaited.
    /// </summary>
    private void RequestEnd(string identifier) => _ = ExpireAsync(identifier, notifyConnection: true);

    /// <summary>
    /// The map is emptied under the lock first, so later reconnects and sweeps find nothing; then
    /// every entry is stopped concurrently.
    /// </summary>
    public async Task ShutdownAsync(bool forced)
    {
        Entry[] entries;
        lock (_gate) { entries = _entries.Values.ToArray(); _entries.Clear(); }
        await Task.WhenAll(entries.Select(entry => StopEntryAsync(entry, forced, notifyConnection: true))).ConfigureAwait(false);
    }
    /// <summary>
    /// Polls every 10 ms and returns at the deadline even if connections remain.
    /// </summary>
    public async Task WhenNoConnectionsAsync(TimeSpan timeout)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        while (HasActiveConnection && DateTimeOffset.UtcNow < deadline) await Task.Delay(10).ConfigureAwait(false);
    }

    /// <summary>
    /// A session expires after being disconnected for DisconnectedSessionLifetime or after being
    /// connected and idle for ConnectedIdleLifetime. An entry that is only reserved matches neither
    /// rule. Identifiers are collected under the lock and expired outside it.
    /// </summary>
    private async Task SweepLoopAsync()
    {
        using var timer = new PeriodicTimer(_options.SweepInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(_stopping.Token).ConfigureAwait(false))
            {
                var now = DateTimeOffset.UtcNow;
                string[] expired;
                lock (_gate)
                    expired = _entries.Values
                        .Where(entry => (entry.DisconnectedAt is { } d && now - d >= _options.DisconnectedSessionLifetime)
                            || (entry.Connection is not null && now - entry.LastActivityAt >= _options.ConnectedIdleLifetime))
                        .Select(entry => entry.Identifier).ToArray();
                // Sessions are expired one after another. A slow shutdown delays the next sweep
                // tick.
                // A failure while expiring one session does not end the sweep.
                foreach (var identifier in expired)
                {
                    try { await ExpireAsync(identifier, notifyConnection: true).ConfigureAwait(false); }
                    catch (Exception) { }
                }
            }
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested) { }
    }

    /// <summary>
    /// Polls every 10 ms while the entry is reserved but unbound, then removes it. If a reservation
    /// binds after 50 ms, the loop stops there and the bound session is removed and stopped. If the
    /// entry was already removed, nothing more happens.
    /// </summary>
    private async Task ExpireAsync(string identifier, bool notifyConnection)
    {
        // A reservation exists before WebSocket acceptance, hosted-session start, and connection binding
        // complete. Let that short admission complete before inspecting the fully connected lifetime. This
        // bound limits any failed handoff and does not extend the established-connection lifetimes.
        var handoffDeadline = DateTimeOffset.UtcNow + AdmissionHandoffTimeout;
        while (DateTimeOffset.UtcNow < handoffDeadline)
        {
            lock (_gate)
            {
                if (!_entries.TryGetValue(identifier, out var candidate)
                    || !candidate.ConnectionReserved
                    || candidate.Connection is not null)
                {
                    break;
                }
            }
            await Task.Delay(10).ConfigureAwait(false);
        }

        Entry entry;
        lock (_gate) { if (!_entries.Remove(identifier, out entry!)) return; }
        await StopEntryAsync(entry, forced: false, notifyConnection).ConfigureAwait(false);
    }

    /// <summary>
    /// Order matters. The active flag is read before any cleanup, and the handler is unhooked so
    /// later identity changes no longer rotate tickets. The socket is told and given
    /// WebSocketShutdownTimeout to close. A graceful stop is then requested and waited on through
    /// Ended, falling back to a forced stop after GracefulShutdownTimeout. Disposal follows, and
    /// ConnectionEnded fires only if a connection or reservation existed.
    /// </summary>
    private async Task StopEntryAsync(Entry entry, bool forced, bool notifyConnection)
    {
        var hadActiveConnection = entry.Connection is not null || entry.ConnectionReserved;
        entry.Context.IdentityChanged -= entry.IdentityChangedHandler;
        entry.Context.SetConnected(false);
        if (notifyConnection)
        {
            var connection = entry.Connection;
            if (connection is not null)
            {
                await connection.NotifyHostShutdownAsync().ConfigureAwait(false);
                try { await connection.Completion.WaitAsync(WebHostOptions.WebSocketShutdownTimeout).ConfigureAwait(false); }
                catch (TimeoutException) { }
            }
        }
        if (forced) entry.HostedSession.RequestForcedStop();
        else
        {
            entry.HostedSession.RequestGracefulShutdownAsync();
            try { await entry.HostedSession.Ended.WaitAsync(WebHostOptions.GracefulShutdownTimeout).ConfigureAwait(false); }
            catch (TimeoutException) { entry.HostedSession.RequestForcedStop(); }
        }
        await entry.HostedSession.DisposeAsync().ConfigureAwait(false);
        if (hadActiveConnection) ConnectionEnded?.Invoke();
    }

    /// <summary>
    /// URL-safe Base64 without padding, 43 characters per the length note above.
    /// </summary>
    private static string CreateCredential()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Lengths are compared first, and FixedTimeEquals then compares the bytes in time that does
    /// not depend on where they differ.
    /// </summary>
    private static bool CredentialsEqual(string expected, string candidate)
    {
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        var candidateBytes = Encoding.UTF8.GetBytes(candidate);
        return expectedBytes.Length == candidateBytes.Length
            && CryptographicOperations.FixedTimeEquals(expectedBytes, candidateBytes);
    }

    /// <summary>
    /// Only the first call does anything. The sweeper is cancelled and awaited before the remaining
    /// sessions are force-stopped. The event is cleared afterwards, and the token source is
    /// disposed last because the sweeper used its token.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_gate) { if (_disposed) return; _disposed = true; }
        _stopping.Cancel();
        try { await _sweeper.ConfigureAwait(false); } catch (OperationCanceledException) { }
        await ShutdownAsync(forced: true).ConfigureAwait(false);
        ConnectionEnded = null;
        _stopping.Dispose();
    }

    /// <summary>
    /// Mutable state read and written under _gate. A reserved entry has ConnectionReserved set and
    /// no Connection, a bound entry has a Connection, and a released entry has DisconnectedAt set.
    /// </summary>
    private sealed class Entry
    {
        public required string Identifier { get; init; }
        public required WebHostedSession HostedSession { get; init; }
        public required WebSessionContext Context { get; init; }
        public required Action IdentityChangedHandler { get; init; }
        public required string Ticket { get; set; }
        public required DateTimeOffset TicketExpiresAt { get; set; }
        public required DateTimeOffset LastActivityAt { get; set; }
        public DateTimeOffset? DisconnectedAt { get; set; }
        public bool ConnectionReserved { get; set; }
        public WebSocketSession? Connection { get; set; }
    }
}
