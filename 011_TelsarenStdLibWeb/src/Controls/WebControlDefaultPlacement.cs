namespace Telsaren.StdLib.Web.Controls;

/// <summary>
/// Canonical default matrix hints for WEB controls on systems that do not define an explicit adaptive placement.
/// Telsaren source remains UI framework agnostic; these values are materialized only in generated WEB output.
/// </summary>
public sealed record WebControlDefaultPlacement(int ColumnSpan, int RowSpan);
