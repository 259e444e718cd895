namespace Telsaren.DebugProtocol;

/// <summary>
/// Version of the browser to IDE debug WebSocket protocol.
/// </summary>
public static class IdeScriptDebugProtocolVersion
{
    /// <summary>
    /// Increment when the WebSocket message format changes so mismatches give IncompatibleVersion.
    /// </summary>
    public const int Current = 1;
}
