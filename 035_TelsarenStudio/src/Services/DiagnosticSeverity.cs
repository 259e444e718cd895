/*
 * Diagnostic severity; Error is zero, so a default value reads as an error.
 */
namespace Telsaren.Studio.Services;

public enum DiagnosticSeverity
{
    Error = 0,
    Warning = 1,
    Info = 2,
}
