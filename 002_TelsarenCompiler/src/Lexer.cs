using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Telsaren.Compiler;

/// <summary>
/// Converts Telsaren source text into a list of tokens for the parser.
///
/// The lexer scans the source text character by character, recognizing identifiers,
/// keywords, literals, and operators.
///
/// This lexer handles Telsaren's full syntax:
///   - Numeric literals (integers, hex, binary, doubles, decimals) and string literals
///   - Verbatim strings (percent-quote literals)
///   - Interpolated strings ($"..." and $"""...""")
///   - Multiline string literals (three double quotes)
///   - Keywords and identifiers
///   - Operators (both binary and assignment)
///   - Comments (#)
///   - Line continuation (underscore at end of line)
/// </summary>
public class Lexer
{
    public static IReadOnlyCollection<string> ReservedWords => Keywords.Keys;

    /// <summary>
    /// The text is trimmed before lookup and matched case-insensitively. Null, empty or
    /// whitespace-only text is never a keyword.
    /// </summary>
    public static bool IsKeyword(string text) => !string.IsNullOrWhiteSpace(text) && Keywords.ContainsKey(text.Trim());

    /// <summary>
    /// Lexes one source document or standalone snippet.
    ///
    /// Unless <c>sourceIsPreprocessed</c> is set, conditional compilation is run
    /// first with the given options (the release-build constants when none are
    /// given), and its errors are reported as lexer errors. Source that has
    /// already been preprocessed is used unchanged.
    /// </summary>
    public Lexer(string source, string file = "<source>", CompilationOptions? compilationOptions = null, bool sourceIsPreprocessed = false, IBuiltInApiCatalog? builtInApiCatalog = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        _file = file;
        if (sourceIsPreprocessed)
        {
            _source = source;
        }
        else
        {
            // Conditional compilation may remove text and may report errors. The original source
            // is kept only when the caller says it is already preprocessed.
            var conditionalResult = ConditionalCompilation.Process(source, file, compilationOptions ?? CompilationOptions.ReleaseBuild, builtInApiCatalog);
            _source = conditionalResult.Source;
            _errors.AddRange(conditionalResult.Errors);
        }
    }

        /// <summary>
        /// Tokenizes the source text into a list of tokens.
        ///
        /// The lexer loop runs until the source text is exhausted, scanning
        /// tokens one at a time. At the very end it adds an Eof token so the
        /// parser always knows where the token list ends.
        /// </summary>

    public List<Token> Tokenize()
    {
        // The start line and column are saved for each token, since a token may cross lines. The
        // start of a multiline string is an example.
        while (!IsAtEnd)
        {
            _start = _current;
            _startLine = _line;   // Token-level line/column marker.
            _startColumn = _column;
            ScanToken();
        }
        // An open hole at end of input means a '{' in an interpolated string was never closed. One
        // error is reported for the whole stack, and the Eof token still follows it.
        if (_interpolations.Count > 0)
        {
            var location = new SourceLocation(_file, _line, _column);
            _errors.Add(new LexerError("Unterminated interpolated string.", new SourceSpan(location, location, _current, _current)));
            _tokens.Add(new Token(TokenType.Error, "Unterminated interpolated string.", null, new SourceSpan(location, location, _current, _current)));
        }

        var eofLocation = new SourceLocation(_file, _line, _column);
        // Eof always gets a zero-width span at the end of the text, even after errors, so the
        // parser always has a final token.
        _tokens.Add(new Token(TokenType.Eof, "", null, new SourceSpan(eofLocation, eofLocation, _source.Length, _source.Length)));
        return _tokens;
    }

    /// <summary>
    /// Lexical errors recorded during tokenization. The lexer always returns a
    /// best-effort token stream (with <see cref="TokenType.Error"/> tokens marking
    /// the bad spots) so the parser can keep producing diagnostics; consumers that
    /// want a hard failure can check this after Tokenize() returns.
    /// </summary>
    public IReadOnlyList<LexerError> Errors => _errors;

    public bool HasErrors => _errors.Count > 0;

    /// <summary>
    /// Scans the next token from the current position.
    ///
    /// The lexer examines the current character (following _start) and
    /// determines what kind of token it is:
    ///
    /// - Single-character tokens: parentheses, brackets, braces, commas, colons, dots
    /// - Operators: might be single or multi-character (e.g., &lt; vs &lt;=)
    /// - Strings: begin with quote, scan until closing quote
    /// - Numbers: digits with optional decimal point, optional exponent
    /// - Keywords: letter or underscore, scan while alphanumeric
    /// - Whitespace: skipped entirely
    /// - Errors: unrecognized characters
    ///
    /// After scanning, the token is added to the token list.
    /// </summary>
    private void ScanToken()
    {
        char c = Advance();

        switch (c)
        {
            // Single-character tokens
            case '(': AddToken(TokenType.LeftParen); break;
            case ')': AddToken(TokenType.RightParen); break;
            case '[': AddToken(TokenType.LeftBracket); break;
            case ']': AddToken(TokenType.RightBracket); break;
            // Braces opened inside a hole are counted so their matching '}' is not taken as the
            // end of the hole.
            case '{':
                if (_interpolations.Count > 0)
                {
                    _interpolations.Peek().BraceDepth++;
                }
                AddToken(TokenType.LeftBrace);
                break;
            // While a hole is open, a '}' at brace depth 0 ends the hole instead of becoming a
            // RightBrace token. The context is popped before the text scan resumes, because that
            // scan pushes a fresh context (or the same one, for multiline) if it reaches another
            // hole.
            case '}':
                if (_interpolations.Count > 0)
                {
                    var ctx = _interpolations.Peek();
                    if (ctx.BraceDepth == 0)
                    {
                        _interpolations.Pop();
                        if (ctx.IsMultiline)
                            ScanInterpolatedMultilineStringContinuation(ctx);
                        else
                            ScanInterpolatedStringContinuation();
                        break;
                    }
                    // A nested '}' such as one closing a map literal inside the hole only lowers
                    // the depth and is still emitted as a RightBrace.
                    ctx.BraceDepth--;
                }
                AddToken(TokenType.RightBrace);
                break;
            case ',': AddToken(TokenType.Comma); break;
            case ':': AddToken(TokenType.Colon); break;
            case '.': AddToken(TokenType.Dot); break;
            case '^': AddToken(TokenType.Caret); break;

            // Operators (may be multi-char)
            case '\\': AddToken(Match('=') ? TokenType.BackslashEqual : TokenType.Backslash); break;
            case '+': AddToken(Match('=') ? TokenType.PlusEqual : TokenType.Plus); break;
            case '-': AddToken(Match('=') ? TokenType.MinusEqual : TokenType.Minus); break;
            case '*': AddToken(Match('=') ? TokenType.StarEqual : TokenType.Star); break;
            case '/': AddToken(Match('=') ? TokenType.SlashEqual : TokenType.Slash); break;
            case '=': AddToken(TokenType.Equal); break;
            case '<':
                if (Match('>')) AddToken(TokenType.NotEqual);
                else if (Match('=')) AddToken(TokenType.LessEqual);
                else AddToken(TokenType.Less);
                break;
            case '>':
                AddToken(Match('=') ? TokenType.GreaterEqual : TokenType.Greater);
                break;

            case '#':
                // Comments run to end of line
                SkipComment();
                break;

            // Whitespace handling
            case ' ':
            case '\t':
                break;
            case '\r':
                if (!IsAtEnd && Peek() == '\n') Advance();
                // A multiline string's hole must close on its own line, because the text scan
                // resumes line by line against a fixed closing line. The newline is still handled
                // so line counting stays correct.
                if (_interpolations.Count > 0 && _interpolations.Peek().IsMultiline)
                    ErrorAtCurrent("Interpolation expressions in multiline string literals must close before the end of the line.");
                HandleNewline();
                break;
            case '\n':
                if (_interpolations.Count > 0 && _interpolations.Peek().IsMultiline)
                    ErrorAtCurrent("Interpolation expressions in multiline string literals must close before the end of the line.");
                HandleNewline();
                break;

            // Literals
            case '"':
                // Only three quotes in a row open a multiline string. Two quotes ("") stay an
                // ordinary empty string, because ScanString stops at the second one.
                if (!IsAtEnd && Peek() == '"' && PeekNext() == '"')
                {
                    Advance(); Advance();  // consume the remaining two quotes
                    ScanMultilineString();
                }
                else
                {
                    ScanString();
                }
                break;
            case '$':
                // $"..." is an interpolated string; $"""...""" is a multiline
                // interpolated string.
                if (!IsAtEnd && Peek() == '"' && PeekNext() == '"' && PeekAt(2) == '"')
                {
                    Advance(); Advance(); Advance();  // consume the three quotes
                    ScanInterpolatedMultilineString();
                }
                else if (!IsAtEnd && Peek() == '"')
                {
                    Advance();  // consume the '"'
                    ScanInterpolatedString();
                }
                else
                {
                    ErrorAtCurrent("Unexpected character '$'. Did you mean to start an interpolated string with $\"?");
                }
                break;
            case '%':
                // %"..." is a verbatim string.
                if (!IsAtEnd && Peek() == '"')
                {
                    Advance();
                    ScanVerbatimString();
                }
                else
                {
                    ErrorAtCurrent("Unexpected character '%'. Did you mean to start a verbatim string with %\"?");
                }
                break;

            // Identifier with underscore as part of name, or a line continuation
            case '_':
                // '_' followed by an identifier character starts a name, so "_a" is never read as
                // a continuation.
                if (!IsAtEnd && IsIdentifierPart(Peek()))
                {
                    ScanIdentifier();
                }
                else if (!IsAtEnd && IsLineContinuation())
                {
                    SkipLineContinuation();
                }
                else
                {
                    // Forgiving mode: a bare '_' is a wildcard/placeholder token, not an error.
                    AddToken(TokenType.Identifier);
                }
                break;

            default:
                if (IsDigit(c)) ScanNumber();
                else if (IsIdentifierStart(c)) ScanIdentifier();
                else ErrorAtCurrent($"Unexpected character '{c}'.");
                break;
        }
    }

    /// <summary>
    /// Scans the source for an identifier or keyword.
    ///
    /// Identifiers must start with a letter or underscore. After the initial
    /// character, identifiers can contain letters, digits, and underscores
    /// (in any combination).
    ///
    /// Once scanned, the text is checked against the keyword table.
    /// If found, the token type is changed from Identifier to the keyword type.
    /// </summary>
    private void ScanIdentifier()
    {
        while (!IsAtEnd && IsIdentifierPart(Peek())) Advance();

        string text = CurrentLexeme();
        if (Keywords.TryGetValue(text, out TokenType type))
        {
            AddToken(type);
        }
        else
        {
            AddToken(TokenType.Identifier);
        }
    }

    /// <summary>
    /// Scans a numeric literal (integer, double or decimal).
    ///
    /// Supports:
    ///   - Integer literals: sequences of digits (123, 0, 999)
    ///   - Hex literals: 0x/0X followed by hexadecimal digits (0xFF, 0x1A)
    ///   - Binary literals: 0b/0B followed by binary digits (0b1010, 0b11111111)
    ///   - Decimal literals: numbers with a trailing D suffix (1.5D, 2D, 0.1D)
    ///   - Double literals: integer part, decimal point, optional fraction (1.0, 3.14)
    ///   - Exponent notation: optional 'e' or 'E' with optional +/-, followed by digits (1e10, 2.5e-3)
    ///   - Decimal literals may use exponent notation (1e-3D)
    ///
    /// The extent of the literal is determined by the numeric literal scanner.
    /// </summary>
    private void ScanNumber()
    {
        // NumericLiteralScanner decides where the literal ends. Advancing one character at a time,
        // instead of jumping, keeps _column in step.
        int endOffset = NumericLiteralScanner.FindEnd(_source, _start);
        while (_current < endOffset)
        {
            Advance();
        }
        string text = CurrentLexeme();

        // Check for hex literal: 0x or 0X prefix followed by hex digits
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // "0x" with no digits is an error, not 0. The error token replaces the number token.
            if (text.Length == 2)
            {
                ErrorAtCurrent("Invalid hex literal: expected hex digits after '0x'.");
                return;
            }
            string hexPart = text.Substring(2);
            // HexNumber allows no sign, so 0xFFFFFFFFFFFFFFFF fails to parse into a long and is
            // reported as invalid. Values above long.MaxValue are never wrapped around.
            if (long.TryParse(hexPart, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out long hexValue))
            {
                AddToken(TokenType.IntegerLiteral, hexValue);
            }
            else
            {
                ErrorAtCurrent($"Invalid hex literal '{text}'.");
            }
            return;
        }

        // Check for binary literal: 0b or 0B prefix followed by binary digits
        if (text.StartsWith("0b", StringComparison.OrdinalIgnoreCase))
        {
            if (text.Length == 2)
            {
                ErrorAtCurrent("Invalid binary literal: expected binary digits after '0b'.");
                return;
            }
            string binPart = text.Substring(2);
            try
            {
                // Convert.ToInt64 with base 2 throws on any digit other than 0 or 1 and on more
                // than 64 bits. Any exception is turned into a lexer error.
                long binValue = Convert.ToInt64(binPart, 2);
                AddToken(TokenType.IntegerLiteral, binValue);
            }
            catch
            {
                ErrorAtCurrent($"Invalid binary literal '{text}'.");
            }
            return;
        }

        // The D suffix is tested case-insensitively and removed before parsing. For example, 1.5d
        // gives "1.5".
        bool isDecimalLiteral = text.EndsWith("D", StringComparison.OrdinalIgnoreCase);
        string numericText = isDecimalLiteral ? text[..^1] : text;

        // Check for exponent notation - must come after we know if it's a double
        int exponentIndex = numericText.IndexOf('e');
        if (exponentIndex < 0)
        {
            exponentIndex = numericText.IndexOf('E');
        }
        // An exponent with no digits, as in "1e" or "2e+", is reported here, before any parsing.
        if (exponentIndex >= 0)
        {
            int exponentContentStart = exponentIndex + 1;
            if (exponentContentStart < numericText.Length && (numericText[exponentContentStart] == '+' || numericText[exponentContentStart] == '-')) exponentContentStart++;
            if (exponentContentStart == numericText.Length)
            {
                ErrorAtCurrent("Invalid number: expected digits after exponent.");
                return;
            }
        }

        if (isDecimalLiteral)
        {
            if (DecimalLiteralParser.TryParse(numericText, out decimal decimalValue))
            {
                AddToken(TokenType.DecimalLiteral, decimalValue);
            }
            else
            {
                ErrorAtCurrent($"Invalid decimal literal '{text}'.");
            }
        }
        else if (numericText.Contains('.') || exponentIndex >= 0)
        {
            // Invariant formatting keeps the result independent of the current culture.
            if (double.TryParse(
                numericText,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double doubleValue))
            {
                AddToken(TokenType.DoubleLiteral, doubleValue);
            }
            else
            {
                ErrorAtCurrent($"Invalid double literal '{text}'.");
            }
        }
        else
        {
            // long.TryParse uses the current culture and the default Integer style. Digit runs
            // that overflow a long, such as 9223372036854775808, fail and are reported.
            if (long.TryParse(text, out long intValue))
            {
                AddToken(TokenType.IntegerLiteral, intValue);
            }
            else
            {
                ErrorAtCurrent($"Invalid integer literal '{text}'.");
            }
        }
    }

    /// <summary>
    /// Scans a double-quoted string literal.
    ///
    /// Strings must:
    ///   - Start with a double-quote character
    ///   - Can contain optional escape sequences using backslashes (\n, \t, \\, \")
    ///   - Cannot span multiple lines (an error is raised if newline found before closing quote)
    ///   - Must end with a closing double-quote
    ///
    /// After the string value is built, a StringLiteral token is emitted.
    /// The token's literal field holds the actual string value (without quotes).
    /// </summary>
    private void ScanString()
    {
        var value = new StringBuilder();
        // A newline ends the scan with an error and no StringLiteral is emitted. The newline
        // itself is left for the main loop, which handles it and counts the line.
        while (!IsAtEnd && Peek() != '"')
        {
            if (Peek() is '\n' or '\r')
            {
                ErrorAtCurrent("Unterminated string. Strings cannot span multiple lines.");
                return;
            }
            // When a backslash is the last character of the source, the string is unterminated and
            // no escape is decoded.
            if (Peek() == '\\')
            {
                Advance();  // consume the backslash
                if (IsAtEnd)
                {
                    ErrorAtCurrent("Unterminated string.");
                    return;
                }
                value.Append(ScanEscapeSequence());
            }
            else
            {
                value.Append(Advance());
            }
        }
        if (IsAtEnd)
        {
            ErrorAtCurrent("Unterminated string.");
            return;
        }

        Advance();  // consume closing "
        AddToken(TokenType.StringLiteral, value.ToString());
    }

    private void ScanVerbatimString()
    {
        var value = new StringBuilder();
        while (!IsAtEnd)
        {
            if (Peek() is '\n' or '\r')
            {
                ErrorAtCurrent("Unterminated verbatim string. Verbatim strings cannot span multiple lines.");
                return;
            }
            // In a verbatim string a doubled quote stands for one quote and a single quote closes
            // the string. Backslashes are kept as they are. For example, %"a""b" yields a"b.
            if (Peek() == '"')
            {
                Advance();
                if (!IsAtEnd && Peek() == '"')
                {
                    Advance();
                    value.Append('"');
                    continue;
                }

                AddToken(TokenType.StringLiteral, value.ToString());
                return;
            }

            value.Append(Advance());
        }

        ErrorAtCurrent("Unterminated verbatim string.");
    }

    private void ScanMultilineString()
    {
        // Content must begin on the line after the opener. Text on the opening line is rejected,
        // and no token is produced.
        if (!IsLineEndingAhead())
        {
            ErrorAtCurrent("Multiline string literal must start with a line ending after the opening \"\"\". Content begins on the line after the opener. To include a double quote inside an ordinary string, escape it as '\\\"'. '\"\"' is an empty string, and doubled quotes are only interpreted inside verbatim '%\"...\"' strings.");
            return;
        }

        ConsumeLineEnding();
        var rawLines = new List<string>();

        // Lines are gathered raw until a line whose first non-blank text is the closing """. That
        // line's indentation becomes the amount removed from every content line.
        while (!IsAtEnd)
        {
            int lineStart = _current;
            string line = ReadCurrentLine(out bool hadLineEnding);
            string closingIndent = GetLeadingWhitespace(line);
            string afterClosingIndent = line[closingIndent.Length..];

            if (afterClosingIndent.StartsWith("\"\"\"", StringComparison.Ordinal))
            {
                string trailing = afterClosingIndent[3..];
                // Only whitespace may follow the closing """ on its line.
                if (!string.IsNullOrWhiteSpace(trailing))
                {
                    ErrorAtCurrent("Closing delimiter for multiline string literal must appear on its own line.");
                    return;
                }

                string value = DedentMultilineString(rawLines, closingIndent);
                // The span ends right after the closing quotes. The line break after them becomes
                // its own Newline token, placed just below.
                int closingLineSpanEnd = checked(lineStart + closingIndent.Length + 3);
                // The lexeme keeps the raw source. The literal is dedented first and then has its
                // escapes decoded, so a backslash at the start of a line is not stripped away by
                // dedenting.
                AddToken(
                    TokenType.StringLiteral,
                    _source[_start..closingLineSpanEnd],
                    DecodeStringEscapes(value),
                    MakeLocation(),
                    _start,
                    closingLineSpanEnd);
                if (hadLineEnding)
                {
                    int newlineOffset = lineStart + line.Length;
                    AddToken(TokenType.Newline, "\n", null, LocationAtOffset(newlineOffset), newlineOffset, _current);
                }
                return;
            }

            rawLines.Add(line);
        }

        ErrorAtCurrent("Unterminated multiline string literal.");
    }

    private void ScanInterpolatedMultilineString()
    {
        if (!IsLineEndingAhead())
        {
            ErrorAtCurrent("Interpolated multiline string literal must start with a line ending after the opening $\"\"\". Content begins on the line after the opener. To include a double quote inside an ordinary string, escape it as '\\\"'. '\"\"' is an empty string, and doubled quotes are only interpreted inside verbatim '%\"...\"' strings.");
            return;
        }

        ConsumeLineEnding();
        // The closing line is found before any text is scanned, so each line can be dedented by
        // the closing indent while the holes are split out. If no closing line is found, the rest
        // of the source is skipped after one error.
        if (!TryFindMultilineClosingDelimiter(_current, out var closing, out string errorMessage))
        {
            ErrorAtCurrent(errorMessage);
            _current = _source.Length;
            return;
        }

        var context = new InterpolationContext
        {
            IsMultiline = true,
            MultilineIndent = closing.Indent,
            MultilineClosingLineStart = closing.LineStartIndex
        };
        ScanInterpolatedMultilineStringText(context);
    }

    private void ScanInterpolatedMultilineStringContinuation(InterpolationContext context)
    {
        _start = _current;
        _startLine = _line;
        _startColumn = _column;
        ScanInterpolatedMultilineStringText(context);
    }

    private void ScanInterpolatedMultilineStringText(InterpolationContext context)
    {
        var value = new StringBuilder();
        // Scanning stops at the start of the closing line. Text after a hole's '}' continues from
        // the middle of a line, and in that case only the part from _current to the end of the
        // line is read.
        while (_current < context.MultilineClosingLineStart && !IsAtEnd)
        {
            int lineStart = _current;
            int lineEnd = FindLineEndIndex(lineStart);
            string line = _source[lineStart..lineEnd];
            // When the scan resumes after a hole, _current is already past the dedent point, so
            // this loop does not advance.
            int dedentedStart = GetDedentedLineStart(lineStart, line, context.MultilineIndent);
            while (_current < dedentedStart)
            {
                Advance();
            }

            while (_current < lineEnd)
            {
                if (Peek() == '\\')
                {
                    Advance();
                    // A backslash at the end of a line cannot escape the line break. It is kept as
                    // a literal backslash, and an error is reported.
                    if (_current >= lineEnd)
                    {
                        ErrorAtCurrent("Unterminated string escape sequence.");
                        value.Append('\\');
                    }
                    else
                    {
                        value.Append(ScanEscapeSequence());
                    }
                }
                else if (Peek() == '{')
                {
                    if (PeekNext() == '{')
                    {
                        Advance(); Advance();
                        value.Append('{');
                    }
                    else
                    {
                        Advance();
                        // A Start token is emitted for the first hole and a Middle token for later
                        // ones. The same context object is pushed again, so its indent and closing
                        // line survive across holes.
                        AddInterpolatedStringToken(context.HasInterpolation ? TokenType.InterpolatedStringMiddle : TokenType.InterpolatedStringStart, value.ToString(), _start, _current);
                        context.HasInterpolation = true;
                        _interpolations.Push(context);
                        return;
                    }
                }
                else if (Peek() == '}')
                {
                    if (PeekNext() == '}')
                    {
                        Advance(); Advance();
                        value.Append('}');
                    }
                    else
                    {
                        ErrorAtCurrent("Unexpected '}' in interpolated string. Use '}}' for a literal '}'.");
                        Advance();
                    }
                }
                else
                {
                    value.Append(Advance());
                }
            }

            if (_current < context.MultilineClosingLineStart && IsLineEndingAhead())
            {
                int afterNewline = GetIndexAfterLineEnding(_current);
                ConsumeLineEnding();
                // The line break before the closing line is dropped. For example, content lines
                // "a" and "b" yield "a\nb" with no trailing newline.
                if (afterNewline < context.MultilineClosingLineStart)
                {
                    value.Append('\n');
                }
            }
        }

        TokenType finalType = context.HasInterpolation ? TokenType.InterpolatedStringEnd : TokenType.InterpolatedStringFull;
        // The span ends after the closing """. For example, a closing line start of 40 with an
        // indent of 4 gives 47.
        int closingLineSpanEnd = checked(context.MultilineClosingLineStart + context.MultilineIndent.Length + 3);
        AddInterpolatedStringToken(finalType, value.ToString(), _start, closingLineSpanEnd);
        ConsumeMultilineClosingDelimiterLine();
    }

    private void ScanInterpolatedString()
    {
        var value = new StringBuilder();
        // Single-line interpolated strings follow the same rules as ScanString, with one addition:
        // '{{' and '}}' become literal braces, and a single '{' opens a hole.
        while (!IsAtEnd && Peek() != '"')
        {
            if (Peek() is '\n' or '\r')
            {
                ErrorAtCurrent("Unterminated interpolated string.");
                return;
            }
            if (Peek() == '\\')
            {
                Advance();
                if (IsAtEnd)
                {
                    ErrorAtCurrent("Unterminated interpolated string.");
                    return;
                }
                value.Append(ScanEscapeSequence());
            }
            else if (Peek() == '{')
            {
                if (PeekNext() == '{')
                {
                    Advance(); Advance();
                    value.Append('{');
                }
                else
                {
                    Advance();  // consume the '{'
                    // The text before the first hole becomes a Start token. Its literal holds the
                    // decoded text, and a new context with brace depth 0 is pushed.
                    AddToken(TokenType.InterpolatedStringStart, value.ToString());
                    _interpolations.Push(new InterpolationContext());
                    return;
                }
            }
            else if (Peek() == '}')
            {
                if (PeekNext() == '}')
                {
                    Advance(); Advance();
                    value.Append('}');
                }
                else
                {
                    ErrorAtCurrent("Unexpected '}' in interpolated string. Use '}}' for a literal '}'.");
                    Advance();
                }
            }
            else
            {
                value.Append(Advance());
            }
        }
        if (IsAtEnd)
        {
            ErrorAtCurrent("Unterminated interpolated string.");
            return;
        }

        Advance();  // consume closing "
        AddToken(TokenType.InterpolatedStringFull, value.ToString());
    }

    /// <summary>
    /// The text after a hole is scanned as a new token starting just after the '}'. The next hole
    /// produces a Middle token, and the closing quote produces an End token.
    /// </summary>
    private void ScanInterpolatedStringContinuation()
    {
        _start = _current;
        _startLine = _line;
        _startColumn = _column;

        var value = new StringBuilder();
        while (!IsAtEnd && Peek() != '"')
        {
            if (Peek() is '\n' or '\r')
            {
                ErrorAtCurrent("Unterminated interpolated string.");
                return;
            }
            if (Peek() == '\\')
            {
                Advance();
                if (IsAtEnd)
                {
                    ErrorAtCurrent("Unterminated interpolated string.");
                    return;
                }
                value.Append(ScanEscapeSequence());
            }
            else if (Peek() == '{')
            {
                if (PeekNext() == '{')
                {
                    Advance(); Advance();
                    value.Append('{');
                }
                else
                {
                    Advance();
                    AddToken(TokenType.InterpolatedStringMiddle, value.ToString());
                    _interpolations.Push(new InterpolationContext());
                    return;
                }
            }
            else if (Peek() == '}')
            {
                if (PeekNext() == '}')
                {
                    Advance(); Advance();
                    value.Append('}');
                }
                else
                {
                    ErrorAtCurrent("Unexpected '}' in interpolated string. Use '}}' for a literal '}'.");
                    Advance();
                }
            }
            else
            {
                value.Append(Advance());
            }
        }
        if (IsAtEnd)
        {
            ErrorAtCurrent("Unterminated interpolated string.");
            return;
        }

        Advance();  // consume closing "
        AddToken(TokenType.InterpolatedStringEnd, value.ToString());
    }

    /// <summary>
    /// Processes a backslash escape sequence inside a string.
    ///
    /// Supported escape sequences:
    ///   \n  → newline
    ///   \r  → carriage return
    ///   \t  → tab
    ///   \\  → backslash
    ///   \"  → double quote
    ///   \{ and \}  → literal braces
    ///   \0  → NUL
    ///
    /// An unrecognized escape is reported as an error and the escaped
    /// character is kept.
    /// </summary>
    private char ScanEscapeSequence()
    {
        // This runs with the backslash already consumed. \{ and \} give a literal brace even in
        // interpolated strings, so they never open or close a hole.
        char next = Advance();
        return next switch
        {
            'n' => '\n',
            'r' => '\r',
            't' => '\t',
            '\\' => '\\',
            '"' => '"',
            '{' => '{',   // literal left brace (no interpolation active)
            '}' => '}',   // literal right brace (no interpolation active)
            '0' => '\0',  // \0 → NUL
            _ => ReportBadEscape(next),
        };
    }

    /// <summary>
    /// Reports an unrecognized escape character as a lexer error and returns it
    /// unchanged so lexing can continue.
    /// </summary>
    private char ReportBadEscape(char esc)
    {
        // The backslash is at (_current - 2), esc is at (_current - 1). ErrorAtCurrent
        // anchors at the current position; close enough for a user-facing warning.
        ErrorAtCurrent($"Invalid escape sequence '\\{esc}'.");
        return esc;
    }

    /// <summary>
    /// This decodes escapes after dedenting, for multiline strings only. Errors are anchored at the
    /// current position, which is the closing line, not at the escape itself.
    /// </summary>
    private string DecodeStringEscapes(string value)
    {
        var builder = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c != '\\')
            {
                builder.Append(c);
                continue;
            }

            // A lone trailing backslash is kept in the value. An error is still reported.
            if (i + 1 >= value.Length)
            {
                // A trailing backslash has nothing to escape; report it and keep it.
                ErrorAtCurrent("Unterminated string escape sequence.");
                builder.Append('\\');
                continue;
            }

            char next = value[++i];
            builder.Append(next switch
            {
                'n' => '\n',
                'r' => '\r',
                't' => '\t',
                '\\' => '\\',
                '"' => '"',
                '{' => '{',
                '}' => '}',
                '0' => '\0',
                _ => ReportBadEscape(next),
            });
        }
        return builder.ToString();
    }

    /// <summary>
    /// Lines that are empty or all whitespace become empty lines. Other lines lose the closing
    /// indent only if they begin with it exactly; lines indented less are kept whole.
    /// </summary>
    private static string DedentMultilineString(List<string> lines, string indent)
    {
        if (lines.Count == 0) return "";

        var builder = new StringBuilder();
        for (int i = 0; i < lines.Count; i++)
        {
            if (i > 0) builder.Append('\n');
            string line = lines[i];
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            builder.Append(indent.Length > 0 && line.StartsWith(indent, StringComparison.Ordinal)
                ? line[indent.Length..]
                : line);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Reads up to, but not including, the line ending, then consumes that ending (CRLF counts as
    /// one). hadLineEnding is false only on the last line of the source.
    /// </summary>
    private string ReadCurrentLine(out bool hadLineEnding)
    {
        int lineStart = _current;
        while (!IsAtEnd && Peek() is not '\n' and not '\r')
        {
            Advance();
        }

        string line = _source[lineStart.._current];
        hadLineEnding = !IsAtEnd;
        if (hadLineEnding)
        {
            ConsumeLineEnding();
        }
        return line;
    }

    private static string GetLeadingWhitespace(string line)
    {
        int end = 0;
        while (end < line.Length && line[end] is '\t' or ' ')
        {
            end++;
        }
        return line[..end];
    }

    private readonly record struct MultilineClosingDelimiter(int LineStartIndex, string Indent);

    /// <summary>
    /// The search goes line by line from startIndex. The loop guard admits _source.Length so that
    /// an empty final line is still checked, and the break below stops the search after the last
    /// line.
    /// </summary>
    private bool TryFindMultilineClosingDelimiter(int startIndex, out MultilineClosingDelimiter delimiter, out string errorMessage)
    {
        int searchStart = startIndex;
        while (searchStart <= _source.Length)
        {
            int lineStart = searchStart;
            int lineEnd = FindLineEndIndex(lineStart);
            string line = _source[lineStart..lineEnd];
            string indent = GetLeadingWhitespace(line);
            string afterIndent = line[indent.Length..];

            if (afterIndent.StartsWith("\"\"\"", StringComparison.Ordinal))
            {
                string trailing = afterIndent[3..];
                if (!string.IsNullOrWhiteSpace(trailing))
                {
                    delimiter = default;
                    errorMessage = "Closing delimiter for multiline string literal must appear on its own line.";
                    return false;
                }

                delimiter = new MultilineClosingDelimiter(lineStart, indent);
                errorMessage = "";
                return true;
            }

            if (lineEnd >= _source.Length)
            {
                break;
            }

            searchStart = GetIndexAfterLineEnding(lineEnd);
        }

        delimiter = default;
        errorMessage = "Unterminated interpolated multiline string literal.";
        return false;
    }

    private int FindLineEndIndex(int startIndex)
    {
        int end = startIndex;
        while (end < _source.Length && _source[end] is not '\n' and not '\r')
        {
            end++;
        }
        return end;
    }

    /// <summary>
    /// CRLF is skipped as two characters, and a lone CR or LF as one. At the end of the source, the
    /// index is returned unchanged.
    /// </summary>
    private int GetIndexAfterLineEnding(int lineEndIndex)
    {
        if (lineEndIndex >= _source.Length)
        {
            return lineEndIndex;
        }
        if (_source[lineEndIndex] == '\r' && lineEndIndex + 1 < _source.Length && _source[lineEndIndex + 1] == '\n')
        {
            return lineEndIndex + 2;
        }
        return lineEndIndex + 1;
    }

    /// <summary>
    /// For a blank line, the start is moved to the line end, so whitespace-only lines add no text.
    /// </summary>
    private static int GetDedentedLineStart(int lineStart, string line, string indent)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return lineStart + line.Length;
        }

        return indent.Length > 0 && line.StartsWith(indent, StringComparison.Ordinal)
            ? lineStart + indent.Length
            : lineStart;
    }

    private void ConsumeMultilineClosingDelimiterLine()
    {
        int lineStart = _current;
        string line = ReadCurrentLine(out bool hadLineEnding);
        if (hadLineEnding)
        {
            int newlineOffset = lineStart + line.Length;
            AddToken(TokenType.Newline, "\n", null, LocationAtOffset(newlineOffset), newlineOffset, _current);
        }
    }

    private void SkipComment()
    {
        while (!IsAtEnd && Peek() is not '\n' and not '\r') Advance();
    }

    /// <summary>
    /// The enum state is updated before the Newline decision, since that decision depends on
    /// whether the finished line opened or closed an enum body.
    /// </summary>
    private void HandleNewline()
    {
        UpdateEnumContext();
        if (ShouldEmitNewline())
            AddToken(TokenType.Newline);
        // _lineTokenStart marks where the next line's tokens begin. UpdateEnumContext and
        // ShouldEmitNewline use it.
        _lineTokenStart = _tokens.Count;
        _line++;   // Advance line number tracking
        _column = 1;
    }

    /// <summary>
    /// The body starts after a line made of exactly "Enum Name", optionally after access modifiers.
    /// It ends at a line made of exactly "End Enum".
    /// </summary>
    private void UpdateEnumContext()
    {
        int start = _lineTokenStart;

        if (_inEnumBody)
        {
            if (_tokens.Count - start == 2 && _tokens[start].Type == TokenType.End &&
                _tokens[start + 1].Type == TokenType.Enum)
            {
                _inEnumBody = false;
            }
            return;
        }

        while (start < _tokens.Count &&
            _tokens[start].Type is TokenType.Private or TokenType.Protected or TokenType.Public)
        {
            start++;
        }

        if (_tokens.Count - start == 2 &&
            _tokens[start].Type == TokenType.Enum &&
            _tokens[start + 1].Type == TokenType.Identifier)
        {
            _inEnumBody = true;
        }
    }

    /// <summary>
    /// No Newline is emitted for blank lines, at the start of the source, or after a token that
    /// expects more input. This lets an expression continue onto the next line after an operator,
    /// an opening bracket, or a comma.
    /// </summary>
    private bool ShouldEmitNewline()
    {
        if (_tokens.Count > 0 &&
            _tokens[^1].Type == TokenType.Newline)
        {
            return false;
        }

        // In practice this loop looks only at the last token: every path through the switch
        // returns, except for the Newline case.
        for (int i = _tokens.Count - 1; i >= 0; i--)
        {
            // A keyword used as an enum member name or as a member after a dot
            // acts like an identifier and ends the statement.
            if (KeywordTokenTypes.Contains(_tokens[i].Type) &&
                ((_inEnumBody && i == _lineTokenStart) || (i > 0 && _tokens[i - 1].Type == TokenType.Dot)))
            {
                return true;
            }

            switch (_tokens[i].Type)
            {
                case TokenType.Newline:
                    continue;

                // Operators, openers, separators, and the `then` keyword
                // mean the expression continues on the next line.
                case TokenType.InterpolatedStringStart:
                case TokenType.InterpolatedStringMiddle:
                case TokenType.Plus:
                case TokenType.Minus:
                case TokenType.Star:
                case TokenType.Slash:
                case TokenType.Backslash:
                case TokenType.Caret:
                case TokenType.Equal:
                case TokenType.NotEqual:
                case TokenType.Less:
                case TokenType.Greater:
                case TokenType.LessEqual:
                case TokenType.GreaterEqual:
                case TokenType.PlusEqual:
                case TokenType.MinusEqual:
                case TokenType.StarEqual:
                case TokenType.SlashEqual:
                case TokenType.BackslashEqual:
                case TokenType.Dot:
                case TokenType.LeftParen:
                case TokenType.LeftBracket:
                case TokenType.LeftBrace:
                case TokenType.Comma:
                case TokenType.Colon:
                case TokenType.And:
                case TokenType.Not:
                case TokenType.Or:
                case TokenType.Then:
                case TokenType.Xor:
                    return false;

                default:
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Handles line continuation: an underscore at end of line.
    ///
    /// When the lexer encounters an underscore followed by whitespace and a
    /// newline, it has found a line continuation. The underscore character
    /// and the following newline are both consumed, and the line number is
    /// advanced as if the newline was still present.
    ///
    /// This allows long expressions to be split across multiple lines:
    ///     result = _
    ///         (_a + _b) * _c
    /// The trailing '_' (surrounded by whitespace, with no further identifier
    /// characters) is treated as a line-continuation marker rather than as an
    /// identifier. (The standalone '_' case is emitted elsewhere as a wildcard.)
    /// </summary>
    private void SkipLineContinuation()
    {
        // Skip any whitespace after underscore
        while (!IsAtEnd && Peek() is ' ' or '\t') Advance();

        // Consume optional carriage return (Windows CRLF line endings)
        if (!IsAtEnd && Peek() == '\r') Advance();

        // Consume the newline itself, and advance the line counter so reported
        // positions stay accurate
        if (!IsAtEnd && Peek() == '\n')
        {
            Advance();
            _line++;
            _column = 1;
        }

        // Skip any whitespace after the newline
        while (!IsAtEnd && Peek() is ' ' or '\t') Advance();
    }

    // ---- Character advancement helpers ----

    /// <summary>Checks if we've consumed all source characters.</summary>
    private bool IsAtEnd => _current >= _source.Length;

    /// <summary>Consumes and returns the current character, advancing the position counter.</summary>
    private char Advance()
    {
        // This assumes the caller has checked IsAtEnd. Peek has the same precondition.
        char c = _source[_current++];
        _column++;
        return c;
    }

    /// <summary>Returns the current character without advancing (look-ahead).</summary>
    private char Peek() => _source[_current];

    /// <summary>Returns the next character after current without advancing (double look-ahead).</summary>
    private char? PeekNext() => _current + 1 < _source.Length ? _source[_current + 1] : null;

    /// <summary>
    /// Returns null past the end, so a null compared against a quote is simply false.
    /// </summary>
    private char? PeekAt(int offset) => _current + offset < _source.Length ? _source[_current + offset] : null;

    /// <summary>Conditionally advances if the current character matches 'expected'.</summary>
    private bool Match(char expected)
    {
        // Match updates the position directly, with the same effect as Advance. It is used only
        // for operators, which never contain a line ending.
        if (IsAtEnd || _source[_current] != expected) return false;
        _current++;
        _column++;
        return true;
    }

    /// <summary>
    /// Determines if the text at the current position starts a line continuation (underscore
    /// followed by optional spaces/tabs and then a newline). Used when the lexer encounters
    /// '_' so it can decide whether to treat it as an identifier or as a line-continuation
    /// marker.
    /// </summary>
    private bool IsLineContinuation()
    {
        int i = _current;

        // Skip optional whitespace after the underscore
        while (i < _source.Length && _source[i] is ' ' or '\t') i++;

        // A newline here makes the '_' a continuation marker instead of an identifier
        return i < _source.Length && _source[i] is '\n' or '\r';
    }

    /// <summary>
    /// Returns true when the current character is a line ending.
    /// </summary>
    private bool IsLineEndingAhead()
    {
        // Because of precedence, this reads as (!IsAtEnd && Peek() is '\n') or '\r'. The pattern
        // applies to Peek() alone, so Peek() is only called when IsAtEnd is false.
        return !IsAtEnd && Peek() is '\n' or '\r';
    }

    /// <summary>
    /// CRLF counts as one line break, and so does a lone CR. Line and column are reset even when no
    /// line ending is present.
    /// </summary>
    private void ConsumeLineEnding()
    {
        if (IsAtEnd) return;

        if (Peek() == '\r')
        {
            Advance();
            if (!IsAtEnd && Peek() == '\n') Advance();
        }
        else if (Peek() == '\n')
        {
            Advance();
        }

        _line++;
        _column = 1;
    }

    // ---- Character classification helpers ----

    private static bool IsDigit(char c) => c >= '0' && c <= '9';

    private static bool IsIdentifierStart(char c)
        => char.IsLetter(c) || c == '_';

    /// <summary>
    /// Non-spacing combining marks above ASCII are allowed inside names. This lets decomposed
    /// accented letters stay part of one identifier.
    /// </summary>
    private static bool IsIdentifierPart(char c)
        => char.IsLetterOrDigit(c) || c == '_' || IsCombiningMark(c);

    private static bool IsCombiningMark(char c)
        => c > 127 && CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark;

    // ---- Token creation helpers ----

    /// <summary>Returns the source text of the current token (from _start to current position).</summary>
    private string CurrentLexeme() => _source[_start.._current];

    /// <summary>Creates a SourceLocation at the start of the current token.</summary>
    private SourceLocation MakeLocation() => new(_file, _startLine, _startColumn);

    /// <summary>
    /// Creates a token from the current lexeme and adds it to the token list.
    /// The token's literal value is null (used for identifiers, keywords, and operators).
    /// </summary>
    private void AddToken(TokenType type, object? literal = null)
    {
        _tokens.Add(new Token(type, CurrentLexeme(), literal, MakeSpan()));
    }

    /// <summary>
    /// Creates a token with explicit source text and decoded literal value.
    /// Multiline string literals use this so formatting sees the raw source while
    /// consumers see the dedented string value.
    /// </summary>
    private void AddToken(TokenType type, string lexeme, object? literal, SourceLocation location, int startOffset, int endOffset)
    {
        // A Newline added here moves _lineTokenStart, as HandleNewline does. Otherwise the line
        // after a multiline string would be tracked from the wrong place.
        _tokens.Add(new Token(type, lexeme, literal, SourceSpan.FromText(location, startOffset, _source[startOffset..endOffset])));
        if (type == TokenType.Newline)
        {
            _lineTokenStart = _tokens.Count;
        }
    }

    private void AddInterpolatedStringToken(TokenType type, string value, int startOffset, int endOffset)
    {
        string lexeme = _source[startOffset..endOffset];
        var location = LocationAtOffset(startOffset);
        _tokens.Add(new Token(type, lexeme, value, SourceSpan.FromText(location, startOffset, lexeme)));
    }

    private void ErrorAtCurrent(string message)
    {
        var span = MakeSpan();
        _errors.Add(new LexerError(message, span));
        _tokens.Add(new Token(TokenType.Error, message, null, span));
    }

    private SourceSpan MakeSpan(int? endOffset = null)
    {
        int end = endOffset ?? _current;
        return SourceSpan.FromText(MakeLocation(), _start, _source[_start..end]);
    }

    /// <summary>
    /// Line and column are recounted from the start of the source, since the token being built may
    /// span several lines. CRLF counts as one break.
    /// </summary>
    private SourceLocation LocationAtOffset(int offset)
    {
        // This shortcut returns the location already tracked for the token's start.
        if (offset == _start) return MakeLocation();
        int line = 1;
        int column = 1;
        for (int i = 0; i < offset; i++)
        {
            if (_source[i] == '\r')
            {
                if (i + 1 < offset && _source[i + 1] == '\n') i++;
                line++;
                column = 1;
            }
            else if (_source[i] == '\n')
            {
                line++;
                column = 1;
            }
            else
            {
                column++;
            }
        }
        return new SourceLocation(_file, line, column);
    }

    // ---- Class fields ----

    private readonly string _source;                   // Original source text
    private readonly string _file;                     // File name for error messages
    private readonly List<Token> _tokens = new();      // Accumulated tokens
    private readonly List<LexerError> _errors = new(); // Lexical errors (best-effort lexing)
    private int _start;       // Beginning offset of the current token
    private int _current;     // Current scan position in source
    private int _line = 1;    // Current line number (1-indexed, for error messages)
    private int _column = 1;  // Current column number (1-indexed, for error messages)
    private int _startLine;   // Line number where current token began
    private int _startColumn; // Column number where current token began
    /// <summary>
    /// Index in _tokens of the first token on the current logical line.
    /// </summary>
    private int _lineTokenStart;
    private bool _inEnumBody;

    /// <summary>
    /// Keyword lookup table — maps case-insensitive keyword strings to their TokenType.
    ///
    /// The lexer checks this after scanning an identifier. If the text matches any
    /// key here, the token is emitted with the corresponding keyword type instead
    /// of generic Identifier.
    ///
    /// Includes all Telsaren control flow, declaration, literal, and invocation keywords.
    /// </summary>
    private static readonly Dictionary<string, TokenType> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["abstract"] = TokenType.Abstract,
        ["and"] = TokenType.And,
        ["as"] = TokenType.As,
        ["assigns"] = TokenType.Assigns,
        ["async"] = TokenType.Async,
        ["await"] = TokenType.Await,
        ["boolean"] = TokenType.Boolean,
        ["break"] = TokenType.Break,
        ["byref"] = TokenType.ByRef,
        ["byval"] = TokenType.ByVal,
        ["case"] = TokenType.Case,
        ["catch"] = TokenType.Catch,
        ["class"] = TokenType.Class,
        ["const"] = TokenType.Const,
        ["constructor"] = TokenType.Constructor,
        ["continue"] = TokenType.Continue,
        ["datetime"] = TokenType.DateTime,
        ["decimal"] = TokenType.Decimal,
        ["destructor"] = TokenType.Destructor,
        ["do"] = TokenType.Do,
        ["downto"] = TokenType.DownTo,
        ["double"] = TokenType.Double,
        ["each"] = TokenType.Each,
        ["else"] = TokenType.Else,
        ["elseif"] = TokenType.ElseIf,
        ["end"] = TokenType.End,
        ["enum"] = TokenType.Enum,
        ["event"] = TokenType.Event,
        ["exit"] = TokenType.Exit,
        ["extends"] = TokenType.Extends,
        ["false"] = TokenType.False,
        ["finally"] = TokenType.Finally,
        ["for"] = TokenType.For,
        ["function"] = TokenType.Function,
        ["get"] = TokenType.Get,
        ["if"] = TokenType.If,
        ["implements"] = TokenType.Implements,
        ["import"] = TokenType.Import,
        ["in"] = TokenType.In,
        ["inherits"] = TokenType.Inherits,
        ["integer"] = TokenType.Integer,
        ["interface"] = TokenType.Interface,
        ["is"] = TokenType.Is,
        ["isa"] = TokenType.IsA,
        ["lock"] = TokenType.Lock,
        ["loop"] = TokenType.Loop,
        ["me"] = TokenType.Me,
        ["mod"] = TokenType.Mod,
        ["module"] = TokenType.Module,
        ["new"] = TokenType.New,
        ["next"] = TokenType.Next,
        ["not"] = TokenType.Not,
        ["nothing"] = TokenType.Nothing,
        ["of"] = TokenType.Of,
        ["optional"] = TokenType.Optional,
        ["or"] = TokenType.Or,
        ["override"] = TokenType.Override,
        ["paramarray"] = TokenType.ParamArray,
        ["pragma"] = TokenType.Pragma,
        ["private"] = TokenType.Private,
        ["property"] = TokenType.Property,
        ["protected"] = TokenType.Protected,
        ["public"] = TokenType.Public,
        ["raiseevent"] = TokenType.RaiseEvent,
        ["readonly"] = TokenType.Readonly,
        ["return"] = TokenType.Return,
        ["select"] = TokenType.Select,
        ["self"] = TokenType.Self,
        ["set"] = TokenType.Set,
        ["shared"] = TokenType.Shared,
        ["static"] = TokenType.Static,
        ["step"] = TokenType.Step,
        ["string"] = TokenType.String,
        ["sub"] = TokenType.Sub,
        ["super"] = TokenType.Super,
        ["then"] = TokenType.Then,
        ["throw"] = TokenType.Throw,
        ["to"] = TokenType.To,
        ["true"] = TokenType.True,
        ["try"] = TokenType.Try,
        ["until"] = TokenType.Until,
        ["var"] = TokenType.Var,
        ["wend"] = TokenType.Wend,
        ["while"] = TokenType.While,
        ["xor"] = TokenType.Xor,
        ["addhandler"] = TokenType.AddHandler,
        ["removehandler"] = TokenType.RemoveHandler,
        ["addressof"] = TokenType.AddressOf,
    };

    /// <summary>
    /// This set is used to spot keywords used as names, either after a '.' or as an enum member.
    /// </summary>
    private static readonly HashSet<TokenType> KeywordTokenTypes = new(Keywords.Values);

    private readonly Stack<InterpolationContext> _interpolations = new();

    /// <summary>
    /// One entry per open interpolation hole. BraceDepth counts '{' opened inside the hole's
    /// expression, so only a '}' at depth 0 closes the hole and resumes string scanning. Multiline
    /// contexts also carry the closing line's start offset and indent, found before scanning
    /// begins.
    /// </summary>
    private sealed class InterpolationContext
    {
        public int BraceDepth { get; set; }
        public bool IsMultiline { get; init; }
        public string MultilineIndent { get; init; } = "";
        public int MultilineClosingLineStart { get; init; }
        public bool HasInterpolation { get; set; }
    }
}
