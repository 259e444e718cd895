namespace Telsaren.Studio.Automation.Models;

/// <summary>
/// Represents the severity of a document diagnostic produced by the external automation service.
/// </summary>
/// <remarks>
/// DOC-STUDIO-SCRIPT-API-27
/// </remarks>
[System.Text.Json.Serialization.JsonConverter(typeof(AutomationDiagnosticSeverityJsonConverter))]
public enum AutomationDiagnosticSeverity
{
    /// <summary>
    /// Explicit values fix the numeric order from most to least severe, and the converter controls
    /// how each is serialized.
    /// </summary>
    Error = 0,
    Warning = 1,
    Information = 2,
}
