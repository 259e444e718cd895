namespace Telsaren.Compiler;

/// <summary>
/// The closed enumerations the language itself defines. The type checker registers each one the
/// built-in API catalog exposes; the runtimes build their enum classes from the same members, so
/// compiled values and runtime values agree.
/// </summary>
public static class BuiltInEnumRegistry
{
    public sealed record Member(string Name, long Value);

    public sealed record Definition(TypeSymbol Type, IReadOnlyList<Member> Members);

    public static IReadOnlyList<Definition> All { get; } =
    [
        new(TypeSymbol.SystemArchitectures,
        [
            new("Unknown", 0),
            new("X86", 1),
            new("X64", 2),
            new("Arm", 3),
            new("Arm64", 4)
        ])
    ];

    public static bool TryGetMembers(string typeName, out IReadOnlyList<Member> members)
    {
        var definition = All.FirstOrDefault(d => string.Equals(d.Type.Name, typeName, StringComparison.OrdinalIgnoreCase));
        members = definition?.Members ?? Array.Empty<Member>();
        return definition != null;
    }
}
