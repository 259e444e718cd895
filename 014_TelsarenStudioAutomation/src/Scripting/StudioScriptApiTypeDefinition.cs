namespace Telsaren.Studio.Automation.Scripting;

/// <summary>
/// Describes a Studio-owned type exposed by the Scripting API definition.
/// </summary>
public sealed record StudioScriptApiTypeDefinition(
    string Name,
    StudioScriptApiTypeKind Kind,
    string? BaseTypeName,
    bool IsConstructible,
    string Description,
    string Since);
