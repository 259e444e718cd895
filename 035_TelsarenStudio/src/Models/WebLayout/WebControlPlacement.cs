using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.Models.WebLayout;

/// <summary>Authored grid location for one control placement at one breakpoint.</summary>
public record struct WebControlPlacement(
    /// <summary>Breakpoint whose grid interprets the placement.</summary>
    WebBreakpoint Breakpoint,
    /// <summary>Zero-based grid row.</summary>
    int Row,
    /// <summary>Zero-based grid column.</summary>
    int Column,
    /// <summary>Horizontal span measured in grid columns.</summary>
    int ColumnSpan,
    /// <summary>Vertical span measured in fixed-height grid rows.</summary>
    int RowSpan = WebControlPlacement.DefaultRowSpan,
    /// <summary>Whether the control is fixed-height or scrollable at this breakpoint.</summary>
    WebHeightMode HeightMode = WebHeightMode.Fixed)
{
    /// <summary>Single-row span used by existing and newly added placements.</summary>
    public const int DefaultRowSpan = 1;

    /// <summary>Clamps the span into a selected breakpoint grid.</summary>
    public WebControlPlacement FitToBreakpoint(WebBreakpoint breakpoint)
    {
        // Column count comes from the target breakpoint, not the current one, so a placement
        // carried to a narrower grid shrinks its span before its column is clamped.
        var columns = WebBreakpointInfo.ColumnCount(breakpoint);
        var span = Math.Clamp(ColumnSpan, 1, columns);

        // Column is clamped to columns - span so the rectangle ends inside the grid; for example a
        // span of 5 at column 10 on a 12-column grid moves to column 7.
        return new WebControlPlacement(
            breakpoint,
            Math.Max(0, Row),
            Math.Clamp(Column, 0, columns - span),
            span,
            Math.Max(1, RowSpan),
            HeightMode);
    }

    /// <summary>
    /// Clamps one edited coordinate and its companion span without deliberately orphaning columns.
    /// When <paramref name="rowCapacity"/> is supplied, the companion row remains bounded by the
    /// vertical capacity assigned to the owning embedded region or embedded controls.
    /// </summary>
    public WebControlPlacement ClampEdit(
        WebPlacementEditField editedField,
        int value,
        int? rowCapacity = null)
    {
        // Without a row capacity the row bounds fall back to int.MaxValue, so only the lower
        // limits of zero and one apply.
        var columnCount = WebBreakpointInfo.ColumnCount(Breakpoint);

        // Each branch clamps the edited field first and then trims or shifts its companion, so the
        // edited value wins wherever both cannot fit.
        return editedField switch
        {
            WebPlacementEditField.Row =>
                this with
                {
                    Row = Math.Clamp(value, 0, (rowCapacity ?? int.MaxValue) - 1),
                    RowSpan = Math.Min(
                        RowSpan,
                        (rowCapacity ?? int.MaxValue) - Math.Clamp(
                            value,
                            0,
                            (rowCapacity ?? int.MaxValue) - 1))
                },
            WebPlacementEditField.RowSpan =>
                Row + Math.Clamp(
                    value,
                    1,
                    rowCapacity ?? int.MaxValue) <= (rowCapacity ?? int.MaxValue)
                    ? this with { RowSpan = Math.Clamp(value, 1, rowCapacity ?? int.MaxValue) }
                    : this with
                    {
                        Row = Math.Max(0, (rowCapacity ?? int.MaxValue) - Math.Clamp(
                            value,
                            1,
                            rowCapacity ?? int.MaxValue)),
                        RowSpan = Math.Clamp(value, 1, rowCapacity ?? int.MaxValue)
                    },
            WebPlacementEditField.Column =>
                this with
                {
                    Column = Math.Clamp(value, 0, columnCount - 1),
                    ColumnSpan = Math.Clamp(ColumnSpan, 1, columnCount - Math.Clamp(value, 0, columnCount - 1))
                },
            WebPlacementEditField.ColumnSpan =>
                this with
                {
                    Column = Math.Min(Math.Max(0, Column), columnCount - Math.Clamp(value, 1, columnCount)),
                    ColumnSpan = Math.Clamp(value, 1, columnCount)
                },
            _ => this
        };
    }
}
