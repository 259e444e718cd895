using System.Collections.Immutable;

namespace Telsaren.Compiler;

/// <summary>
/// Stable semantic metadata for a user generic type declaration.
/// Parameter order is significant and is independent of type/member names.
/// </summary>
public sealed record GenericTypeDefinitionDescriptor(
    string Name,
    IReadOnlyList<GenericTypeParameterDescriptor> Parameters);
