/*
 * String constants naming handshake failures: incompatible version, invalid session, or failed
 * authentication.
 */
namespace Telsaren.DebugProtocol;

public static class IdeScriptDebugHandshakeErrorCodes
{
    public const string IncompatibleVersion = "incompatible_version";
    public const string InvalidSession = "invalid_session";
    public const string AuthenticationFailed = "authentication_failed";
}
