/*
 * Defines lowercase snake_case string codes for external-agent failures. They cover authentication
 * and revoked clients, bridge protocol errors, connection limits, an unavailable gateway, missing
 * or unspecified instances, denied permissions, a disabled or stopped Studio, and unsupported API
 * versions.
 */
namespace Telsaren.Studio.Automation.ExternalAgents;

public static class ExternalAgentErrorCodes
{
    public const string AuthenticationFailed = "authentication_failed";
    public const string BridgeProtocolError = "bridge_protocol_error";
    public const string ClientRevoked = "client_revoked";
    public const string ConnectionLimit = "connection_limit";
    public const string GatewayUnavailable = "gateway_unavailable";
    public const string InstanceNotFound = "instance_not_found";
    public const string InstanceRequired = "instance_required";
    public const string PermissionDenied = "permission_denied";
    public const string StudioDisabled = "studio_disabled";
    public const string StudioNotRunning = "studio_not_running";
    public const string UnsupportedApi = "unsupported_api";
}
