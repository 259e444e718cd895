/*
 * Holds one lexer diagnostic: a code, a message, a source span, and optional fixes and related
 * spans. The short constructor sets the span's start and end to the given location with -1 offsets
 * and uses DefaultCode. The full constructor rejects blank text and takes its own copies of the
 * lists.
 */
namespace Telsaren.Compiler;

public class LexerError : IStructuredDiagnostic
{
    public const string DefaultCode = "LEX000";

    public string Code { get; }
    public string Message { get; }
    public SourceLocation Location => Span.Start;
    public SourceSpan Span { get; }
    public IReadOnlyList<DiagnosticFix> Fixes { get; }
    public IReadOnlyList<DiagnosticRelatedSpan> RelatedSpans { get; }

    public LexerError(string message, SourceLocation location)
        : this(message, new SourceSpan(location, location, -1, -1))
    {
    }

    public LexerError(
        string message,
        SourceSpan span,
        string code = DefaultCode,
        IReadOnlyList<DiagnosticFix>? fixes = null,
        IReadOnlyList<DiagnosticRelatedSpan>? relatedSpans = null)
    {
        // Both checks throw on a null, empty or whitespace-only value before any field is set.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        Message = message;
        Span = span;
        Code = code;
        // ToArray takes a snapshot, so later changes to the caller's list do not affect the error;
        // null becomes an empty list.
        Fixes = fixes?.ToArray() ?? [];
        RelatedSpans = relatedSpans?.ToArray() ?? [];
    }

    public override string ToString() => $"{Location}: {Message}";
}
