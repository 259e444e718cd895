/*
 * Holds the state behind a ListBox control: columns, either stored rows or a virtual row count
 * served by a provider, selection, sort, scroll position and the acknowledged display geometry.
 * Each visible change increments Revision and calls the changed callback. Stored rows are edited
 * in place, while virtual rows are fetched through RequestRows into an LRU cache and changed only
 * through RequestDataChange. Reads and virtual mutations share one FIFO queue that runs a single
 * item at a time, and a CancellationTokenSource generation is replaced whenever the dataset
 * changes, so work started against an older dataset sees cancellation. Hit tests answer only from
 * geometry that was first prepared and then acknowledged by revision.
 */
using System.Globalization;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.ListBox;

/// <summary>Mutable versioned ListBox state. Every caller must already run on the UI dispatcher.</summary>
internal sealed class WebListBoxData(Action<Value> retain, Action<Value> release, Action changed, Action selectionChanged) : IDisposable
{
    /// <summary>
    /// Virtual rows resident in memory, keyed by row index. Each entry is paired with its node in
    /// _lru so that a cache hit can move it to the most-recently-used end without searching the
    /// list.
    /// </summary>
    private readonly Dictionary<long, (WebListBoxRow Row, LinkedListNode<long> Order)> _cache = new();
    /// <summary>
    /// Maps each cached row's key to its index. Fetch uses it to reject a provider batch that
    /// reuses a key already cached at a different index.
    /// </summary>
    private readonly Dictionary<string, long> _keys = new(StringComparer.Ordinal);
    /// <summary>
    /// Row indexes ordered from least to most recently used. CacheBatch evicts from the front of
    /// this list.
    /// </summary>
    private readonly LinkedList<long> _lru = new();
    /// <summary>
    /// Pending reads and virtual mutations. StartNextRead runs the head only while _readActive is
    /// false, and each completion clears the flag and starts the next item.
    /// </summary>
    private readonly Queue<Action> _reads = new();
    private readonly Action<Value> _retain = retain;
    private readonly Action<Value> _release = release;
    private readonly Action _changed = changed;
    private readonly Action _selectionChanged = selectionChanged;
    /// <summary>
    /// Each queued operation captures this source's token. CancelGeneration cancels and replaces
    /// the source, so operations begun against an older dataset fail with cancellation.
    /// </summary>
    private CancellationTokenSource _generation = new();
    /// <summary>
    /// _insideProvider is true while RequestRows or RequestDataChange is running synchronously.
    /// RequireOutsideProvider uses it only when IsExecutingProvider is not set.
    /// </summary>
    private bool _readActive, _insideProvider, _disposed;
    /// <summary>
    /// True from the start of Mutate until its Finish runs. While true, RequireSourceChange refuses
    /// to replace the schema or the row source.
    /// </summary>
    private bool _mutationActive;
    /// <summary>
    /// _nextKey only grows, so the keys of stored rows stay distinct across inserts and removals.
    /// </summary>
    private long _virtualCount, _nextKey;
    /// <summary>
    /// Running total of EncodedBytes over the rows in _cache, kept in step by CacheBatch,
    /// RemoveCached and CancelGeneration.
    /// </summary>
    private int _cacheBytes;
    public bool IsVirtual { get; private set; }
    public bool IsLoading { get; private set; }
    public string LoadError { get; private set; } = "";
    /// <summary>
    /// In virtual mode the count comes from the provider or the last accepted mutation, not from
    /// Rows.
    /// </summary>
    public long RowCount => IsVirtual ? _virtualCount : Rows.Count;
    public WebListBoxEditRequest? EditRequest { get; private set; }
    public long ScrollRequestId { get; private set; }
    public long Revision { get; private set; } = 1;
    /// <summary>
    /// -1 means there is no row to show. The row mutators reset it to 0 or clamp it as rows appear
    /// and disappear.
    /// </summary>
    public long TopVisibleRowIndex { get; private set; } = -1;
    public bool Multiple { get; private set; }
    /// <summary>
    /// -1 means no sort indicator. Sort and accepted virtual Sort changes set this value, and
    /// schema, reorder and source changes clear it.
    /// </summary>
    public int SortedColumn { get; private set; } = -1;
    public bool SortAscending { get; private set; } = true;
    public string EditError { get; private set; } = "";
    public int CachedRowCount => _cache.Count;
    public int CachedBytes => _cacheBytes;
    /// <summary>
    /// When set, its result replaces the internal _insideProvider flag in the reentrancy check.
    /// </summary>
    public Func<bool>? IsExecutingProvider { get; set; }
    /// <summary>
    /// The virtual row provider. It receives a request and a completion that takes null on success
    /// or the failure otherwise.
    /// </summary>
    public Action<WebListBoxRowsRequest, Action<Exception?>>? RequestRows { get; set; }
    public Action<long, long>? RowsLoaded { get; set; }
    public Action<string>? DataLoadFailed { get; set; }
    public WebListBoxRows<WebListBoxRow> Rows { get; } = new();
    public List<WebListBoxColumn> Columns { get; } = [];
    public WebListBoxSelection Selection { get; private set; } = WebListBoxSelection.Empty;
    /// <summary>
    /// DataChanged notifications for virtual inserts whose read-back failed, each kept with the
    /// selection reported by the mutation request. At most 32 are held.
    /// </summary>
    private readonly List<(WebListBoxDataChange Change, WebListBoxSelection Selection)> _pendingNotifications = [];
    /// <summary>
    /// Used by ScrollY, SetScrollY, EffectiveHeaderHeight and geometry validation. SetRowHeight
    /// keeps it at 1 or more.
    /// </summary>
    public int RowHeight { get; private set; } = 24;

    /// <summary>
    /// New columns are headed by their zero-based index. For example, setting a count of 3 on an
    /// empty schema produces "Column 0", "Column 1" and "Column 2".
    /// </summary>
    public void SetColumnCount(long count) => ResizeColumns(count, index => $"Column {index}");

    /// <summary>
    /// Gives an empty schema one column with a blank header, so that a row added before any columns
    /// were set still has a cell for its text.
    /// </summary>
    private void EnsureDefaultColumnForRows()
    {
        if (Columns.Count == 0)
            ResizeColumns(1, _ => "");
    }

    /// <summary>
    /// Builds the new column list and resized copies of every row before changing any state. If
    /// copying fails, only the partial copies are disposed and the existing columns and rows are
    /// left as they were.
    /// </summary>
    private void ResizeColumns(long count, Func<int, string> newColumnHeader)
    {
        RequireSourceChange();
        // Bounding the count by Array.MaxLength keeps the checked int cast on the next allocation
        // from overflowing.
        if (count < 0 || count > Array.MaxLength)
            throw new ArgumentOutOfRangeException(nameof(count), "The column schema exceeds the runtime allocation range.");
        // An unchanged count returns before Changed and before the generation is cancelled.
        if (count == Columns.Count) return;

        List<WebListBoxColumn> columns = new(checked((int)count));
        for (var index = 0; index < count; index++)
            columns.Add(index < Columns.Count ? Columns[index] : new WebListBoxColumn { Header = newColumnHeader(index) });

        WebListBoxRows<WebListBoxRow> newRows = new();
        try
        {
            foreach (WebListBoxRow row in Rows.Enumerate())
                newRows.Add(ResizeRow(row, columns.Count));
        }
        catch
        {
            foreach (WebListBoxRow row in newRows.Enumerate()) row.Dispose();
            throw;
        }

        // When the schema shrinks, the tags of the dropped columns are released. Kept columns keep
        // their tags.
        for (var index = columns.Count; index < Columns.Count; index++)
            _release(Columns[index].Tag);
        Columns.Clear();
        Columns.AddRange(columns);
        long rowIndex = 0;
        // Each old row is disposed and replaced by its resized copy at the same index, so the row
        // order is preserved.
        foreach (WebListBoxRow row in newRows.Enumerate())
        {
            Rows[rowIndex].Dispose();
            Rows[rowIndex++] = row;
        }

        // The cache is cleared as well, because cached virtual rows still have the old column
        // count.
        CancelGeneration();
        // The sort indicator is dropped if its column no longer exists, and the frozen count is
        // cut down to the new column count.
        if (SortedColumn >= count) SortedColumn = -1;
        FrozenColumnCount = Math.Min(FrozenColumnCount, Columns.Count);
        Changed();
    }

    /// <summary>
    /// Keys come from the incremented counter in invariant culture, so the third row created gets
    /// "3". Cells beyond the column count are dropped: four cells with two columns keep only the
    /// first two.
    /// </summary>
    private WebListBoxRow NewRow(IReadOnlyList<string> cells)
    {
        string key = checked(++_nextKey).ToString(CultureInfo.InvariantCulture);
        return new WebListBoxRow(key, cells.Count <= Columns.Count
            ? cells : cells.Take(Columns.Count).ToArray(), Columns.Count, _retain, _release);
    }

    /// <summary>
    /// Copies key, text, tag, checked state, cell type and cell tag for the first min(columns,
    /// source.CellCount) cells, plus every paint value. Cells past that range are left as the
    /// constructor makes them. The copy is disposed if any setter throws.
    /// </summary>
    private WebListBoxRow ResizeRow(WebListBoxRow source, int columns)
    {
        int copied = Math.Min(columns, source.CellCount);
        WebListBoxRow resized = new(source.Key, Enumerable.Range(0, copied).Select(source.Text).ToArray(),
            columns, _retain, _release);
        try
        {
            resized.Tag = source.Tag;
            for (var column = 0; column < copied; column++)
            {
                resized.SetChecked(column, source.Checked(column));
                resized.SetType(column, source.Type(column));
                resized.SetCellTag(column, source.CellTag(column));
            }
            foreach (KeyValuePair<string, string> value in source.PaintValues)
                resized.SetPaintValue(value.Key, value.Value);
            return resized;
        }
        catch
        {
            resized.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Appends a stored row and returns the index that Rows.Add reports. The first row added moves
    /// TopVisibleRowIndex from -1 to 0.
    /// </summary>
    public long AddRow(IReadOnlyList<string> cells)
    {
        RequireStored();
        EnsureDefaultColumnForRows();
        WebListBoxRow row = NewRow(cells);
        try
        {
            long index = Rows.Add(row);
            if (TopVisibleRowIndex < 0) TopVisibleRowIndex = 0;
            Changed();
            return index;
        }
        catch
        {
            // Disposes the row built by NewRow when Rows.Add throws, so a failed add leaves
            // nothing behind.
            row.Dispose();
            throw;
        }
    }

    public void InsertRow(long index, IReadOnlyList<string> cells)
    {
        RequireStored();
        // An index equal to RowCount appends. Indexes outside 0..RowCount are ignored without an
        // error.
        if (index < 0 || index > RowCount) return;
        EnsureDefaultColumnForRows();
        // The shifted selection is computed from the pre-insert indexes, before the row is placed.
        WebListBoxSelection selection = Selection.AfterInsert(index, 1);
        WebListBoxRow row = NewRow(cells);
        try { Rows.Insert(index, row); }
        catch
        {
            row.Dispose();
            throw;
        }
        SetSelectionCore(selection);
        if (TopVisibleRowIndex < 0) TopVisibleRowIndex = 0;
        Changed();
    }

    /// <summary>
    /// After a removal the top row is clamped into range. For example, with 5 rows, top row 4 and
    /// row 4 removed, RowCount becomes 4 and the top row becomes 3.
    /// </summary>
    public void RemoveRow(long index)
    {
        RequireStored();
        if (index < 0 || index >= RowCount) return;
        Rows.RemoveAt(index).Dispose();
        SetSelectionCore(Selection.AfterRemove(index, 1));
        TopVisibleRowIndex = RowCount == 0 ? -1 : Math.Clamp(TopVisibleRowIndex, 0, RowCount - 1);
        Changed();
    }

    /// <summary>
    /// Disposes every stored row, then empties the selection and sets the top row to -1.
    /// </summary>
    public void ClearRows()
    {
        RequireStored();
        foreach (WebListBoxRow row in Rows.Enumerate()) row.Dispose();
        Rows.Clear();
        SetSelectionCore(WebListBoxSelection.Empty);
        TopVisibleRowIndex = -1;
        Changed();
    }

    /// <summary>
    /// Stored rows are always returned. A virtual row is returned only while it is cached, and a
    /// hit moves it to the recent end of _lru. An uncached virtual row throws instead of being
    /// fetched synchronously.
    /// </summary>
    public WebListBoxRow? ResidentRow(long index)
    {
        ThrowIfDisposed();
        if (index < 0 || index >= RowCount) return null;
        if (!IsVirtual) return Rows[index];
        if (_cache.TryGetValue(index, out (WebListBoxRow Row, LinkedListNode<long> Order) cached))
        {
            _lru.Remove(cached.Order);
            _lru.AddLast(cached.Order);
            return cached.Row;
        }
        throw new InvalidOperationException("The virtual row is not resident. Await ReadRowsAsync to read it.");
    }

    public WebListBoxColumn? Column(long index) =>
        index < 0 || index >= Columns.Count ? null : Columns[checked((int)index)];

    /// <summary>
    /// Widths are joined with commas in column order, the same format that SetColumnWidths reads.
    /// </summary>
    public string ColumnWidths => string.Join(",", Columns.Select(column => column.Width));

    /// <summary>
    /// "*" makes a column visible with a star width. Numbers may end in %, negative values are
    /// clamped to 0, and 0 hides the column. For example, "120, 25%, -5, x" gives "120", "25%", and
    /// a hidden "0", and leaves the fourth column unchanged. Extra fields are ignored, and Changed
    /// runs even when nothing matched.
    /// </summary>
    public void SetColumnWidths(string widths)
    {
        RequireOutsideProvider();
        string[] fields = widths.Split(',', StringSplitOptions.TrimEntries);
        for (int index = 0; index < Math.Min(fields.Length, Columns.Count); index++)
        {
            string field = fields[index];
            if (field == "*") { SetWidth(Columns[index], "*", true); continue; }
            bool percent = field.EndsWith('%');
            string value = percent ? field[..^1] : field;
            if (double.TryParse(value, CultureInfo.InvariantCulture, out double parsed) && double.IsFinite(parsed))
            {
                parsed = Math.Max(0, parsed);
                SetWidth(Columns[index], parsed.ToString("G", CultureInfo.InvariantCulture) + (percent ? "%" : ""), parsed > 0);
            }
        }
        Changed();
    }

    /// <summary>
    /// Hiding sets the width to "0". Showing restores the VisibleWidth that SetWidth saved when the
    /// column was hidden.
    /// </summary>
    public void SetColumnVisible(long index, bool visible)
    {
        RequireOutsideProvider();
        WebListBoxColumn? column = Column(index);
        if (column is null || column.Visible == visible) return;
        SetWidth(column, visible ? column.VisibleWidth : "0", visible);
        Changed();
    }

    /// <summary>
    /// Accepts 20 to 1,000,000 pixels, formatted with at most two decimals (150.456 becomes
    /// "150.46"). Missing or hidden columns throw, and an unchanged value skips Changed.
    /// </summary>
    public void SetColumnPixelWidth(long index, double width)
    {
        RequireOutsideProvider();
        if (!double.IsFinite(width) || width is < 20 or > 1_000_000)
            throw new ArgumentOutOfRangeException(nameof(width));
        WebListBoxColumn? column = Column(index);
        if (column is null || !column.Visible)
            throw new ArgumentOutOfRangeException(nameof(index));
        string value = width.ToString("0.##", CultureInfo.InvariantCulture);
        if (column.Width == value) return;
        SetWidth(column, value, true);
        Changed();
    }

    /// <summary>
    /// beforeColumn is an insertion point counted in the original indexes. Removing the source
    /// shifts later positions left by one, so the destination drops by one when the source lies
    /// before it. For example, with 4 columns, moving 0 before 3 gives destination 2 and the order
    /// [1,2,0,3].
    /// </summary>
    public void ReorderColumn(int sourceColumn, int beforeColumn)
    {
        RequireOutsideProvider();
        if (sourceColumn < 0 || sourceColumn >= Columns.Count ||
            beforeColumn < 0 || beforeColumn > Columns.Count)
            throw new ArgumentOutOfRangeException(nameof(sourceColumn));
        int destination = beforeColumn - (sourceColumn < beforeColumn ? 1 : 0);
        if (destination == sourceColumn) return;
        List<int> order = Enumerable.Range(0, Columns.Count).ToList();
        order.RemoveAt(sourceColumn);
        order.Insert(destination, sourceColumn);
        WebListBoxColumn[] columns = order.Select(index => Columns[index]).ToArray();
        // Stored rows and cached virtual rows receive the same permutation, so their cells stay
        // under the matching headers.
        foreach (WebListBoxRow row in Rows.Enumerate()) row.ReorderColumns(order);
        foreach ((WebListBoxRow Row, LinkedListNode<long> _) in _cache.Values) Row.ReorderColumns(order);
        Columns.Clear();
        Columns.AddRange(columns);
        // order maps each new position to an old index, so IndexOf(old) gives the new position. In
        // the example above, a sort on column 0 moves to column 2.
        if (SortedColumn >= 0) SortedColumn = order.IndexOf(SortedColumn);
        Changed();
    }

    /// <summary>
    /// The new tag is retained before the previous one is released. An equal tag or a missing
    /// column returns without touching either. Revision is not changed.
    /// </summary>
    public void SetColumnTag(long index, Value tag)
    {
        RequireOutsideProvider();
        WebListBoxColumn? column = Column(index);
        if (column is null || column.Tag.Equals(tag)) return;
        _retain(tag);
        Value previous = column.Tag;
        column.Tag = tag;
        _release(previous);
    }

    /// <summary>
    /// Runs an arbitrary change on the column, then calls Changed. A missing index is ignored.
    /// </summary>
    public void ChangeColumn(long index, Action<WebListBoxColumn> change)
    {
        RequireOutsideProvider();
        WebListBoxColumn? column = Column(index);
        if (column is null) return;
        change(column);
        Changed();
    }

    /// <summary>
    /// Uses the cell's own type when the row has one, and otherwise the column's type. A missing
    /// column gives Normal. For a virtual row that is not cached, ResidentRow throws.
    /// </summary>
    public WebListBoxCellType CellType(long row, long column)
    {
        WebListBoxColumn? columnValue = Column(column);
        return columnValue is null ? WebListBoxCellType.Normal :
            ResidentRow(row)?.Type(checked((int)column)) ?? columnValue.Type;
    }

    public void Refresh()
    {
        RequireOutsideProvider();
        Changed();
    }

    /// <summary>
    /// A visible column's current width is saved as VisibleWidth before it is overwritten, so
    /// hiding a column keeps its last visible width for restoring later.
    /// </summary>
    private static void SetWidth(WebListBoxColumn column, string width, bool visible)
    {
        if (column.Visible) column.VisibleWidth = column.Width;
        column.Width = width;
        column.Visible = visible;
        if (visible) column.VisibleWidth = width;
    }

    /// <summary>
    /// Works on stored rows only. The callback edits the live row, and an out-of-range index is
    /// ignored.
    /// </summary>
    public void EditRow(long index, Action<WebListBoxRow> edit)
    {
        RequireStored();
        WebListBoxRow? row = ResidentRow(index);
        if (row is null) return;
        edit(row);
        Changed();
    }

    /// <summary>
    /// The selection is validated against RowCount. In single-select mode a wider selection is
    /// reduced to its first row, and Changed runs only if the selection actually changed.
    /// </summary>
    public void SetSelection(WebListBoxSelection selection)
    {
        RequireOutsideProvider();
        selection.ValidateForCount(RowCount);
        if (!Multiple && selection.Count > 1) selection = WebListBoxSelection.Range(selection.First, selection.First);
        if (SetSelectionCore(selection)) Changed();
    }

    /// <summary>
    /// Turning multiple selection off keeps only the first selected row.
    /// </summary>
    public void SetMultiple(bool multiple)
    {
        RequireOutsideProvider();
        if (Multiple == multiple) return;
        Multiple = multiple;
        if (!multiple && Selection.Count > 1) SetSelectionCore(WebListBoxSelection.Range(Selection.First, Selection.First));
        Changed();
    }

    public void ScrollToRow(long index) => ScrollToRow(index, true);

    /// <summary>
    /// Virtual mode skips the Editable check, because the cell type may not be resident. The
    /// request is carried by Changed and lasts until the next Changed call or
    /// DiscardCellEditRequest.
    /// </summary>
    public void RequestCellEdit(long row, long column)
    {
        RequireOutsideProvider();
        if (row is < 0 || row >= RowCount || Column(column) is not { Visible: true } ||
            !IsVirtual && CellType(row, column) != WebListBoxCellType.Editable) return;
        Changed(new WebListBoxEditRequest(row, checked((int)column)));
    }

    public void DiscardCellEditRequest() => EditRequest = null;

    /// <summary>
    /// Only author requests bump ScrollRequestId, which separates programmatic scrolls from scroll
    /// positions reported back with authorRequest false.
    /// </summary>
    public void ScrollToRow(long index, bool authorRequest)
    {
        RequireOutsideProvider();
        if (index < 0 || index >= RowCount) return;
        TopVisibleRowIndex = index;
        if (authorRequest) ScrollRequestId = checked(++_nextScrollRequest);
        Changed();
    }

    private long _nextScrollRequest;

    public void Sort(int column, bool ascending)
    {
        RequireStored();
        if (column < 0 || column >= Columns.Count) return;
        // Row equality is semantic, so retain selected key strings rather than rows.
        HashSet<string> selectedKeys = new(StringComparer.Ordinal);
        for (long i = 0; i < RowCount; i++) if (Selection.Contains(i)) selectedKeys.Add(Rows[i].Key);

        // For a descending sort the comparer result is negated.
        Rows.Sort((left, right) => Compare(left.Text(column), right.Text(column)) * (ascending ? 1 : -1));
        WebListBoxSelection remapped = SelectionForKeys(selectedKeys);
        SortedColumn = column;
        SortAscending = ascending;
        SetSelectionCore(remapped);
        Changed();
    }

    /// <summary>
    /// Only the sort indicator is cleared. Rows stay in their sorted order.
    /// </summary>
    public void ClearSort()
    {
        RequireStored();
        SortedColumn = -1;
        SortAscending = true;
        Changed();
    }

    /// <summary>
    /// Returns the current indexes of the rows whose keys are in the set, in ascending order.
    /// </summary>
    private WebListBoxSelection SelectionForKeys(HashSet<string> keys)
    {
        return WebListBoxSelection.FromOrderedIndexes(Indices());

        IEnumerable<long> Indices()
        {
            for (long index = 0; index < RowCount; index++)
                if (keys.Contains(Rows[index].Key)) yield return index;
        }
    }

    /// <summary>
    /// Moved rows are placed as one block before beforeRow, keeping their relative order. For
    /// example, with rows A to E and {1,3} moved before 4, kept is A,C,E and destination becomes
    /// 4-2=2, giving A,C,B,D,E. Selection follows the rows by key.
    /// </summary>
    public void Reorder(WebListBoxSelection moved, long beforeRow)
    {
        RequireStored();
        moved.ValidateForCount(RowCount);
        if (beforeRow is < 0 || beforeRow > RowCount) throw new ArgumentOutOfRangeException(nameof(beforeRow));
        // An empty move, or a drop onto one of the moved rows, changes nothing.
        if (moved.Count == 0 || moved.Contains(beforeRow)) return;

        HashSet<string> selectedKeys = new(StringComparer.Ordinal);
        WebListBoxRows<WebListBoxRow> kept = new();
        WebListBoxRows<WebListBoxRow> movedRows = new();
        long destination = beforeRow;
        for (long index = 0; index < RowCount; index++)
        {
            if (Selection.Contains(index)) selectedKeys.Add(Rows[index].Key);
            if (moved.Contains(index))
            {
                movedRows.Add(Rows[index]);
                if (index < beforeRow) destination--;
            }
            else kept.Add(Rows[index]);
        }
        long writeIndex = 0;
        for (long index = 0; index < destination; index++) Rows[writeIndex++] = kept[index];
        foreach (WebListBoxRow row in movedRows.Enumerate()) Rows[writeIndex++] = row;
        for (long index = destination; index < kept.Count; index++) Rows[writeIndex++] = kept[index];
        SetSelectionCore(SelectionForKeys(selectedKeys));
        // A manual reorder no longer matches any sort, so the indicator is cleared.
        SortedColumn = -1;
        Changed();
        DataChanged?.Invoke(new WebListBoxDataChange(WebListBoxDataChangeKind.Reorder, BeforeRow: beforeRow,
            RowSelection: moved), Selection);
    }

    /// <summary>
    /// Requires a RowsRequested handler and no stored rows. It resets the selection, sort, top row,
    /// cache and parked notifications, and cancels in-flight work.
    /// </summary>
    public void UseVirtualRows(long count)
    {
        RequireSourceChange();
        _pendingNotifications.Clear();
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        if (RequestRows is null) throw new InvalidOperationException("UseVirtualRows requires exactly one RowsRequested handler.");
        if (!IsVirtual && Rows.Count != 0) throw new InvalidOperationException("Remove stored rows explicitly before using virtual rows.");
        CancelGeneration();
        IsVirtual = true;
        _virtualCount = count;
        SetSelectionCore(WebListBoxSelection.Empty);
        TopVisibleRowIndex = count == 0 ? -1 : 0;
        SortedColumn = -1;
        SortAscending = true;
        Changed();
    }

    /// <summary>
    /// Disposes any stored rows and returns to stored mode with the same resets that UseVirtualRows
    /// applies.
    /// </summary>
    public void UseStoredRows()
    {
        RequireSourceChange();
        _pendingNotifications.Clear();
        CancelGeneration();
        foreach (WebListBoxRow row in Rows.Enumerate()) row.Dispose();
        Rows.Clear();
        IsVirtual = false;
        _virtualCount = 0;
        SetSelectionCore(WebListBoxSelection.Empty);
        TopVisibleRowIndex = -1;
        SortedColumn = -1;
        SortAscending = true;
        Changed();
    }

    /// <summary>
    /// Allowed only in virtual mode. It replaces the count and drops the whole cache through
    /// UseVirtualRows.
    /// </summary>
    public void ReloadRows(long count)
    {
        RequireVirtual();
        UseVirtualRows(count);
    }

    /// <summary>
    /// Comparing count with RowCount - first avoids overflowing first + count. In-flight work is
    /// cancelled, but only cached rows inside the range are dropped.
    /// </summary>
    public void InvalidateRows(long first, long count)
    {
        RequireVirtual();
        if (first < 0 || count < 0 || first > RowCount || count > RowCount - first)
            throw new ArgumentOutOfRangeException(nameof(count));
        if (count == 0) return;
        CancelGeneration(clearCache: false);
        foreach (long index in _cache.Keys.Where(index => index >= first && index - first < count).ToArray())
            RemoveCached(index);
        Changed();
    }

    public void ValidateReadOperation(long first, long count)
    {
        RequireOutsideProvider();
        WebListBoxRowsRequest.ValidateRead(first, count, RowCount);
    }

    /// <summary>
    /// Runs the same up-front checks as ApplyDataChange without queueing anything.
    /// </summary>
    public void ValidateChangeOperation(WebListBoxDataChange change)
    {
        RequireVirtual();
        change.Validate(RowCount, Columns.Count);
        RequireNotificationCapacity(change);
    }

    /// <summary>
    /// At most 32 operations may wait. The token is captured at call time, so a later generation
    /// change makes this read fail with cancellation. The next read starts in a finally block, even
    /// if complete throws.
    /// </summary>
    public void ReadRows(long first, long count,
        Action<IReadOnlyList<WebListBoxRow>?, Exception?> complete)
    {
        RequireOutsideProvider();
        WebListBoxRowsRequest.ValidateRead(first, count, RowCount);
        if (_reads.Count >= 32) throw new InvalidOperationException(
            "The ListBox read queue is full. Await earlier reads before requesting more.");
        CancellationToken token = _generation.Token;
        _reads.Enqueue(() => ReadCore(first, checked((int)count), token, (rows, error) =>
        {
            _readActive = false;
            try { complete(rows, error); }
            finally { StartNextRead(); }
        }));
        StartNextRead();
    }

    /// <summary>
    /// Walks from first, cloning each stored or cached row. When it hits an uncached virtual row,
    /// it fetches the remaining range and resumes at the same cursor once the fetch completes.
    /// </summary>
    private void ReadCore(long first, int count, CancellationToken token,
        Action<IReadOnlyList<WebListBoxRow>?, Exception?> complete)
    {
        List<WebListBoxRow> snapshots = [];
        // Running byte total of the snapshots, checked against a 2 MiB limit before each one is
        // added.
        var bytes = 2;
        long cursor = first;
        var remaining = count;
        var finished = false;
        // Guarded by finished, so complete runs once. Snapshots gathered so far are disposed
        // before the error is reported.
        void Fail(Exception error)
        {
            if (finished) return;
            finished = true;
            foreach (WebListBoxRow row in snapshots) row.Dispose();
            complete(null, error);
        }

        void Continue()
        {
            try
            {
                // The token is checked again on each resume, so a generation change during a fetch
                // stops the read.
                token.ThrowIfCancellationRequested();
                while (remaining > 0)
                {
                    WebListBoxRow? row = null;
                    if (!IsVirtual) row = Rows[cursor];
                    else if (_cache.TryGetValue(cursor, out var cached))
                    {
                        row = cached.Row; _lru.Remove(cached.Order); _lru.AddLast(cached.Order);
                    }
                    if (row is null)
                    {
                        // Fetch may complete synchronously or later. Continue then finds the newly
                        // cached rows at the same cursor.
                        Fetch(cursor, remaining, token, (loaded, error) =>
                        {
                            if (error is not null) { Fail(error); return; }
                            Continue();
                        });
                        return;
                    }
                    WebListBoxRow snapshot = row.Clone(Columns);
                    // The limit is written as a subtraction so that adding the new size cannot
                    // overflow.
                    if (snapshot.EncodedBytes > 2 * 1024 * 1024 - bytes)
                    {
                        snapshot.Dispose();
                        throw new ArgumentOutOfRangeException(nameof(count), "The read exceeds 2 MiB. Request a smaller row range.");
                    }
                    snapshots.Add(snapshot);
                    bytes += snapshot.EncodedBytes;
                    cursor++;
                    remaining--;
                }
            }
            catch (Exception error)
            {
                if (finished) throw; // A snapshot/listener fault must not run callbacks twice.
                Fail(error);
                return;
            }
            finished = true;
            complete(snapshots, null);
        }
        Continue();
    }

    /// <summary>
    /// Marks the list as loading, asks the provider for the range, caches the returned batch and
    /// reports it. A batch-budget failure retries with half the count (100, then 50, then 25 and so
    /// on), and at one row the failure is reported like any other.
    /// </summary>
    private void Fetch(long first, int count, CancellationToken token,
        Action<IReadOnlyList<WebListBoxRow>?, Exception?> complete)
    {
        IsLoading = true;
        LoadError = "";
        _changed();
        WebListBoxRowsRequest request = new(first, count, RowCount, Columns.Count, SortedColumn,
            SortAscending, token, _retain, _release);
        bool completionCalled = false;
        // Set only for the synchronous part of the provider call. The completion and the finally
        // block both clear it.
        _insideProvider = true;
        try
        {
            RequestRows!(request, error =>
            {
                // Extra completions from the provider are ignored.
                if (completionCalled) return;
                completionCalled = true;
                _insideProvider = false;
                IReadOnlyList<WebListBoxRow>? loaded = null;
                try
                {
                    token.ThrowIfCancellationRequested();
                    if (error is not null) throw error;
                    loaded = request.Complete();
                    // Rejects a batch whose key is already cached at another index, which would
                    // break the one-key-to-one-index mapping in _keys.
                    foreach ((WebListBoxRow row, var offset) in loaded.Select((row, offset) => (row, offset)))
                        if (_keys.TryGetValue(row.Key, out long existing) && existing != first + offset)
                            throw new InvalidOperationException("The provider returned a key already used by another cached row.");
                    CacheBatch(first, loaded);
                    IsLoading = false;
                }
                catch (WebListBoxBatchBudgetException) when (count > 1)
                {
                    request.Dispose();
                    Fetch(first, Math.Max(1, count / 2), token, complete);
                    return;
                }
                catch (Exception failure)
                {
                    if (loaded is not null) foreach (WebListBoxRow row in loaded) row.Dispose();
                    request.Dispose();
                    IsLoading = false;
                    // Cancellation is not shown as a load error. Provider exceptions expose their
                    // message, and any other failure gets a generic text.
                    if (failure is not OperationCanceledException)
                    {
                        LoadError = failure is WebListBoxProviderException
                            ? failure.Message : "Unable to load the requested rows.";
                        DataLoadFailed?.Invoke(LoadError);
                        _changed();
                    }
                    complete(null, failure);
                    return;
                }
                request.Dispose();
                _changed();
                RowsLoaded?.Invoke(first, loaded.Count);
                // Parked insert notifications whose index falls in the loaded range are sent now.
                DeliverPendingNotifications(first, loaded.Count);
                complete(loaded, null);
            });
        }
        catch (Exception thrown) when (!completionCalled)
        {
            // The provider threw before calling its completion, so the request is cleaned up here
            // and the read fails.
            request.Dispose(); IsLoading = false; complete(null, thrown);
        }
        finally { _insideProvider = false; }
    }

    /// <summary>
    /// Evicts least recently used rows until the cache holds fewer than 2048 rows and has room for
    /// the new row under 16 MiB. The byte test is written as a subtraction to avoid overflow.
    /// </summary>
    private void CacheBatch(long first, IReadOnlyList<WebListBoxRow> loaded)
    {
        LinkedListNode<long>[] nodes = new LinkedListNode<long>[loaded.Count];
        for (var offset = 0; offset < loaded.Count; offset++) nodes[offset] = new(first + offset);
        _cache.EnsureCapacity(_cache.Count + loaded.Count);
        _keys.EnsureCapacity(_keys.Count + loaded.Count);
        for (var offset = 0; offset < loaded.Count; offset++)
        {
            long index = first + offset;
            WebListBoxRow row = loaded[offset];
            // Remove a replaced provider response.
            RemoveCached(index);
            while (_cache.Count >= 2048 || _cacheBytes > 16 * 1024 * 1024 - row.EncodedBytes)
                RemoveCached(_lru.First!.Value);
            _lru.AddLast(nodes[offset]);
            _cache.Add(index, (row, nodes[offset]));
            _keys.Add(row.Key, index);
            _cacheBytes += row.EncodedBytes;
        }
    }

    /// <summary>
    /// Does nothing for an index that is not cached. Otherwise it keeps _keys, _lru and the byte
    /// total in step and disposes the row.
    /// </summary>
    private void RemoveCached(long index)
    {
        if (!_cache.Remove(index, out (WebListBoxRow Row, LinkedListNode<long> Order) removed)) return;
        _keys.Remove(removed.Row.Key);
        _lru.Remove(removed.Order);
        _cacheBytes -= removed.Row.EncodedBytes;
        removed.Row.Dispose();
    }

    /// <summary>
    /// Cancels tokens captured by queued or running work. With clearCache false, cached rows
    /// survive, which InvalidateRows uses.
    /// </summary>
    private void CancelGeneration(bool clearCache = true)
    {
        _generation.Cancel();
        _generation.Dispose();
        _generation = new CancellationTokenSource();
        if (clearCache)
        {
            foreach ((WebListBoxRow Row, LinkedListNode<long> _) in _cache.Values) Row.Dispose();
            _cache.Clear(); _keys.Clear(); _lru.Clear(); _cacheBytes = 0;
        }
        IsLoading = false;
        LoadError = "";
    }

    private void StartNextRead()
    {
        // Runs the head of the queue only when nothing else is running. Completions clear
        // _readActive before calling this.
        if (_readActive || _reads.Count == 0) return;
        _readActive = true;
        _reads.Dequeue()();
    }

    /// <summary>
    /// Returns whether the selection changed. It raises only the selection callback, so callers
    /// decide whether to call Changed.
    /// </summary>
    private bool SetSelectionCore(WebListBoxSelection selection)
    {
        if (Selection.Equals(selection)) return false;
        Selection = selection;
        _selectionChanged();
        return true;
    }

    /// <summary>
    /// Schema and source replacement need both no running provider and no pending virtual mutation.
    /// </summary>
    private void RequireSourceChange()
    {
        RequireOutsideProvider();
        if (_mutationActive) throw new InvalidOperationException("The dataset or schema cannot be replaced during a provider mutation.");
    }

    private void RequireStored()
    {
        RequireOutsideProvider();
        if (IsVirtual) throw new InvalidOperationException("Virtual rows are externally owned. Await ApplyDataChangeAsync to change them.");
    }

    private void RequireVirtual()
    {
        RequireOutsideProvider();
        if (!IsVirtual) throw new InvalidOperationException("This operation requires virtual rows.");
    }

    /// <summary>
    /// Every guard starts here. IsExecutingProvider, when set, overrides the internal flag.
    /// </summary>
    private void RequireOutsideProvider()
    {
        ThrowIfDisposed();
        if (IsExecutingProvider?.Invoke() ?? _insideProvider)
            throw new InvalidOperationException("A provider cannot read, reload or mutate its own ListBox. Use its request object.");
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Each call replaces the edit request, so any pending request is cleared unless one is passed
    /// in.
    /// </summary>
    private void Changed(WebListBoxEditRequest? editRequest = null)
    {
        EditRequest = editRequest;
        Revision = checked(Revision + 1);
        _changed();
    }

    /// <summary>
    /// Tries integer, then invariant double, then invariant date comparison, each only when both
    /// values parse. Otherwise it falls back to case-insensitive ordinal text. For example, "9"
    /// sorts before "10" numerically, while "1.5" against "abc" compares as text.
    /// </summary>
    private static int Compare(string left, string right)
    {
        if (long.TryParse(left, out long leftInt) && long.TryParse(right, out long rightInt)) return leftInt.CompareTo(rightInt);
        if (double.TryParse(left, CultureInfo.InvariantCulture, out double leftNum) &&
            double.TryParse(right, CultureInfo.InvariantCulture, out double rightNum))
            return leftNum.CompareTo(rightNum);
        if (DateTime.TryParse(left, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime leftDate) &&
            DateTime.TryParse(right, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime rightDate))
            return leftDate.CompareTo(rightDate);
        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Repeated calls do nothing. Column tags are released and stored rows disposed. StartNextRead
    /// then runs a queued operation if none is active, and its captured token is now cancelled.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CancelGeneration();
        _generation.Dispose();
        foreach (WebListBoxRow row in Rows.Enumerate()) row.Dispose();
        Rows.Clear();
        foreach (var column in Columns) _release(column.Tag);
        Columns.Clear();
        StartNextRead();
    }

#region Virtual edits, display geometry, layout and paint queries
    /// <summary>
    /// Increments for each PrepareGeometry call, so only the most recent preparation can be
    /// acknowledged.
    /// </summary>
    private long _nextGeometryRevision;
    private WebListBoxGeometry? _pendingGeometry;
    private WebListBoxGeometry? _acknowledgedGeometry;

    public Action<WebListBoxDataChangeRequest, Action<Exception?>>? RequestDataChange { get; set; }
    public Action<WebListBoxDataChange, WebListBoxSelection>? DataChanged { get; set; }
    public int HeaderHeight { get; private set; }
    /// <summary>
    /// A header height of 0 or less falls back to the row height.
    /// </summary>
    public int EffectiveHeaderHeight { get => HeaderHeight <= 0 ? RowHeight : HeaderHeight; }
    public int FrozenColumnCount { get; private set; }
    public long ScrollX { get; private set; }
    /// <summary>
    /// Multiplies only when the product fits in a long and otherwise saturates. For example, top
    /// row 10 with height 24 gives 240.
    /// </summary>
    public long ScrollY => TopVisibleRowIndex <= 0 ? 0 :
        TopVisibleRowIndex <= long.MaxValue / RowHeight ? TopVisibleRowIndex * RowHeight : long.MaxValue;
    /// <summary>
    /// Both sizes are 0 until a geometry has been acknowledged.
    /// </summary>
    public long Width => _acknowledgedGeometry is null ? 0 :
        (long)Math.Round(_acknowledgedGeometry.Viewport.ControlWidth);
    public long Height => _acknowledgedGeometry is null ? 0 :
        (long)Math.Round(_acknowledgedGeometry.Viewport.ControlHeight);
    public bool FocusVisible => _acknowledgedGeometry?.FocusVisible == true;

    /// <summary>
    /// The change is validated at submit time and again when dequeued, because earlier queued
    /// mutations may have changed RowCount or the parked notifications.
    /// </summary>
    public void ApplyDataChange(WebListBoxDataChange change, Action<bool, Exception?> complete)
    {
        RequireVirtual();
        change.Validate(RowCount, Columns.Count);
        RequireNotificationCapacity(change);
        if (RequestDataChange is null) throw new InvalidOperationException(
            "Virtual edits, sorting and reordering require exactly one DataChangeRequested handler.");
        if (_reads.Count >= 32) throw new InvalidOperationException(
            "The ListBox operation queue is full. Await earlier operations first.");
        CancellationToken token = _generation.Token;
        _reads.Enqueue(() =>
        {
            // A generation change before this item ran completes it as cancelled without calling
            // the provider.
            if (token.IsCancellationRequested)
            {
                _readActive = false;
                try { complete(false, new OperationCanceledException(token)); }
                finally { StartNextRead(); }
                return;
            }
            try { change.Validate(RowCount, Columns.Count); RequireNotificationCapacity(change); }
            catch (Exception error) { _readActive = false; try { complete(false, error); } finally { StartNextRead(); } return; }
            Mutate(change, (accepted, error) =>
            {
                _readActive = false;
                try { complete(accepted, error); }
                finally { StartNextRead(); }
            });
        });
        StartNextRead();
    }

    /// <summary>
    /// Keeping RowHeight at 1 or more keeps the divisions in SetScrollY and ScrollY from dividing
    /// by zero.
    /// </summary>
    public void SetRowHeight(long height) { RequireOutsideProvider(); RowHeight = (int)Math.Clamp(height, 1, int.MaxValue); Changed(); }
    public void SetHeaderHeight(long height) { RequireOutsideProvider(); HeaderHeight = (int)Math.Clamp(height, 0, int.MaxValue); Changed(); }
    public void SetFrozenColumnCount(long count) { RequireOutsideProvider(); FrozenColumnCount = (int)Math.Clamp(count, 0, Columns.Count); Changed(); }
    public void SetScrollX(long offset) { RequireOutsideProvider(); ScrollX = Math.Max(0, offset); Changed(); }
    /// <summary>
    /// Converts a pixel offset to a row and scrolls as an author request. For example, 250 / 24
    /// gives row 10, clamped to the last row.
    /// </summary>
    public void SetScrollY(long offset) {
        RequireOutsideProvider();
        if (RowCount == 0) return;
        ScrollToRow(Math.Clamp(Math.Max(0, offset) / RowHeight, 0, RowCount - 1));
    }

    /// <summary>
    /// Hands the change to the provider. An accepted result replaces the count and selection,
    /// updates the sort for Sort changes, and reports DataChanged. A rejection stores its reason in
    /// EditError. The queue slot is released only through Finish.
    /// </summary>
    private void Mutate(WebListBoxDataChange change, Action<bool, Exception?> complete)
    {
        _mutationActive = true; EditError = "";
        WebListBoxDataChangeRequest request = new(change, Selection, RowCount, _generation.Token);
        var delivered = false;
        var finished = false;
        // Finish runs once. It clears the mutation flag and seals the request before reporting.
        void Finish(bool accepted, Exception? error)
        {
            if (finished) return;
            finished = true;
            _mutationActive = false;
            request.Seal();
            complete(accepted, error);
        }
        // Later provider completions are ignored.
        void Delivered(Exception? error)
        {
            if (delivered) return;
            delivered = true;
            _insideProvider = false;
            try
            {
                if (error is not null) throw error;
                request.Complete();
                if (!request.Accepted)
                {
                    EditError = request.Rejection;
                    _changed();
                    Finish(false, null);
                    return;
                }
                _virtualCount = request.ResultRowCount;
                SetSelectionCore(request.ResultSelection);
                // Accepted changes may move indexes, so in-flight work is cancelled and the whole
                // cache is dropped.
                CancelGeneration();
                if (change.Kind == WebListBoxDataChangeKind.Sort)
                {
                    SortedColumn = change.Column;
                    SortAscending = change.Ascending;
                }
                TopVisibleRowIndex = RowCount == 0 ? -1 : Math.Clamp(TopVisibleRowIndex, 0, RowCount - 1);
                Changed();
            }
            catch (Exception failure) { Finish(false, failure); return; }
            // An inserted row is read back before DataChanged is raised. If that read
            // fails, the notification is parked and then sent by DeliverPendingNotifications once
            // a later fetch loads that index.
            if (change.Kind is WebListBoxDataChangeKind.Insert)
            {
                // The read-back rows are disposed at once. Only whether the read succeeded decides
                // between raising DataChanged and parking the notification.
                ReadCore(change.Index, 1, _generation.Token, (rows, readError) =>
                {
                    if (rows is not null) foreach (WebListBoxRow row in rows) row.Dispose();
                    if (readError is null) DataChanged?.Invoke(change, request.Selection);
                    else _pendingNotifications.Add((change, request.Selection));
                    Finish(true, null);
                });
                return;
            }
            DataChanged?.Invoke(change, request.Selection);
            Finish(true, null);
        }
        // The flag covers only the synchronous provider call. Delivered and the finally block both
        // clear it.
        _insideProvider = true;
        try { RequestDataChange!(request, Delivered); }
        catch (Exception error) when (!delivered) { Finish(false, error); }
        finally { _insideProvider = false; }
    }

    /// <summary>
    /// Allows at most 32 parked notifications and blocks structural changes while any are parked.
    /// </summary>
    private void RequireNotificationCapacity(WebListBoxDataChange change)
    {
        if (_pendingNotifications.Count >= 32 ||
            change.IsStructural && _pendingNotifications.Count > 0)
            throw new InvalidOperationException("Refresh the saved cells before submitting further dataset changes.");
    }

    /// <summary>
    /// Iterates over a copy, because matched entries are removed while looping.
    /// </summary>
    private void DeliverPendingNotifications(long first, long count)
    {
        foreach ((WebListBoxDataChange change, WebListBoxSelection modelSelection) in
            _pendingNotifications.Where(item => item.Change.Index >= first &&
                item.Change.Index - first < count).ToArray())
        {
            _pendingNotifications.Remove((change, modelSelection));
            DataChanged?.Invoke(change, modelSelection);
        }
    }

    /// <summary>
    /// Validates the window reported by the client. The top row may be 0 on an empty list, and the
    /// offset must lie inside one row.
    /// </summary>
    public Telsaren.StdLib.Web.Protocol.WebListBoxViewport PrepareGeometry(
        Telsaren.StdLib.Web.Protocol.WebListBoxViewport layout,
        WebListBoxWindowRequest request, bool hasHeaders)
    {
        if (request.TopVisibleRow is < 0 || request.TopVisibleRow >= Math.Max(1, RowCount) ||
            !double.IsFinite(request.TopVisibleRowOffset) || request.TopVisibleRowOffset < 0 ||
            request.TopVisibleRowOffset >= RowHeight || request.ViewportHeight <= 0 ||
            request.ControlWidth <= 0 || request.ControlHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(request), "Invalid ListBox acknowledged geometry.");
        long revision = checked(++_nextGeometryRevision);
        var effective = layout with
        {
            GeometryRevision = revision.ToString(CultureInfo.InvariantCulture),
            Height = request.ViewportHeight,
            ControlWidth = request.ControlWidth,
            ControlHeight = request.ControlHeight,
            Left = request.ViewportLeft,
            Top = request.ViewportTop
        };
        // Records Revision, RowCount and the row metrics at prepare time, so hit tests use the
        // values that were in force then.
        _pendingGeometry = new WebListBoxGeometry(revision, Revision, RowCount,
            request.TopVisibleRow, request.TopVisibleRowOffset, RowHeight,
            EffectiveHeaderHeight, FrozenColumnCount, hasHeaders, request.FocusVisible, effective);
        return effective;
    }

    /// <summary>
    /// Only the most recently prepared revision can be acknowledged. Any other revision throws as
    /// stale.
    /// </summary>
    public void AcknowledgeGeometry(long geometryRevision)
    {
        RequireOutsideProvider();
        if (_pendingGeometry is null || _pendingGeometry.GeometryRevision != geometryRevision)
            throw new InvalidOperationException("The ListBox geometry acknowledgement is stale.");
        _acknowledgedGeometry = _pendingGeometry;
        _pendingGeometry = null;
    }

    public bool HasAcknowledgedGeometry(long geometryRevision) =>
        _acknowledgedGeometry?.GeometryRevision == geometryRevision;
    /// <summary>
    /// Before any acknowledgment these return -1, null or infinity.
    /// </summary>
    public long RowAtPoint(double x, double y) => _acknowledgedGeometry?.RowAtPoint(x, y) ?? -1;
    public WebListBoxCellHit? CellAtPoint(double x, double y) => _acknowledgedGeometry?.CellAtPoint(x, y);
    public int HeaderAtPoint(double x, double y) => _acknowledgedGeometry?.HeaderAtPoint(x, y) ?? -1;
    public double ColumnResizeMaximumWidth(int column) =>
        _acknowledgedGeometry?.ColumnResizeMaximumWidth(column) ?? double.PositiveInfinity;
#endregion
}
