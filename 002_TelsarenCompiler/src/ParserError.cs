/*
 * Represents a parser diagnostic as an IStructuredDiagnostic, taking its location and span from
 * the offending token and carrying a code, fixes and related spans.
 */
using System.Diagnostics.CodeAnalysis;

namespace Telsaren.Compiler;

public class ParserError : IStructuredDiagnostic
{
    public const string DefaultCode = "PAR000";

    public string Code { get; }
    public string Message { get; }
    public Token Token { get; }
    public SourceLocation Location => Token.Location;
    public SourceSpan Span => Token.Span;
    public IReadOnlyList<DiagnosticFix> Fixes { get; }
    public IReadOnlyList<DiagnosticRelatedSpan> RelatedSpans { get; }

    /// <summary>
    /// Uses PAR000 with no fixes or related spans.
    /// </summary>
    public ParserError(string message, Token token)
        : this(message, token, DefaultCode, Array.Empty<DiagnosticFix>(), Array.Empty<DiagnosticRelatedSpan>())
    {
    }

    /// <summary>
    /// Throws for a null, empty or whitespace message or code; the token is stored unchecked.
    /// </summary>
    public ParserError(
        string message,
        Token token,
        string code,
        IReadOnlyList<DiagnosticFix>? fixes = null,
        IReadOnlyList<DiagnosticRelatedSpan>? relatedSpans = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        Message = message;
        Token = token;
        Code = code;
        // ToArray copies the caller's lists, so later changes to them do not alter this error, and
        // null becomes an empty array.
        Fixes = fixes?.ToArray() ?? Array.Empty<DiagnosticFix>();
        RelatedSpans = relatedSpans?.ToArray() ?? Array.Empty<DiagnosticRelatedSpan>();
    }

    /// <summary>
    /// Prints as the location, a colon, then the message.
    /// </summary>
    public override string ToString() => $"{Location}: {Message}";
}
