using Telsaren.Studio.Services;

namespace Telsaren.Studio.Editor;

/// <summary>
/// One diagnostic underlined by <see cref="ErrorSquiggleRenderer"/>: a one-based line and column,
/// and a length of zero for "to the end of the line".
/// </summary>
public sealed record ErrorMarker(int Line, int Column, int Length, DiagnosticSeverity Severity);
