/*
 * Wraps a .NET Dictionary of Value pairs that accepts only certain key kinds. Every keyed
 * operation, reads included, runs ValidateKey first, so an unsupported key raises a RuntimeError
 * instead of returning a miss. The other operations pass straight through to the inner dictionary,
 * and enumeration order is whatever that dictionary yields.
 */
using System.Runtime.InteropServices;
using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>
/// Hash-backed mutable Telsaren Dictionary.
/// .NET Dictionary does not guarantee insertion order; use TryGetKeyAt for indexed access.
/// </summary>
public class TelsarenDictionary : TelsarenObject, IEnumerable<KeyValuePair<Value, Value>>
{
    /// <summary>
    /// The comparer passed to the constructor decides key equality for every lookup.
    /// </summary>
    private readonly Dictionary<Value, Value> _items;

    public TelsarenDictionary() : this(0, HashableValueComparer.ForDictionary(false))
    {
    }

    public TelsarenDictionary(int capacity) : this(capacity, HashableValueComparer.ForDictionary(false))
    {
    }

    public TelsarenDictionary(int capacity, IEqualityComparer<Value> comparer)
    {
        ArgumentNullException.ThrowIfNull(comparer);
        _items = new Dictionary<Value, Value>(capacity, comparer);
    }

    public override TelsarenClass? Class => null;

    public int Count => _items.Count;
    /// <summary>
    /// EnsureCapacity(0) never grows the table, so it only reports the current capacity.
    /// </summary>
    public int Capacity => _items.EnsureCapacity(0);

    internal IEnumerable<KeyValuePair<Value, Value>> Entries => _items;
    internal bool HasStandardValueComparer => _items.Comparer is HashableValueComparer;

    public Value this[Value key]
    {
        get
        {
            ValidateKey(key);
            // A missing key throws KeyNotFoundException here; TryGetValue is the non-throwing
            // path.
            if (!_items.TryGetValue(key, out var value))
                throw new KeyNotFoundException($"Key not found in dictionary: {key}");
            return value;
        }
        set
        {
            ValidateKey(key);
            // Adds the key or overwrites the value already stored under it.
            _items[key] = value;
        }
    }

    public bool TryGetValue(Value key, out Value value)
    {
        ValidateKey(key);
        return _items.TryGetValue(key, out value);
    }

    public bool ContainsKey(Value key)
    {
        ValidateKey(key);
        return _items.ContainsKey(key);
    }

    public bool Remove(Value key) => Remove(key, out _);

    public bool Remove(Value key, out Value value)
    {
        ValidateKey(key);
        return _items.Remove(key, out value);
    }

    public void Clear() => _items.Clear();

    /// <summary>
    /// Ensure room for the supplied total entry count without changing Count, contents,
    /// or lookup behavior.
    /// </summary>
    public void Reserve(int capacity)
    {
        if (capacity < 0)
            throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be non-negative.");

        // EnsureCapacity never shrinks, so a request below the current capacity changes nothing.
        _items.EnsureCapacity(capacity);
    }

    public void TrimExcess() => _items.TrimExcess();

    public IEnumerable<Value> Keys => _items.Keys;

    /// <summary>
    /// Returns the key at the given zero-based position in the current enumeration order of the keys.
    /// </summary>
    public bool TryGetKeyAt(int index, out Value key)
    {
        // The bounds check lets out-of-range indexes return false without walking the keys.
        if (index < 0 || index >= Count) { key = default; return false; }

        int i = 0;
        // The walk is linear in index; for example, index 3 steps past keys 0 to 2 first.
        foreach (var k in _items.Keys)
        {
            if (i == index) { key = k; return true; }
            i++;
        }

        key = default;
        return false;
    }

    public IEnumerable<Value> Values => _items.Values;

    internal ref Value GetValueRefOrAddDefault(Value key, out bool existed)
    {
        ValidateKey(key);
        // With existed false, a default Value has just been inserted under key. The returned ref
        // stays valid only until the dictionary is next modified.
        return ref CollectionsMarshal.GetValueRefOrAddDefault(_items, key, out existed);
    }

    private static void ValidateKey(Value key)
    {
        // URL objects are accepted before the type switch, so they skip the type checks.
        if (key.IsObject && key.AsObject is TelsarenUrlValue)
        {
            return;
        }

        switch (key.Type)
        {
            case TelsarenType.Integer32:
            case TelsarenType.UInteger32:
            case TelsarenType.Nothing:
            case TelsarenType.Boolean:
            case TelsarenType.Integer:
            case TelsarenType.Double:
            case TelsarenType.Duration:
            case TelsarenType.String:
                break;

            default:
                // Any type outside the listed cases ends up here, reported as InvalidArgument with
                // no source location.
                throw new RuntimeError(
                    $"Cannot use {key.Type} as a dictionary key. Only Nothing, Boolean, Integer, Double, String, Duration, and URL are valid keys.",
                    SourceLocation.None,
                    ErrorCategory.InvalidArgument);
        }
    }

    public IEnumerator<KeyValuePair<Value, Value>> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => $"Dictionary({Count})";
}
