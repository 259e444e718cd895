using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Loader;

/// <summary>A planned exported type. Planning never instantiates the type.</summary>
internal sealed record PlannedType(string QualifiedName, string Description, string? Deprecation);

/// <summary>
/// Values keep the given order; planning only records them.
/// </summary>
internal sealed record PlannedEnum(
    string QualifiedName,
    string Description,
    IReadOnlyList<TelsarenEnumValue> Values);
