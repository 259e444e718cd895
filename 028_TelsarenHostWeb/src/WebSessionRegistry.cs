using System.Security.Cryptography;
using System.Text;
using Telsaren.StdLib.Web;

namespace Telsaren.Host.Web;

/// <summary>Owns active logical browser sessions and their rotating reconnect credentials.</summary>
public sealed class WebSessionRegistry : IAsyncDisposable
{
    /// <summary>
    /// Upper bound on how long ExpireAsync waits for a reserved handshake to bind before ending the
    /// session anyway.
    /// </summary>
    private static readonly TimeSpan AdmissionHandoffTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// 32 random bytes encode to 44 base64 characters with one '=' pad. Trimming the pad leaves 43,
    /// and any identifier or ticket of another length is refused before lookup.
    /// </summary>
    private const int CredentialLength = 43;
    private readonly object _gate = new();
    /// <summary>
    /// Ordinal because credentials are case-sensitive URL-safe base64.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stopping = new();
    private readonly Func<string, Action, string, WebHostedSession> _sessionFactory;
    private readonly WebSessionRegistryOptions _options;
    private readonly Task _sweeper;
    /// <summary>
    /// Counts sessions being constructed outside the lock. It is added to the entry count in the
    /// capacity check so those slots are not handed out twice.
    /// </summary>
    private int _pendingCreations;
    private bool _disposed;

    /// <summary>Creates the registry and begins proactively sweeping expired sessions.</summary>
    public WebSessionRegistry(
        Func<string, Action, string, WebHostedSession> sessionFactory,
        WebSessionRegistryOptions options)
    {
        _sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _options.Validate();
        _sweeper = Task.Run(SweepLoopAsync);
    }

    /// <summary>Counts entries that still own a guest runtime.</summary>
    public int SessionCount
    {
        // Sessions still being constructed are not included.
        get { lock (_gate) return _entries.Count; }
    }

    /// <summary>Raised after an occupied connection slot is released.</summary>
    public event Action? ConnectionEnded;

    /// <summary>Gets whether any logical session currently owns a WebSocket connection.</summary>
    public bool HasActiveConnection
    {
        // A reservation counts as active even though no socket is bound yet.
        get { lock (_gate) return _entries.Values.Any(entry => entry.Connection is not null || entry.ConnectionReserved); }
    }

    /// <summary>
    /// Resumes a retained session, or creates one when no credentials are supplied.
    /// The returned lease carries the currently valid ticket for this logical session.
    /// </summary>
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

        Entry? fresh = null;
        // A new session is created only when both values are blank. Supplying just one falls
        // through to the resume path and fails as InvalidCredentials.
        var createNew = string.IsNullOrWhiteSpace(identifier) &&
            string.IsNullOrWhiteSpace(reconnectTicket);
        if (createNew)
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    failure = WebSessionAdmissionFailure.HostStopping;
                    return false;
                }

                // With IdeDefault (maximum 1), either one live entry or one pending creation makes
                // 1 >= 1 and refuses the request.
                if (_entries.Count + _pendingCreations >= _options.MaximumSessions)
                {
                    failure = WebSessionAdmissionFailure.Capacity;
                    return false;
                }

                // Reserve the global slot before constructing guest state. Without this
                // accounting, concurrent WebSocket upgrades could exceed the configured
                // live runtime limit while their sessions are still being initialised.
                _pendingCreations++;
            }

            try
            {
                var id = CreateCredential();
                // The factory runs outside the lock. The end callback captures the id so the
                // session can remove itself later.
                var hostedSession = _sessionFactory(id, () => RequestEnd(id), queryString);
                var sessionContext =
                    hostedSession.Vm.WebSessionContext as WebSessionContext ??
                    throw new InvalidOperationException("The Web session factory did not attach a WebSessionContext.");
                initialiseSession?.Invoke(sessionContext);

                // The handler is stored on the entry so the same delegate instance can be
                // unsubscribed when the session is rejected or stopped.
                Action identityChangedHandler = () => RotateTicket(id);
                sessionContext.IdentityChanged += identityChangedHandler;
                var createdAt = DateTimeOffset.UtcNow;
                fresh = new Entry
                {
                    Identifier = id,
                    HostedSession = hostedSession,
                    Context = sessionContext,
                    IdentityChangedHandler = identityChangedHandler,
                    Ticket = CreateCredential(),
                    TicketExpiresAt = createdAt + _options.ReconnectTicketLifetime,
                    LastActivityAt = createdAt,
                };
            }
            catch
            {
                // Without this decrement a failed construction would hold a capacity slot
                // permanently.
                lock (_gate)
                {
                    _pendingCreations--;
                }

                throw;
            }
        }

        var rejected = false;
        lock (_gate)
        {
            if (_disposed)
            {
                // HTTP upgrades can pass their readiness check before host shutdown
                // reaches the registry. Commit or roll back under the same gate that
                // shutdown uses, so a racing first connection cannot create a runtime
                // that host shutdown missed and later accepts with an unresponsive peer.
                if (createNew)
                    _pendingCreations--;

                failure = WebSessionAdmissionFailure.HostStopping;
                rejected = true;
            }
            else
            {
                Entry entry;
                if (createNew)
                {
                    // Moving from pending to live under one lock keeps the capacity sum unchanged
                    // across the handoff.
                    _pendingCreations--;
                    entry = fresh!;
                    _entries.Add(entry.Identifier, entry);
                }
                else
                {
                    // Unknown identifiers and wrong tickets give the same failure, so a caller
                    // cannot tell which part was wrong.
                    if (string.IsNullOrWhiteSpace(identifier) ||
                        string.IsNullOrWhiteSpace(reconnectTicket) ||
                        identifier.Length != CredentialLength ||
                        reconnectTicket.Length != CredentialLength ||
                        !_entries.TryGetValue(identifier, out entry!) ||
                        !CredentialsEqual(entry.Ticket, reconnectTicket))
                    {
                        failure = WebSessionAdmissionFailure.InvalidCredentials;
                        return false;
                    }

                    // Expiry is checked only after the ticket matches. An expired ticket refuses
                    // admission but does not end the session; the sweep does that.
                    if (entry.TicketExpiresAt <= DateTimeOffset.UtcNow)
                    {
                        failure = WebSessionAdmissionFailure.ExpiredCredentials;
                        return false;
                    }
                }

                // One connection per logical session, and a pending handshake reservation already
                // counts.
                if (entry.ConnectionReserved || entry.Connection is not null)
                {
                    failure = WebSessionAdmissionFailure.AlreadyConnected;
                    return false;
                }

                // A guessed or stale ticket cannot claim a resumable session, and rotation
                // gives the next connection a fresh expiry without invalidating the session.
                RotateTicketLocked(entry);
                // The socket is bound later by BindConnection. Clearing DisconnectedAt stops the
                // disconnected-grace expiry for this session.
                entry.ConnectionReserved = true;
                entry.DisconnectedAt = null;
                entry.LastActivityAt = DateTimeOffset.UtcNow;
                entry.Context.SetConnected(true);
                lease = new WebSessionConnectionLease(
                    this,
                    entry.Identifier,
                    entry.Ticket,
                    entry.HostedSession,
                    entry.Context);
            }
        }

        if (rejected)
        {
            if (fresh is not null)
            {
                fresh.Context.IdentityChanged -= fresh.IdentityChangedHandler;
                fresh.HostedSession.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            return false;
        }

        // Start runs only after the entry is registered and the lock is released. RequestEnd's
        // expiry polls while the reservation stands, so disposing the lease next lets it proceed
        // without the handoff wait.
        if (fresh is not null && !fresh.HostedSession.Start())
        {
            RequestEnd(fresh.Identifier);
            lease?.Dispose();
            lease = null;
            failure = WebSessionAdmissionFailure.HostStopping;
            return false;
        }
        return true;
    }

    internal void BindConnection(WebSessionConnectionLease lease, WebSocketSession connection)
    {
        lock (_gate)
        {
            // The reference check stops a lease from attaching to anything but the exact runtime
            // it reserved, and only while its reservation is still unbound.
            if (!_entries.TryGetValue(lease.Identifier, out var entry) ||
                !ReferenceEquals(entry.HostedSession, lease.HostedSession) ||
                !entry.ConnectionReserved ||
                entry.Connection is not null)
            {
                throw new InvalidOperationException(
                    "The logical Web session connection reservation is no longer valid.");
            }

            entry.ConnectionReserved = false;
            entry.Connection = connection;
            entry.LastActivityAt = DateTimeOffset.UtcNow;
        }
    }

    internal void ReleaseConnection(WebSessionConnectionLease lease)
    {
        var connectionEnded = false;
        lock (_gate)
        {
            // An entry that has already been removed is ignored without raising ConnectionEnded.
            // StopEntryAsync raises it for those sessions instead.
            if (!_entries.TryGetValue(lease.Identifier, out var entry) ||
                !ReferenceEquals(entry.HostedSession, lease.HostedSession))
            {
                return;
            }

            entry.ConnectionReserved = false;
            entry.Connection = null;
            entry.Context.SetConnected(false);
            // Starts the disconnected grace period measured in HasExpired.
            entry.DisconnectedAt = DateTimeOffset.UtcNow;
            entry.LastActivityAt = DateTimeOffset.UtcNow;
            connectionEnded = true;
        }

        // Raised outside the lock so handlers can call back into the registry.
        if (connectionEnded) ConnectionEnded?.Invoke();
    }

    /// <summary>Finds the runtime that owns a generated Markdown preview image token.</summary>
    public bool TryGetByMarkdownImageToken(string token, out WebHostedSession? hostedSession)
    {
        hostedSession = null;
        // Wrong-length tokens are refused without scanning. A lookup is a linear search over every
        // session while holding the lock.
        if (string.IsNullOrEmpty(token) || token.Length != 32) return false;
        lock (_gate)
            foreach (var entry in _entries.Values)
                if (entry.HostedSession.Runtime.IsMarkdownImageToken(token))
                {
                    hostedSession = entry.HostedSession;
                    return true;
                }
        return false;
    }

    /// <summary>Finds the runtime that owns an unguessable print capability.</summary>
    public bool TryGetByPdfCapability(string capability, out WebHostedSession? hostedSession)
    {
        hostedSession = null;
        if (string.IsNullOrEmpty(capability) || capability.Length != 64) return false;
        lock (_gate)
            foreach (var entry in _entries.Values)
                if (entry.HostedSession.Runtime.IsPdfCapability(capability))
                {
                    hostedSession = entry.HostedSession;
                    return true;
                }
        return false;
    }

    /// <summary>Finds an audio clip generated by any retained logical Web session.</summary>
    public bool TryGetAudioClip(string id, string capability, out WebAudioClip? clip)
    {
        clip = null;
        if (!Telsaren.StdLib.Web.Protocol.WebProtocolSerializer.IsAudioClipId(id) ||
            !Telsaren.StdLib.Web.Protocol.WebProtocolSerializer.IsAudioCapability(capability))
        {
            return false;
        }

        lock (_gate)
        {
            foreach (var entry in _entries.Values)
            {
                // The first runtime that recognises the id and capability pair wins.
                if (entry.HostedSession.Runtime.TryGetAudioClip(id, capability, out clip))
                    return true;
            }
        }

        return false;
    }

    /// <summary>Touches a session so live application output keeps it resumable.</summary>
    internal void Touch(string identifier)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(identifier, out var entry))
                entry.LastActivityAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Runs from the guest's identity-changed event. The ticket and connection are read together
    /// under the lock, and the socket notification happens after the lock is released.
    /// </summary>
    private void RotateTicket(string identifier)
    {
        WebSocketSession? connection;
        string? ticket;
        lock (_gate)
        {
            if (!_entries.TryGetValue(identifier, out var entry)) return;
            RotateTicketLocked(entry);
            connection = entry.Connection;
            ticket = entry.Ticket;
        }

        connection?.NotifyReconnectTicketRotated(ticket!);
    }

    // Called while holding _gate: replacing the ticket immediately invalidates
    // any credential pair captured before this guest identity transition.
    private void RotateTicketLocked(Entry entry)
    {
        entry.Ticket = CreateCredential();
        entry.TicketExpiresAt = DateTimeOffset.UtcNow + _options.ReconnectTicketLifetime;
    }

    private void RequestEnd(string identifier)
    {
        // Not awaited, so the session's end callback returns at once even though expiry may wait
        // for a pending handshake.
        _ = ExpireAsync(identifier);
    }

    /// <summary>Stops every guest application, either gracefully or bounded by forced cancellation.</summary>
    public async Task ShutdownAsync(bool forced)
    {
        Entry[] entries;
        lock (_gate)
        {
            // Removing everything under the lock first makes concurrent ExpireAsync calls find
            // nothing, so no session is stopped twice. The stops then run in parallel.
            entries = _entries.Values.ToArray();
            _entries.Clear();
        }

        await Task.WhenAll(entries.Select(entry => StopEntryAsync(entry, forced, false))).ConfigureAwait(false);
    }

    /// <summary>Waits until rejected duplicate attachments have released their slots.</summary>
    public async Task WhenNoConnectionsAsync(TimeSpan timeout)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        // Polls every 10 ms. After the timeout it simply returns, even if connections remain.
        while (HasActiveConnection && DateTimeOffset.UtcNow < deadline)
            await Task.Delay(10).ConfigureAwait(false);
    }

    // The periodic timer is explicit so its final tick can be consumed here; awaiting a
    // foreach enumerator at cancellation would discard the wake-up that ends the loop.
    private async Task SweepLoopAsync()
    {
        using var timer = new PeriodicTimer(_options.SweepInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(_stopping.Token).ConfigureAwait(false))
            {
                var now = DateTimeOffset.UtcNow;
                string[] expired;
                // Expiry entails asynchronous guest shutdown, so collect first and
                // perform waiting work only after the registry lock has been released.
                lock (_gate)
                {
                    expired = _entries.Values
                        .Where(entry => HasExpired(entry, now))
                        .Select(entry => entry.Identifier)
                        .ToArray();
                }

                // Expiries are awaited one by one. A session that takes the full graceful timeout
                // delays later expiries and the next tick.
                // A failure while expiring one session does not end the sweep.
                foreach (var id in expired)
                {
                    try { await ExpireAsync(id, idleExpiry: true).ConfigureAwait(false); }
                    catch (Exception) { }
                }
            }
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
        }
    }

    private bool HasExpired(Entry entry, DateTimeOffset now)
    {
        // A clean WebSocket close begins a new grace interval. Active sessions are
        // bounded separately so abandoned application processes cannot run forever.
        if (entry.DisconnectedAt is { } disconnectedAt)
        {
            // With DeploymentDefault, a session whose socket closed 300 s ago expires on the next
            // sweep, even if a later connection has since been reserved but not bound.
            if (now - disconnectedAt >= _options.DisconnectedSessionLifetime)
                return true;
        }
        // Reserved-but-unbound and disconnected sessions never expire for idleness; only bound
        // connections do.
        return entry.Connection is not null &&
            now - entry.LastActivityAt >= _options.ConnectedIdleLifetime;
    }

    private async Task ExpireAsync(string identifier, bool idleExpiry = false)
    {
        // A reserved connection may still be completing its handshake. Give that
        // finite handoff a chance to complete, then release its runtime slot so a
        // legitimate new client cannot be admission-rejected by a slow shutdown.
        var handoffDeadline = DateTimeOffset.UtcNow + AdmissionHandoffTimeout;
        while (DateTimeOffset.UtcNow < handoffDeadline)
        {
            lock (_gate)
            {
                // Waiting stops once the entry is gone, holds no reservation, or has bound its
                // socket.
                if (!_entries.TryGetValue(identifier, out var candidate) ||
                    !candidate.ConnectionReserved ||
                    candidate.Connection is not null)
                {
                    break;
                }
            }

            await Task.Delay(10).ConfigureAwait(false);
        }

        Entry entry;
        lock (_gate)
        {
            // Idle expiry is rechecked under the lock because a reconnect or touch since
            // collection may have revived the session. Explicit end requests skip this check.
            if (!_entries.TryGetValue(identifier, out var rawEntry) ||
                (idleExpiry && !HasExpired(rawEntry, DateTimeOffset.UtcNow)))
            {
                return;
            }

            entry = rawEntry;
            // Removing the entry before stopping frees its capacity slot at once and turns
            // duplicate expiry calls into no-ops.
            _entries.Remove(identifier);
        }

        await StopEntryAsync(entry, forced: false, idleExpiry).ConfigureAwait(false);
    }

    private async Task StopEntryAsync(Entry entry, bool forced, bool idleExpiry)
    {
        // Captured before the stop so ConnectionEnded fires only for sessions that held or
        // reserved a slot.
        var hadActiveConnection = entry.Connection is not null || entry.ConnectionReserved;
        entry.Context.IdentityChanged -= entry.IdentityChangedHandler;
        // A reserved connection can finish its handshake while this session is
        // shutting down. Marking the registry context disconnected prevents guest
        // diagnostics from targeting that already-rejected peer as it closes.
        entry.Context.SetConnected(false);
        var connection = entry.Connection;
        if (connection is not null)
        {
            // The peer is told first, then given up to WebSocketShutdownTimeout to close. A
            // timeout is swallowed so the runtime is still stopped.
            await connection.NotifySessionEndingAsync(idleExpiry).ConfigureAwait(false);
            try
            {
                await connection.Completion.WaitAsync(WebHostOptions.WebSocketShutdownTimeout)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException) { }
        }

        if (forced)
            entry.HostedSession.RequestForcedStop();
        else
        {
            // The request itself is not awaited; Ended is awaited with a bound, and a forced stop
            // follows on timeout.
            entry.HostedSession.RequestGracefulShutdownAsync();
            try
            {
                await entry.HostedSession.Ended.WaitAsync(WebHostOptions.GracefulShutdownTimeout)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                entry.HostedSession.RequestForcedStop();
            }
        }

        await entry.HostedSession.DisposeAsync().ConfigureAwait(false);
        if (hadActiveConnection) ConnectionEnded?.Invoke();
    }

    private static string CreateCredential() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static bool CredentialsEqual(string expected, string candidate)
    {
        // FixedTimeEquals keeps the comparison time independent of where the two values first
        // differ.
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        var candidateBytes = Encoding.UTF8.GetBytes(candidate);
        return expectedBytes.Length == candidateBytes.Length &&
            CryptographicOperations.FixedTimeEquals(expectedBytes, candidateBytes);
    }

    /// <summary>Stops every runtime and releases the sweep task and its cancellation source.</summary>
    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // A second dispose returns at once. Setting the flag under the gate makes TryAcquire
            // refuse new sessions from here on.
            if (_disposed) return;
            _disposed = true;
        }

        // The sweeper is stopped and awaited before shutdown, which also lets any expiry it is
        // running finish.
        _stopping.Cancel();
        try { await _sweeper.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        await ShutdownAsync(forced: true).ConfigureAwait(false);
        // Cleared only after shutdown, so ConnectionEnded raised by the forced stops still reaches
        // subscribers.
        ConnectionEnded = null;
        _stopping.Dispose();
    }

    private sealed class Entry
    {
        /// <summary>Gets the opaque durable session identifier.</summary>
        public required string Identifier { get; init; }
        /// <summary>Gets the retained guest runtime and bridge.</summary>
        public required WebHostedSession HostedSession { get; init; }
        /// <summary>Gets the guest-observable identity context.</summary>
        public required WebSessionContext Context { get; init; }
        /// <summary>Gets the registry handler subscribed to identity transitions.</summary>
        public required Action IdentityChangedHandler { get; init; }
        /// <summary>Gets or sets the sole valid reconnect credential.</summary>
        public required string Ticket { get; set; }
        /// <summary>Gets or sets the valid-until instant enforced at admission.</summary>
        public required DateTimeOffset TicketExpiresAt { get; set; }
        /// <summary>Gets or sets the last touch timestamp used for connected idle expiry.</summary>
        public required DateTimeOffset LastActivityAt { get; set; }
        /// <summary>Gets or sets when all WebSocket connections ended.</summary>
        public DateTimeOffset? DisconnectedAt { get; set; }
        /// <summary>Gets or sets whether a handshake owns the slot before socket binding.</summary>
        public bool ConnectionReserved { get; set; }
        /// <summary>Gets or sets the guest-to-browser WebSocket, if attached.</summary>
        public WebSocketSession? Connection { get; set; }
    }
}

/// <summary>Describes why admission was refused before browser diagnostics close the socket.</summary>
public enum WebSessionAdmissionFailure
{
    None,
    Capacity,
    InvalidCredentials,
    ExpiredCredentials,
    AlreadyConnected,
    HostStopping,
    StartupFailed,
    StartupTimeout,
}

/// <summary>
/// Owns the live WebSocket slot for a logical session and atomically releases
/// both the reserved and currently attached registry states.
/// </summary>
public sealed class WebSessionConnectionLease : IDisposable
{
    private readonly WebSessionRegistry _registry;
    private int _released;

    internal WebSessionConnectionLease(
        WebSessionRegistry registry,
        string identifier,
        string reconnectTicket,
        WebHostedSession hostedSession,
        WebSessionContext context)
    {
        _registry = registry;
        Identifier = identifier;
        ReconnectTicket = reconnectTicket;
        HostedSession = hostedSession;
        Context = context;
    }

    /// <summary>Gets the retained logical session identifier.</summary>
    public string Identifier { get; }
    /// <summary>Gets the reconnect ticket issued when this connection was admitted.</summary>
    public string ReconnectTicket { get; internal set; }
    /// <summary>Gets the retained guest runtime and host bridge.</summary>
    public WebHostedSession HostedSession { get; }
    /// <summary>Gets the retained guest-observable identity context.</summary>
    public WebSessionContext Context { get; }

    /// <summary>Promotes the handshake reservation to a live WebSocket connection.</summary>
    public void Bind(WebSocketSession connection) => _registry.BindConnection(this, connection);

    /// <summary>Marks the retained session active without requiring a live socket.</summary>
    public void Touch() => _registry.Touch(Identifier);

    /// <summary>Releases the live connection slot exactly once, if it is still owned.</summary>
    public void Dispose()
    {
        // The atomic exchange guarantees one release even when Dispose races across threads.
        if (Interlocked.Exchange(ref _released, 1) == 0)
            _registry.ReleaseConnection(this);
    }
}
