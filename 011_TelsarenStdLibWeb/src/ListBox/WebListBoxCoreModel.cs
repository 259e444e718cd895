/*
 * Holds one list box row as equal-length per-column arrays of text, check state, optional cell
 * type and tag, plus a case-insensitive map of named drawing strings. A separate Int64-indexed
 * list stores rows in fixed segments. Each row measures itself as JSON and caps a cell at 64 KiB,
 * drawing data at 16 KiB and the whole row at 1 MiB. It reports size changes through an optional
 * callback so an owner can enforce a wider budget. Tag values are kept alive through the owner's
 * retain and release callbacks. Seal blocks further setters while reads keep working.
 */
using System.Text;
using System.Text.Json;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.ListBox;

internal sealed class WebListBoxRow : IDisposable
{
    /// <summary>
    /// Every tag the row stores is retained once and released when it is replaced or the row is
    /// disposed. _validateByteChange receives the full size once at construction and afterward only
    /// signed differences, so a caller summing its arguments tracks the current size.
    /// </summary>
    private readonly Action<Value> _retain, _release; private readonly Action<int>? _validateByteChange;
    private string[] _text = []; private bool[] _checks = []; private WebListBoxCellType?[] _types = []; private Value[] _tags = [];
    private Value _tag = Value.NothingValue; private readonly Dictionary<String, String> _paint = new(StringComparer.OrdinalIgnoreCase);
    private Boolean _sealed, _disposed;

    public String Key { get; }
    public Int32 CellCount => _text.Length;
    public Int32 EncodedBytes { get; private set; }
    public IEnumerable<KeyValuePair<String, String>> PaintValues => _paint.Select(pair => pair);

    /// <summary>
    /// Columns past cells.Count start as empty text; for example, two cells with columnCount 4
    /// leave columns 2 and 3 empty.
    /// </summary>
    public WebListBoxRow(String key, IReadOnlyList<String> cells, Int32 columnCount, Action<Value> retain, Action<Value> release, Action<Int32>? validateByteChange = null)
    {
        if (String.IsNullOrEmpty(key) || Encoding.UTF8.GetByteCount(key) > 256) throw new ArgumentException("A row key requires 1 to 256 UTF-8 bytes.", nameof(key));
        if (columnCount < 0 || cells.Count > columnCount) throw new ArgumentException("A row has more cells than the column schema.", nameof(cells));
        Key = key; _retain = retain; _release = release; _validateByteChange = validateByteChange;
        _text = Enumerable.Repeat("", columnCount).ToArray(); _checks = new Boolean[columnCount]; _types = new WebListBoxCellType?[columnCount]; _tags = Enumerable.Repeat(Value.NothingValue, columnCount).ToArray();
        for (Int32 o = 0; o < cells.Count; o++) { ValidateText(cells[o]); _text[o] = cells[o]; }
        // The row cap is checked before the size is reported, so a row that is too large on its
        // own never reaches the callback.
        EncodedBytes = Measure(); ValidateRowBudget(EncodedBytes); _validateByteChange?.Invoke(EncodedBytes);
    }
    public String Text(Int32 column) { ValidateColumn(column); return _text[column]; }
    public Boolean Checked(Int32 column) { ValidateColumn(column); return _checks[column]; }
    public WebListBoxCellType? Type(Int32 column) { ValidateColumn(column); return _types[column]; }
    public Value CellTag(Int32 column) { ValidateColumn(column); return _tags[column]; }
    public String PaintValue(String name) { ThrowIfDisposed(); return _paint.GetValueOrDefault(name, ""); }
    public Value Tag { get { ThrowIfDisposed(); return _tag; } set { RequireMutable(); ReplaceTag(ref _tag, value); } }

    /// <summary>
    /// Each setter writes first and then re-measures. If the row cap or the owner's callback
    /// throws, the previous value is restored before rethrowing, so a failed set leaves both the
    /// cell and EncodedBytes unchanged.
    /// </summary>
    public void SetText(Int32 column, String value) { RequireMutable(); ValidateColumn(column); ValidateText(value); var previous = _text[column]; _text[column] = value; try { RecalculateBudget(); } catch { _text[column] = previous; throw; } }
    public void SetChecked(Int32 column, Boolean value) { RequireMutable(); ValidateColumn(column); var previous = _checks[column]; _checks[column] = value; try { RecalculateBudget(); } catch { _checks[column] = previous; throw; } }
    public void SetType(Int32 column, WebListBoxCellType? value) { RequireMutable(); ValidateColumn(column); if (value is not null && !Enum.IsDefined(value.Value)) throw new ArgumentOutOfRangeException(nameof(value)); var previous = _types[column]; _types[column] = value; try { RecalculateBudget(); } catch { _types[column] = previous; throw; } }
    public void SetCellTag(Int32 column, Value value) { RequireMutable(); ValidateColumn(column); ReplaceTag(ref _tags[column], value); }
    public void SetPaintValue(String name, String value)
    {
        RequireMutable();
        if (String.IsNullOrEmpty(name)) throw new ArgumentException("A drawing value requires a name.", nameof(name));
        ArgumentNullException.ThrowIfNull(value);
        var existed = _paint.TryGetValue(name, out var previous);
        _paint[name] = value;
        try
        {
            // The 16 KiB limit applies to the drawing map serialized alone and is checked before
            // the whole-row measure. Either failure puts back the old entry, or removes the name
            // if it is new.
            if (JsonSerializer.SerializeToUtf8Bytes(_paint).Length > 16 * 1024) throw new ArgumentOutOfRangeException(nameof(value), "Drawing metadata exceeds 16 KiB per row.");
            RecalculateBudget();
        }
        catch { if (existed) _paint[name] = previous!; else _paint.Remove(name); throw; }
    }
    /// <summary>
    /// New column i takes old column order[i], so [2,0,1] moves the last column first. The order
    /// must be a permutation of 0..CellCount-1. No tag is dropped, so the retain counts stay as
    /// they are.
    /// </summary>
    internal void ReorderColumns(IReadOnlyList<Int32> order)
    {
        ThrowIfDisposed();
        if (order.Count != CellCount || order.Any(index => index < 0 || index >= CellCount) || order.Distinct().Count() != CellCount) throw new ArgumentException("The ListBox column order is invalid.", nameof(order));
        _text = order.Select(index => _text[index]).ToArray();
        _checks = order.Select(index => _checks[index]).ToArray();
        _types = order.Select(index => _types[index]).ToArray();
        _tags = order.Select(index => _tags[index]).ToArray();
    }
    /// <summary>
    /// Text goes through the constructor, while checks, types and paint are copied directly. Tags
    /// go through the setters, so each shared tag is retained again for the clone. A cell without
    /// its own type takes columns[o].Type when columns is given. Any failure disposes the clone,
    /// releasing what it retained.
    /// </summary>
    public WebListBoxRow Clone(IReadOnlyList<WebListBoxColumn>? columns = null)
    {
        ThrowIfDisposed();
        var clone = new WebListBoxRow(Key, _text, CellCount, _retain, _release);
        try
        {
            clone.Tag = Tag;
            for (var o = 0; o < CellCount; o++) { clone._checks[o] = _checks[o]; clone._types[o] = _types[o] ?? columns?[o].Type; clone.SetCellTag(o, _tags[o]); }
            foreach (var p in _paint) clone._paint.Add(p.Key, p.Value);
            // The size is measured again because checks, types and paint were written without
            // RecalculateBudget.
            clone.EncodedBytes = clone.Measure(); ValidateRowBudget(clone.EncodedBytes); return clone;
        }
        catch { clone.Dispose(); throw; }
    }
    public void Seal() { ThrowIfDisposed(); _sealed = true; }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true; _release(_tag); foreach (var value in _tags) _release(value);
        _tag = Value.NothingValue; _text = []; _checks = []; _types = []; _tags = []; _paint.Clear();
    }
    private void ReplaceTag(ref Value target, Value value)
    {
        // Storing an equal value does nothing, so reassignment leaves the retain counts unchanged.
        // Because the new value is retained first, a throwing retain leaves the old value in the
        // slot.
        if (target.Equals(value)) return;
        _retain(value); var previous = target; target = value; _release(previous);
    }
    private void ValidateColumn(Int32 column) { ThrowIfDisposed(); if (column < 0 || column >= CellCount) throw new ArgumentOutOfRangeException(nameof(column)); }
    private void RequireMutable() { if (_sealed) throw new InvalidOperationException("The row request has completed and is sealed."); ThrowIfDisposed(); }
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
    internal static void ValidateText(String text) { ArgumentNullException.ThrowIfNull(text); if (Encoding.UTF8.GetByteCount(text) > 64 * 1024) throw new ArgumentOutOfRangeException(nameof(text), "A cell exceeds 64 KiB of UTF-8 text."); }
    /// <summary>
    /// The callback gets the change from the last accepted size; for example, 300 to 420 bytes
    /// passes +120. EncodedBytes moves only after the callback accepts.
    /// </summary>
    private void RecalculateBudget() { var measured = Measure(); ValidateRowBudget(measured); _validateByteChange?.Invoke(measured - EncodedBytes); EncodedBytes = measured; }
    /// <summary>
    /// Tags are not counted. The size is the UTF-8 JSON length plus one byte.
    /// </summary>
    private Int32 Measure() => JsonSerializer.SerializeToUtf8Bytes(new { Key, Cells = _text, Checked = _checks, Types = _types, Paint = _paint }).Length + 1;
    private static void ValidateRowBudget(Int32 bytes) { if (bytes > 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(bytes), "An encoded row exceeds 1 MiB."); }
}

/// <summary>
/// Items live in 256-slot arrays keyed by segment number, so index 600 sits in segment 2 at offset
/// 88. Growth allocates one segment at a time.
/// </summary>
internal sealed class WebListBoxRows<T> where T : class
{
    private const Int32 SegmentSize = 256;
    private Dictionary<Int64, T[]> _segments = new();
    public Int64 Count { get; private set; }
    public T this[Int64 index] { get { ValidateIndex(index); return _segments[index / SegmentSize][index % SegmentSize]; } set { ArgumentNullException.ThrowIfNull(value); ValidateIndex(index); _segments[index / SegmentSize][index % SegmentSize] = value; } }
    public Int64 Add(T row)
    {
        ArgumentNullException.ThrowIfNull(row); if (Count == Int64.MaxValue) throw new OverflowException("The row count exceeds the Telsaren Integer range.");
        var index = Count; var segment = index / SegmentSize; if (!_segments.TryGetValue(segment, out var values)) { values = new T[SegmentSize]; _segments.Add(segment, values); }
        values[index % SegmentSize] = row; Count++; return index;
    }
    public void Insert(Int64 index, T row)
    {
        // Add grows Count and allocates any needed segment. Later items then shift up one place
        // and the row fills the gap, so inserting at 1 into [a,b,c] gives [a,row,b,c].
        if (index < 0 || index > Count) throw new ArgumentOutOfRangeException(nameof(index)); Add(row);
        for (var current = Count - 1; current > index; current--) this[current] = this[current - 1]; this[index] = row;
    }
    public T RemoveAt(Int64 index)
    {
        // Later items shift down one place and the vacated last slot is cleared. When that slot
        // was offset 0, its segment is now empty and is dropped; going from 257 to 256 items
        // removes segment 1.
        var removed = this[index]; for (var current = index; current < Count - 1; current++) this[current] = this[current + 1]; Count--;
        var segment = Count / SegmentSize; var offset = Count % SegmentSize; _segments[segment][offset] = default!; if (offset == 0) _segments.Remove(segment); return removed;
    }
    public IEnumerable<T> Enumerate() { for (Int64 index = 0; index < Count; index++) yield return this[index]; }
    public void Clear() { _segments.Clear(); Count = 0; }
    /// <summary>
    /// This is a bottom-up merge sort that builds a fresh list on each pass and doubles the run
    /// width. Ties take the left item, so equal items keep their order. The width jumps to Count
    /// once doubling would pass it, so Count 5 runs widths 1, 2 and 4.
    /// </summary>
    public void Sort(Comparison<T> compare)
    {
        ArgumentNullException.ThrowIfNull(compare); if (Count < 2) return;
        var source = this;
        for (Int64 width = 1; width < Count; width = width > Count / 2 ? Count : width * 2)
        {
            var destination = new WebListBoxRows<T>();
            for (Int64 left = 0, right; left < Count; left = right)
            {
                var middle = left + Math.Min(width, Count - left); right = middle + Math.Min(width, Count - middle);
                for (Int64 i = left, j = middle; i < middle || j < right;)
                    destination.Add(j == right || (i < middle && compare(source[i], source[j]) <= 0) ? source[i++] : source[j++]);
            }
            source = destination;
        }
        // Only the segments are taken over; Count stays the same because every pass writes all
        // items.
        _segments = source._segments;
    }
    private void ValidateIndex(Int64 index) { if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index)); }
}
