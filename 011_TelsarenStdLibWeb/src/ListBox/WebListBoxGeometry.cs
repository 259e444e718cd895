/*
 * Maps pointer coordinates inside a list box viewport to a row, a header column or a cell, and
 * limits how wide a column may be resized. CellAtPoint combines RowAtPoint with ColumnAtPoint, and
 * every hit test first checks Contains, so non-finite points or points outside the viewport give
 * -1 or null. Frozen columns stay put while the others shift left by ScrollX.
 */
using Telsaren.StdLib.Web.Protocol;
using System;

namespace Telsaren.StdLib.Web.ListBox;

internal sealed record WebListBoxGeometry(
    long GeometryRevision,
    long ViewRevision,
    long RowCount,
    long TopVisibleRow,
    double TopVisibleRowOffset,
    int RowHeight,
    int HeaderHeight,
    int FrozenColumnCount,
    bool HasHeaders,
    bool FocusVisible,
    WebListBoxViewport Viewport)
{
    public long RowAtPoint(double x, double y)
    {
        if (!Contains(x, y)) return -1;
        var contentY = y - Viewport.Top;
        int top = HasHeaders ? HeaderHeight : 0;
        if (contentY < top) return -1;
        // Example: headers 20 high, RowHeight 10, offset 5, contentY 37 gives floor((37-20+5)/10)
        // = 2, so TopVisibleRow+2.
        var relative = (long)Math.Floor((contentY - top + TopVisibleRowOffset) / RowHeight);
        // Rejects a negative offset and any sum that would overflow long.
        if (relative < 0 || TopVisibleRow > long.MaxValue - relative)
            return -1;
        var row = TopVisibleRow + relative;
        return row < RowCount ? row : -1;
    }

    public int HeaderAtPoint(double x, double y)
    {
        // The header band is the first HeaderHeight pixels below Viewport.Top.
        if (!HasHeaders || !Contains(x, y) || y - Viewport.Top >= HeaderHeight)
            return -1;
        return ColumnAtPoint(x)?.Column.Index ?? -1;
    }

    public WebListBoxCellHit? CellAtPoint(double x, double y)
    {
        var row = RowAtPoint(x, y);
        if (row < 0) return null;
        var column = ColumnAtPoint(x);
        if (column is null) return null;
        var cellLeft = CellLeft(column);
        // Top edge of the row, the inverse of the RowAtPoint arithmetic, so the hit's y is
        // relative to the cell.
        var top = Viewport.Top + (HasHeaders ? HeaderHeight : 0) + (row - TopVisibleRow) * RowHeight
            - TopVisibleRowOffset;
        return new WebListBoxCellHit(row, column.Column.Index, x - cellLeft, y - top, column.Width, RowHeight);
    }

    private bool Contains(double x, double y) =>
        double.IsFinite(x) && double.IsFinite(y)
        && x >= Viewport.Left && y >= Viewport.Top
        && x < Viewport.Left + Viewport.Width
        && y < Viewport.Top + Viewport.Height;

    private WebListBoxColumnGeometry? ColumnAtPoint(double x)
    {
        var contentX = x - Viewport.Left;
        foreach (var column in Viewport.Columns)
        {
            // A negative index makes this NaN, so every comparison below fails and that column is
            // never hit.
            var viewportLeft = column.Column.Index < 0 ? double.NaN : CellLeft(column) - Viewport.Left;
            // Part of a scrolled column covered by the frozen area: FrozenWidth 100 and
            // viewportLeft 80 hide 20, so hits start at 100.
            var hiddenFrozen = column.Column.Index < FrozenColumnCount
                ? 0
                : Math.Max(0, Viewport.FrozenWidth - viewportLeft);
            if (contentX >= viewportLeft + hiddenFrozen && contentX < viewportLeft + column.Width)
                return column;
        }
        return null;
    }

    private double CellLeft(WebListBoxColumnGeometry column) =>
        Viewport.Left + (column.Column.Index < FrozenColumnCount ? column.Left : column.Left - Viewport.ScrollX);

    public double ColumnResizeMaximumWidth(int column)
    {
        var contentRight = Viewport.Width;
        // Zero, negative, NaN or infinite width means no limit.
        if (!(contentRight > 0) || double.IsInfinity(contentRight))
            return double.PositiveInfinity;

        var reservedWidth = 0.0;
        foreach (var geometry in Viewport.Columns)
        {
            if (geometry.Column.Index != column)
                reservedWidth += geometry.Width;
        }

        const double minimumColumnWidth = 20;
        const double resizeGutterWidth = 1;
        // Width 300 with others 250 gives 49; with others 290 it is 9, under 20, so the fallback
        // gives 299.
        var maximumWidth = contentRight - reservedWidth - resizeGutterWidth;
        if (maximumWidth < minimumColumnWidth)
            maximumWidth = contentRight - resizeGutterWidth;
        return maximumWidth >= minimumColumnWidth ? maximumWidth : double.PositiveInfinity;
    }
}
