/*
 * Describes one emitter diagnostic: a code, a message, a source span, suggested fixes and related
 * spans. Location is simply the start of the span.
 */
namespace Telsaren.Compiler;

using System.Collections.Immutable;

public class EmitterError : IStructuredDiagnostic
{
    public const string DefaultCode = "EMT000";

    public string Code { get; }

    public string Message { get; }

    public SourceLocation Location => Span.Start;

    public SourceSpan Span { get; }

    public IReadOnlyList<DiagnosticFix> Fixes { get; }

    public IReadOnlyList<DiagnosticRelatedSpan> RelatedSpans { get; }

    /// <summary>
    /// A point location becomes a zero-width span with unknown offsets and the default code.
    /// </summary>
    public EmitterError(string message, SourceLocation location)
        : this(message, new SourceSpan(location, location, -1, -1))
    {
    }

    public EmitterError(
        string message,
        SourceSpan span,
        string code = DefaultCode,
        IReadOnlyList<DiagnosticFix>? fixes = null,
        IReadOnlyList<DiagnosticRelatedSpan>? relatedSpans = null)
    {
        // A null, empty or whitespace-only message or code throws an ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        Message = message;
        Span = span;
        Code = code;
        // Copies the caller's lists, so later changes to them do not reach this error; null
        // becomes an empty list.
        Fixes = fixes?.ToArray() ?? [];
        RelatedSpans = relatedSpans?.ToArray() ?? [];
    }

    public override string ToString() => $"{Location}: {Message}";
}
