/*
 * Records for a replace-text operation on a document, mapped to camelCase JSON names through the
 * attributes on their generated properties.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Operations;

public sealed record DocumentReplaceTextParameters(
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("expectedDocumentVersion")] long ExpectedDocumentVersion,
    [property: JsonPropertyName("text")] string Text);

public sealed record DocumentReplaceTextResult([property: JsonPropertyName("documentId")] string DocumentId);
