namespace Telsaren.Host.Web;

/// <summary>Immutable lifetime policy applied when reconnectable browser sessions are admitted and swept.</summary>
public sealed record WebSessionRegistryOptions(
    int MaximumSessions,
    TimeSpan ReconnectTicketLifetime,
    TimeSpan DisconnectedSessionLifetime,
    TimeSpan ConnectedIdleLifetime,
    TimeSpan SweepInterval)
{
    /// <summary>Multi-tenant deployment default, with abandoned sessions retained for five minutes.</summary>
    public static WebSessionRegistryOptions DeploymentDefault { get; } = new(
        MaximumSessions: 1000,
        ReconnectTicketLifetime: TimeSpan.FromMinutes(15),
        DisconnectedSessionLifetime: TimeSpan.FromMinutes(5),
        ConnectedIdleLifetime: TimeSpan.FromMinutes(30),
        SweepInterval: TimeSpan.FromSeconds(5));

    /// <summary>IDE default, a single session kept only for the IDE disconnect grace after the WebView client disappears.</summary>
    public static WebSessionRegistryOptions IdeDefault { get; } = DeploymentDefault with
    {
        MaximumSessions = 1,
        DisconnectedSessionLifetime = WebHostOptions.IdeDisconnectGrace,
        SweepInterval = TimeSpan.FromSeconds(1),
    };

    /// <summary>Validates operator supplied lifetimes before the registry accepts traffic.</summary>
    public void Validate()
    {
        // Zero or less would refuse every new session, because admission rejects once live plus
        // pending sessions reach this value.
        if (MaximumSessions <= 0)
            throw new ArgumentOutOfRangeException(nameof(MaximumSessions));
        if (ReconnectTicketLifetime <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(ReconnectTicketLifetime));
        // Zero is allowed here, unlike the other lifetimes. With zero, the first sweep after a
        // socket closes ends that session.
        if (DisconnectedSessionLifetime < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(DisconnectedSessionLifetime));
        if (ConnectedIdleLifetime <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(ConnectedIdleLifetime));
        // PeriodicTimer rejects a zero or negative period, so this check moves the failure into
        // validation.
        if (SweepInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(SweepInterval));
    }
}
