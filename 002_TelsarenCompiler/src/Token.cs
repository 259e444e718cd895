/*
 * Is an immutable value type for one lexed token: its type, lexeme, optional literal value and
 * source span. Location, offset and length properties all read from Span.
 */
namespace Telsaren.Compiler;

public readonly struct Token
{
    public TokenType Type { get; }
    public string Lexeme { get; }
    public object? Literal { get; }
    public SourceLocation Location => Span.Start;
    public SourceLocation EndLocation => Span.End;
    public SourceSpan Span { get; }
    public int StartOffset => Span.StartOffset;
    public int EndOffset => Span.EndOffset;
    public int Length => Span.Length;

    /// <summary>
    /// Builds the span with SourceSpan.FromText from the location, -1 and the lexeme.
    /// </summary>
    public Token(TokenType type, string lexeme, object? literal, SourceLocation location)
        : this(type, lexeme, literal, SourceSpan.FromText(location, -1, lexeme))
    {
    }

    public Token(TokenType type, string lexeme, object? literal, SourceSpan span)
    {
        Type = type;
        Lexeme = lexeme;
        Literal = literal;
        Span = span;
    }

    /// <summary>
    /// Shows the literal only when it is non-null.
    /// </summary>
    public override string ToString() =>
        Literal != null ? $"{Type} '{Lexeme}' = {Literal}" : $"{Type} '{Lexeme}'";
}
