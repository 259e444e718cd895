/*
 * Keeps one item's text and a Tag value, passing each newly set Tag to the retain callback and
 * each dropped Tag, on replacement or Dispose, to release.
 */
using Telsaren.VM;

namespace Telsaren.StdLib.Web.ComboBox;

// One native item.
internal sealed class WebComboBoxItem(string text, Action<Value> retain, Action<Value> release)
    : IDisposable
{
    private readonly Action<Value> _retain = retain;
    private readonly Action<Value> _release = release;
    private Value _tag = Value.NothingValue;

    public string Text { get; } = text;
    public Value Tag => _tag;
    public void SetTag(Value tag)
    {
        // Setting an equal tag skips both callbacks.
        if (_tag.Equals(tag)) return;
        _retain(tag);
        var old = _tag;
        _tag = tag;
        _release(old);
    }
    public void Dispose() { _release(_tag); _tag = Value.NothingValue; }
}
