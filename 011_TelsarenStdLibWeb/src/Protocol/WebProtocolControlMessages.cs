/*
 * Defines the string codes for rejecting a web session, with a check that a code is known, and the
 * record types for the protocol's control messages.
 */
namespace Telsaren.StdLib.Web.Protocol;

public static class WebSessionRejectionReasons
{
    public const string Invalid = "invalid";
    public const string Expired = "expired";
    public const string Capacity = "capacity";
    public const string HostStopping = "host_stopping";
    public const string DebugSingleSession = "debug_single_session";
    public const string StartupFailed = "startup_failed";
    public const string StartupTimeout = "startup_timeout";

    /// <summary>
    /// True only when the reason equals one of the seven constants above; null, any other string or
    /// a different letter case gives false.
    /// </summary>
    public static bool IsValid(string? reason)
    {
        return reason is Invalid or Expired or Capacity or HostStopping or DebugSingleSession or StartupFailed or StartupTimeout;
    }
}

public abstract record WebClientMessage
{
}

/// <summary>
/// The only shown message that derives from WebClientMessage.
/// </summary>
public sealed record WebConnectMessage(
    int ProtocolVersion,
    string SessionIdentifier,
    string? ReconnectTicket,
    string? QueryString) : WebClientMessage;

public sealed record WebDisconnectedMessage;

public sealed record WebRuntimeErrorMessage(string SafeMessage, string Category);

public sealed record WebShutdownMessage;
