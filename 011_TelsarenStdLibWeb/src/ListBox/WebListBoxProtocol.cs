/*
 * Describes one proposed list box data edit, checks it against the current row and column counts,
 * and carries it through a request that a provider must decide exactly once. The change record
 * copies and checks its cell text when constructed, and Validate checks its indices by kind. The
 * request starts with the current count and selection as its results; Accept or Reject records a
 * single decision, and Complete seals the request, honours cancellation and requires that a
 * decision was made.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.ListBox;

internal sealed record WebListBoxDataChange(
    WebListBoxDataChangeKind Kind,
    long Index = -1,
    int Column = -1,
    long BeforeRow = -1,
    IReadOnlyList<string>? CellValues = null,
    string Text = "",
    bool Checked = false,
    bool Ascending = false,
    Value Tag = default,
    WebListBoxCellType CellType = WebListBoxCellType.Normal,
    WebListBoxSelection? RowSelection = null)
{
    /// <summary>
    /// Upper bound on the JSON-encoded size of one inserted row's cell array.
    /// </summary>
    private const int MaximumEncodedRowBytes = 1_048_576;

    /// <summary>
    /// Copies the caller's list into a new array so later changes to that list cannot reach the
    /// record, and checks each cell's text. A null list becomes an empty array. The row is rejected
    /// when its JSON array encoding is longer than the limit.
    /// </summary>
    private static IReadOnlyList<string> CopyCells(IReadOnlyList<string>? cells)
    {
        var value = cells?.ToArray() ?? [];
        foreach (var cell in value)
            WebListBoxRow.ValidateText(cell);
        if (JsonSerializer.SerializeToUtf8Bytes(value).Length
            > MaximumEncodedRowBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(cells),
                "The inserted cells exceed the 1 MiB encoded row limit.");
        }
        return Array.AsReadOnly(value);
    }

    private static string ValidText(string? text)
    {
        WebListBoxRow.ValidateText(text);
        return text!;
    }

    /// <summary>
    /// These initializers take the positional parameters, so the copy and the text checks run
    /// whenever the record is constructed.
    /// </summary>
    public IReadOnlyList<string> CellValues { get; } = CopyCells(CellValues);
    public IReadOnlyList<string> Cells => CellValues;
    public string Text { get; } = ValidText(Text);
    /// <summary>
    /// A null selection reads as the empty selection, so Remove and Reorder always have a selection
    /// to validate.
    /// </summary>
    public WebListBoxSelection Rows => RowSelection ?? WebListBoxSelection.Empty;
    /// <summary>
    /// Only these kinds may change the row count or selection; the argument-free Accept refuses
    /// them.
    /// </summary>
    public bool IsStructural => Kind is
        WebListBoxDataChangeKind.Insert or WebListBoxDataChangeKind.Remove
        or WebListBoxDataChangeKind.Reorder or WebListBoxDataChangeKind.Clear
        or WebListBoxDataChangeKind.Sort;

    /// <summary>
    /// Returns nothing and throws on the first failed check. For Insert, Index may equal rowCount
    /// to append, so with five rows Index 0 to 5 is accepted, and the row may have fewer cells than
    /// there are columns but not more.
    /// </summary>
    public void Validate(long rowCount, int columns)
    {
        if (!Enum.IsDefined(Kind))
            throw new ArgumentOutOfRangeException(nameof(Kind));
        switch (Kind)
        {
            case WebListBoxDataChangeKind.Insert:
                if (Index is < 0 || Index > rowCount || Cells.Count > columns)
                    throw new ArgumentOutOfRangeException(nameof(Index));
                // Adding a row to a count of long.MaxValue would overflow the count.
                if (rowCount == long.MaxValue)
                    throw new OverflowException("The inserted row would exceed the Telsaren Integer row count.");
                break;
            case WebListBoxDataChangeKind.Remove:
                Rows.ValidateForCount(rowCount);
                break;
            case WebListBoxDataChangeKind.Reorder:
                Rows.ValidateForCount(rowCount);
                if (BeforeRow is < 0 || BeforeRow > rowCount)
                    throw new ArgumentOutOfRangeException(nameof(BeforeRow));
                break;
            case WebListBoxDataChangeKind.Sort:
                // A Column of -1 skips the column check.
                if (Column != -1)
                    ValidateColumn();
                break;
            case WebListBoxDataChangeKind.Clear:
                break;
            // The remaining kinds edit an existing row, so Index must be below rowCount; SetRowTag
            // has no column to check.
            default:
                if (Index < 0 || Index >= rowCount)
                    throw new ArgumentOutOfRangeException(nameof(Index));
                if (Kind != WebListBoxDataChangeKind.SetRowTag)
                    ValidateColumn();
                if (!Enum.IsDefined(CellType))
                    throw new ArgumentOutOfRangeException(nameof(CellType));
                break;
        }

        void ValidateColumn()
        {
            if (Column is < 0 || Column >= columns)
                throw new ArgumentOutOfRangeException(nameof(Column));
        }
    }
}

internal sealed class WebListBoxDataChangeRequest
{
    /// <summary>
    /// _sealed blocks any later decision and a second Complete; _decided is set once Accept or
    /// Reject has run.
    /// </summary>
    private bool _sealed;
    private bool _decided;

    public WebListBoxDataChange Change { get; }
    public WebListBoxSelection Selection { get; }
    public long TotalRowCount { get; }
    public CancellationToken CancellationToken { get; }
    public bool Accepted { get; private set; }
    public string Rejection { get; private set; } = "";
    public long ResultRowCount { get; private set; }
    public WebListBoxSelection ResultSelection { get; private set; }

    public WebListBoxDataChangeRequest(
        WebListBoxDataChange change,
        WebListBoxSelection selection,
        long count,
        CancellationToken cancellationToken)
    {
        Change = change;
        Selection = selection;
        TotalRowCount = count;
        // The results start as the current values, so a rejected or undecided request reports the
        // count and selection unchanged.
        ResultRowCount = count;
        ResultSelection = selection;
        CancellationToken = cancellationToken;
    }

    public void Accept()
    {
        if (Change.IsStructural)
            throw new InvalidOperationException("Structural changes require the new row count and remapped selection.");
        Accept(TotalRowCount, Selection);
    }

    public void Accept(long count, WebListBoxSelection selection)
    {
        RequireOpen();
        // The new selection is checked against the new count, not the old one.
        selection.ValidateForCount(count);
        // A value edit is accepted only when it keeps the count and the selection.
        if (!Change.IsStructural
            && (count != TotalRowCount || !selection.Equals(Selection)))
        {
            throw new InvalidOperationException(
                "A value edit cannot change dataset identity, count or selection.");
        }
        _decided = true;
        Accepted = true;
        ResultRowCount = count;
        ResultSelection = selection;
    }

    public void Reject(string message)
    {
        RequireOpen();
        if (string.IsNullOrWhiteSpace(message) || message.Length > 1024)
            throw new ArgumentException("A safe rejection requires 1 to 1,024 characters.", nameof(message));
        _decided = true;
        Rejection = message;
    }

    public void Complete()
    {
        if (_sealed)
            throw new InvalidOperationException("The data-change request is sealed.");
        // The request is sealed before the cancellation check, so a cancelled request cannot be
        // decided or completed afterwards.
        _sealed = true;
        CancellationToken.ThrowIfCancellationRequested();
        if (!_decided)
            throw new InvalidOperationException("The provider must accept or reject the data change exactly once.");
    }

    /// <summary>
    /// Closes the request without requiring a decision.
    /// </summary>
    public void Seal() => _sealed = true;

    private void RequireOpen()
    {
        if (_sealed || _decided)
            throw new InvalidOperationException("The data-change request already has a decision or is sealed.");
    }
}

internal sealed class WebListBoxColumn
{
    public string Header { get; set; } = "";
    public string Width { get; set; } = "*";
    public string VisibleWidth { get; set; } = "*";
    public bool Visible { get; set; } = true;
    public int Alignment { get; set; }
    public Value Tag { get; set; } = Value.NothingValue;
    public WebListBoxCellType Type { get; set; }
}

/// <summary>
/// Result of locating a cell: its row and column indices, plus X, Y, Width and Height values.
/// </summary>
internal readonly record struct WebListBoxCellHit(
    long Row,
    int Column,
    double X,
    double Y,
    double Width,
    double Height);
