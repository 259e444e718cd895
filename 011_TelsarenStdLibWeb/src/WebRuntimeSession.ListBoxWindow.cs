/*
 * Builds the ListBox window snapshot from the page's control state. An unknown control id, or a
 * control without ListBox data, is a protocol error. The page's activation id is echoed back with
 * the control and request ids.
 */
using Telsaren.StdLib.Web.ListBox;
using Telsaren.StdLib.Web.Protocol;

namespace Telsaren.StdLib.Web;

public sealed partial class WebRuntimeSession
{
    /// <summary>
    /// The rows and columns of a ListBox the browser asks to show: the requested range, clipped to
    /// the data, with only rows the data holds (a virtual ListBox sends the rest once loaded).
    /// </summary>
    private WebListBoxWindow HandleListBoxWindowRequestCore(
        WebListBoxWindowRequest request,
        WebPageSession scope,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!scope.ById.TryGetValue(request.ControlId, out var state) || state.ListBoxData is not { } data)
            throw new WebProtocolException("The ListBox window request names no ListBox of the page.");
        var firstColumn = Math.Clamp(request.FirstColumn, 0, data.Columns.Count);
        // The sum is widened to long so a large FirstColumn plus ColumnCount cannot overflow, and
        // a negative count counts as zero. Example: 10 columns, first 8, count 5 gives columns 8
        // and 9.
        var lastColumn = Math.Clamp((long)request.FirstColumn + Math.Max(0, request.ColumnCount), firstColumn, data.Columns.Count);
        var columns = new List<WebListBoxColumnSnapshot>();
        for (var column = firstColumn; column < lastColumn; column++)
        {
            var definition = data.Columns[column];
            columns.Add(new WebListBoxColumnSnapshot(column, definition.Header, definition.Width, definition.Visible,
                definition.Alignment, (int)definition.Type));
        }
        // Rows are clipped the same way against RowCount.
        var firstRow = Math.Clamp(request.FirstRow, 0, data.RowCount);
        var lastRow = Math.Clamp(request.FirstRow + Math.Max(0, request.RowCount), firstRow, data.RowCount);
        var rows = new List<WebListBoxRowSnapshot>();
        for (var index = firstRow; index < lastRow; index++)
        {
            // Rows that are not resident are skipped, so the list can have gaps. Each row carries
            // its index as invariant-culture text.
            if (data.ResidentRow(index) is not { } row) continue;
            var cells = new List<string>();
            var checks = new List<bool>();
            var types = new List<int>();
            for (var column = firstColumn; column < lastColumn; column++)
            {
                var cell = (int)column;
                var inRow = cell < row.CellCount;
                cells.Add(inRow ? row.Text(cell) : "");
                checks.Add(inRow && row.Checked(cell));
                // Cells beyond the row's CellCount are sent empty and unchecked. A cell with no
                // type of its own takes its column's type.
                types.Add((int)((inRow ? row.Type(cell) : null) ?? data.Columns[cell].Type));
            }
            rows.Add(new WebListBoxRowSnapshot(index.ToString(System.Globalization.CultureInfo.InvariantCulture), row.Key,
                cells, checks, types, data.Selection.Contains(index),
                row.PaintValues.ToDictionary(pair => pair.Key, pair => pair.Value)));
        }
        return new WebListBoxWindow(scope.ActivationId, request.ControlId, request.RequestId, ListBoxView(data),
            firstRow, (int)firstColumn, columns, rows);
    }
}
