/*
 * Holds one locale's strings as a default entry map plus per-platform override maps, all keyed
 * ordinally. SetOverride creates a platform's map on its first value and removes the map when its
 * last key is cleared. GetScopedTables turns this state into loader tables. DeepClone and
 * ContentEquals copy and compare the whole structure, overrides included.
 */
using System.Collections.Immutable;
using Telsaren.StdLib;

namespace Telsaren.Studio.Models;

/// <summary>
/// Current editable tables matching Telsaren loader structure: the default table plus
/// optional platform override tables. Keys are exact; there is no folding or normalisation.
/// </summary>
public class LocalisedStringTable
{
    public string Locale { get; set; } = "";
    public Dictionary<string, string> Entries { get; } =
        new(StringComparer.Ordinal);
    private Dictionary<LocalisationPlatform, Dictionary<string, string>> Overrides { get; } = [];

    /// <summary>
    /// Each key is yielded once across the default map and every override map, with default keys
    /// first.
    /// </summary>
    public IEnumerable<string> Keys =>
        Entries.Keys
            .Concat(Overrides.Values.SelectMany(entries => entries.Keys))
            .Distinct(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, string> GetEntries(LocalisationPlatform platform)
    {
        // Any stands for the default map, and a platform without overrides gets an empty read-only
        // dictionary rather than null.
        if (platform == LocalisationPlatform.Any)
        {
            return Entries;
        }
        return Overrides.TryGetValue(platform, out Dictionary<string, string>? entries)
            ? entries
            : ImmutableDictionary<string, string>.Empty;
    }

    public void SetOverride(LocalisationPlatform platform, string key, string? value)
    {
        // This check runs before the null test, so clearing a key on a platform not listed in
        // LocalisationPlatforms.Overrides, Any included, also throws.
        if (!LocalisationPlatforms.Overrides.Contains(platform))
        {
            throw new ArgumentException("Select a specific platform for an override.", nameof(platform));
        }
        // A null value removes the key, and the platform's map is dropped once it is empty.
        // Removing a key that is absent changes nothing.
        if (value == null)
        {
            if (Overrides.TryGetValue(platform, out Dictionary<string, string>? entries)
                && entries.Remove(key)
                && entries.Count == 0)
            {
                Overrides.Remove(platform);
            }
            return;
        }
        if (!Overrides.TryGetValue(platform, out Dictionary<string, string>? target))
        {
            target = new Dictionary<string, string>(StringComparer.Ordinal);
            Overrides.Add(platform, target);
        }
        target[key] = value;
    }

    internal IEnumerable<LocalisationTable> GetScopedTables()
    {
        // The default table always comes first, then each platform with entries in
        // LocalisationPlatforms.Overrides order.
        yield return new LocalisationTable(Locale, Entries);
        foreach (LocalisationPlatform platform in LocalisationPlatforms.Overrides)
        {
            if (!Overrides.TryGetValue(platform, out Dictionary<string, string>? entries) || entries.Count == 0)
            {
                continue;
            }
            yield return new LocalisationTable(Locale, entries) { Platform = platform };
        }
    }

    public LocalisedStringTable DeepClone()
    {
        var clone = new LocalisedStringTable { Locale = Locale };
        foreach (KeyValuePair<string, string> entry in Entries)
        {
            clone.Entries[entry.Key] = entry.Value;
        }
        // Each override map is copied into a new ordinal dictionary, so edits to the clone leave
        // this table unchanged.
        foreach (KeyValuePair<LocalisationPlatform, Dictionary<string, string>> scope in Overrides)
        {
            clone.Overrides.Add(
                scope.Key,
                new Dictionary<string, string>(scope.Value, StringComparer.Ordinal));
        }
        return clone;
    }

    public bool ContentEquals(LocalisedStringTable? other)
    {
        if (other == null)
        {
            return false;
        }
        // Locale compares case-insensitively, so "en-GB" matches "en-gb", while keys and values
        // compare ordinally.
        if (!string.Equals(Locale, other.Locale, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Because the override counts must match, the All check below only needs to look up this
        // table's platforms in the other table.
        if (!EntriesEqual(Entries, other.Entries) || Overrides.Count != other.Overrides.Count)
        {
            return false;
        }
        return Overrides.All(scope =>
            other.Overrides.TryGetValue(scope.Key, out Dictionary<string, string>? otherEntries)
            && EntriesEqual(scope.Value, otherEntries));
    }

    private static bool EntriesEqual(
        Dictionary<string, string> left,
        Dictionary<string, string> right)
    {
        // With equal counts, finding every left key on the right with the same value means the two
        // maps hold exactly the same pairs.
        return left.Count == right.Count
            && left.All(pair =>
                right.TryGetValue(pair.Key, out string? rightValue)
                && string.Equals(pair.Value, rightValue, StringComparison.Ordinal));
    }
}
