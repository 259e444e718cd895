using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Models;

/// <summary>
/// One source document as automation sees it. ProjectId is null for shared code; ParentModuleId is
/// set when the document is nested under a module. DocumentVersion guards text edits.
/// </summary>
public sealed record AutomationDocumentSnapshot(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] AutomationSourceKind Kind,
    [property: JsonPropertyName("projectId")] string? ProjectId,
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("parentModuleId")] string? ParentModuleId,
    [property: JsonPropertyName("documentVersion")] long DocumentVersion,
    [property: JsonPropertyName("textLength")] int TextLength);

/// <summary>Where a new or moved source goes: its scope, project, folder and parent module.</summary>
public sealed record AutomationSourceContainer(
    [property: JsonPropertyName("scope")] AutomationSourceScope Scope,
    [property: JsonPropertyName("projectId")] string? ProjectId,
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("parentModuleId")] string? ParentModuleId);

/// <summary>One parameter of the selected member.</summary>
public sealed record AutomationParameter(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type);
