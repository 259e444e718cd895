/*
 * Lists the kinds of external agent client and the kinds of change a pairing can go through.
 */
namespace Telsaren.Studio.Services.ExternalAgents;

internal enum ExternalAgentClientKind
{
    Codex,
    ClaudeCode,
    VisualStudioCode,
    OtherMcpClient
}

internal enum ExternalAgentPairingChangeKind
{
    Paired,
    Rotated,
    Revoked,
    PermissionsChanged
}
