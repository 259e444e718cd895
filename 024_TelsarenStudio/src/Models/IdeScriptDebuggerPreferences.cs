/*
 * Plain settings that store an IDE Script's debugger state: breakpoints, the break-on-exception
 * flag, watch expressions and watchpoints.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Models;

public sealed class IdeScriptDebuggerPreferences
{
    /// <summary>
    /// Every collection starts empty rather than null, so code can enumerate it without null
    /// checks.
    /// </summary>
    public Dictionary<int, string> Breakpoints { get; set; } = new();
    public bool BreakOnException { get; set; }
    public List<IdeScriptWatchPreferences> Watches { get; set; } = new();
    public List<IdeScriptWatchpointPreferences> Watchpoints { get; set; } = new();
}

public sealed class IdeScriptWatchPreferences
{
    public string Expression { get; set; } = "";
    public string Id { get; set; } = "";
}

/// <summary>
/// A stored watchpoint of an IDE Script, holding what the debugger's WatchpointSpec carries.
/// </summary>
public sealed class IdeScriptWatchpointPreferences
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Expression { get; set; } = "";
    public string ExpectedExpression { get; set; } = "";
    /// <summary>
    /// A new watchpoint starts enabled unless it is set otherwise.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}
