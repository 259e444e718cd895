/*
 * Holds the JSON request and result shapes for renaming and deleting documents, with camelCase
 * wire names fixed by attributes. Both requests carry the solution revision the caller expects.
 */
using Telsaren.Studio.Automation.Models;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Operations;

public sealed record DocumentRenameParameters(
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("expectedSolutionRevision")]
    long ExpectedSolutionRevision);

public sealed record DocumentRenameResult(
    [property: JsonPropertyName("document")]
    AutomationDocumentSnapshot Document);

public sealed record DocumentDeleteParameters(
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("expectedSolutionRevision")]
    long ExpectedSolutionRevision);

/// <summary>
/// Deletion returns a list of IDs, so one request can report several removed documents. It also
/// returns the solution's revision and modification time after the change.
/// </summary>
public sealed record DocumentDeleteResult(
    [property: JsonPropertyName("deletedDocumentIds")]
    IReadOnlyList<string> DeletedDocumentIds,
    [property: JsonPropertyName("solutionModifiedAt")]
    DateTimeOffset SolutionModifiedAt,
    [property: JsonPropertyName("solutionRevision")]
    long SolutionRevision);
