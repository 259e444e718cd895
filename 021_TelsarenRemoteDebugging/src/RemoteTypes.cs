namespace Telsaren.RemoteDebugging;

/// <summary>Status reported by a remote debugger front end.</summary>
public enum RemoteServerStatus
{
    /// <summary>
    /// Member order sets the underlying values, from Stopped = 0 up to Profiling = 4.
    /// </summary>
    Stopped,
    Listening,
    Connected,
    Debugging,
    Profiling,
    ConnectedDebugging
}

/// <summary>Subprocess arguments that keep arbitrary deployment paths data-shaped.</summary>
/// <param name="FileName">Host executable or shell executable.</param>
/// <param name="Arguments">Escaped legacy or shell argument text.</param>
/// <param name="UsesSeparateHostOptions">False for Windows argv; true when Arguments is one shell command.</param>
/// <param name="ArgumentList">Cross-platform argv; preferred for application host processes.</param>
public sealed record RemoteHostCommand(string FileName, string Arguments, bool UsesSeparateHostOptions = false,
    IReadOnlyList<string>? ArgumentList = null);
