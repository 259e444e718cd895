/*
 * Describes one inspector property as an immutable record and checks descriptors one at a time and
 * as a group. ValidateAll runs Validate on each descriptor in sequence order and also enforces
 * case-insensitive uniqueness of Id across the whole sequence. The first failure throws and stops
 * the scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Services.Inspectors;

/// <summary>
/// Immutable, order-bearing description of one inspector property.
/// </summary>
internal sealed record InspectorDescriptor(
    string Id,
    string SectionId,
    string Section,
    string Label,
    string EditorId,
    string BindingId,
    int Order,
    string? ModelMember = null,
    IReadOnlyList<string>? Choices = null,
    string? Help = null,
    bool IsCustom = false,
    InspectorPropertySource? Source = null)
{
    /// <summary>
    /// Checks three things: the three required identities are present, EditorId is in the supplied
    /// editor set (compared with that set's own comparer), and Choices has no duplicates ignoring
    /// case. Section, Label and Order are not checked.
    /// </summary>
    internal void Validate(IReadOnlySet<string> editors)
    {
        if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(SectionId) || string.IsNullOrWhiteSpace(BindingId))
            throw new InvalidOperationException("Inspector metadata requires property, section and binding identities.");
        if (!editors.Contains(EditorId))
            throw new InvalidOperationException($"Inspector property '{Id}' uses unregistered editor '{EditorId}'.");
        // For example, ["Left", "left"] yields 1 distinct value against a Count of 2, so it
        // throws. A null Choices list passes.
        if (Choices is not null && Choices.Distinct(StringComparer.OrdinalIgnoreCase).Count() != Choices.Count)
            throw new InvalidOperationException($"Inspector property '{Id}' has duplicate choices.");
    }

    internal static void ValidateAll(IEnumerable<InspectorDescriptor> properties, IReadOnlySet<string> editors)
    {
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The sequence is enumerated once. Each descriptor is validated before its Id is recorded,
        // so a bad descriptor reports its own error before any duplicate-identity error.
        foreach (var property in properties)
        {
            property.Validate(editors);
            // Because the set ignores case, "Text" and "text" count as the same identity.
            if (!identities.Add(property.Id))
                throw new InvalidOperationException($"Duplicate inspector property identity '{property.Id}'.");
        }
    }
}
