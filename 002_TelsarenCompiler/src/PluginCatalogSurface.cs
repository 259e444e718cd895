using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace Telsaren.Compiler;

/// <summary>
/// Read-only API contract of a <see cref="PluginApiCatalog"/> union: the
/// case-insensitive surface of exported plugin type names, namespaces, enum
/// values and host-profile-unavailable members. It lets the snapshot and
/// checker consult structural plugin facts without fishing them out of the
/// concrete catalog type.
/// </summary>
public sealed class PluginCatalogSurface
{
    /// <summary>
    /// Every lookup set is frozen with a case-insensitive comparer so queries agree with the
    /// case-insensitive names used while composing.
    /// </summary>
    private readonly FrozenSet<string> _typeNames;
    private readonly FrozenSet<string> _namespaces;
    private readonly FrozenDictionary<string, FrozenDictionary<string, long>> _enumValues;
    private readonly FrozenDictionary<string, string> _memberUnavailability;

    internal PluginCatalogSurface(
        IEnumerable<string> typeNames,
        IEnumerable<string> namespaces,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, long>> enumValues,
        IReadOnlyDictionary<string, string> memberUnavailability)
    {
        _typeNames = typeNames.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        _namespaces = namespaces.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        // Both the outer enum-name key and each inner value-name key ignore case, so "Color.RED"
        // and "color.Red" resolve to the same value.
        _enumValues = enumValues.ToFrozenDictionary(
            pair => pair.Key,
            pair => pair.Value.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
        // Keys are "Type.Member" strings; the lookup below must build them with the same single
        // dot.
        _memberUnavailability = memberUnavailability.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>True when the catalogue exports a type with the exact case-insensitive name.</summary>
    public bool IsPluginType(string typeName) => _typeNames.Contains(typeName);

    /// <summary>True when any exported plugin name lives within the namespace or a sub-namespace of it.</summary>
    public bool ContainsNamespace(string name) => _namespaces.Contains(name);

    /// <summary>Enum type name to member name/value table of the exported enums.</summary>
    public IReadOnlyDictionary<string, FrozenDictionary<string, long>> EnumValues => _enumValues;

    /// <summary>
    /// Tries to describe an exported plugin member (<c>Type.Member</c>) that exists in the
    /// catalogue but is unavailable for a target host profile. Returns false for unknown members.
    /// </summary>
    public bool TryDescribeMemberUnavailability(string typeName, string memberName, out string message)
    {
        // The message is empty whenever the member is not recorded as unavailable.
        message = "";
        // Members admitted for the current host, and names never exported, both miss here, so
        // false does not tell those two cases apart.
        if (!_memberUnavailability.TryGetValue(typeName + "." + memberName, out var found))
        {
            return false;
        }

        message = found;
        return true;
    }

    /// <summary>A surface exporting nothing.</summary>
    public static PluginCatalogSurface Empty { get; } = new(
        Array.Empty<string>(),
        Array.Empty<string>(),
        new Dictionary<string, IReadOnlyDictionary<string, long>>(),
        new Dictionary<string, string>());
}
