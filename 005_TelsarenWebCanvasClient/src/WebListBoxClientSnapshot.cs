/*
 * Deserializes a JSON drawing snapshot of a list box, rejects it unless its fields, columns, rows
 * and cells pass range and size checks, and then answers hit-test queries against it. Parse is the
 * entry point: it caps the input size, deserializes through WebListBoxClientJsonContext and runs
 * Validate before returning. The hit tests rely on what Validate guarantees, such as a positive
 * RowHeight and non-null Cells. Both hit tests take control coordinates and subtract the viewport
 * origin before comparing.
 */
using System.Text;
using System.Text.Json;

namespace Telsaren.WebCanvas.Client;

/// <summary>
/// Parameters after Cells default to zero or false when absent from the JSON, but Validate requires
/// ControlWidth and ControlHeight above zero, so a payload omitting those two is rejected.
/// </summary>
public sealed record WebListBoxClientSnapshot(
    long Revision,
    long PaintRevision,
    long RowCount,
    int ColumnCount,
    long SelectedRowCount,
    long SelectedRowIndex,
    long TopVisibleRowIndex,
    int SortedColumnIndex,
    bool SortAscending,
    int RowHeight,
    int FrozenColumnCount,
    long ScrollX,
    long ScrollY,
    bool IsVirtual,
    bool IsLoading,
    string LoadError,
    double Width,
    double Height,
    double ScaleFactor,
    long HoverRow,
    int HoverColumn,
    IReadOnlyList<WebListBoxClientColumn> Columns,
    IReadOnlyList<WebListBoxClientRow> Rows,
    IReadOnlyList<WebListBoxClientCell> Cells,
    double ControlWidth = 0,
    double ControlHeight = 0,
    double ViewportLeft = 0,
    double ViewportTop = 0,
    bool HasHeaders = false,
    bool FocusVisible = false,
    double RowOffset = 0,
    int HeaderHeight = 0)
{
    public static WebListBoxClientSnapshot Parse(string json)
    {
        // The limit counts UTF-8 bytes of the raw text before deserializing: 8 * 1024 * 1024 =
        // 8,388,608 bytes.
        if (Encoding.UTF8.GetByteCount(json) > 8 * 1024 * 1024)
            throw new InvalidDataException("The ListBox drawing snapshot exceeds 8 MiB.");
        // A JSON null literal deserializes to null and is turned into an exception here.
        var snapshot = JsonSerializer.Deserialize(json, WebListBoxClientJsonContext.Default.WebListBoxClientSnapshot)
            ?? throw new InvalidDataException("Missing ListBox snapshot.");
        snapshot.Validate();
        return snapshot;
    }

    private void Validate()
    {
        // An index of -1 means none, so with RowCount 0 both SelectedRowIndex and
        // TopVisibleRowIndex must be -1. The viewport must fit inside the control with one unit of
        // slack: ViewportLeft 10 and Width 500 need ControlWidth of at least 509. RowOffset lies
        // in [0, RowHeight), the part of the top row scrolled out of view. Column and row Index
        // values must each be distinct.
        if (Revision < 1 || PaintRevision < 1 || RowCount < 0 || ColumnCount < 0 ||
            SelectedRowCount < 0 || SelectedRowCount > RowCount ||
            SelectedRowIndex < -1 || SelectedRowIndex >= RowCount ||
            TopVisibleRowIndex < -1 || TopVisibleRowIndex >= RowCount ||
            RowHeight < 1 || HeaderHeight < 0 || FrozenColumnCount < 0 ||
            FrozenColumnCount > ColumnCount || ScrollX < 0 || ScrollY < 0 ||
            !double.IsFinite(Width) || !double.IsFinite(Height) ||
            Width <= 0 || Height <= 0 || Width > 8192 || Height > 8192 ||
            !double.IsFinite(ControlWidth) || !double.IsFinite(ControlHeight) ||
            ControlWidth <= 0 || ControlHeight <= 0 || ControlWidth > 8192 || ControlHeight > 8192 ||
            !double.IsFinite(ViewportLeft) || !double.IsFinite(ViewportTop) ||
            ViewportLeft < 0 || ViewportTop < 0 ||
            ViewportLeft + Width > ControlWidth + 1 ||
            ViewportTop + Height > ControlHeight + 1 ||
            !double.IsFinite(ScaleFactor) ||
            ScaleFactor is < 0.25 or > 8 || !double.IsFinite(RowOffset) ||
            RowOffset < 0 || RowOffset >= RowHeight ||
            Columns is null || Rows is null || Cells is null ||
            Columns.Count > 1024 || Rows.Count > 256 || Cells.Count > 4096 ||
            Columns.Select(column => column.Index).Distinct().Count() != Columns.Count ||
            Rows.Select(row => row.Index).Distinct().Count() != Rows.Count)
            throw new InvalidDataException("The ListBox drawing snapshot is invalid.");
        foreach (var column in Columns)
        {
            // Type and Alignment accept only 0, 1 or 2, and Header and Width must be present.
            if (column.Index < 0 || column.Index >= ColumnCount || column.Header is null ||
                column.Width is null || column.Type is < 0 or > 2 ||
                column.Alignment is < 0 or > 2)
                throw new InvalidDataException("The ListBox drawing column is invalid.");
        }
        // Row keys must be non-empty, at most 256 bytes and unique under ordinal comparison.
        var rowKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in Rows)
        {
            // Per-row Cells, Checks and Types must match Columns.Count, the columns actually sent,
            // not ColumnCount. Paint entries share a 16,384-byte budget over keys plus values.
            if (row.Index < 0 || row.Index >= RowCount || string.IsNullOrEmpty(row.Key) ||
                Encoding.UTF8.GetByteCount(row.Key) > 256 || !rowKeys.Add(row.Key) ||
                row.Cells is null || row.Checks is null || row.Types is null || row.Paint is null ||
                row.Cells.Count != Columns.Count || row.Checks.Count != Columns.Count ||
                row.Types.Count != Columns.Count ||
                row.Cells.Any(text => text is null || Encoding.UTF8.GetByteCount(text) > 65536) ||
                row.Types.Any(type => type is < 0 or > 2) ||
                row.Paint.Sum(pair => Encoding.UTF8.GetByteCount(pair.Key) +
                    Encoding.UTF8.GetByteCount(pair.Value)) > 16384)
                throw new InvalidDataException("The ListBox drawing row is invalid.");
        }
        foreach (var cell in Cells)
        {
            // Row or Column may be -1 for cells not tied to a data row or column. The clip offsets
            // must fall inside the cell's own width and height.
            if (cell.Row < -1 || cell.Row >= RowCount ||
                cell.Column < -1 || cell.Column >= ColumnCount ||
                !double.IsFinite(cell.ClipLeft) || cell.ClipLeft < 0 || cell.ClipLeft >= cell.Width ||
                !double.IsFinite(cell.ClipTop) || cell.ClipTop < 0 || cell.ClipTop >= cell.Height ||
                !double.IsFinite(cell.X) || !double.IsFinite(cell.Y) ||
                !double.IsFinite(cell.Width) || !double.IsFinite(cell.Height) ||
                Math.Abs(cell.X) > 1000000 || Math.Abs(cell.Y) > 1000000 ||
                cell.Width <= 0 || cell.Height <= 0 || cell.Width > 1000000 || cell.Height > 8192)
                throw new InvalidDataException("The ListBox drawing cell geometry is invalid.");
        }
    }

    /// <summary>
    /// Returns -1 outside the viewport, inside the header band, or past the last row.
    /// </summary>
    public long RowAtPoint(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y) ||
            x < ViewportLeft || y < ViewportTop ||
            x >= ViewportLeft + Width || y >= ViewportTop + Height) return -1;
        var localY = y - ViewportTop;
        // The header band is HeaderHeight when positive, otherwise one RowHeight, and zero without
        // headers.
        var headerHeight = HasHeaders ? HeaderHeight > 0 ? HeaderHeight : RowHeight : 0;
        if (localY < headerHeight) return -1;
        // Example: header 24, RowHeight 20, RowOffset 5, localY 60 gives (60 - 24 + 5) / 20 =
        // 2.05, display row 2; with TopVisibleRowIndex 10 the result is row 12.
        var displayIndex = (long)Math.Floor((localY - headerHeight + RowOffset) / RowHeight);
        // Guards the addition below against overflow.
        if (displayIndex < 0 || TopVisibleRowIndex < 0 ||
            TopVisibleRowIndex > long.MaxValue - displayIndex) return -1;
        var row = TopVisibleRowIndex + displayIndex;
        return row < RowCount ? row : -1;
    }

    /// <summary>
    /// The first data cell in list order that contains the point wins. Its hit area starts at X +
    /// ClipLeft, so the clipped part is excluded. The returned offsets are measured from the
    /// unclipped origin. A NaN coordinate fails every comparison and yields null.
    /// </summary>
    public WebListBoxClientHit? CellAtPoint(double x, double y)
    {
        var localX = x - ViewportLeft;
        var localY = y - ViewportTop;
        var cell = Cells.FirstOrDefault(candidate =>
            !candidate.Header && candidate.Row >= 0 && candidate.Column >= 0 &&
            localX >= candidate.X + candidate.ClipLeft &&
            localY >= candidate.Y + candidate.ClipTop &&
            localX < candidate.X + candidate.Width &&
            localY < candidate.Y + candidate.Height);
        return cell is null
            ? null
            : new WebListBoxClientHit(
                cell.Row, cell.Column, localX - cell.X, localY - cell.Y,
                cell.Width, cell.Height);
    }
}
