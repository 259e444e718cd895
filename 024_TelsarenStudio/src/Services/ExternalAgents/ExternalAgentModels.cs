/*
 * Immutable records carry external agent clients, their token pairings, pairing change notices and
 * authentication outcomes between services.
 */
namespace Telsaren.Studio.Services.ExternalAgents;

internal sealed record ExternalAgentClient(
    string ClientId,
    string DisplayName,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? LastUsedUtc,
    System.Collections.Immutable.ImmutableArray<string> Permissions);

internal sealed record ExternalAgentPairing(
    ExternalAgentClient Client,
    string Token);

internal sealed record ExternalAgentPairingChangedEventArgs(
    string ClientId,
    ExternalAgentPairingChangeKind Kind);

/// <summary>
/// Client, Code and Message are nullable, so a result can carry any mix of them alongside Accepted.
/// </summary>
internal sealed record ExternalAgentAuthenticationResult(
    bool Accepted,
    ExternalAgentClient? Client,
    string? Code,
    string? Message);
