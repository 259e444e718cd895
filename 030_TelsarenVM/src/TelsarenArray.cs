/*
 * Stores the VM's array values in a growable list, with an optional lazy mode for the result of
 * splitting a string by a separator. In lazy mode the source text is scanned one field at a time,
 * recording start and length pairs and caching each substring only when it is read. Read
 * operations such as indexing, First, Count, IndexOf and enumeration work on the view directly and
 * scan only as far as they need. Every mutating call first copies all fields into the list and
 * drops the split state. While the view is active the list holds nothing, so the two modes never
 * mix.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Telsaren.VM;

public class TelsarenArray : TelsarenObject, IEnumerable<Value>
{
    /// <summary>
    /// Backing store for ordinary arrays; it stays empty until a split view is materialized or
    /// discarded.
    /// </summary>
    private readonly List<Value> _items;
    /// <summary>
    /// Start and length of each field found so far, in source order; it runs parallel to
    /// _splitValues and is null once the view is dropped.
    /// </summary>
    private List<(int Start, int Length)>? _splitRanges;
    /// <summary>
    /// Cached substring for each range, null until that field is first read.
    /// </summary>
    private List<string?>? _splitValues;
    private string? _splitSource;
    private string? _splitSeparator;
    private char _splitSeparatorChar;
    private bool _splitSeparatorIsChar;
    /// <summary>
    /// _splitFieldStart is where the next field begins and _splitScanPosition is where the next
    /// separator search starts; after each found separator they are equal.
    /// </summary>
    private int _splitFieldStart;
    private int _splitScanPosition;
    /// <summary>
    /// Set once the final field, the one with no separator after it, has been recorded; no scanning
    /// happens after that.
    /// </summary>
    private bool _splitFullyScanned;

    public TelsarenArray()
    {
        _items = [];
    }

    public TelsarenArray(int capacity)
    {
        _items = new List<Value>(capacity);
    }

    // A split result is a lazy read-only view over the source string. The
    // parser stores only source/separator/ranges until the program asks for an
    // element, so unused split results do not allocate one string object per
    // field. The first mutation materializes the view into the ordinary backing
    // list and then deliberately relinquishes all of the retained source state.
    private TelsarenArray(string splitSource, string splitSeparator)
    {
        _items = [];
        _splitRanges = [];
        _splitValues = [];
        _splitSource = splitSource;
        _splitSeparator = splitSeparator;
        if (splitSeparator.Length == 1)
        {
            _splitSeparatorChar = splitSeparator[0];
            _splitSeparatorIsChar = true;
        }
    }

    /// <summary>
    /// A zero-length separator takes the eager path because the scanner advances past each match by
    /// the separator length and would never move forward.
    /// </summary>
    internal static TelsarenArray CreateSplitView(string source, string separator)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(separator);
        if (separator.Length == 0)
        {
            // Preserve the .NET Split overload's behavior for the pathological
            // empty separator case; it is not on the ordinary field-parser path.
            var singleCharacterFields = source.Split(separator, StringSplitOptions.None);
            var fields = new TelsarenArray(singleCharacterFields.Length);
            foreach (var field in singleCharacterFields) fields.Add(Value.Str(field));
            return fields;
        }
        // Any non-empty separator gets a lazy view, and nothing is scanned until first use.
        return new TelsarenArray(source, separator);
    }

    public override TelsarenClass? Class => null;

    public int Count
    {
        get
        {
            // In split mode the count is unknown until the whole source has been scanned, so
            // reading it forces a full scan.
            if (!HasSplitView) return _items.Count;
            EnsureSplitFullyScanned();
            return _splitRanges!.Count;
        }
    }

    /// <summary>
    /// While a split view is active this list is empty, so callers see only materialized contents.
    /// </summary>
    internal IReadOnlyList<Value> Items => _items;

    public int Capacity
    {
        get
        {
            if (!HasSplitView) return _items.Capacity;
            EnsureSplitFullyScanned();
            // The list is normally still empty in split mode, so this reports the field count,
            // e.g. 3 for "a,b,c".
            return Math.Max(_items.Capacity, _splitRanges!.Count);
        }
    }

    public Value this[int index]
    {
        get
        {
            if (TryGetValue(index, out var value)) return value;
            // A failed read reports the full element count, so a split source is scanned to its
            // end before the throw; the helper throws in both modes, so the return below is never
            // reached.
            ThrowIndexOutOfRange(index);
            return default;
        }
        set
        {
            // The bounds check comes before materializing, so an out-of-range write leaves a split
            // view lazy.
            if (!HasIndex(index)) ThrowIndexOutOfRange(index);
            MaterializeSplit();
            _items[index] = value;
        }
    }

    public void Add(Value value)
    {
        MaterializeSplit();
        _items.Add(value);
    }

    public void Insert(int index, Value value)
    {
        MaterializeSplit();
        // Materializing comes before this check because the valid range, 0 to Count inclusive,
        // needs the full field count.
        if (index < 0 || index > _items.Count)
            throw new IndexOutOfRangeException($"Index {index} is out of range for array with {_items.Count} elements.");
        _items.Insert(index, value);
    }

    public void RemoveAt(int index)
    {
        MaterializeSplit();
        ValidateIndex(index);
        _items.RemoveAt(index);
    }

    public void Clear()
    {
        _items.Clear();
        ClearSplitView();
    }

    public int IndexOf(Value value) => IndexOf(value, caseSensitive: false);

    public int IndexOf(Value value, bool caseSensitive)
    {
        // Every element of a split view is a string, so a non-string value can never match.
        if (HasSplitView && !value.IsString) return -1;
        return IndexOf(value, 0, Count, caseSensitive);
    }

    public int IndexOf(Value value, int startIndex, int count) =>
        IndexOf(value, startIndex, count, caseSensitive: false);

    public int IndexOf(Value value, int startIndex, int count, bool caseSensitive)
    {
        // startIndex may equal Count when count is 0; the loop then does not run and the result is
        // -1.
        if (startIndex < 0 || startIndex > Count)
            throw new ArgumentOutOfRangeException(nameof(startIndex), "Start index is out of range.");

        if (count < 0 || count > Count - startIndex)
            throw new ArgumentOutOfRangeException(nameof(count), "Count is out of range.");

        if (HasSplitView)
        {
            if (!value.IsString) return -1;
            EnsureSplitFullyScanned();
            var end = startIndex + count;
            // Split fields compare as ordinal text, ignoring case unless asked; ordinary elements
            // go through ValuesEqual instead.
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            for (var i = startIndex; i < end; i++)
            {
                if (string.Equals(GetSplitString(i), value.AsString, comparison))
                    return i;
            }
            return -1;
        }

        var lastIndex = startIndex + count;
        for (var i = startIndex; i < lastIndex; i++)
        {
            if (ValuesEqual(_items[i], value, caseSensitive)) return i;
        }
        return -1;
    }

    public bool Contains(Value value) => IndexOf(value) >= 0;

    public bool Contains(Value value, bool caseSensitive) => IndexOf(value, caseSensitive) >= 0;

    private static bool ValuesEqual(Value left, Value right, bool caseSensitive)
    {
        // Only a case-sensitive comparison of two strings bypasses Value.Equals; every other
        // pairing, including case-insensitive strings, uses it.
        if (caseSensitive && left.IsString && right.IsString)
            return string.Equals(left.AsString, right.AsString, StringComparison.Ordinal);

        return left.Equals(right);
    }

    public Value Last()
    {
        if (!HasSplitView)
        {
            if (_items.Count == 0)
                throw new InvalidOperationException("Cannot get last element of empty array.");
            return _items[^1];
        }

        EnsureSplitFullyScanned();
        if (_splitRanges!.Count == 0)
            throw new InvalidOperationException("Cannot get last element of empty array.");
        // The last field's position is known only after the scan reaches the end of the source.
        return GetSplitValue(_splitRanges.Count - 1);
    }

    public Value Pop()
    {
        MaterializeSplit();
        if (_items.Count == 0)
            throw new InvalidOperationException("Cannot pop from empty array.");
        var value = _items[^1];
        _items.RemoveAt(_items.Count - 1);
        return value;
    }

    public Value First()
    {
        // Only the first range needs parsing here, so First on a long split source does not scan
        // the rest.
        if (TryGetValue(0, out var value)) return value;
        throw new InvalidOperationException("Cannot get first element of empty array.");
    }

    public bool Remove(Value value)
    {
        // Materializing first means the index found below refers to the backing list that RemoveAt
        // changes.
        MaterializeSplit();
        var index = IndexOf(value);
        if (index < 0) return false;
        _items.RemoveAt(index);
        return true;
    }

    public void Reverse()
    {
        MaterializeSplit();
        _items.Reverse();
    }

    public void Sort(Comparison<Value> comparison)
    {
        MaterializeSplit();
        _items.Sort(comparison);
    }

    public void Shuffle(Random random)
    {
        MaterializeSplit();
        // Fisher-Yates: each pass swaps position i with a random j in 0..i; for 4 elements, i runs
        // 3, 2, 1.
        for (var i = _items.Count - 1; i > 0; i--)
        {
            var j = random.Next(i + 1);
            (_items[i], _items[j]) = (_items[j], _items[i]);
        }
    }

    public void Resize(int count, Value defaultValue)
    {
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count), "Count must be non-negative.");

        MaterializeSplit();
        while (_items.Count > count) _items.RemoveAt(_items.Count - 1);
        while (_items.Count < count) _items.Add(defaultValue);
    }

    public void Reserve(int capacity)
    {
        if (capacity < 0)
            throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be non-negative.");

        if (HasSplitView)
        {
            // The split view cannot be backed by the item list without giving up
            // laziness. Reserving therefore forces the scan and materializes the
            // view with at least the requested capacity.
            MaterializeSplit(capacity);
        }
        else if (_items.Capacity < capacity)
        {
            _items.Capacity = capacity;
        }
    }

    public void TrimExcess()
    {
        MaterializeSplit();
        _items.TrimExcess();
    }

    private void ValidateIndex(int index)
    {
        if (index < 0 || index >= _items.Count)
            throw new IndexOutOfRangeException($"Index {index} is out of range for array with {_items.Count} elements.");
    }

    private bool HasSplitView => _splitSource != null;

    /// <summary>An Integer index beyond the int range is out of bounds, not narrowed onto a small position.</summary>
    internal bool TryGetValue(long index, out Value value)
    {
        value = default;
        // The range check runs before the cast, so an index of 2^32 returns false rather than
        // wrapping to 0.
        return index is >= 0 and <= int.MaxValue && TryGetValue((int)index, out value);
    }

    internal bool TryGetValue(int index, out Value value)
    {
        if (!HasSplitView)
        {
            if (index < 0 || index >= _items.Count)
            {
                value = default;
                return false;
            }
            value = _items[index];
            return true;
        }

        if (!HasIndex(index))
        {
            value = default;
            return false;
        }
        value = GetSplitValue(index);
        return true;
    }

    private void MaterializeSplit(int reservedCapacity = 0)
    {
        if (!HasSplitView) return;

        // Restore the complete logical array into the backing list, then drop
        // the retained split state.
        EnsureSplitFullyScanned();
        // Example: Reserve(10) on a three-field view leaves capacity 10 and three items.
        var capacity = Math.Max(reservedCapacity, _splitRanges!.Count);
        if (_items.Capacity < capacity) _items.Capacity = capacity;
        // Cached substrings are reused, and the rest are created now, in source order.
        for (var i = 0; i < _splitRanges!.Count; i++) _items.Add(GetSplitValue(i));
        // Dropping the state is what ends split mode, since HasSplitView tests only the source
        // reference.
        ClearSplitView();
    }

    private bool HasIndex(int index)
    {
        if (!HasSplitView) return index >= 0 && index < _items.Count;
        if (index < 0) return false;
        // Parsing goes only as far as needed: asking for index 1 of "a,b,c" records two ranges and
        // leaves the rest unscanned.
        if (_splitRanges!.Count > index) return true;
        while (!_splitFullyScanned && _splitRanges.Count <= index) ParseNextSplitRange();
        return index < _splitRanges.Count;
    }

    private void EnsureSplitFullyScanned()
    {
        if (!HasSplitView || _splitFullyScanned) return;
        while (!_splitFullyScanned) ParseNextSplitRange();
    }

    private void ParseNextSplitRange()
    {
        var source = _splitSource!;
        // The finder mode is invariant for a given array: a single-character
        // separator uses the char search, anything longer an ordinal string search.
        var separatorIndex = _splitSeparatorIsChar
            ? source.IndexOf(_splitSeparatorChar, _splitScanPosition)
            : source.IndexOf(_splitSeparator!, _splitScanPosition, StringComparison.Ordinal);
        // With no further separator, the tail becomes the last field, which may be empty, as after
        // a trailing separator or for an empty source.
        if (separatorIndex < 0)
        {
            _splitRanges!.Add((_splitFieldStart, source.Length - _splitFieldStart));
            _splitValues!.Add(null);
            _splitFullyScanned = true;
            return;
        }
        // For "a,,b" split on ",", matches at 1 and 2 give ranges (0,1) and (2,0), then the tail
        // gives (3,1): three fields in all.
        _splitRanges!.Add((_splitFieldStart, separatorIndex - _splitFieldStart));
        _splitValues!.Add(null);
        // The search skips the whole separator; for "xabyab" split on "ab", the match at 1 makes
        // the next search start at 3.
        _splitScanPosition = separatorIndex + (_splitSeparatorIsChar ? 1 : _splitSeparator!.Length);
        _splitFieldStart = _splitScanPosition;
    }

    private Value GetSplitValue(int index) => Value.Str(GetSplitString(index));

    private string GetSplitString(int index)
    {
        var value = _splitValues![index];
        // Each substring is created once and cached, so repeated reads of a field return the same
        // string object.
        if (value != null) return value;
        var range = _splitRanges![index];
        value = _splitSource!.Substring(range.Start, range.Length);
        _splitValues[index] = value;
        return value;
    }

    private void ClearSplitView()
    {
        // Resetting every field returns the object to plain list mode; the next view check sees a
        // null source.
        _splitRanges = null;
        _splitValues = null;
        _splitSource = null;
        _splitSeparator = null;
        _splitSeparatorChar = '\0';
        _splitSeparatorIsChar = false;
        _splitFieldStart = 0;
        _splitScanPosition = 0;
        _splitFullyScanned = false;
    }

    public IEnumerator<Value> GetEnumerator()
    {
        // The split iterator scans the source fully on its first MoveNext, not when GetEnumerator
        // is called.
        if (HasSplitView) return EnumerateSplitView().GetEnumerator();
        return _items.GetEnumerator();
    }

    private IEnumerable<Value> EnumerateSplitView()
    {
        EnsureSplitFullyScanned();
        for (var i = 0; i < _splitRanges!.Count; i++) yield return GetSplitValue(i);
    }

    private void ThrowIndexOutOfRange(int index)
    {
        // For plain arrays ValidateIndex throws here with the list count, so only split views
        // reach the scan and the throw below.
        if (!HasSplitView) ValidateIndex(index);
        EnsureSplitFullyScanned();
        throw new IndexOutOfRangeException($"Index {index} is out of range for array with {_splitRanges!.Count} elements.");
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Count forces a full scan of a split view.
    /// </summary>
    public override string ToString() => $"Array({Count})";
}
