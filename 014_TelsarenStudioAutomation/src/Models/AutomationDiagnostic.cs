using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Models;

/// <summary>One compiler diagnostic in a document; Range locates it in the document text.</summary>
public sealed record AutomationDiagnostic(
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("severity")] AutomationDiagnosticSeverity Severity,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("range")] AutomationTextRange Range);
