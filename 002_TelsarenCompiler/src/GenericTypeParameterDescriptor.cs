namespace Telsaren.Compiler;

/// <summary>An immutable, target-neutral generic type parameter and its constraints.</summary>
public sealed record GenericTypeParameterDescriptor(string Name, IReadOnlyList<string> Constraints);
