/*
 * Immutable record types carry external agent data: connection open or close notices,
 * per-connection summaries, and a client's command, arguments and environment settings.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Services.ExternalAgents;

internal sealed record ExternalAgentConnectionChangedEventArgs(
    string ClientId,
    string ClientDisplayName,
    string ConnectionId,
    bool IsConnected);

internal sealed record ExternalAgentConnectionSummary(
    string ClientId,
    string ClientDisplayName,
    string ConnectionId,
    string SolutionDisplayName);

/// <summary>
/// Record equality compares Arguments and Environment by reference, so two configurations with
/// equal contents but separate collections are not equal.
/// </summary>
internal sealed record ExternalAgentClientConfiguration(
    string Command,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string> Environment);
