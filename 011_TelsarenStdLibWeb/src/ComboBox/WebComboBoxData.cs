/*
 * Keeps a combo box's item list and answers case-insensitive lookups and type-ahead suggestions
 * over it. Every mutating method ends in Changed, which bumps Generation and drops the three
 * search structures. EnsureIndex then rebuilds them lazily on the next IndexOf or Suggestions
 * call, so a run of edits pays for only one rebuild. Items are created with the retain and release
 * callbacks and are disposed on removal, on clear, or on Dispose. Matching folds text with
 * ToUpperInvariant, while sorting compares the original text ordinally ignoring case.
 */
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.ListBox;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.ComboBox;

internal sealed class WebComboBoxData(
    Action<Value> retain,
    Action<Value> release) : IDisposable
{
    /// <summary>
    /// Caps both the suggestions returned per query and the display indexes stored per prefix node
    /// (the first one plus 255 more).
    /// </summary>
    public const int MaximumSuggestions = 256;

    private readonly Action<Value> _retain = retain;
    private readonly Action<Value> _release = release;
    private readonly WebListBoxRows<WebComboBoxItem> _items = new();
    /// <summary>
    /// Trie keyed by folded characters from the start of each item. Every node, the root included,
    /// lists the display indexes of the items that pass through it. It is null while the index is
    /// stale.
    /// </summary>
    private PrefixNode? _prefixRoot;
    /// <summary>
    /// Same shape as _prefixRoot but entered at each word start, so "YO" reaches "New York".
    /// </summary>
    private PrefixNode? _wordPrefixRoot;
    /// <summary>
    /// Entries sorted by folded text for the binary search in IndexOf. EnsureIndex tests this field
    /// for null to decide whether to rebuild.
    /// </summary>
    private SearchEntry[]? _searchIndex;
    private bool _disposed;

    /// <summary>
    /// Starts at 1 and rises on every Changed call. Callers compare it before and after an edit to
    /// learn whether anything changed.
    /// </summary>
    public long Generation { get; private set; } = 1;

    public long Count => _items.Count;

    public bool Sorted { get; private set; }

    /// <summary>
    /// An out-of-range index, including the -1 from a failed IndexOf, gives "" rather than
    /// throwing.
    /// </summary>
    public string ItemAt(long index) =>
        index < 0 || index >= Count ? "" : _items[index].Text;

    public Value ItemTag(long index) =>
        index < 0 || index >= Count ? Value.NothingValue : _items[index].Tag;

    public void SetItemTag(long index, Value tag)
    {
        ThrowIfDisposed();
        if (index < 0 || index >= Count) return;
        _items[index].SetTag(tag);
    }

    /// <summary>
    /// The case-insensitive path binary-searches to the first entry with the same folded text, then
    /// scans all equal entries for the smallest display index. The scan is needed because equal
    /// folded texts are ordered by exact text first. Example: items ["b","B"] give entries B@1 then
    /// b@0, since "B" &lt; "b" ordinally, and the result is 0. The case-sensitive path is a linear
    /// ordinal scan that returns the first hit.
    /// </summary>
    public long IndexOf(string text, bool caseSensitive)
    {
        ThrowIfDisposed();
        if (!caseSensitive)
        {
            EnsureIndex();
            var folded = Fold(text);
            var start = LowerBound(folded);
            var result = -1L;
            for (var index = start; index < _searchIndex!.Length && _searchIndex[index].Folded == folded; index++)
                result = result < 0 ? _searchIndex[index].DisplayIndex
                    : Math.Min(result, _searchIndex[index].DisplayIndex);
            return result;
        }

        for (long index = 0; index < Count; index++)
            if (string.Equals(_items[index].Text, text, StringComparison.Ordinal))
                return index;
        return -1;
    }

    public long IndexOfTag(Value tag)
    {
        ThrowIfDisposed();
        for (long index = 0; index < Count; index++)
            if (_items[index].Tag.Equals(tag)) return index;
        return -1;
    }

    public void Add(string text)
    {
        ThrowIfDisposed();
        text = Validate(text);
        var item = NewItem(text);
        // In sorted mode the item goes at the binary-search position, ahead of any existing items
        // that are equal ignoring case.
        if (Sorted) _items.Insert(FindSortedInsertIndex(text), item);
        else _items.Add(item);
        Changed();
    }

    public void AddRange(IEnumerable<string> items)
    {
        ThrowIfDisposed();
        // ToArray validates every string before any is added, so a rejected string leaves the list
        // untouched.
        var additions = items.Select(Validate).ToArray();
        if (additions.Length == 0) return;
        foreach (var text in additions) _items.Add(NewItem(text));
        if (Sorted) _items.Sort(CompareItems);
        Changed();
    }

    public void Insert(long index, string text)
    {
        ThrowIfDisposed();
        text = Validate(text);
        // When sorted, the requested index is ignored and not range-checked. Otherwise an index
        // equal to Count appends, and anything outside 0..Count is a silent no-op that leaves
        // Generation unchanged.
        if (!Sorted && (index < 0 || index > Count)) return;
        var item = NewItem(text);
        _items.Insert(Sorted ? FindSortedInsertIndex(text) : index, item);
        Changed();
    }

    public void Remove(long index)
    {
        ThrowIfDisposed();
        if (index < 0 || index >= Count) return;
        // RemoveAt hands back the removed item, which is disposed here.
        _items.RemoveAt(index).Dispose();
        Changed();
    }

    public void Clear()
    {
        ThrowIfDisposed();
        if (Count == 0) return;
        foreach (var item in _items.Enumerate()) item.Dispose();
        _items.Clear();
        Changed();
    }

    public void SetSorted(bool value)
    {
        ThrowIfDisposed();
        if (Sorted == value) return;
        Sorted = value;
        // Turning sorting off keeps the current order but still counts as a change.
        if (value && Count > 1) _items.Sort(CompareItems);
        Changed();
    }

    public void Sort()
    {
        ThrowIfDisposed();
        // Changed runs even for zero or one item, so Sort always bumps Generation.
        if (Count > 1) _items.Sort(CompareItems);
        Changed();
    }

    /// <summary>
    /// Full-text prefix matches are merged with word-prefix matches, the latter only for queries
    /// made entirely of letters and digits. A SortedSet puts them in display order without
    /// duplicates before the cut to 256. An empty query lands on the trie root, which holds the
    /// first 256 items. firstMatch comes from the full-text trie only, so "YO" against ["New York"]
    /// lists index 0 but reports no first match.
    /// </summary>
    public WebComboBoxSuggestionWindow Suggestions(
        long activationId,
        Guid controlId,
        Guid requestId,
        long inputRevision,
        string query)
    {
        ThrowIfDisposed();
        EnsureIndex();
        var folded = Fold(query);
        var matches = new SortedSet<long>();
        var innerNode = FindPrefixNode(_prefixRoot!, folded);
        AddPrefix(innerNode, matches);
        if (folded.Length > 0 && folded.All(char.IsLetterOrDigit))
            AddPrefix(FindPrefixNode(_wordPrefixRoot!, folded), matches);
        var prefixMatches = matches
            .Take(MaximumSuggestions)
            .Select(index => new WebComboBoxSuggestion(index, ItemAt(index)))
            .ToArray();
        var firstMatch = innerNode?.FirstDisplayIndex ?? -1;
        return new WebComboBoxSuggestionWindow(
            activationId,
            controlId,
            requestId,
            inputRevision,
            Generation,
            Count,
            firstMatch,
            firstMatch >= 0 ? ItemAt(firstMatch) : "",
            prefixMatches);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var item in _items.Enumerate()) item.Dispose();
        _items.Clear();
        _prefixRoot = null;
        _wordPrefixRoot = null;
        _searchIndex = null;
    }

    private WebComboBoxItem NewItem(string text) => new(text, _retain, _release);

    private static string Validate(string text)
    {
        // The StringList result is discarded and the call runs only for its checks. Any exception
        // it throws stops the caller before the list changes.
        WebPropertyValue.StringList([text], true);
        return text;
    }

    private static int CompareItems(WebComboBoxItem left, WebComboBoxItem right)
    {
        return StringComparer.OrdinalIgnoreCase.Compare(left.Text, right.Text);
    }

    /// <summary>
    /// Lower bound under ordinal ignore-case comparison: returns the first index whose text is not
    /// less than text. Example: ["apple","Banana"] with "banana" compares "apple" (less, low=1),
    /// then "Banana" (equal, high=1), giving 1.
    /// </summary>
    private long FindSortedInsertIndex(string text)
    {
        long low = 0, high = Count;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (StringComparer.OrdinalIgnoreCase.Compare(_items[middle].Text, text) < 0)
                low = middle + 1;
            else
                high = middle;
        }
        return low;
    }

    private void Changed()
    {
        // Checked before incrementing, so Generation never wraps to a negative value.
        if (Generation == long.MaxValue)
            throw new OverflowException("The ComboBox item generation exceeds the Telsaren Integer range.");
        Generation++;
        _prefixRoot = null;
        _wordPrefixRoot = null;
        _searchIndex = null;
    }

    private void EnsureIndex()
    {
        if (_searchIndex is not null) return;
        var root = new PrefixNode();
        var wordRoot = new PrefixNode();
        // Count is a long, so the capacity is clamped to Array.MaxLength and cast with checked.
        var entries = new List<SearchEntry>(checked((int)Math.Min(Count, Array.MaxLength)));
        for (long index = 0; index < Count; index++)
        {
            var text = _items[index].Text;
            var folded = Fold(text);
            entries.Add(new SearchEntry(folded, text, index));
            // The root takes every item, which is what an empty query returns.
            UpdateMatches(root, index);

            var node = root;
            foreach (var character in folded)
            {
                if (!node.Children.TryGetValue(character, out var child))
                {
                    child = new PrefixNode();
                    node.Children.Add(character, child);
                }
                node = child;
                UpdateMatches(node, index);
            }

            // A word starts at a letter or digit at position 0 or after a character that is
            // neither, and runs over the letters and digits that follow. Example: "X-RAY 2" yields
            // the words "X", "RAY" and "2".
            for (var start = 0; start < folded.Length; start++)
            {
                if (!char.IsLetterOrDigit(folded[start]) ||
                    start > 0 && char.IsLetterOrDigit(folded[start - 1]))
                    continue;
                node = wordRoot;
                for (var position = start;
                     position < folded.Length && char.IsLetterOrDigit(folded[position]);
                     position++)
                {
                    var character = folded[position];
                    if (!node.Children.TryGetValue(character, out var child))
                    {
                        child = new PrefixNode();
                        node.Children.Add(character, child);
                    }
                    node = child;
                    UpdateMatches(node, index);
                }
            }
        }

        // Ordered by folded text, then exact text, then display index, which is the order the
        // IndexOf scan relies on.
        entries.Sort((left, right) =>
        {
            var normalised = string.CompareOrdinal(left.Folded, right.Folded);
            if (normalised != 0) return normalised;
            var exact = string.CompareOrdinal(left.Text, right.Text);
            return exact == 0 ? left.DisplayIndex.CompareTo(right.DisplayIndex) : exact;
        });
        // Items are visited in display order, so FirstDisplayIndex is the node's smallest index
        // and later indexes append in ascending order. Appending stops once the node holds 256
        // indexes.
        void UpdateMatches(PrefixNode node, long index)
        {
            if (node.FirstDisplayIndex < 0)
            {
                node.FirstDisplayIndex = index;
                return;
            }
            if (node.AdditionalDisplayIndexes?.Count >= MaximumSuggestions - 1) return;
            node.AdditionalDisplayIndexes ??= [];
            node.AdditionalDisplayIndexes.Add(index);
        }
        _prefixRoot = root;
        _wordPrefixRoot = wordRoot;
        _searchIndex = entries.ToArray();
    }

    private static PrefixNode? FindPrefixNode(PrefixNode root, string folded)
    {
        var node = root;
        foreach (var character in folded)
        {
            if (!node.Children.TryGetValue(character, out var child)) return null;
            node = child;
        }
        return node;
    }

    private int LowerBound(string folded)
    {
        int low = 0, high = _searchIndex!.Length;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (string.CompareOrdinal(_searchIndex[middle].Folded, folded) < 0)
                low = middle + 1;
            else
                high = middle;
        }
        return low;
    }

    private static string Fold(string value) => value.ToUpperInvariant();

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    private static void AddPrefix(PrefixNode? node, ISet<long> matches)
    {
        if (node is null || node.FirstDisplayIndex < 0) return;
        matches.Add(node.FirstDisplayIndex);
        if (node.AdditionalDisplayIndexes is null) return;
        foreach (var index in node.AdditionalDisplayIndexes) matches.Add(index);
    }

    private sealed class PrefixNode
    {
        public long FirstDisplayIndex { get; set; } = -1;
        public List<long>? AdditionalDisplayIndexes { get; set; }
        public Dictionary<char, PrefixNode> Children { get; } = [];
    }

    private sealed record SearchEntry(string Folded, string Text, long DisplayIndex);
}
