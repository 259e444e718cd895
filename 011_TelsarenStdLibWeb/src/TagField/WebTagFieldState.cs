/*
 * Per-field tag storage for TagField: an ordered list of tags, each with text and an optional
 * script value, plus a capped suggestion list. Tag values stay alive through retain and release
 * callbacks supplied by the owner. WebTagFieldTag releases its value when the value is replaced or
 * the tag is disposed. The mutating members of WebTagFieldData, and both IndexOf lookups, throw
 * ObjectDisposedException once it is disposed.
 */
using Telsaren.StdLib.Web.Controls;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.TagField;

internal sealed class WebTagFieldTag(
    string text,
    Action<Value> retain,
    Action<Value> release) : IDisposable
{
    private readonly Action<Value> _retain = retain;
    private readonly Action<Value> _release = release;
    /// <summary>
    /// Starts as Nothing; each value stored by SetData is retained once and released when replaced
    /// or on Dispose.
    /// </summary>
    private Value _data = Value.NothingValue;

    public string Text { get; set; } = text;
    public Value Data => _data;

    public void SetData(Value data)
    {
        // Setting the value already held returns early, avoiding an extra retain and release.
        if (_data.Equals(data)) return;
        _retain(data); // Retain before releasing so self-replacement is safe.
        var old = _data;
        _data = data;
        _release(old);
    }

    public void Dispose()
    {
        _release(_data);
        _data = Value.NothingValue;
    }
}

internal sealed class WebTagFieldData(Action<Value> retain, Action<Value> release) : IDisposable
{
    public const int MaximumSuggestions = 64;

    private readonly Action<Value> _retain = retain, _release = release;
    private readonly List<WebTagFieldTag> _tags = [];
    private readonly List<string> _suggestions = [];
    private bool _disposed;

    public int Count => _tags.Count;

    public string TextAt(int index) =>
        index is >= 0 && index < _tags.Count ? _tags[index].Text : "";

    public Value DataAt(int index) =>
        index is >= 0 && index < _tags.Count ? _tags[index].Data : Value.NothingValue;

    /// <summary>
    /// Returns a new array, so callers hold a snapshot that later tag changes do not alter.
    /// </summary>
    public IReadOnlyList<string> Texts => _tags.Select(tag => tag.Text).ToArray();

    public void SetTagText(int index, string text)
    {
        ThrowIfDisposed();
        if (index is >= 0 && index < _tags.Count) _tags[index].Text = text;
    }

    public void SetTagData(int index, Value data)
    {
        ThrowIfDisposed();
        if (index is >= 0 && index < _tags.Count) _tags[index].SetData(data);
    }

    public int IndexOf(string text, bool caseSensitive)
    {
        ThrowIfDisposed();
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        for (var index = 0; index < _tags.Count; index++)
            if (string.Equals(_tags[index].Text, text, comparison)) return index;

        return -1;
    }

    public int IndexOfTagData(Value data)
    {
        ThrowIfDisposed();
        for (var index = 0; index < _tags.Count; index++)
            if (_tags[index].Data.Equals(data)) return index;

        return -1;
    }

    /// <summary>
    /// New tags start with Nothing data; the returned index is the last position.
    /// </summary>
    public int Add(string text)
    {
        ThrowIfDisposed();
        _tags.Add(new WebTagFieldTag(text, _retain, _release));
        return _tags.Count - 1;
    }

    public void Remove(int index)
    {
        ThrowIfDisposed();
        // Out-of-range indexes are ignored; removing shifts every later tag down one index.
        if (index is < 0 || index >= _tags.Count) return;
        _tags[index].Dispose();
        _tags.RemoveAt(index);
    }

    public void RemoveAll()
    {
        ThrowIfDisposed();
        foreach (var tag in _tags) tag.Dispose();
        _tags.Clear();
    }

    public void AddSuggestion(string text)
    {
        ThrowIfDisposed();
        if (_suggestions.Count >= MaximumSuggestions || text.Length > 1024) return;
        _suggestions.Add(text);
    }

    public void RemoveAllSuggestions()
    {
        ThrowIfDisposed();
        _suggestions.Clear();
    }

    /// <summary>
    /// Returns a copy of the list.
    /// </summary>
    public IReadOnlyList<string> SuggestionTexts() => _suggestions.ToArray();

    /// <summary>
    /// Case-insensitive prefix filter that skips exact matches: source ["Red","Reddish","blue"]
    /// with prefix "red" gives ["Reddish"]. It reads only its arguments.
    /// </summary>
    public IReadOnlyList<string> PrefixMatchesFrom(
        IReadOnlyList<string> source, string prefix)
    {
        var matches = new List<string>();
        foreach (var text in source)
        {
            if (string.Equals(text, prefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) matches.Add(text);
        }

        return matches;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Releases every tag's data. RemoveAll checks _disposed itself, so the flag is set after.
        RemoveAll();
        _suggestions.Clear();
        _disposed = true;
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
