/*
 * Works out which concrete type each type parameter of a generic class stands for, as seen from a
 * receiver type. ForOwner walks from the receiver up its parent chain, binding each class's type
 * parameters to the current type's arguments. Substitute then carries those bindings into the
 * parent type until the requested owner is reached. Same compares types by kind flags and
 * case-insensitive metadata name.
 */
using System.Collections.Immutable;

namespace Telsaren.Compiler;

/// <summary>
/// Resolves closed generic receiver chains over the bound graph, deciding
/// which concrete type argument belongs to a generic owner.
/// </summary>
internal static class BoundGenericTypes
{
    internal static bool Same(BoundValueType left, BoundValueType right) =>
        left == right || (left.IsClass == right.IsClass && left.IsEnum == right.IsEnum &&
            left.IsTypeParameter == right.IsTypeParameter &&
            left.MetadataName.Equals(right.MetadataName, StringComparison.OrdinalIgnoreCase));

    internal static BoundValueType Substitute(
        BoundValueType type,
        IReadOnlyDictionary<string, BoundValueType> substitutions)
    {
        // A mapped type parameter is replaced outright, while an unmapped one falls through and is
        // kept.
        if (type.IsTypeParameter && substitutions.TryGetValue(type.Name, out var replacement))
            return replacement;
        // Rebuilds recursively so nested parameters are replaced too. For example, with T mapped
        // to Int, a dictionary of string to T becomes string to Int.
        var result = type with
        {
            ElementType = type.ElementType == null ? null : Substitute(type.ElementType, substitutions),
            KeyType = type.KeyType == null ? null : Substitute(type.KeyType, substitutions),
            ValueType = type.ValueType == null ? null : Substitute(type.ValueType, substitutions),
            TypeArguments = type.TypeArguments.IsDefaultOrEmpty
                ? type.TypeArguments
                : [.. type.TypeArguments.Select(argument => Substitute(argument, substitutions))],
        };
        return result;
    }

    internal static Dictionary<string, BoundValueType> ForOwner(
        BoundProgramme programme,
        BoundValueType receiver,
        string owner)
    {
        // A repeated class name ends the walk, so a cyclic parent chain cannot loop forever.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (receiver != null && seen.Add(receiver.Name))
        {
            var type = programme.Classes.FirstOrDefault(c => c.Name.Equals(receiver.Name, StringComparison.OrdinalIgnoreCase));
            if (type == null || type.TypeParameters.IsDefault) break;
            var substitutions = new Dictionary<string, BoundValueType>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < type.TypeParameters.Length; index++)
                substitutions.Add(type.TypeParameters[index], receiver.TypeArguments.IsDefaultOrEmpty || index >= receiver.TypeArguments.Length ? BoundValueType.Object : receiver.TypeArguments[index]);
            if (type.Name.Equals(owner, StringComparison.OrdinalIgnoreCase)) return substitutions;
            // The parent is written in this class's parameters, so it is substituted first to give
            // the next pass concrete arguments.
            receiver = type.ParentType != null ? Substitute(type.ParentType, substitutions) :
                type.Parent == null ? null : new BoundValueType(type.Parent) { IsClass = true };
        }
        // The owner was not found in the chain, so the result is an empty map.
        return new Dictionary<string, BoundValueType>(StringComparer.OrdinalIgnoreCase);
    }
}
