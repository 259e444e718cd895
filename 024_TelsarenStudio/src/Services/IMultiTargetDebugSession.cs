using System;
using System.Collections.Generic;

namespace Telsaren.Studio.Services;

/// <summary>
/// Interface for debug sessions that support multiple concurrent targets
/// (local application + remote applications).
/// </summary>
public interface IMultiTargetDebugSession
{
    /// <summary>All active debug targets.</summary>
    IReadOnlyList<DebugTargetSnapshot> DebugTargets { get; }

    /// <summary>ID of the currently visible/active target.</summary>
    string ActiveDebugTargetId { get; }

    /// <summary>Switch the displayed target to the specified ID.</summary>
    void SelectDebugTarget(string targetId);

    /// <summary>Fired when any target's state changes.</summary>
    event Action DebugTargetsChanged;
}
