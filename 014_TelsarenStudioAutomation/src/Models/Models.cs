/*
 * Immutable records carry editor context, solution and project snapshots and text edits, with each
 * property pinned to a fixed camelCase JSON name so the wire format does not depend on the
 * serializer's naming settings. A solution snapshot nests project snapshots, which in turn nest
 * document snapshots. The enum converters make the enums travel as names rather than numbers.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Models;

/// <summary>
/// Parameters defaults to a default ImmutableArray, not an empty one, so reading Length or
/// enumerating it throws until a value is given; check IsDefault first. ReturnType defaults to an
/// empty string.
/// </summary>
public sealed record AutomationSelectedMember(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("range")] AutomationTextRange Range,
    [property: JsonPropertyName("parameters")] ImmutableArray<AutomationParameter> Parameters = default,
    [property: JsonPropertyName("returnType")] string ReturnType = "");

/// <summary>
/// CaretOffset is nullable, so a context can carry no caret, and it is written as JSON null in that
/// case.
/// </summary>
public sealed record AutomationEditorContext(
    [property: JsonPropertyName("projectId")] string ProjectId,
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("caretOffset")] int? CaretOffset,
    [property: JsonPropertyName("selection")] AutomationTextRange Selection,
    [property: JsonPropertyName("selectedMember")] AutomationSelectedMember SelectedMember);


/// <summary>
/// Each converter applies camelCase naming and passes false for allowIntegerValues, so a PascalCase
/// member name is written with a lowercase first letter and numeric values are rejected when
/// reading.
/// </summary>
internal sealed class AutomationSourceKindJsonConverter() : JsonStringEnumConverter<AutomationSourceKind>(JsonNamingPolicy.CamelCase, false);
internal sealed class AutomationProjectKindJsonConverter() : JsonStringEnumConverter<AutomationProjectKind>(JsonNamingPolicy.CamelCase, false);
internal sealed class AutomationDiagnosticSeverityJsonConverter() : JsonStringEnumConverter<AutomationDiagnosticSeverity>(JsonNamingPolicy.CamelCase, false);
internal sealed class AutomationNotificationSeverityJsonConverter() : JsonStringEnumConverter<AutomationNotificationSeverity>(JsonNamingPolicy.CamelCase, false);
internal sealed class AutomationSourceScopeJsonConverter() : JsonStringEnumConverter<AutomationSourceScope>(JsonNamingPolicy.CamelCase, false);

public sealed record AutomationProjectSnapshot(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] AutomationProjectKind Kind,
    [property: JsonPropertyName("documents")] ImmutableArray<AutomationDocumentSnapshot> Documents);

public sealed record AutomationSolutionSnapshot(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("activeProjectId")] string ActiveProjectId,
    [property: JsonPropertyName("solutionRevision")] long SolutionRevision,
    [property: JsonPropertyName("sharedDocuments")] ImmutableArray<AutomationDocumentSnapshot> SharedDocuments,
    [property: JsonPropertyName("projects")] ImmutableArray<AutomationProjectSnapshot> Projects);
/// <summary>
/// The record does no validation, so negative or out-of-range Start and Length values pass through
/// unchanged.
/// </summary>
public sealed record AutomationTextEdit(
    [property: JsonPropertyName("start")] int Start,
    [property: JsonPropertyName("length")] int Length,
    [property: JsonPropertyName("newText")] string NewText);
