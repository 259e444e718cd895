namespace Telsaren.Studio.Services;

/// <summary>Defaults of the Remote Debugger connection.</summary>
internal static class DebugTransport
{
    /// <summary>The TCP port a Remote Debugger listens on unless told otherwise.</summary>
    public const int DefaultPort = 9740;
}
