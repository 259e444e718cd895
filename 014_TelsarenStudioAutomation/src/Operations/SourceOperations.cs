/*
 * Holds the JSON result shapes for renaming, moving and deleting source documents, plus the move
 * and delete request shapes. Each is a record whose camelCase wire names are fixed by attributes.
 * Rename and move both return a single document snapshot.
 */
using Telsaren.Studio.Automation.Models;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Operations;

public sealed record SourceRenameResult(
    [property: JsonPropertyName("document")]
    AutomationDocumentSnapshot Document);

/// <summary>
/// The target is given only by its parent module ID, and the request carries the solution revision
/// the caller expects.
/// </summary>
public sealed record SourceMoveParameters(
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("parentModuleId")] string ParentModuleId,
    [property: JsonPropertyName("expectedSolutionRevision")]
    long ExpectedSolutionRevision);

public sealed record SourceMoveResult(
    [property: JsonPropertyName("document")]
    AutomationDocumentSnapshot Document);

public sealed record SourceDeleteParameters(
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("expectedSolutionRevision")]
    long ExpectedSolutionRevision);

/// <summary>
/// This has the same shape and wire names as the document delete result.
/// </summary>
public sealed record SourceDeleteResult(
    [property: JsonPropertyName("deletedDocumentIds")]
    IReadOnlyList<string> DeletedDocumentIds,
    [property: JsonPropertyName("solutionModifiedAt")]
    DateTimeOffset SolutionModifiedAt,
    [property: JsonPropertyName("solutionRevision")]
    long SolutionRevision);
