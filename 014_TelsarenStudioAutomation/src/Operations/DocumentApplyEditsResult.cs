/*
 * Record returned for an apply-edits operation, serialized with only a documentId field.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Operations;

public sealed record DocumentApplyEditsResult([property: JsonPropertyName("documentId")] string DocumentId);
