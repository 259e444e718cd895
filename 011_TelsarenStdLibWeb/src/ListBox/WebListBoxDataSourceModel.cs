/*
 * Gathers one page of rows from a data provider under a row-count limit, unique keys and a 2 MiB
 * byte budget. It also keeps a multi-row selection as row ranges. Each new row gets the request's
 * ReserveBytes callback, so every size change a row makes draws on the shared budget. Complete
 * seals the request and its rows, then either returns the rows or throws for cancellation, an
 * overrun, a provider failure or a short page. Selection edits return new instances whose ranges
 * stay sorted, disjoint and non-adjacent, which Contains and Equals rely on.
 */
using Telsaren.VM;

namespace Telsaren.StdLib.Web.ListBox;

internal sealed class WebListBoxBatchBudgetException : Exception;
internal sealed class WebListBoxProviderException(String message) : Exception(message);

internal sealed class WebListBoxRowsRequest : IDisposable
{
    public const Int32 MaximumRows = 256;
    public const Int32 MaximumBytes = 2 * 1024 * 1024;
    private readonly List<WebListBoxRow> _rows = []; private readonly HashSet<String> _keys = new(StringComparer.Ordinal);
    private readonly Int32 _columnCount; private readonly Action<Value> _retain, _release;
    /// <summary>
    /// The budget starts at 2 bytes. _overBudget stays set after any failed reservation, so
    /// Complete reports the overrun even if the provider caught the exception.
    /// </summary>
    private Int32 _bytes = 2; private Boolean _sealed, _disposed, _overBudget; private String? _failure;
    public Int64 FirstRow { get; } public Int64 RowCount { get; } public Int64 TotalRowCount { get; }
    public Int64 SortedColumnIndex { get; } public Boolean SortAscending { get; }
    public CancellationToken CancellationToken { get; }

    public WebListBoxRowsRequest(Int64 firstRow, Int64 rowCount, Int64 totalRowCount, Int32 columnCount, Int64 sortedColumn, Boolean ascending, CancellationToken cancellationToken, Action<Value> retain, Action<Value> release)
    { ValidateRead(firstRow, rowCount, totalRowCount); FirstRow = firstRow; RowCount = rowCount; TotalRowCount = totalRowCount; _columnCount = columnCount; SortedColumnIndex = sortedColumn; SortAscending = ascending; CancellationToken = cancellationToken; _retain = retain; _release = release; }
    public WebListBoxRow AddRow(String key, IReadOnlyList<String> cells)
    {
        // Extra rows and keys that repeat (compared ordinally) are rejected before a row is built,
        // so a rejected call reserves no bytes.
        RequireOpen(); if (_rows.Count >= RowCount) throw new InvalidOperationException("The provider returned more rows than requested.");
        if (_keys.Contains(key)) throw new ArgumentException("The provider returned duplicate row keys.", nameof(key));
        var row = new WebListBoxRow(key, cells, _columnCount, _retain, _release, ReserveBytes); _rows.Add(row); _keys.Add(key); return row;
    }
    public void Fail(String message) { RequireOpen(); if (String.IsNullOrWhiteSpace(message) || message.Length > 1024) throw new ArgumentException("A safe provider failure requires 1 to 1,024 characters.", nameof(message)); _failure = message; }
    public IReadOnlyList<WebListBoxRow> Complete()
    {
        // Sealing comes before the checks, so the request and its rows refuse edits whatever
        // Complete ends up doing. The checks run in order: cancellation, budget, provider failure,
        // then the exact row count.
        RequireOpen(); _sealed = true; foreach (var row in _rows) row.Seal(); CancellationToken.ThrowIfCancellationRequested();
        if (_overBudget) throw new WebListBoxBatchBudgetException(); if (_failure is not null) throw new WebListBoxProviderException(_failure);
        if (_rows.Count != RowCount) throw new InvalidOperationException("The provider must return exactly the requested number of rows.");
        // Clearing the list hands the rows to the caller, so a later Dispose no longer disposes
        // them.
        var result = _rows.ToArray(); _rows.Clear(); return result;
    }
    public void Dispose() { if (_disposed) return; _disposed = true; _sealed = true; foreach (var row in _rows) row.Dispose(); _rows.Clear(); _keys.Clear(); }
    /// <summary>
    /// For example, first 10, count 5, total 12 fails because only 2 rows remain. A count of 0 is
    /// allowed, and first may equal total.
    /// </summary>
    public static void ValidateRead(Int64 first, Int64 count, Int64 total) { if (total < 0 || first < 0 || count < 0 || count > MaximumRows || first > total || count > total - first) throw new ArgumentOutOfRangeException(nameof(count), $"Read a valid range of at most {MaximumRows} rows."); }
    /// <summary>
    /// The test is written as a subtraction so it cannot overflow. Negative changes from shrinking
    /// rows always pass and return bytes to the budget.
    /// </summary>
    private void ReserveBytes(Int32 change) { RequireOpen(); if (change > MaximumBytes - _bytes) { _overBudget = true; throw new WebListBoxBatchBudgetException(); } _bytes = checked(_bytes + change); }
    private void RequireOpen() { if (_sealed) throw new InvalidOperationException("The row request has completed and is sealed."); ObjectDisposedException.ThrowIf(_disposed, this); }
}

internal readonly record struct WebListBoxRowRange(Int64 FirstRow, Int64 LastRow) { public Int64 Count => checked(LastRow - FirstRow + 1); }
internal sealed class WebListBoxSelection : IEquatable<WebListBoxSelection>
{
    private readonly WebListBoxRowRange[] _ranges; public Int64 Count { get; } public IEnumerable<WebListBoxRowRange> Ranges => _ranges.Select(range => range);
    public Int64 First => _ranges.Length == 0 ? -1 : _ranges[0].FirstRow;
    private WebListBoxSelection(WebListBoxRowRange[] ranges)
    { _ranges = ranges; foreach (var range in ranges) Count = checked(Count + range.Count); }
    public static WebListBoxSelection FromOrderedIndexes(IEnumerable<Int64> indexes)
    { var builder = new List<WebListBoxRowRange>(); Int64 start = -1, end = -1; foreach (var index in indexes) { if (index < 0 || index == Int64.MaxValue || index <= end) throw new ArgumentOutOfRangeException(nameof(indexes)); if (start < 0) start = index; else if (index != end + 1) { builder.Add(new(start, end)); start = index; } end = index; } if (start >= 0) builder.Add(new(start, end)); return builder.Count == 0 ? Empty : new(builder.ToArray()); }
    public static WebListBoxSelection All(Int64 rowCount) { ArgumentOutOfRangeException.ThrowIfNegative(rowCount); return rowCount == 0 ? Empty : Range(0, rowCount - 1); }
    public static WebListBoxSelection Range(Int64 first, Int64 last) { ValidateRange(first, last); return new([new(first, last)]); }
    /// <summary>
    /// Ranges that overlap or touch the new span are absorbed into it. The span is placed before
    /// the first range lying wholly after it. For example, [2-4],[10-12] including 5-9 becomes
    /// [2-12].
    /// </summary>
    public WebListBoxSelection Including(Int64 first, Int64 last) { ValidateRange(first, last); var result = new List<WebListBoxRowRange>(); var inserted = false; foreach (var range in _ranges) { if (range.LastRow < first - 1) result.Add(range); else if (last < range.FirstRow - 1) { if (!inserted) { result.Add(new(first, last)); inserted = true; } result.Add(range); } else { first = Math.Min(first, range.FirstRow); last = Math.Max(last, range.LastRow); } } if (!inserted) result.Add(new(first, last)); return new(result.ToArray()); }
    /// <summary>
    /// Overlapped ranges keep only their parts outside the span, so [2-12] excluding 5-9 leaves
    /// [2-4] and [10-12].
    /// </summary>
    public WebListBoxSelection Excluding(Int64 first, Int64 last) { ValidateRange(first, last); var result = new List<WebListBoxRowRange>(); foreach (var range in _ranges) { if (range.LastRow < first || range.FirstRow > last) result.Add(range); else { if (range.FirstRow < first) result.Add(new(range.FirstRow, first - 1)); if (range.LastRow > last) result.Add(new(last + 1, range.LastRow)); } } return result.Count == 0 ? Empty : new(result.ToArray()); }
    public Boolean Contains(Int64 row) { var low = 0; var high = _ranges.Length - 1; while (low <= high) { var middle = low + ((high - low) / 2); var range = _ranges[middle]; if (row < range.FirstRow) high = middle - 1; else if (row > range.LastRow) low = middle + 1; else return true; } return false; }
    /// <summary>
    /// Range lengths are subtracted in turn; with [2-4],[10-12], ordinal 4 skips three rows and
    /// gives 10+1 = 11.
    /// </summary>
    public Int64 IndexAt(Int64 ordinal) { if (ordinal < 0 || ordinal >= Count) return -1; foreach (var range in _ranges) { if (ordinal < range.Count) return range.FirstRow + ordinal; ordinal -= range.Count; } return -1; }
    /// <summary>
    /// The result holds at most 256 entries, so the Int32 cast is exact. first is used up within
    /// its range, then reset to 0.
    /// </summary>
    public Int64[] Slice(Int64 first, Int64 count) { ArgumentOutOfRangeException.ThrowIfNegative(first); if (count < 0 || count > WebListBoxRowsRequest.MaximumRows) throw new ArgumentOutOfRangeException(nameof(count), $"Read at most {WebListBoxRowsRequest.MaximumRows} selected indexes per call."); if (first >= Count) return []; var result = new Int64[(Int32)Math.Min(count, Count - first)]; var written = 0; foreach (var range in _ranges) { if (first >= range.Count) { first -= range.Count; continue; } for (Int64 index = 0, needed = Math.Min(range.Count - first, result.Length - written); index < needed; index++) result[written++] = range.FirstRow + first + index; first = 0; if (written == result.Length) break; } return result; }
    public void ValidateForCount(Int64 rowCount) { ArgumentOutOfRangeException.ThrowIfNegative(rowCount); if (_ranges.Length > 0 && _ranges[^1].LastRow >= rowCount) throw new ArgumentOutOfRangeException(nameof(rowCount), "Selection contains rows outside the current dataset."); }
    /// <summary>
    /// Rows at or after index move up by count, and a range spanning index is split. As a result,
    /// [3-7] with 2 rows inserted at 5 becomes [3-4],[7-9], leaving the new rows unselected.
    /// </summary>
    public WebListBoxSelection AfterInsert(Int64 index, Int64 count)
    { ArgumentOutOfRangeException.ThrowIfNegative(index); ArgumentOutOfRangeException.ThrowIfNegative(count); if (count == 0) return this; var result = Empty; foreach (var range in _ranges) { if (range.FirstRow < index) result = result.Including(range.FirstRow, Math.Min(range.LastRow, index - 1)); if (range.LastRow >= index) result = result.Including(checked(Math.Max(index, range.FirstRow) + count), checked(range.LastRow + count)); } return result; }
    /// <summary>
    /// Rows in [index, index+count) drop out and later rows move down. Including rejoins pieces
    /// that now touch, so [3-9] minus 2 rows at 5 becomes [3-7].
    /// </summary>
    public WebListBoxSelection AfterRemove(Int64 index, Int64 count)
    { ArgumentOutOfRangeException.ThrowIfNegative(index); ArgumentOutOfRangeException.ThrowIfNegative(count); if (count == 0) return this; var end = checked(index + count); var result = Empty; foreach (var range in _ranges) { if (range.FirstRow < index) result = result.Including(range.FirstRow, Math.Min(range.LastRow, index - 1)); if (range.LastRow >= end) result = result.Including(Math.Max(end, range.FirstRow) - count, range.LastRow - count); } return result; }
    /// <summary>
    /// Comparing range sequences matches comparing row sets because the builders keep ranges merged
    /// and sorted.
    /// </summary>
    public Boolean Equals(WebListBoxSelection? other) => other is not null && _ranges.AsSpan().SequenceEqual(other._ranges);
    public override Boolean Equals(Object? obj) => obj is WebListBoxSelection other && Equals(other);
    public override Int32 GetHashCode() { var hash = new HashCode(); foreach (var range in _ranges) hash.Add(range); return hash.ToHashCode(); }
    /// <summary>
    /// Excluding Int64.MaxValue keeps last + 1 and range counts inside Int64.
    /// </summary>
    private static void ValidateRange(Int64 first, Int64 last) { if (first < 0 || last < first || last == Int64.MaxValue) throw new ArgumentOutOfRangeException(nameof(last), "A row range must be non-negative, ordered and fit an Telsaren Integer row count."); }
    public static WebListBoxSelection Empty { get; } = new([]);
}
