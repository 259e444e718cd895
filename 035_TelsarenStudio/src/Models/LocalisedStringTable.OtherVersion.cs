/*
 * Holds one locale's string entries under ordinal, case-sensitive keys, with a copy method and a
 * content comparison.
 */
namespace Telsaren.Studio.Models;

public class LocalisedStringTable
{
    public string Locale { get; set; } = "";
    public Dictionary<string, string> Entries { get; } = new(StringComparer.Ordinal);

    public LocalisedStringTable DeepClone()
    {
        var clone = new LocalisedStringTable { Locale = Locale };
        // Strings are immutable, so copying each pair gives a table whose dictionary is fully
        // independent of this one.
        foreach (var (key, value) in Entries) clone.Entries[key] = value;
        return clone;
    }

    public bool ContentEquals(LocalisedStringTable? other)
    {
        if (other == null) return false;
        // Locale names match case-insensitively, so "en-GB" equals "en-gb", while keys and values
        // must match exactly.
        if (!string.Equals(Locale, other.Locale, StringComparison.OrdinalIgnoreCase)) return false;
        // Equal counts plus every key of this table being found in the other mean both tables hold
        // the same key set.
        if (Entries.Count != other.Entries.Count) return false;
        foreach (var (key, value) in Entries)
        {
            if (!other.Entries.TryGetValue(key, out var otherValue)) return false;
            if (!string.Equals(value, otherValue, StringComparison.Ordinal)) return false;
        }
        return true;
    }
}
