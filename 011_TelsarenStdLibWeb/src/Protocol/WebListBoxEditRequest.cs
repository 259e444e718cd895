namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// Browser request to begin editing one ListBox cell.
/// </summary>
/// <param name="Row">Zero-based virtual row index.</param>
/// <param name="Column">Zero-based flattened output column index.</param>
public sealed record WebListBoxEditRequest(long Row, int Column);
