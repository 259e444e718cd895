/*
 * Holds the session-registry limits, with a deployment preset and an IDE preset and a check that
 * rejects out-of-range values. A connection lease wraps one session's identifier, ticket, hosted
 * session and context, and forwards binding, touching and release to the registry, with release
 * done at most once.
 */
using Telsaren.StdLib.Web;

namespace Telsaren.Host.Web;

public sealed record WebSessionRegistryOptions(
    int MaximumSessions,
    TimeSpan ReconnectTicketLifetime,
    TimeSpan DisconnectedSessionLifetime,
    TimeSpan ConnectedIdleLifetime,
    TimeSpan SweepInterval)
{
    /// <summary>
    /// Deployment preset: 1000 sessions, 15-minute reconnect tickets, 5 minutes for a disconnected
    /// session, 30 minutes idle while connected, and a 5-second sweep.
    /// </summary>
    public static WebSessionRegistryOptions DeploymentDefault { get; } = new(
        1000,
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromSeconds(5));

    /// <summary>
    /// Copies the deployment preset and overrides three values; the 15-minute ticket and 30-minute
    /// idle lifetimes are kept.
    /// </summary>
    public static WebSessionRegistryOptions IdeDefault { get; } = DeploymentDefault with
    {
        MaximumSessions = 1,
        DisconnectedSessionLifetime = WebHostOptions.IdeDisconnectGrace,
        SweepInterval = TimeSpan.FromSeconds(1)
    };

    /// <summary>
    /// A disconnected-session lifetime of zero is allowed; every other value must be strictly
    /// positive. For example, a zero sweep interval throws, naming SweepInterval.
    /// </summary>
    public void Validate()
    {
        if (MaximumSessions <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumSessions));
        }
        if (ReconnectTicketLifetime <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(ReconnectTicketLifetime));
        }
        if (DisconnectedSessionLifetime < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(DisconnectedSessionLifetime));
        }
        if (ConnectedIdleLifetime <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(ConnectedIdleLifetime));
        }
        if (SweepInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(SweepInterval));
        }
    }
}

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

    public string Identifier { get; }
    /// <summary>
    /// The setter is internal, so the registry can replace the ticket while the lease stays the
    /// same.
    /// </summary>
    public string ReconnectTicket { get; internal set; }
    public WebHostedSession HostedSession { get; }
    public WebSessionContext Context { get; }

    public void Bind(WebSocketSession connection) =>
        _registry.BindConnection(this, connection);

    public void Touch() => _registry.Touch(Identifier);

    /// <summary>
    /// The exchange releases the connection only once, even when Dispose is called repeatedly or
    /// concurrently.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _released, 1) == 0)
        {
            _registry.ReleaseConnection(this);
        }
    }
}
