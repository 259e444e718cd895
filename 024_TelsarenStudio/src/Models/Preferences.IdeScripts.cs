using System.Collections.Generic;

namespace Telsaren.Studio.Models;

public sealed partial class Preferences
{
    /// <summary>The personal IDE Scripts on the Ctrl+Shift+digit shortcuts: slot (1–10) → script file path.</summary>
    public Dictionary<int, string>? IdeScriptShortcuts { get; set; }

    /// <summary>Breakpoints, watches and watchpoints of IDE Scripts, keyed by the script's file path (personal) or id (solution).</summary>
    public Dictionary<string, IdeScriptDebuggerPreferences>? IdeScriptDebuggerStates { get; set; }
}
