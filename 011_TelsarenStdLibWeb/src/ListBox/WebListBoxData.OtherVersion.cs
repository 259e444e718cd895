/*
 * Keeps the data behind a web list box: the column schema, the rows, selection, sort state, scroll
 * position and browser geometry. Rows live in one of two modes. In stored mode they are held in
 * Rows. In virtual mode a RequestRows provider supplies them, and they are kept in a cache bounded
 * to 2048 rows and 16 MiB that evicts the least-recently-used row first. Public mutators first
 * pass guards that reject calls while a provider callback is running, then increment Revision and
 * invoke the changed callback. Reads and virtual data changes share one queue of at most 32
 * actions, and only one action runs at a time. A cancellation token generation, replaced on every
 * dataset or schema change, makes in-flight work stale. Geometry is two-phase: a prepared snapshot
 * is used for hit testing only after the browser acknowledges its revision.
 */
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;
using System.Globalization;

namespace Telsaren.StdLib.Web.ListBox;

/// <summary>
/// retain and release are called around every Value this instance stores, such as column tags.
/// changed fires on any visible change. selectionChanged fires only when Selection actually
/// changes.
/// </summary>
internal sealed class WebListBoxData(Action<Value> retain, Action<Value> release,
	Action changed, Action selectionChanged) : IDisposable
{
	/// <summary>
	/// Returns null instead of throwing for an out-of-range index, so callers that pattern-match on
	/// the result silently ignore bad indexes. The int cast only runs after the bounds check.
	/// </summary>
	public WebListBoxColumn? Column(long index)
		=> index < 0 || index >= Columns.Count ? null : Columns[(int)index];

	/// <summary>
	/// Joins the current widths, for example "120,*,30%". A hidden column contributes its "0".
	/// </summary>
	public string ColumnWidths
		=> string.Join(",", Columns.Select(column => column.Width));

	/// <summary>
	/// Applies the entries by position. Entries beyond the column count are ignored, and columns
	/// with no entry keep their width. An unparseable entry is skipped. Changed fires even when
	/// nothing was applied.
	/// </summary>
	public void SetColumnWidths(string widths)
	{
		RequireOutsideProvider();
		var source = widths.Split(',', StringSplitOptions.TrimEntries);
		for (var i = 0; i < Math.Min(source.Length, Columns.Count); i++)
		{
			var text = source[i];
			// "*" makes the column flexible and visible.
			if (text == "*") SetWidth(Columns[i], "*", true);
			else
			{
				// A trailing % is stripped before parsing and appended again afterwards. For
				// example, " -5 " becomes "0" and hides the column, while "030%" becomes "30%".
				var percent = text.EndsWith('%');
				// NaN and infinities are rejected by the IsFinite check.
				if (double.TryParse(percent ? text[..^1] : text,
					CultureInfo.InvariantCulture, out var value)
					&& double.IsFinite(value))
				{
					value = Math.Max(0, value);
					// "G" formatting normalises the text. A value of exactly 0 hides the column,
					// while any positive value shows it.
					SetWidth(Columns[i], value.ToString("G", CultureInfo.InvariantCulture) + (percent ? "%" : ""),
						value > 0);
				}
			}
		}
		Changed();
	}

	/// <summary>
	/// Hiding stores "0" as the width. Showing restores the VisibleWidth saved by SetWidth. Nothing
	/// changes, and Revision stays the same, when the column is already in the requested state.
	/// </summary>
	public void SetColumnVisible(long index, bool visible)
	{
		RequireOutsideProvider();
		if (Column(index) is not { } column || column.Visible == visible) return;
		SetWidth(column, visible ? column.VisibleWidth : "0", visible);
		Changed();
	}

	public void SetColumnPixelWidth(long index, double width)
	{
		RequireOutsideProvider();
		// Accepts only finite widths from 20 to 1,000,000 pixels. A hidden column or a bad index
		// throws, because the pattern requires Visible to be true.
		if (!double.IsFinite(width) || width < 20 || width > 1_000_000)
			throw new ArgumentOutOfRangeException(nameof(width));
		if (Column(index) is not { Visible: true } column)
			throw new ArgumentOutOfRangeException(nameof(index));
		// Rounds to at most two decimals, so 123.456 becomes "123.46". Identical text returns
		// without bumping Revision.
		var text = width.ToString("0.##", CultureInfo.InvariantCulture);
		if (column.Width == text) return;
		SetWidth(column, text, true);
		Changed();
	}

	/// <summary>
	/// beforeColumn is an insertion point in the old order and may equal Count. Moving right
	/// subtracts one because the removal shifts later columns left. With four columns, source 0
	/// before 3 gives target 2 and order [1,2,0,3], where order[newPosition] is the old index.
	/// </summary>
	public void ReorderColumn(int sourceColumn, int beforeColumn)
	{
		RequireOutsideProvider();
		if (sourceColumn < 0 || sourceColumn >= Columns.Count ||
			beforeColumn < 0 || beforeColumn > Columns.Count)
			throw new ArgumentOutOfRangeException(nameof(sourceColumn));
		var target = beforeColumn - (sourceColumn < beforeColumn ? 1 : 0);
		// For example, source 0 before 1 gives target 0, so the call does nothing.
		if (target == sourceColumn) return;
		var order = Enumerable.Range(0, Columns.Count).ToList();
		order.RemoveAt(sourceColumn);
		order.Insert(target, sourceColumn);
		var columns = order.Select(index => Columns[index]).ToArray();
		// Stored rows and cached virtual rows are permuted with the same map, so their cells stay
		// aligned with the column objects.
		foreach (var row in Rows.Enumerate())
			row.ReorderColumns(order);
		foreach (var entry in _cache.Values)
			entry.Row.ReorderColumns(order);
		Columns.Clear();
		Columns.AddRange(columns);
		// IndexOf finds the new position of the old sorted column, so the sort indicator follows
		// its column.
		if (SortedColumn >= 0) SortedColumn = order.IndexOf(SortedColumn);
		Changed();
	}

	public void SetColumnTag(long index, Value tag)
	{
		RequireOutsideProvider();
		// An equal tag is ignored. The new tag is retained before the old one is released.
		if (Column(index) is not { } column || column.Tag.Equals(tag)) return;
		retain(tag);
		var old = column.Tag;
		column.Tag = tag;
		release(old);
	}

	/// <summary>
	/// Runs an arbitrary mutation on the column and then bumps Revision. An unknown index is
	/// ignored without calling change.
	/// </summary>
	public void ChangeColumn(long index, Action<WebListBoxColumn> change)
	{
		RequireOutsideProvider();
		if (Column(index) is not { } column) return;
		change(column);
		Changed();
	}

	/// <summary>
	/// A per-row cell type overrides the column default. An out-of-range row falls back to the
	/// column default. A virtual row that is not cached throws through ResidentRow.
	/// </summary>
	public WebListBoxCellType CellType(long row, long column)
	{
		if (Column(column) is not { } defaultColumn) return WebListBoxCellType.Normal;
		return ResidentRow(row)?.Type((int)column) ?? defaultColumn.Type;
	}

	public void Refresh()
	{
		RequireOutsideProvider();
		Changed();
	}

	/// <summary>
	/// While the column is visible, its current width is saved into VisibleWidth before being
	/// overwritten, so a later show can restore it. For example, with Width "80" visible, hiding
	/// sets VisibleWidth "80" and Width "0", and showing again restores "80".
	/// </summary>
	private static void SetWidth(WebListBoxColumn column, string width,
		bool visible)
	{
		if (column.Visible) column.VisibleWidth = column.Width;
		column.Width = width;
		column.Visible = visible;
		if (visible) column.VisibleWidth = width;
	}

	/// <summary>
	/// Maps a virtual row index to its cached row and to that row's node in _lru.
	/// </summary>
	private readonly Dictionary<long, (WebListBoxRow Row, LinkedListNode<long> Node)> _cache = [];
	/// <summary>
	/// Maps a cached row's key to its index, so a provider returning a key already cached at
	/// another index can be rejected.
	/// </summary>
	private readonly Dictionary<string, long> _keys = new(StringComparer.Ordinal);
	/// <summary>
	/// Holds the least-recently-used index at the front. Each access moves the node to the end.
	/// </summary>
	private readonly LinkedList<long> _lru = [];
	/// <summary>
	/// Holds queued reads and data changes together. Callers refuse to enqueue once 32 are waiting.
	/// </summary>
	private readonly Queue<Action> _reads = new();
	/// <summary>
	/// Holds DataChanged notifications whose follow-up read failed. Each is delivered once a later
	/// fetch covers its index.
	/// </summary>
	private readonly List<(WebListBoxDataChange Change, WebListBoxSelection Selection)> _pendingNotifications = [];
	private long _virtualCount;
	private long _nextKey;
	/// <summary>
	/// Holds the sum of EncodedBytes over all cached rows, kept in step by CacheBatch and
	/// RemoveCached.
	/// </summary>
	private int _cacheBytes;
	private long _nextScrollRequest;
	private bool _mutationActive;
	private long _nextGeometryRevision;
	private bool _readActive, _insideProvider, _disposed;
	/// <summary>
	/// Queued and in-flight work captures this token. Cancelling and replacing it makes all that
	/// work stale.
	/// </summary>
	private CancellationTokenSource _generation = new();
	private WebListBoxGeometry? _pendingGeometry, _acknowledgedGeometry;

	/// <summary>
	/// Stored rows live here. In virtual mode this collection stays empty.
	/// </summary>
	public WebListBoxRows<WebListBoxRow> Rows { get; } = new();
	public List<WebListBoxColumn> Columns { get; } = [];
	public bool IsVirtual { get; private set; }
	public bool IsLoading { get; private set; }
	public long RowCount => IsVirtual ? _virtualCount : Rows.Count;
	public long ScrollRequestId { get; private set; }
	public bool Multiple { get; private set; }
	public WebListBoxSelection Selection { get; private set; } = WebListBoxSelection.Empty;
	public string LoadError { get; private set; } = "";
	public long Revision { get; private set; } = 1;
	/// <summary>
	/// Set to -1 whenever there are no rows.
	/// </summary>
	public long TopVisibleRowIndex { get; private set; } = -1;
	public int SortedColumn { get; private set; } = -1;
	public bool SortAscending { get; private set; } = true;
	public string EditError { get; private set; } = "";
	public int RowHeight { get; private set; } = 24;
	public int CachedRowCount => _cache.Count;
	public int CachedBytes => _cacheBytes;
	/// <summary>
	/// When set, its answer replaces the internal _insideProvider flag in the reentrancy guard.
	/// </summary>
	public Func<bool>? IsExecutingProvider { get; set; }
	public Action<WebListBoxRowsRequest, Action<Exception?>>? RequestRows { get; set; }
	public Action<long, long>? RowsLoaded { get; set; }
	public Action<string>? DataLoadFailed { get; set; }
	/// <summary>
	/// New columns are named by their zero-based index. Growing from one column to three adds
	/// "Column 1" and "Column 2".
	/// </summary>
	public void SetColumnCount(long count)
	{
		ResizeColumns(count, index => $"Column {index}");
	}

	/// <summary>
	/// Only creates a column when none exist; otherwise the schema is left untouched.
	/// </summary>
	private void EnsureDefaultColumnForRows()
	{
		// Adding a row to a ListBox without any columns creates a first implicit
		// column with an empty header, for both stored and virtual row management.
		if (Columns.Count == 0) ResizeColumns(1, _ => "");
	}

	/// <summary>
	/// Builds the new column list and resized copies of every stored row before touching any state.
	/// If any row copy throws, the copies are disposed and the old schema and rows remain intact.
	/// </summary>
	private void ResizeColumns(long count, Func<int, string> newColumnHeader)
	{
		RequireSourceChange();
		// Bounding count by Array.MaxLength lets the later int casts hold the value.
		if (count < 0 || count > Array.MaxLength)
			throw new ArgumentOutOfRangeException(nameof(count),
				"The column schema exceeds the runtime allocation range.");
		if (count == Columns.Count) return;

		// Existing column objects are reused, so widths, tags and headers survive a resize.
		var columns = new List<WebListBoxColumn>((int)count);
		for (var i = 0; i < count; i++)
			columns.Add(i < Columns.Count ? Columns[i] : new WebListBoxColumn { Header = newColumnHeader(i) });

		var rows = new WebListBoxRows<WebListBoxRow>();
		try
		{
			foreach (var row in Rows.Enumerate())
				rows.Add(ResizeRow(row, columns.Count));
		}
		catch
		{
			foreach (var row in rows.Enumerate()) row.Dispose();
			throw;
		}
		// Only tags of columns being dropped are released; kept columns retain theirs.
		for (var i = columns.Count; i < Columns.Count; i++) release(Columns[i].Tag);
		Columns.Clear();
		Columns.AddRange(columns);
		long index = 0;
		foreach (var replacement in rows.Enumerate())
		{
			// Each old row is disposed as its replacement takes the same index.
			Rows[index].Dispose();
			Rows[index++] = replacement;
		}
		// Cached virtual rows have the old cell count, so the whole cache is discarded and
		// in-flight fetches become stale.
		CancelGeneration();
		if (SortedColumn >= count) SortedColumn = -1;
		FrozenColumnCount = Math.Min(FrozenColumnCount, Columns.Count);
		Changed();
	}

	/// <summary>
	/// Returns the index reported by Rows.Add. The first row added to an empty list sets the top
	/// row to 0. If the add throws, the new row is disposed.
	/// </summary>
	public long AddRow(IReadOnlyList<string> cells)
	{
		RequireStored();
		EnsureDefaultColumnForRows();
		var row = NewRow(cells);
		try
		{
			var index = Rows.Add(row);
			if (TopVisibleRowIndex < 0) TopVisibleRowIndex = 0;
			Changed();
			return index;
		}
		catch { row.Dispose(); throw; }
	}

	/// <summary>
	/// An out-of-range index is ignored without throwing, and index == RowCount appends. The
	/// shifted selection is computed before the insert but applied only once the insert succeeds.
	/// </summary>
	public void InsertRow(long index, IReadOnlyList<string> cells)
	{
		RequireStored();
		if (index < 0 || index > RowCount) return;
		EnsureDefaultColumnForRows();
		var selection = Selection.AfterInsert(index, 1);
		var row = NewRow(cells);
		try { Rows.Insert(index, row); }
		catch { row.Dispose(); throw; }
		SetSelectionCore(selection);
		if (TopVisibleRowIndex < 0) TopVisibleRowIndex = 0;
		Changed();
	}

	/// <summary>
	/// For example, with five rows, top row 4 and row 4 removed, the top row clamps to 3.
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

	public void ClearRows()
	{
		RequireStored();
		foreach (var row in Rows.Enumerate()) row.Dispose();
		Rows.Clear();
		SetSelectionCore(WebListBoxSelection.Empty);
		TopVisibleRowIndex = -1;
		Changed();
	}

	/// <summary>
	/// Stored rows are always resident. A cached virtual row is marked most-recently used. Any
	/// other virtual row throws, so reading it requires the queued ReadRows path. An out-of-range
	/// index returns null.
	/// </summary>
	public WebListBoxRow? ResidentRow(long index)
	{
		ThrowIfDisposed();
		if (index < 0 || index >= RowCount) return null;
		if (!IsVirtual) return Rows[index];
		if (_cache.TryGetValue(index, out var entry))
		{
			_lru.Remove(entry.Node);
			_lru.AddLast(entry.Node);
			return entry.Row;
		}
		throw new InvalidOperationException("The virtual row is not resident. Await ReadRowsAsync to read it.");
	}

	public void EditRow(long index, Action<WebListBoxRow> edit)
	{
		RequireStored();
		var row = ResidentRow(index);
		if (row is null) return;
		edit(row);
		Changed();
	}

	/// <summary>
	/// In single-selection mode, a multi-row selection collapses to its first row. Revision changes
	/// only if the selection differs.
	/// </summary>
	public void SetSelection(WebListBoxSelection selection)
	{
		RequireOutsideProvider();
		selection.ValidateForCount(RowCount);
		if (!Multiple && selection.Count > 1)
			selection = WebListBoxSelection.Range(selection.First, selection.First);
		if (SetSelectionCore(selection)) Changed();
	}

	public void SetMultiple(bool multiple)
	{
		RequireOutsideProvider();
		if (Multiple == multiple) return;
		Multiple = multiple;
		if (!multiple && Selection.Count > 1)
			SetSelectionCore(WebListBoxSelection.Range(Selection.First, Selection.First));
		Changed();
	}

	public void ScrollToRow(long index)
		=> ScrollToRow(index, true);

	/// <summary>
	/// authorRequest=false moves TopVisibleRowIndex without issuing a new ScrollRequestId.
	/// </summary>
	public void ScrollToRow(long index, bool authorRequest)
	{
		RequireOutsideProvider();
		if (index < 0 || index >= RowCount) return;
		TopVisibleRowIndex = index;
		// Author APIs request native scrolling; control/programmatic callers can
		// move the viewport without interpreting that move as a request to
		// scroll the browser again.
		if (authorRequest) ScrollRequestId = checked(++_nextScrollRequest);
		Changed();
	}

	/// <summary>
	/// Selection is remembered by row key, because sorting changes indexes. After sorting, the
	/// selection is rebuilt from those keys. Descending order negates the comparison result.
	/// </summary>
	public void Sort(int column, bool ascending)
	{
		RequireStored();
		if (column < 0 || column >= Columns.Count) return;
		var selectedKeys = new HashSet<string>(StringComparer.Ordinal);
		for (long i = 0; i < RowCount; i++) if (Selection.Contains(i)) selectedKeys.Add(Rows[i].Key);
		Rows.Sort((left, right) =>
			Compare(left.Text(column), right.Text(column)) * (ascending ? 1 : -1));
		var selection = SelectionForKeys(selectedKeys);
		SortedColumn = column;
		SortAscending = ascending;
		SetSelectionCore(selection);
		Changed();
	}

	public void ClearSort()
	{
		RequireStored();
		SortedColumn = -1;
		SortAscending = true;
		Changed();
	}

	/// <summary>
	/// Yields indexes in ascending order, as FromOrderedIndexes is fed.
	/// </summary>
	private WebListBoxSelection SelectionForKeys(HashSet<string> keys)
	{
		return WebListBoxSelection.FromOrderedIndexes(Enumerate());

		IEnumerable<long> Enumerate()
		{
			for (long i = 0; i < RowCount; i++) if (keys.Contains(Rows[i].Key)) yield return i;
		}
	}

	/// <summary>
	/// Moves the rows in moved as one block in front of beforeRow. target counts down by each moved
	/// row above beforeRow, giving the insertion point among the remaining rows. For rows 0..5,
	/// moving {1,2} before 5 gives target 3 and the order 0,3,4,1,2,5.
	/// </summary>
	public void Reorder(WebListBoxSelection moved, long beforeRow)
	{
		RequireStored();
		moved.ValidateForCount(RowCount);
		if (beforeRow < 0 || beforeRow > RowCount)
			throw new ArgumentOutOfRangeException(nameof(beforeRow));
		// Dropping onto a row inside the moved block does nothing.
		if (moved.Count == 0 || moved.Contains(beforeRow)) return;
		var selectedKeys = new HashSet<string>(StringComparer.Ordinal);
		var remaining = new WebListBoxRows<WebListBoxRow>();
		var dragged = new WebListBoxRows<WebListBoxRow>();
		var target = beforeRow;
		for (long i = 0; i < RowCount; i++)
		{
			if (Selection.Contains(i)) selectedKeys.Add(Rows[i].Key);
			if (moved.Contains(i))
			{
				dragged.Add(Rows[i]);
				if (i < beforeRow) target--;
			}
			else remaining.Add(Rows[i]);
		}
		long write = 0;
		// The same row objects are written back in the new order, so none is disposed.
		for (long i = 0; i < target; i++) Rows[write++] = remaining[i];
		foreach (var row in dragged.Enumerate()) Rows[write++] = row;
		for (var i = target; i < remaining.Count; i++) Rows[write++] = remaining[i];
		SetSelectionCore(SelectionForKeys(selectedKeys));
		SortedColumn = -1;
		Changed();
		// Listeners receive the original beforeRow together with the rebuilt selection.
		DataChanged?.Invoke(new WebListBoxDataChange(
			WebListBoxDataChangeKind.Reorder, -1, -1, beforeRow, null, "", false, false,
			default, WebListBoxCellType.Normal, moved), Selection);
	}

	// Virtual data never changes merely because scrolling asks another provider.
	// The cache remains valid until the application explicitly declares a new row
	// count, invalidates a range or edits a resident row.
	public void UseVirtualRows(long count)
	{
		// Switching to virtual mode requires that no stored rows remain. Calling this again in
		// virtual mode, as ReloadRows does, discards the cache and pending notifications, makes
		// in-flight fetches stale, and resets selection, sort and top row.
		RequireSourceChange();
		_pendingNotifications.Clear();
		ArgumentOutOfRangeException.ThrowIfNegative(count);
		if (RequestRows is null)
			throw new InvalidOperationException("UseVirtualRows requires exactly one RowsRequested handler.");
		if (!IsVirtual && Rows.Count > 0)
			throw new InvalidOperationException("Remove stored rows explicitly before using virtual rows.");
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
	/// Stored rows are disposed too, so stored mode starts empty.
	/// </summary>
	public void UseStoredRows()
	{
		RequireSourceChange();
		_pendingNotifications.Clear();
		CancelGeneration();
		foreach (var row in Rows.Enumerate()) row.Dispose();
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
	/// Unlike UseVirtualRows, this refuses to run in stored mode.
	/// </summary>
	public void ReloadRows(long count)
	{
		RequireVirtual();
		UseVirtualRows(count);
	}

	/// <summary>
	/// The count &gt; RowCount - first test avoids computing first + count. Running fetches become
	/// stale, but only cached indexes in [first, first+count) are evicted. For example, first 10
	/// and count 5 evict rows 10 to 14.
	/// </summary>
	public void InvalidateRows(long first, long count)
	{
		RequireVirtual();
		if (first < 0 || count < 0 || first > RowCount || count > RowCount - first)
			throw new ArgumentOutOfRangeException(nameof(count));
		if (count == 0) return;
		CancelGeneration(false);
		foreach (var index in _cache.Keys
			.Where(index => index >= first && index - first < count).ToArray())
			RemoveCached(index);
		Changed();
	}

	// Callers validate before they create a provider request.
	public void ValidateReadOperation(long first, long count)
	{
		RequireOutsideProvider();
		WebListBoxRowsRequest.ValidateRead(first, count, RowCount);
	}

	public void ValidateChangeOperation(WebListBoxDataChange change)
	{
		RequireVirtual();
		change.Validate(RowCount, Columns.Count);
		RequireNotificationCapacity(change);
	}

	/// <summary>
	/// The generation token is captured at enqueue time, so a later schema or dataset change
	/// cancels this read. The wrapper clears _readActive before the caller's callback and starts
	/// the next action in finally, so a throwing callback does not stall the queue.
	/// </summary>
	public void ReadRows(long first, long count,
		Action<IReadOnlyList<WebListBoxRow>, Exception?> complete)
	{
		RequireOutsideProvider();
		// Validate before queueing: a provider must not see a large invalid request
		// or receive an exception synchronously from an otherwise browser-initiated
		// callback.
		WebListBoxRowsRequest.ValidateRead(first, count, RowCount);
		if (_reads.Count >= 32)
			throw new InvalidOperationException(
				"The ListBox read queue is full. Await earlier reads before requesting more.");
		var generation = _generation.Token;
		// checked throws if count does not fit in an int.
		_reads.Enqueue(() => ReadCore(first, checked((int)count), generation,
			(rows, error) =>
			{
				_readActive = false;
				try { complete(rows, error); }
				finally { StartNextRead(); }
			}));
		StartNextRead();
	}

	/// <summary>
	/// Walks the range from first. Each present row is cloned with the current columns, so the
	/// caller owns snapshots that outlive cache eviction and must dispose them. On the first cache
	/// miss, the rest of the range is fetched, and the walk resumes in the continuation, which now
	/// finds those rows cached.
	/// </summary>
	private void ReadCore(long first, int count, CancellationToken token,
		Action<IReadOnlyList<WebListBoxRow>, Exception?> complete)
	{
		var snapshots = new List<WebListBoxRow>();
		// The total is capped at 2 MiB (2,097,152 bytes), written as EncodedBytes > limit - bytes
		// to avoid an overflowing sum.
		var bytes = 2;
		var cursor = first;
		var remaining = count;
		var finished = false;
		// Runs at most once and disposes the snapshots already taken.
		void Fail(Exception error)
		{
			if (finished) return;
			finished = true;
			foreach (var row in snapshots) row.Dispose();
			complete(null!, error);
		}
		void LoadUntilMiss()
		{
			try
			{
				token.ThrowIfCancellationRequested();
				while (remaining > 0)
				{
					WebListBoxRow? row = null;
					if (!IsVirtual) row = Rows[cursor];
					else if (_cache.TryGetValue(cursor, out var entry))
					{
						row = entry.Row;
						_lru.Remove(entry.Node);
						_lru.AddLast(entry.Node);
					}
					if (row is null)
					{
						Fetch(cursor, remaining, token, (_, error) =>
						{
							if (error is not null) Fail(error);
							else LoadUntilMiss();
						});
						// Returns here because the remaining rows arrive through the Fetch
						// continuation, which may run later.
						return;
					}
					var snapshot = row.Clone(Columns);
					if (snapshot.EncodedBytes > 2_097_152 - bytes)
					{
						snapshot.Dispose();
						throw new ArgumentOutOfRangeException(nameof(count),
							"The read exceeds 2 MiB. Request a smaller row range.");
					}
					snapshots.Add(snapshot);
					bytes += snapshot.EncodedBytes;
					cursor++;
					remaining--;
				}
			}
			catch (Exception error)
			{
				// An exception thrown from the caller's own completion is rethrown rather than
				// completing twice.
				if (finished) throw;
				Fail(error);
				return;
			}
			finished = true;
			complete(snapshots, null);
		}
		LoadUntilMiss();
	}

	/// <summary>
	/// Notifies through the raw changed callback, so the loading state does not bump Revision.
	/// _insideProvider is set while the provider runs synchronously, so reentrant calls are
	/// rejected. The completion is honoured only once, whenever it arrives.
	/// </summary>
	private void Fetch(long first, int count, CancellationToken token,
		Action<IReadOnlyList<WebListBoxRow>, Exception?> complete)
	{
		IsLoading = true;
		LoadError = "";
		changed();
		var request = new WebListBoxRowsRequest(first, count, RowCount,
			Columns.Count, SortedColumn, SortAscending, token, retain, release);
		var completionCalled = false;
		_insideProvider = true;
		try
		{
			RequestRows!(request, error =>
			{
				if (completionCalled) return;
				completionCalled = true;
				_insideProvider = false;
				IReadOnlyList<WebListBoxRow>? loaded = null;
				try
				{
					token.ThrowIfCancellationRequested();
					if (error is not null) throw error;
					loaded = request.Complete();
					// A key already cached at this same index is allowed, as happens when a row is
					// fetched again.
					foreach (var (row, offset) in loaded.Select((row, offset) => (row, offset)))
					{
						if (_keys.TryGetValue(row.Key, out var existing) && existing != first + offset)
							throw new InvalidOperationException(
								"The provider returned a key already used by another cached row.");
					}
					CacheBatch(first, loaded);
					IsLoading = false;
				}
				catch (WebListBoxBatchBudgetException) when (count > 1)
				{
					// The provider mutated nothing. Finish its accepted rows, discard
					// this whole batch and request a protocol-legal smaller range.
					request.Dispose();
					// On a batch budget error, the same range is retried at half the size, for
					// example 100, then 50, then 25, down to a single row.
					Fetch(first, Math.Max(1, count / 2), token, complete);
					return;
				}
				catch (Exception exception)
				{
					// A complete batch is transactional. No row can be cached or exposed
					// until every returned row succeeds all structural validation.
					if (loaded is not null)
						foreach (var row in loaded) row.Dispose();
					request.Dispose();
					IsLoading = false;
					// Cancellation leaves LoadError empty and raises no DataLoadFailed. Only a
					// WebListBoxProviderException message is shown; other errors get a generic
					// text.
					if (exception is not OperationCanceledException)
					{
						LoadError = exception is WebListBoxProviderException
							? exception.Message : "Unable to load the requested rows.";
						DataLoadFailed?.Invoke(LoadError);
						changed();
					}
					complete(null!, exception);
					return;
				}
				request.Dispose();
				changed();
				// RowsLoaded fires first, then saved notifications for indexes inside this batch
				// are delivered.
				RowsLoaded?.Invoke(first, loaded.Count);
				DeliverPendingNotifications(first, loaded.Count);
				complete(loaded, null);
			});
		}
		catch (Exception exception) when (!completionCalled)
		{
			request.Dispose();
			IsLoading = false;
			complete(null!, exception);
		}
		finally { _insideProvider = false; }
	}

	/// <summary>
	/// Nodes and dictionary capacity are allocated before the loop, so these allocations happen
	/// before any cache entry changes. Each index first drops its old entry. Least-recently-used
	/// rows are then evicted until there are fewer than 2048 entries and the row fits under
	/// 16,777,216 bytes.
	/// </summary>
	private void CacheBatch(long first, IReadOnlyList<WebListBoxRow> rows)
	{
		var nodes = new LinkedListNode<long>[rows.Count];
		for (var i = 0; i < rows.Count; i++) nodes[i] = new(first + i);
		_cache.EnsureCapacity(_cache.Count + rows.Count);
		_keys.EnsureCapacity(_keys.Count + rows.Count);
		for (var i = 0; i < rows.Count; i++)
		{
			var index = first + i;
			var row = rows[i];
			RemoveCached(index);
			while (_cache.Count >= 2048 || _cacheBytes > 16_777_216 - row.EncodedBytes)
				RemoveCached(_lru.First!.Value);
			_lru.AddLast(nodes[i]);
			_cache.Add(index, (row, nodes[i]));
			_keys.Add(row.Key, index);
			_cacheBytes += row.EncodedBytes;
		}
	}

	/// <summary>
	/// A missing index is a no-op. Otherwise the row is removed from _cache, _keys and _lru
	/// together, its bytes are subtracted, and it is disposed.
	/// </summary>
	private void RemoveCached(long index)
	{
		if (!_cache.Remove(index, out var entry)) return;
		_keys.Remove(entry.Row.Key);
		_lru.Remove(entry.Node);
		_cacheBytes -= entry.Row.EncodedBytes;
		entry.Row.Dispose();
	}

	private void CancelGeneration()
		=> CancelGeneration(true);

	/// <summary>
	/// Cancels the token captured by queued and running work and installs a fresh one. Only when
	/// clearCache is true is every cached row disposed and the accounting reset.
	/// </summary>
	private void CancelGeneration(bool clearCache)
	{
		_generation.Cancel();
		_generation.Dispose();
		_generation = new();
		if (clearCache)
		{
			foreach (var entry in _cache.Values) entry.Row.Dispose();
			_cache.Clear();
			_keys.Clear();
			_lru.Clear();
			_cacheBytes = 0;
		}
		IsLoading = false;
		LoadError = "";
	}
	/// <summary>
	/// Runs one queued action at a time. Each completion clears _readActive and calls this again,
	/// which may recurse when actions complete synchronously.
	/// </summary>
	private void StartNextRead()
	{
		if (_readActive || _reads.Count == 0) return;
		_readActive = true;
		_reads.Dequeue()();
	}

	/// <summary>
	/// Returns whether the selection changed. Callers decide whether to bump Revision.
	/// </summary>
	private bool SetSelectionCore(WebListBoxSelection selection)
	{
		if (Selection.Equals(selection)) return false;
		Selection = selection;
		selectionChanged();
		return true;
	}

	/// <summary>
	/// Keys come from an instance counter ("1", "2", and so on), so stored keys do not repeat
	/// within this instance. Cells beyond the column count are dropped.
	/// </summary>
	private WebListBoxRow NewRow(IReadOnlyList<string> cells)
	{
		var key = checked(++_nextKey).ToString(CultureInfo.InvariantCulture);
		var source = cells.Count <= Columns.Count ? cells
			: cells.Take(Columns.Count).ToArray();
		return new WebListBoxRow(key, source, Columns.Count, retain, release);
	}

	/// <summary>
	/// Keeps the row key, so key-based selection survives a resize. Text, checked state, type and
	/// cell tag are copied only for cells that still exist; the row tag and paint values are copied
	/// as they are.
	/// </summary>
	private WebListBoxRow ResizeRow(WebListBoxRow source, int columns)
	{
		var count = Math.Min(columns, source.CellCount);
		var row = new WebListBoxRow(source.Key,
			Enumerable.Range(0, count).Select(source.Text).ToArray(), columns,
			retain, release);
		try
		{
			row.Tag = source.Tag;
			for (var i = 0; i < count; i++)
			{
				row.SetChecked(i, source.Checked(i));
				row.SetType(i, source.Type(i));
				row.SetCellTag(i, source.CellTag(i));
			}
			foreach (var value in source.PaintValues)
				row.SetPaintValue(value.Key, value.Value);
			return row;
		}
		catch { row.Dispose(); throw; }
	}

	private void RequireSourceChange()
	{
		RequireOutsideProvider();
		if (_mutationActive)
			throw new InvalidOperationException(
				"The dataset or schema cannot be replaced during a provider mutation.");
	}

	private void RequireStored()
	{
		RequireOutsideProvider();
		if (IsVirtual)
			throw new InvalidOperationException("Virtual rows are externally owned. Await ApplyDataChangeAsync to change them.");
	}

	private void RequireVirtual()
	{
		RequireOutsideProvider();
		if (!IsVirtual)
			throw new InvalidOperationException("This operation requires virtual rows.");
	}

	/// <summary>
	/// Every public guard ends here, so all mutators and reads fail after Dispose.
	/// </summary>
	private void RequireOutsideProvider()
	{
		ThrowIfDisposed();
		if (IsExecutingProvider?.Invoke() ?? _insideProvider)
			throw new InvalidOperationException(
				"A provider cannot read, reload or mutate its own ListBox. Use its request object.");
	}

	private void ThrowIfDisposed()
		=> ObjectDisposedException.ThrowIf(_disposed, this);

	/// <summary>
	/// checked makes Revision throw on overflow instead of wrapping.
	/// </summary>
	private void Changed()
	{
		Revision = checked(Revision + 1);
		changed();
	}

	/// <summary>
	/// Tries integer, then invariant double, then invariant date, and both sides must parse at the
	/// same level. Otherwise it compares ordinally, ignoring case. "9" versus "10" compares
	/// numerically; "9" versus "abc" compares as text.
	/// </summary>
	private static int Compare(string left, string right)
	{
		if (long.TryParse(left, out var leftInteger) && long.TryParse(right, out var rightInteger))
			return leftInteger.CompareTo(rightInteger);
		if (double.TryParse(left, CultureInfo.InvariantCulture, out var leftFloat)
			&& double.TryParse(right, CultureInfo.InvariantCulture, out var rightFloat))
			return leftFloat.CompareTo(rightFloat);
		if (DateTime.TryParse(left, CultureInfo.InvariantCulture,
			DateTimeStyles.None, out var leftDate)
			&& DateTime.TryParse(right, CultureInfo.InvariantCulture,
				DateTimeStyles.None, out var rightDate))
			return leftDate.CompareTo(rightDate);
		return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Repeated calls do nothing. Column tags are released before the columns are cleared.
	/// </summary>
	public void Dispose()
	{
		if (_disposed) return;
		_disposed = true;
		CancelGeneration();
		_generation.Dispose();
		foreach (var row in Rows.Enumerate()) row.Dispose();
		Rows.Clear();
		foreach (var column in Columns) release(column.Tag);
		Columns.Clear();
		StartNextRead();
	}

	public Action<WebListBoxDataChangeRequest, Action<Exception?>>? RequestDataChange { get; set; }
	public Action<WebListBoxDataChange, WebListBoxSelection>? DataChanged { get; set; }
	public int HeaderHeight { get; private set; }
	/// <summary>
	/// For example, with HeaderHeight 0 and RowHeight 24, the header is 24 pixels.
	/// </summary>
	public int EffectiveHeaderHeight => HeaderHeight <= 0 ? RowHeight : HeaderHeight;
	public int FrozenColumnCount { get; private set; }
	public long ScrollX { get; private set; }
	/// <summary>
	/// Saturates at long.MaxValue instead of overflowing. Top row 10 at 24 pixels gives 240.
	/// </summary>
	public long ScrollY => TopVisibleRowIndex <= 0 ? 0
		: TopVisibleRowIndex <= long.MaxValue / RowHeight ? TopVisibleRowIndex * RowHeight : long.MaxValue;

	public void SetRowHeight(long height)
	{
		RequireOutsideProvider();
		// A minimum of 1 keeps the divisions in ScrollY and SetScrollY from dividing by zero.
		RowHeight = (int)Math.Clamp(height, 1, int.MaxValue);
		Changed();
	}

	public void SetHeaderHeight(long height)
	{
		RequireOutsideProvider();
		HeaderHeight = (int)Math.Clamp(height, 0, int.MaxValue);
		Changed();
	}

	public void SetFrozenColumnCount(long count)
	{
		RequireOutsideProvider();
		FrozenColumnCount = (int)Math.Clamp(count, 0, Columns.Count);
		Changed();
	}

	public void SetScrollX(long offset)
	{
		RequireOutsideProvider();
		ScrollX = Math.Max(0, offset);
		Changed();
	}

	/// <summary>
	/// Integer division maps pixels to a row, so offset 250 at height 24 gives row 10. It counts as
	/// an author request and issues a new ScrollRequestId.
	/// </summary>
	public void SetScrollY(long offset)
	{
		RequireOutsideProvider();
		if (RowCount == 0) return;
		ScrollToRow(Math.Clamp(Math.Max(0, offset) / RowHeight, 0, RowCount - 1));
	}

	/// <summary>
	/// Width and Height report 0 until some geometry has been acknowledged.
	/// </summary>
	public long Width => _acknowledgedGeometry is { } geometry
		? (long)Math.Round(geometry.Viewport.ControlWidth) : 0;

	public long Height => _acknowledgedGeometry is { } geometry
		? (long)Math.Round(geometry.Viewport.ControlHeight) : 0;

	public bool FocusVisible => _acknowledgedGeometry?.FocusVisible is true;

	/// <summary>
	/// The top row must be below max(1, RowCount), so row 0 is allowed in an empty list. The
	/// snapshot records the current data Revision and layout values under a new geometry revision.
	/// It stays pending and unused for hit testing until acknowledged.
	/// </summary>
	public WebListBoxViewport PrepareGeometry(WebListBoxViewport layout,
		WebListBoxWindowRequest request, bool hasHeaders)
	{
		if (request.TopVisibleRow < 0 || request.TopVisibleRow >= Math.Max(1, RowCount)
			|| request.ViewportHeight <= 0 || request.ControlWidth <= 0
			|| request.ControlHeight <= 0)
			throw new ArgumentOutOfRangeException(nameof(request), "Invalid ListBox acknowledged geometry.");
		var revision = checked(++_nextGeometryRevision);
		var publicLayout = layout with
		{
			GeometryRevision = revision.ToString(CultureInfo.InvariantCulture),
			Height = request.ViewportHeight,
			ControlWidth = request.ControlWidth,
			ControlHeight = request.ControlHeight,
			Left = request.ViewportLeft,
			Top = request.ViewportTop
		};
		_pendingGeometry = new WebListBoxGeometry(revision, Revision, RowCount,
			request.TopVisibleRow, RowHeight, EffectiveHeaderHeight, FrozenColumnCount,
			hasHeaders, request.FocusVisible, publicLayout);
		return publicLayout;
	}

	/// <summary>
	/// Only the latest prepared revision is accepted. Preparing again replaces the pending
	/// snapshot, so older acknowledgements throw.
	/// </summary>
	public void AcknowledgeGeometry(long geometryRevision)
	{
		RequireOutsideProvider();
		if (_pendingGeometry is not { } pending || pending.GeometryRevision != geometryRevision)
			throw new InvalidOperationException("The ListBox geometry acknowledgement is stale.");
		_acknowledgedGeometry = pending;
		_pendingGeometry = null;
	}

	public bool HasAcknowledgedGeometry(long geometryRevision)
		=> _acknowledgedGeometry?.GeometryRevision == geometryRevision;

	/// <summary>
	/// Before any acknowledgement, the hit tests return -1, null or infinity.
	/// </summary>
	public long RowAtPoint(double x, double y)
		=> _acknowledgedGeometry?.RowAtPoint(x, y) ?? -1;

	public WebListBoxCellHit? CellAtPoint(double x, double y)
		=> _acknowledgedGeometry?.CellAtPoint(x, y);

	public int HeaderAtPoint(double x, double y)
		=> _acknowledgedGeometry?.HeaderAtPoint(x, y) ?? -1;

	public double ColumnResizeMaximumWidth(int column)
		=> _acknowledgedGeometry?.ColumnResizeMaximumWidth(column) ?? double.PositiveInfinity;

	/// <summary>
	/// The change is validated on submission and again when it runs. It shares the read queue, so
	/// it runs in order with reads. If the generation was cancelled meanwhile, it completes with
	/// false and OperationCanceledException without reaching the provider.
	/// </summary>
	public void ApplyDataChange(WebListBoxDataChange change,
		Action<bool, Exception?> complete)
	{
		RequireVirtual();
		change.Validate(RowCount, Columns.Count);
		RequireNotificationCapacity(change);
		if (RequestDataChange is null)
			throw new InvalidOperationException(
				"Virtual edits, sorting and reordering require exactly one DataChangeRequested handler.");
		if (_reads.Count >= 32)
			throw new InvalidOperationException(
				"The ListBox operation queue is full. Await earlier operations first.");
		var generation = _generation.Token;
		_reads.Enqueue(() =>
		{
			if (generation.IsCancellationRequested)
			{
				_readActive = false;
				try { complete(false, new OperationCanceledException(generation)); }
				finally { StartNextRead(); }
				return;
			}
			// Each operation was individually valid when it was queued. Revalidate at
			// execution time so a queued replay cannot carry a stale index, column or
			// selection revision against a newly shortened data set.
			try
			{
				change.Validate(RowCount, Columns.Count);
				RequireNotificationCapacity(change);
			}
			catch (Exception exception)
			{
				_readActive = false;
				try { complete(false, exception); }
				finally { StartNextRead(); }
				return;
			}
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
	/// _mutationActive blocks schema and dataset replacement until Finish. A rejection sets
	/// EditError and completes false without an error. Acceptance applies the provider's row count
	/// and selection and drops the whole cache, because indexes may have moved.
	/// </summary>
	private void Mutate(WebListBoxDataChange change,
		Action<bool, Exception?> complete)
	{
		_mutationActive = true;
		EditError = "";
		var request = new WebListBoxDataChangeRequest(change, Selection,
			RowCount, _generation.Token);
		var finished = false;
		bool delivered = false;
		void Finish(bool accepted, Exception? error)
		{
			if (finished) return;
			finished = true;
			_mutationActive = false;
			request.Seal();
			complete(accepted, error);
		}
		void Apply(Exception? error)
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
					changed();
					Finish(false, null);
					return;
				}
				_virtualCount = request.ResultRowCount;
				SetSelectionCore(request.ResultSelection);
				// The generation is replaced before the follow-up read below, so that read carries
				// the new token.
				CancelGeneration();
				if (change.Kind == WebListBoxDataChangeKind.Sort)
				{
					SortedColumn = change.Column;
					SortAscending = change.Ascending;
				}
				TopVisibleRowIndex = RowCount == 0 ? -1
					: Math.Clamp(TopVisibleRowIndex, 0, RowCount - 1);
				Changed();
			}
			catch (Exception exception)
			{
				Finish(false, exception);
				return;
			}
			// After a text or checkbox edit, the edited row is fetched into the cache before
			// DataChanged fires. If that read fails, the notification is saved for the next fetch
			// that covers the row.
			if (change.Kind is WebListBoxDataChangeKind.UpdateText
				or WebListBoxDataChangeKind.UpdateCheckbox)
			{
				ReadCore(change.Index, 1, _generation.Token,
					(rows, readError) =>
					{
						if (rows is not null) foreach (var row in rows) row.Dispose();
						if (readError is null)
							DataChanged?.Invoke(change, request.Selection);
						else
							_pendingNotifications.Add((change, request.Selection));
						Finish(true, null);
					});
				return;
			}
			DataChanged?.Invoke(change, request.Selection);
			Finish(true, null);
		}
		_insideProvider = true;
		try { RequestDataChange!(request, Apply); }
		catch (Exception exception) when (!delivered)
		{
			Finish(false, exception);
		}
		finally { _insideProvider = false; }
	}

	/// <summary>
	/// At most 32 notifications may wait, and structural changes are refused while any wait.
	/// </summary>
	private void RequireNotificationCapacity(WebListBoxDataChange change)
	{
		// A structural change renumbers or removes cached row identity. It must wait
		// until the saved cells that caused it have been marshalled and removed.
		if (_pendingNotifications.Count >= 32
			|| (change.IsStructural && _pendingNotifications.Count > 0))
			throw new InvalidOperationException(
				"Refresh the saved cells before submitting further dataset changes.");
	}

	/// <summary>
	/// Delivers saved notifications whose index lies in [first, first+count), for example index 12
	/// for first 10 and count 5. The ToArray copy allows removal while iterating.
	/// </summary>
	private void DeliverPendingNotifications(long first, long count)
	{
		foreach (var pending in _pendingNotifications.Where(value =>
			value.Change.Index >= first && value.Change.Index - first < count).ToArray())
		{
			_pendingNotifications.Remove(pending);
			DataChanged?.Invoke(pending.Change, pending.Selection);
		}
	}

}
