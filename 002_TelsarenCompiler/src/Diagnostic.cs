/*
 * Defines the contract for diagnostics that carry a stable code, message, span, suggested fixes
 * and related spans, plus a safety level for fixes and a shared hint about escaping double quotes
 * in strings.
 */
using System.Collections.Immutable;

namespace Telsaren.Compiler;

/// <summary>A structured diagnostic with a stable code, suggested fixes, and related spans.</summary>
public interface IStructuredDiagnostic
{
    string Code { get; }
    string Message { get; }
    SourceSpan Span { get; }
    IReadOnlyList<DiagnosticFix> Fixes { get; }
    IReadOnlyList<DiagnosticRelatedSpan> RelatedSpans { get; }
}

public enum DiagnosticFixSafety
{
    Safe,
    RequiresReview
}

internal static class DiagnosticHints
{
    public const string DoubleQuoteEscape = "To include a double quote inside an ordinary string, escape it as '\\\"'. '\"\"' is an empty string, and doubled quotes are only interpreted inside verbatim '%\"...\"' strings.";
}
