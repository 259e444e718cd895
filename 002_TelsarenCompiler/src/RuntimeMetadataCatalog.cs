/*
 * Holds a validated snapshot of runtime type metadata: types with base names, members and their
 * parameters. Capture copies it from a live IBuiltInApiCatalog and Deserialize rebuilds it from
 * JSON; both go through the private constructor's validation. Lookups by type name ignore case,
 * and Serialize writes the same Types array back out so the data can round-trip.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Compiler;

public sealed class RuntimeMetadataCatalog
{
    /// <summary>
    /// A shared instance with no types, so every lookup on it returns empty members or a null base
    /// name.
    /// </summary>
    public static RuntimeMetadataCatalog Empty { get; } =
        new(ImmutableArray<Type>.Empty);

    public sealed record Type(
        string Name,
        string? BaseName,
        ImmutableArray<Member> Members);

    public sealed record Member(
        string Name,
        MemberDescriptorKind Kind,
        string TypeName,
        bool IsShared,
        bool IsAbstract,
        bool IsReadonly,
        ImmutableArray<Parameter> Parameters);

    /// <summary>
    /// Flags packs bit 1 for optional, 2 for a parameter array and 4 for by-ref, so an optional
    /// by-ref parameter stores 1|4 = 5.
    /// </summary>
    public sealed record Parameter(
        string Name,
        string TypeName,
        byte Flags)
    {
        /// <summary>
        /// Left out of the JSON when null, which keeps output short for parameters without a
        /// declared type name.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? DeclaredTypeName { get; init; }
    }

    /// <summary>
    /// Index over Types keyed by name, letting GetMembers and GetBaseName find a type without
    /// scanning the array.
    /// </summary>
    private readonly FrozenDictionary<string, Type> _types;

    public ImmutableArray<Type> Types { get; }

    private RuntimeMetadataCatalog(ImmutableArray<Type> types)
    {
        // Rejects a default array, null entries, empty names, a Kind value that is not a defined
        // enum member, and parameter flags with any bit above the low three set, so later code can
        // rely on complete records.
        if (types.IsDefault ||
            types.Any(type => type is null ||
                              string.IsNullOrEmpty(type.Name) ||
                              type.Members.IsDefault ||
                              type.Members.Any(member =>
                                  member is null ||
                                  string.IsNullOrEmpty(member.Name) ||
                                  string.IsNullOrEmpty(member.TypeName) ||
                                  !Enum.IsDefined(member.Kind) ||
                                  member.Parameters.IsDefault ||
                                  member.Parameters.Any(parameter =>
                                      parameter is null ||
                                      string.IsNullOrEmpty(parameter.Name) ||
                                      string.IsNullOrEmpty(parameter.TypeName) ||
                                      (parameter.Flags & ~0b111) != 0))))
        {
            throw new ArgumentException("Runtime metadata is incomplete.", nameof(types));
        }

        Types = types;
        // The OrdinalIgnoreCase comparer makes "list" and "List" resolve to the same type.
        _types = types.ToFrozenDictionary(
            type => type.Name,
            StringComparer.OrdinalIgnoreCase);
    }

    public static RuntimeMetadataCatalog Capture(IBuiltInApiCatalog catalog) =>
        new(catalog.GetRegisteredTypeNames()
            .Select(name => new Type(
                name,
                catalog.GetTypeBaseName(name),
                catalog.GetMembers(name)
                    .Select(member => new Member(
                        member.Name,
                        member.Kind,
                        member.Type.Name,
                        member.IsShared,
                        member.IsAbstract,
                        member.IsReadonly,
                        member.Parameters
                            .Select(parameter => new Parameter(
                                parameter.Name,
                                parameter.Type.Name,
                                (byte)((parameter.IsOptional ? 1 : 0) |
                                       (parameter.IsParamArray ? 2 : 0) |
                                       (parameter.IsByRef ? 4 : 0)))
                            {
                                // Set outside the positional record arguments because it is an
                                // init-only property, not a constructor parameter.
                                DeclaredTypeName = parameter.DeclaredTypeName
                            })
                            .ToImmutableArray()))
                    .ToImmutableArray()))
            .ToImmutableArray());

    /// <summary>
    /// An unknown name gives an empty array rather than null, so callers can iterate the result
    /// directly.
    /// </summary>
    public ImmutableArray<Member> GetMembers(string typeName) =>
        _types.GetValueOrDefault(typeName)?.Members ?? ImmutableArray<Member>.Empty;

    /// <summary>
    /// Null here can mean either an unknown type or a type without a base.
    /// </summary>
    public string? GetBaseName(string typeName) =>
        _types.GetValueOrDefault(typeName)?.BaseName;

    public string Serialize() =>
        System.Text.Json.JsonSerializer.Serialize(Types);

    /// <summary>
    /// The JSON passes through the same constructor checks, so incomplete metadata makes this throw
    /// ArgumentException.
    /// </summary>
    public static RuntimeMetadataCatalog Deserialize(string json) =>
        new(System.Text.Json.JsonSerializer.Deserialize<ImmutableArray<Type>>(json));
}
