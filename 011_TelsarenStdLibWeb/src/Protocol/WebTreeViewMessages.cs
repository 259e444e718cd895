namespace Telsaren.StdLib.Web.Protocol;

public sealed record WebTreeViewSnapshot(Guid ControlId, WebTreeViewSnapshotPayload Payload);

public sealed record WebTreeViewSnapshotBatch(
    long ActivationId,
    IReadOnlyList<WebTreeViewSnapshot> Snapshots);

/// <summary>A committed request is authoritative even when an initial snapshot is still in flight.</summary>
public sealed record WebTreeViewEventRequest(
    long ActivationId,
    Guid ControlId,
    Guid RequestId,
    long Revision,
    string Operation,
    long NodeId,
    long TargetId,
    string Position,
    string Text,
    bool Additive,
    long AnchorId) : WebClientMessage;

public sealed record WebTreeViewEventResult(
    long ActivationId,
    Guid ControlId,
    Guid RequestId,
    bool Accepted,
    string Error,
    long Revision,
    IReadOnlyList<long> SelectedIds);

/// <summary>The only operations a client may ask the virtual browser authority to evaluate.</summary>
public static class WebTreeViewOperations
{
    /// <summary>
    /// These strings are the wire values, so renaming one breaks clients that still send the old
    /// text.
    /// </summary>
    public const string Select = "select";
    public const string SelectAll = "selectAll";
    public const string ClearSelection = "clearSelection";
    public const string Toggle = "toggle";
    public const string Expand = "expand";
    public const string Collapse = "collapse";
    public const string DoublePress = "doublePress";
    public const string Reorder = "reorder";
    public const string Edit = "edit";

    /// <summary>
    /// Matching is exact and case-sensitive, so "Select" or a null operation is rejected. A new
    /// constant must also be added to this pattern, or it is never accepted.
    /// </summary>
    public static bool IsValid(string operation) => operation is
        Select or SelectAll or ClearSelection or Toggle or Expand or Collapse or DoublePress or Reorder or Edit;

    /// <summary>Validates wire text; callers continue to validate the anchor against the active generation.</summary>
    public static bool IsValidPosition(string position) => position is "" or "before" or "onto" or "after";
}
