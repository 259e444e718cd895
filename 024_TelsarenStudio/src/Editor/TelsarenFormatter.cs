using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Editor;

/// <summary>
/// Normalizes a single line of Telsaren source — spacing and keyword casing — entirely
/// on the client, with no compiler round trip.
/// </summary>
/// <remarks>
/// <para>
/// The formatter is a strict, idempotent tidying pass: punctuation and keyword
/// spacing only. It never adds, removes, or rejoins statements.
/// </para>
/// <para>
/// Built-in type names (<c>Integer</c>, <c>String</c>, …) always stay exactly as the
/// author typed them. User-defined type, member and local-variable references are
/// optionally rewritten to their canonical declaration casing when the caller
/// supplies the symbol maps.
/// </para>
/// </remarks>
public static class TelsarenFormatter
{
    /// <summary>
    /// Maps an Telsaren keyword to its canonical TelsarenScript spelling — the exact-case
    /// identifier the compiler accepts (<c>Abstract</c>, <c>AddHandler</c>,
    /// <c>DownTo</c>, <c>Self</c>, …).
    /// </summary>
    private static readonly Dictionary<string, string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["abstract"] = "Abstract",
        ["addhandler"] = "AddHandler",
        ["addressof"] = "AddressOf",
        ["and"] = "And",
        ["as"] = "As",
        ["assigns"] = "Assigns",
        ["boolean"] = "Boolean",
        ["async"] = "Async",
        ["await"] = "Await",
        ["break"] = "Break",
        ["byref"] = "ByRef",
        ["byval"] = "ByVal",
        ["case"] = "Case",
        ["catch"] = "Catch",
        ["class"] = "Class",
        ["const"] = "Const",
        ["constructor"] = "Constructor",
        ["continue"] = "Continue",
        ["datetime"] = "DateTime",
        ["decimal"] = "Decimal",
        ["destructor"] = "Destructor",
        ["do"] = "Do",
        ["downto"] = "DownTo",
        ["double"] = "Double",
        ["each"] = "Each",
        ["else"] = "Else",
        ["elseif"] = "ElseIf",
        ["end"] = "End",
        ["enum"] = "Enum",
        ["event"] = "Event",
        ["exit"] = "Exit",
        ["extends"] = "Extends",
        ["false"] = "False",
        ["finally"] = "Finally",
        ["for"] = "For",
        ["function"] = "Function",
        ["get"] = "Get",
        ["if"] = "If",
        ["implements"] = "Implements",
        ["import"] = "Import",
        ["in"] = "In",
        ["inherits"] = "Inherits",
        ["integer"] = "Integer",
        ["interface"] = "Interface",
        ["is"] = "Is",
        ["isa"] = "IsA",
        ["lock"] = "Lock",
        ["loop"] = "Loop",
        ["me"] = "Me",
        ["self"] = "Self",
        ["mod"] = "Mod",
        ["module"] = "Module",
        ["new"] = "New",
        ["next"] = "Next",
        ["not"] = "Not",
        ["nothing"] = "Nothing",
        ["object"] = "Object",
        ["of"] = "Of",
        ["optional"] = "Optional",
        ["or"] = "Or",
        ["override"] = "Override",
        ["pragma"] = "Pragma",
        ["paramarray"] = "ParamArray",
        ["private"] = "Private",
        ["property"] = "Property",
        ["protected"] = "Protected",
        ["public"] = "Public",
        ["raiseevent"] = "RaiseEvent",
        ["readonly"] = "Readonly",
        ["removehandler"] = "RemoveHandler",
        ["return"] = "Return",
        ["select"] = "Select",
        ["set"] = "Set",
        ["shared"] = "Shared",
        ["static"] = "Static",
        ["step"] = "Step",
        ["string"] = "String",
        ["sub"] = "Sub",
        ["super"] = "Super",
        ["then"] = "Then",
        ["throw"] = "Throw",
        ["to"] = "To",
        ["true"] = "True",
        ["try"] = "Try",
        ["until"] = "Until",
        ["var"] = "Var",
        ["wend"] = "Wend",
        ["while"] = "While",
        ["xor"] = "Xor",
    };

    /// <summary>Operator keywords that take a surrounding-space spacing treatment.</summary>
    private static readonly HashSet<string> KeywordOperators = new(StringComparer.OrdinalIgnoreCase)
    {
        "and",
        "or",
        "not",
        "xor",
        "mod",
        "is",
        "isa",
    };

    /// <summary>
    /// Built-in type names whose spelling is always kept exactly as typed.
    /// </summary>
    private static readonly HashSet<string> BuiltInTypeKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "Boolean",
        "Integer",
        "Double",
        "Decimal",
        "String",
        "DateTime",
        "Object",
    };

    /// <summary>
    /// Keywords that form multi-word constructs; merged into a single canonical
    /// keyword (e.g. <c>End</c> + <c>Sub</c> → <c>End Sub</c>). Inner map: second
    /// word → full replacement text.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> MultiWordKeywords =
        new(StringComparer.OrdinalIgnoreCase)
    {
        ["end"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["class"] = "End Class",
            ["constructor"] = "End Constructor",
            ["destructor"] = "End Destructor",
            ["enum"] = "End Enum",
            ["event"] = "End Event",
            ["function"] = "End Function",
            ["get"] = "End Get",
            ["if"] = "End If",
            ["interface"] = "End Interface",
            ["lock"] = "End Lock",
            ["module"] = "End Module",
            ["property"] = "End Property",
            ["select"] = "End Select",
            ["set"] = "End Set",
            ["sub"] = "End Sub",
            ["try"] = "End Try"
        },
        ["for"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["each"] = "For Each"
        },
        ["select"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["case"] = "Select Case"
        },
    };

    /// <summary>Binary operator spellings.</summary>
    private static readonly HashSet<string> BinaryOperators = new()
    {
        "=", "+", "-", "*", "/", "\\", "^", "<>", "<=", ">=", "<", ">", "+=", "-=", "*=", "/=",
    };

    /// <summary>
    /// Keywords after which a following <c>+</c>/<c>-</c> is unary rather than binary.
    /// </summary>
    private static readonly HashSet<string> UnaryPrecedingKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "Return",
        "Then",
        "To",
        "DownTo",
        "Step",
        "Case",
        "Else",
        "If",
        "ElseIf",
        "While",
        "Until",
        "Throw",
    };

    /// <summary>Project-definable conditional symbols the compiler recognizes; canonicalized to their exact casing.</summary>
    private static readonly Dictionary<string, string> CompilerDefinedConditionalSymbols =
        ConditionalCompilationSymbols.CompilerDefined.ToDictionary(
            symbol => symbol, symbol => symbol, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keywords that name a value/instance. A <c>.</c> after one is a member separator
    /// (<c>Me.Item</c>, <c>True.ToString()</c>) and needs no leading space.
    /// </summary>
    private static readonly HashSet<string> ValueKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "Me",
        "Self",
        "Super",
        "True",
        "False",
        "Nothing",
        "New",
        "Boolean",
        "Integer",
        "Double",
        "Decimal",
        "String",
        "DateTime",
        "Object",
    };

    /// <summary>A lexical token; <see cref="Original"/> carries the author's casing.</summary>
    private readonly record struct LineToken(TokenKind Kind, string Text, string Original)
    {
        public LineToken(TokenKind kind, string text) : this(kind, text, text)
        {
        }
    }

    private enum TokenKind
    {
        Keyword,
        KeywordOperator,
        Identifier,
        NumberLiteral,
        StringLiteral,
        /// <summary>A literal segment of a <c>$"..."</c> string; its <c>{expr}</c> content is tokenized separately.</summary>
        InterpolatedStringPart,
        /// <summary>A <c>//</c> or <c>#</c> comment, preserved verbatim at end of line.</summary>
        Comment,
        /// <summary>A source-built conditional directive such as <c>@If</c> or <c>@EndIf</c>.</summary>
        CompilerDirective,
        Operator,
        LeftParen,
        RightParen,
        LeftBracket,
        RightBracket,
        Comma,
        Dot,
        Colon,
        Whitespace,
        Underscore,
        Other,
    }

    /// <summary>
    /// Reformats <paramref name="line"/> with default keyword casing and no symbol maps.
    /// </summary>
    public static string? FormatLine(string line) =>
        FormatLine(line, (IReadOnlyDictionary<string, string>?)null);

    /// <summary>Reformats <paramref name="line"/> using the given keyword casing configuration.</summary>
    public static string? FormatLine(string line, KeywordCasing keywordCasing) =>
        FormatLine(line, null, null, null, keywordCasing);

    /// <summary>
    /// Reformats <paramref name="line"/>. Returns <c>null</c> when the line is empty,
    /// is only a path or URL, contains a multiline string delimiter, or is already
    /// formatted.
    /// </summary>
    /// <param name="canonicalTypeNames">
    /// Optional map from a user-defined type name to its canonical declared casing
    /// (e.g. <c>tMeplat</c> → <c>TMeplat</c>). Names not in the map are left as typed.
    /// </param>
    public static string? FormatLine(
        string line,
        IReadOnlyDictionary<string, string>? canonicalTypeNames)
    {
        return FormatLine(line, canonicalTypeNames, null);
    }

    /// <summary>
    /// Reformats <paramref name="line"/> using optional canonical type and local-name maps.
    /// </summary>
    public static string? FormatLine(
        string line,
        IReadOnlyDictionary<string, string>? canonicalTypeNames,
        IReadOnlyDictionary<string, string>? canonicalLocalNames)
    {
        return FormatLine(line, canonicalTypeNames, canonicalLocalNames, null, KeywordCasing.Canonical);
    }

    /// <summary>
    /// Reformats <paramref name="line"/> using optional canonical type, local-name,
    /// and member-name maps.
    /// </summary>
    public static string? FormatLine(
        string line,
        IReadOnlyDictionary<string, string>? canonicalTypeNames,
        IReadOnlyDictionary<string, string>? canonicalLocalNames,
        IReadOnlyDictionary<string, string>? canonicalMemberNames,
        KeywordCasing keywordCasing = KeywordCasing.Canonical)
    {
        // An empty line has nothing to tidy, so null means "leave unchanged".
        if (string.IsNullOrEmpty(line))
        {
            return null;
        }

        // A lone filesystem path or URL must be emitted verbatim; the tokenizer would
        // read its `/` as divide and space it out.
        if (LooksLikeStandalonePathOrUrl(line))
        {
            return null;
        }

        // A line containing a multiline string delimiter is left alone so the
        // delimiters and the string's content are preserved verbatim.
        if (TelsarenLexicalHelper.ContainsMultilineStringDelimiter(line))
        {
            return null;
        }

        List<LineToken> tokens = Tokenize(line);
        // A line of only spaces and tabs produces Whitespace tokens, so it reaches BuildOutput and
        // is trimmed to an empty string there.
        if (tokens.Count == 0)
        {
            return null;
        }

        string output = BuildOutput(tokens, canonicalTypeNames, canonicalLocalNames, canonicalMemberNames, keywordCasing);
        // Returning null when the output equals the input lets callers treat null as "no edit". An
        // already tidy line such as "x = 1" gives null rather than an identical string.
        return output != line ? output : null;
    }

    /// <summary>
    /// True when the whole line is only a path or URL — a single slash-bearing token
    /// with no internal whitespace, starting as a POSIX/home/relative path
    /// (<c>/…</c>, <c>~/…</c>, <c>./…</c>, <c>../…</c>) or a URL (<c>scheme://…</c>),
    /// or a Windows drive path (<c>C:/…</c>).
    /// </summary>
    private static bool LooksLikeStandalonePathOrUrl(string line)
    {
        string trimmed = line.Trim();
        // A line with no "/" cannot be a path or URL, so it goes on to normal formatting.
        if (trimmed.Length == 0 || !trimmed.Contains('/'))
        {
            return false;
        }

        // Internal whitespace means it is code with a path in it, not a bare path.
        if (trimmed.Any(char.IsWhiteSpace))
        {
            return false;
        }

        // A bare path or URL must begin with "/", "~/", "./" or "../", contain "://", or be a
        // drive path like "C:/x". Something like "a/b" is still formatted as a division.
        return trimmed.StartsWith("/", StringComparison.Ordinal)
            || trimmed.StartsWith("~/", StringComparison.Ordinal)
            || trimmed.StartsWith("./", StringComparison.Ordinal)
            || trimmed.StartsWith("../", StringComparison.Ordinal)
            || trimmed.Contains("://", StringComparison.Ordinal)
            || (trimmed.Length >= 3 && char.IsLetter(trimmed[0])
                && trimmed[1] == ':' && trimmed[2] == '/');
    }

    private static List<LineToken> Tokenize(string line)
    {
        List<LineToken> tokens = new();
        int index = 0;
        int length = line.Length;
        // Tracks whether a compiler directive has already appeared on this line. Only
        // after one does a word count as a compiler-defined conditional symbol.
        bool sawDirective = false;

        while (index < length)
        {
            char ch = line[index];

            // Line comments (`//` and `#`) run to the end of the line and are never
            // retokenized.
            if (ch == '#' || (ch == '/' && index + 1 < length && line[index + 1] == '/'))
            {
                tokens.Add(new LineToken(TokenKind.Comment, line[index..]));
                break;
            }

            if (ch == '\t' || ch == ' ')
            {
                int start = index;
                while (index < length && (line[index] == '\t' || line[index] == ' '))
                {
                    index++;
                }

                tokens.Add(new LineToken(TokenKind.Whitespace, line[start..index]));
                continue;
            }

            // The compiler's source-built conditional directives are their own atom so
            // the casing pass can canonicalize their spelling.
            if (ch == '@' && tokens.All(token => token.Kind == TokenKind.Whitespace)
                && TryReadCompilerDirective(line, ref index, out string directive, out string typedDirective))
            {
                tokens.Add(new LineToken(TokenKind.CompilerDirective, directive, typedDirective));
                sawDirective = true;
                continue;
            }

            // $"..." is an interpolated string; tokenize its expression contents too.
            if (ch == '$' && index + 1 < length && line[index + 1] == '"')
            {
                TokenizeInterpolatedString(line, ref index, tokens);
                continue;
            }

            // %"..." is a verbatim string whose quotes are doubled (`""`) rather than
            // escaped, so it needs its own reader — see TokenizeVerbatimString.
            if (ch == '%' && index + 1 < length && line[index + 1] == '"')
            {
                TokenizeVerbatimString(line, ref index, tokens);
                continue;
            }

            // Plain strings are copied verbatim and never retokenized.
            if (ch == '"')
            {
                int start = index;
                index++;
                while (index < length && line[index] != '"')
                {
                    // A backslash skips the next character, so an escaped \" does not end the
                    // literal. An unterminated string runs to the end of the line.
                    if (line[index] == '\\' && index + 1 < length)
                    {
                        index++;
                    }

                    index++;
                }

                // The closing quote is consumed only if one exists, which lets an unterminated
                // string still become a single literal token.
                if (index < length)
                {
                    index++; // closing quote
                }

                tokens.Add(new LineToken(TokenKind.StringLiteral, line[start..index]));
                continue;
            }

            // Multi-character operators before their single-character prefixes.
            if (index + 1 < length)
            {
                // Two-character operators are checked before the switch so that "<>" is not split
                // into "<" and ">", nor "+=" into "+" and "=".
                string two = line[index..(index + 2)];
                if (two is "<>" or "<=" or ">=" or "+=" or "-=" or "*=" or "/=")
                {
                    tokens.Add(new LineToken(TokenKind.Operator, two));
                    index += 2;
                    continue;
                }
            }

            switch (ch)
            {
                case '(':
                    tokens.Add(new LineToken(TokenKind.LeftParen, "("));
                    index++;
                    continue;
                case ')':
                    tokens.Add(new LineToken(TokenKind.RightParen, ")"));
                    index++;
                    continue;
                case '[':
                    tokens.Add(new LineToken(TokenKind.LeftBracket, "["));
                    index++;
                    continue;
                case ']':
                    tokens.Add(new LineToken(TokenKind.RightBracket, "]"));
                    index++;
                    continue;
                case ',':
                    tokens.Add(new LineToken(TokenKind.Comma, ","));
                    index++;
                    continue;
                case '.':
                    tokens.Add(new LineToken(TokenKind.Dot, "."));
                    index++;
                    continue;
                case ':':
                    tokens.Add(new LineToken(TokenKind.Colon, ":"));
                    index++;
                    continue;
                case '=':
                case '+':
                case '-':
                case '*':
                case '/':
                case '\\':
                case '^':
                case '<':
                case '>':
                    tokens.Add(new LineToken(TokenKind.Operator, ch.ToString()));
                    index++;
                    continue;
            }

            // A trailing underscore is a line-continuation marker, never part of an
            // identifier; it and the rest of the line become one atom.
            if (ch == '_' && IsLineContinuation(line, index))
            {
                // Any trailing padding stays inside the token, but BuildOutput emits a bare "_",
                // so that padding is dropped from the output.
                tokens.Add(new LineToken(TokenKind.Underscore, line[index..]));
                break;
            }

            if (char.IsLetter(ch) || ch == '_')
            {
                int start = index;
                while (index < length && (char.IsLetterOrDigit(line[index]) || line[index] == '_'))
                {
                    index++;
                }

                string word = line[start..index];
                // After a directive, a compiler-defined conditional symbol (any casing)
                // is emitted in its exact canonical spelling.
                if (sawDirective && CompilerDefinedConditionalSymbols.TryGetValue(word, out string? symbol))
                {
                    tokens.Add(new LineToken(TokenKind.Identifier, symbol));
                }
                else if (!FollowsDot(tokens) && Keywords.TryGetValue(word, out string? canonical))
                {
                    tokens.Add(CreateKeywordToken(word, canonical));
                }
                else
                {
                    tokens.Add(new LineToken(TokenKind.Identifier, word));
                }

                continue;
            }

            if (IsDecimalDigit(ch))
            {
                TokenizeNumberLiteral(line, ref index, tokens);
                continue;
            }

            // Anything we don't recognize is emitted verbatim — a safety valve so code
            // using constructs the formatter doesn't model is never corrupted.
            tokens.Add(new LineToken(TokenKind.Other, ch.ToString()));
            index++;
        }

        return tokens;
    }

    private static LineToken CreateKeywordToken(string typed, string canonical) =>
        new(KeywordOperators.Contains(canonical) ? TokenKind.KeywordOperator : TokenKind.Keyword,
            canonical,
            typed);

    private static bool FollowsDot(List<LineToken> tokens)
    {
        for (int index = tokens.Count - 1; index >= 0; index--)
        {
            if (tokens[index].Kind != TokenKind.Whitespace)
            {
                return tokens[index].Kind == TokenKind.Dot;
            }
        }

        return false;
    }

    /// <summary>
    /// Recognizes <c>@If</c> / <c>@ElseIf</c> / <c>@Else</c> / <c>@EndIf</c>
    /// case-insensitively, returning the canonical spelling and the exact source
    /// slice consumed so unknown directive words remain plain identifiers.
    /// </summary>
    private static bool TryReadCompilerDirective(
        string line,
        ref int index,
        out string directive,
        out string typedDirective)
    {
        int start = index + 1;
        int end = start;
        while (end < line.Length && char.IsLetter(line[end]))
        {
            end++;
        }

        string word = line[start..end];
        // Matching is case-insensitive, so "@ENDIF" and "@endif" both canonicalize to "@EndIf".
        string? canonical = word.ToLowerInvariant() switch
        {
            "if" => "@If",
            "elseif" => "@ElseIf",
            "else" => "@Else",
            "endif" => "@EndIf",
            _ => null,
        };

        // On failure the caller's index is left untouched, so the "@" and the word after it are
        // re-read as an Other token and an identifier.
        directive = canonical ?? string.Empty;
        typedDirective = "@" + word;
        if (canonical is null)
        {
            return false;
        }

        index = end;
        return true;
    }

    /// <summary>True when nothing but padding whitespace follows <paramref name="pos"/>, so this
    /// `_` is a trailing line-continuation marker rather than part of a name in mid-line code.</summary>
    private static bool IsLineContinuation(string line, int pos)
    {
        for (int i = pos + 1; i < line.Length; i++)
        {
            char c = line[i];
            if (c != '\t' && c != ' ')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads a <c>%"..."</c> verbatim string starting at <paramref name="i"/> (the <c>%</c>).
    /// Verbatim strings have no backslash escapes — one ends only at an unpaired
    /// <c>"</c>, a doubled <c>""</c> being one literal quote. The whole literal —
    /// delimiters included — is emitted as one verbatim
    /// <see cref="TokenKind.StringLiteral"/> token, never retokenized.
    /// </summary>
    private static void TokenizeVerbatimString(string line, ref int i, List<LineToken> tokens)
    {
        int start = i;
        i += 2; // the % and the opening "

        while (i < line.Length)
        {
            if (line[i] != '"')
            {
                i++;
                continue;
            }

            // A doubled "" inside a verbatim string is an escaped quote, not the end.
            if (i + 1 < line.Length && line[i + 1] == '"')
            {
                i += 2;
                continue;
            }

            i++; // the closing quote
            break;
        }

        tokens.Add(new LineToken(TokenKind.StringLiteral, line[start..i]));
    }

    /// <summary>
    /// Reads a <c>$"..."</c> interpolated string starting at <paramref name="i"/>
    /// (positioned on the <c>$</c>). The literal text is emitted verbatim as
    /// <see cref="TokenKind.InterpolatedStringPart"/> segments; each <c>{expr}</c>
    /// region's content is tokenized into ordinary tokens stored in the same list.
    /// </summary>
    private static void TokenizeInterpolatedString(string line, ref int i, List<LineToken> tokens)
    {
        int start = i;
        i += 2; // skip the $ and the opening "

        while (i < line.Length)
        {
            if (line[i] == '{')
            {
                // The literal segment accumulated so far, including the "{".
                i++;
                // The "{" is included in the literal part, so EndsWithOpenDelimiter sees it and
                // the first expression token hugs the brace ("{x").
                tokens.Add(new LineToken(TokenKind.InterpolatedStringPart, line[start..i]));

                // Tokenize the interpolated expression's contents like ordinary code.
                TokenizeInterpolatedExpression(line, ref i, tokens);

                // The next literal part starts at the "}", which is why BuildOutput recognizes a
                // closing region by a part that starts with "}".
                start = i; // start accumulating again after the region

                if (i < line.Length && line[i] == '}')
                {
                    i++;
                }

                continue;
            }

            // An escaped character is skipped as a pair, so "\{" never opens a region and "\""
            // never ends the string.
            if (line[i] == '\\' && i + 1 < line.Length)
            {
                // Copy the escape sequence verbatim — an escaped "{" or "}" must not
                // be mistaken for a region delimiter.
                i += 2;
                continue;
            }

            if (line[i] == '"')
            {
                i++;
                tokens.Add(new LineToken(TokenKind.InterpolatedStringPart, line[start..i]));
                return;
            }

            i++;
        }

        // Unterminated literal: flush whatever accumulated literal text remains.
        if (i > start)
        {
            tokens.Add(new LineToken(TokenKind.InterpolatedStringPart, line[start..i]));
        }
    }

    /// <summary>
    /// Tokenizes the expression content of a <c>{...}</c> interpolation region,
    /// stopping — without consuming — at the region-closing <c>}</c> or at the end of
    /// the line. A <c>}</c> inside parentheses does not close the region.
    /// </summary>
    private static void TokenizeInterpolatedExpression(string line, ref int i, List<LineToken> tokens)
    {
        int parenDepth = 0;

        while (i < line.Length)
        {
            char ch = line[i];

            // A "}" closes the region only at paren depth zero, so a "}" inside parentheses within
            // the expression is read as expression content rather than the end of the region.
            if (ch == '}' && parenDepth == 0)
            {
                return; // end of region — the caller resumes tokenizing the literal here
            }

            if (ch == '\t' || ch == ' ')
            {
                int start = i;
                while (i < line.Length && (line[i] == '\t' || line[i] == ' '))
                {
                    i++;
                }

                tokens.Add(new LineToken(TokenKind.Whitespace, line[start..i]));
                continue;
            }

            switch (ch)
            {
                case '(':
                    parenDepth++;
                    tokens.Add(new LineToken(TokenKind.LeftParen, "("));
                    i++;
                    continue;
                case ')':
                    parenDepth--;
                    tokens.Add(new LineToken(TokenKind.RightParen, ")"));
                    i++;
                    continue;
                case ',':
                    tokens.Add(new LineToken(TokenKind.Comma, ","));
                    i++;
                    continue;
                case '.':
                    tokens.Add(new LineToken(TokenKind.Dot, "."));
                    i++;
                    continue;
            }

            if (i + 1 < line.Length && line[i..(i + 2)] is "<>" or "<=" or ">=" or "+=" or "-=" or "*=" or "/=")
            {
                tokens.Add(new LineToken(TokenKind.Operator, line[i..(i + 2)]));
                i += 2;
                continue;
            }

            if (ch is '=' or '+' or '-' or '*' or '/' or '\\' or '^' or '<' or '>')
            {
                tokens.Add(new LineToken(TokenKind.Operator, ch.ToString()));
                i++;
                continue;
            }

            // A nested %"..." verbatim string inside the expression.
            if (ch == '%' && i + 1 < line.Length && line[i + 1] == '"')
            {
                TokenizeVerbatimString(line, ref i, tokens);
                continue;
            }

            // A nested "..." string inside the expression.
            if (ch == '"')
            {
                int start = i;
                i++;
                while (i < line.Length && line[i] != '"')
                {
                    if (line[i] == '\\' && i + 1 < line.Length)
                    {
                        i++;
                    }

                    i++;
                }

                if (i < line.Length)
                {
                    i++;
                }

                tokens.Add(new LineToken(TokenKind.StringLiteral, line[start..i]));
                continue;
            }

            if (char.IsLetter(ch) || ch == '_')
            {
                int start = i;
                while (i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] == '_'))
                {
                    i++;
                }

                string word = line[start..i];
                if (!FollowsDot(tokens) && Keywords.TryGetValue(word, out string? canonical))
                {
                    tokens.Add(CreateKeywordToken(word, canonical));
                }
                else
                {
                    tokens.Add(new LineToken(TokenKind.Identifier, word));
                }

                continue;
            }

            if (IsDecimalDigit(ch))
            {
                TokenizeNumberLiteral(line, ref i, tokens);
                continue;
            }

            tokens.Add(new LineToken(TokenKind.Other, ch.ToString()));
            i++;
        }
    }

    private static void TokenizeNumberLiteral(string line, ref int index, List<LineToken> tokens)
    {
        int start = index;
        // The scanner decides where the numeric body ends. Letters, digits and underscores that
        // follow are kept in the same token, so a suffix is never split off and treated as an
        // identifier or keyword.
        index = NumericLiteralScanner.FindEnd(line, index);
        ConsumeNumericIdentifierSuffix(line, ref index);
        tokens.Add(new LineToken(TokenKind.NumberLiteral, line[start..index]));
    }

    private static void ConsumeNumericIdentifierSuffix(string line, ref int index)
    {
        while (index < line.Length && (char.IsLetterOrDigit(line[index]) || line[index] == '_'))
        {
            index++;
        }
    }

    private static bool IsDecimalDigit(char ch) => ch >= '0' && ch <= '9';

    /// <summary>
    /// Merges multi-word constructs, then builds the output with normalized spacing,
    /// keyword casing per <paramref name="keywordCasing"/>, and identifier casing from
    /// the optional symbol maps.
    /// </summary>
    private static string BuildOutput(
        List<LineToken> tokens,
        IReadOnlyDictionary<string, string>? canonicalTypeNames,
        IReadOnlyDictionary<string, string>? canonicalLocalNames,
        IReadOnlyDictionary<string, string>? canonicalMemberNames,
        KeywordCasing keywordCasing)
    {
        tokens = MergeMultiWordKeywords(tokens);

        List<string> parts = new();
        for (int index = 0; index < tokens.Count; index++)
        {
            LineToken token = tokens[index];
            switch (token.Kind)
            {
                case TokenKind.Whitespace:
                    // Author spacing is discarded here, and every spacing decision below rebuilds
                    // it, which keeps the pass idempotent.
                    continue; // whitespace is regenerated from scratch

                case TokenKind.Comment:
                    // A trailing comment is separated from preceding code by one space ("x = 1 //
                    // c"). A comment-only line gets no leading space.
                    if (parts.Count > 0)
                    {
                        EnsureTrailingSpace(parts);
                    }

                    parts.Add(token.Text);
                    continue;

                case TokenKind.StringLiteral:
                    // Strings take a leading space unless they follow an open delimiter or a sign,
                    // so "f("a")" stays tight and "Return "a"" keeps its space.
                    if (parts.Count > 0 && !EndsWithSpace(parts) && !EndsWithOpenDelimiter(parts))
                    {
                        parts.Add(" ");
                    }

                    parts.Add(token.Text);
                    continue;

                case TokenKind.InterpolatedStringPart:
                    // "}" closes an interpolation region: remove any space that preceded
                    // it only due to surrounding code spacing, so "{x + 1}" stays tight
                    // while the literal body text ("Hello, ") keeps its author spacing.
                    if (token.Text.StartsWith('}'))
                    {
                        TrimTrailingSpace(parts);
                    }
                    else if (parts.Count > 0 && !EndsWithSpace(parts) && !EndsWithOpenDelimiter(parts))
                    {
                        parts.Add(" ");
                    }

                    parts.Add(token.Text);
                    continue;

                case TokenKind.Underscore:
                    // A continuation `_` is always separated from the preceding word by
                    // one space.
                    EnsureTrailingSpace(parts);
                    parts.Add("_");
                    continue;

                case TokenKind.CompilerDirective:
                    // Directives are spaced only from earlier parts. Since they only ever begin
                    // the line, this normally adds nothing.
                    if (parts.Count > 0 && !EndsWithSpace(parts))
                    {
                        parts.Add(" ");
                    }

                    parts.Add(ResolveKeywordText(token, keywordCasing));
                    continue;

                case TokenKind.Keyword:
                    EmitKeyword(token, parts, keywordCasing);
                    continue;

                case TokenKind.KeywordOperator:
                    EmitKeywordOperator(token, parts, keywordCasing);
                    continue;

                case TokenKind.Operator:
                    EmitOperator(tokens, index, parts);
                    continue;

                case TokenKind.LeftParen:
                    // A keyword or identifier followed by "(" hugs it (`foo (x)` →
                    // `foo(x)`); the condition after a line-leading If/ElseIf keeps a
                    // space ("If (x = 1)").
                    if (IsStatementConditionLeftParen(tokens, index))
                    {
                        EnsureTrailingSpace(parts);
                    }
                    else if (ShouldTrimSpaceBeforeLeftParen(tokens, index))
                    {
                        TrimTrailingSpace(parts);
                    }

                    parts.Add("(");
                    continue;

                case TokenKind.RightParen:
                    // Any space before ")" is removed, so "( x )" collapses to "(x)" together with
                    // the open-delimiter rule.
                    TrimTrailingSpace(parts);
                    parts.Add(")");
                    // After ")" a space is added unless the next code is a paren, bracket, comma
                    // or dot. So "f(x) + 1" is spaced and "f(x).y" is not.
                    if (NeedsSpaceAfterCloseParen(tokens, index))
                    {
                        parts.Add(" ");
                    }

                    continue;

                case TokenKind.LeftBracket:
                    // Indexer access like foo[i] (and chained foo[i][j]) has no
                    // space between the indexed value and the bracket; other
                    // contexts get a leading space.
                    if (IsIndexerLeftBracket(tokens, index))
                    {
                        TrimTrailingSpace(parts);
                    }
                    else if (parts.Count > 0 && !EndsWithSpace(parts) && !EndsWithOpenDelimiter(parts))
                    {
                        parts.Add(" ");
                    }

                    parts.Add("[");
                    continue;

                case TokenKind.RightBracket:
                    TrimTrailingSpace(parts);
                    parts.Add("]");
                    // Unlike ")", a "]" is followed by no space before a "[" either, so chained
                    // indexers stay as "a[i][j]".
                    if (NeedsSpaceAfterCloseBracket(tokens, index))
                    {
                        parts.Add(" ");
                    }

                    continue;

                case TokenKind.Comma:
                    TrimTrailingSpace(parts);
                    parts.Add(",");
                    // A trailing comma at the end of the line gets no space after it, so no
                    // trailing whitespace is introduced.
                    if (HasMoreCodeTokens(tokens, index))
                    {
                        parts.Add(" ");
                    }

                    continue;

                case TokenKind.Dot:
                    // A leading `.` (after an operator, opening delimiter, comma or
                    // non-value keyword) takes a leading space; a member-access `.`
                    // hugs its surroundings (`obj.Prop`).
                    if (IsLeadingDot(tokens, index))
                    {
                        if (parts.Count > 0 && !EndsWithSpace(parts) && !EndsWithOpenDelimiter(parts))
                        {
                            parts.Add(" ");
                        }
                    }
                    else
                    {
                        TrimTrailingSpace(parts);
                    }

                    parts.Add(".");
                    continue;

                case TokenKind.Colon:
                    // A colon always hugs what precedes it, and no space is added after it here.
                    // The next token's own rule decides whether a space follows.
                    TrimTrailingSpace(parts);
                    parts.Add(":");
                    continue;

                case TokenKind.Identifier:
                    if (parts.Count > 0 && !EndsWithSpace(parts) && !EndsWithOpenDelimiter(parts))
                    {
                        parts.Add(" ");
                    }

                    // Canonicalizing user-defined type names (e.g. `tflock` → `TFlock`)
                    // takes precedence over the built-in fixed-width spelling.
                    if (canonicalTypeNames != null
                        && IsTypeNamePosition(tokens, index)
                        && canonicalTypeNames.TryGetValue(token.Text, out string? canonicalType))
                    {
                        parts.Add(canonicalType);
                    }
                    else if (IsTypeNamePosition(tokens, index)
                        && TypeSymbol.FromBuiltInName(token.Text) is { Name: var onlyFixedWidthSpelling }
                        && IntegralTypes.IsFixedWidth(onlyFixedWidthSpelling))
                    {
                        parts.Add(onlyFixedWidthSpelling);
                    }
                    // Rewrite the right side of a property access (`obj.Prop`) to the
                    // declared casing when the cache knows the member.
                    else if (canonicalMemberNames != null
                        && IsAfterPropertyAccessDot(tokens, index)
                        && canonicalMemberNames.TryGetValue(token.Text, out string? canonicalMember))
                    {
                        parts.Add(canonicalMember);
                    }
                    // Rewrite a free reference to a declared local/parameter/field to its
                    // declared casing; type positions and member access right-hand sides
                    // are skipped.
                    else if (canonicalLocalNames != null
                        && !IsTypeNamePosition(tokens, index)
                        && !IsAfterDot(tokens, index)
                        && canonicalLocalNames.TryGetValue(token.Text, out string? canonicalLocal))
                    {
                        parts.Add(canonicalLocal);
                    }
                    else
                    {
                        parts.Add(token.Text);
                    }

                    continue;

                case TokenKind.NumberLiteral:
                    if (parts.Count > 0 && !EndsWithSpace(parts) && !EndsWithOpenDelimiter(parts))
                    {
                        parts.Add(" ");
                    }

                    parts.Add(token.Text);
                    continue;

                default:
                    parts.Add(token.Text);
                    continue;
            }
        }

        string output = string.Concat(parts);

        // A trailing comment is kept verbatim, including any trailing whitespace.
        if (tokens.Count > 0 && tokens[^1].Kind == TokenKind.Comment)
        {
            return output;
        }

        // All other lines lose trailing spaces, including the spaces EnsureTrailingSpace adds
        // after a final operator or "As".
        return output.TrimEnd();
    }

    private static void EmitKeyword(LineToken token, List<string> parts, KeywordCasing keywordCasing)
    {
        string canonical = ResolveKeywordText(token, keywordCasing);

        // `As` is always spaced on both sides.
        if (token.Text.Equals("As", StringComparison.OrdinalIgnoreCase))
        {
            EnsureTrailingSpace(parts);
            parts.Add(canonical);
            EnsureTrailingSpace(parts);
            return;
        }

        if (parts.Count > 0 && !EndsWithSpace(parts) && !EndsWithOpenDelimiter(parts))
        {
            parts.Add(" ");
        }

        parts.Add(canonical);
    }

    private static void EmitKeywordOperator(LineToken token, List<string> parts, KeywordCasing keywordCasing)
    {
        // `Not` right after an opening delimiter stays tight against it; every other
        // keyword operator is spaced on both sides.
        bool formModelModifier = token.Text.Equals("Not", StringComparison.OrdinalIgnoreCase)
            && EndsWithOpenDelimiter(parts);
        if (!formModelModifier)
        {
            EnsureTrailingSpace(parts);
        }

        parts.Add(ResolveKeywordText(token, keywordCasing));
        // The trailing space added here is later removed by the ")" or comma rules, or by the
        // final TrimEnd, when nothing suitable follows.
        EnsureTrailingSpace(parts);
    }

    /// <summary>
    /// Resolves keyword spelling per <see cref="KeywordCasing"/>, never altering
    /// built-in type spellings (<c>Integer</c>, <c>String</c>, …).
    /// </summary>
    private static string ResolveKeywordText(LineToken token, KeywordCasing keywordCasing)
    {
        // Built-in type keywords bypass both PreserveAsTyped and ApplyToGenerated and are emitted
        // as the token's Text, which is the spelling taken from the Keywords map.
        if (BuiltInTypeKeywords.Contains(token.Text))
        {
            return token.Text;
        }

        // PreserveAsTyped returns the author's own spelling. Every other mode derives its spelling
        // from the canonical keyword text.
        return keywordCasing == KeywordCasing.PreserveAsTyped
            ? token.Original
            : keywordCasing.ApplyToGenerated(token.Text);
    }

    private static void EmitOperator(List<LineToken> tokens, int index, List<string> parts)
    {
        string text = tokens[index].Text;
        bool isSign = text is "+" or "-";

        // A sign after an operator, opening delimiter, comma or certain keywords is
        // unary and hugs its operand; otherwise it is binary and spaced on both sides.
        if (isSign && IsUnary(tokens, index))
        {
            // A unary sign still takes a leading space after a word ("Return -x"), but not after
            // "(" or another sign.
            if (parts.Count > 0 && !EndsWithSpace(parts) && !EndsWithOpenDelimiter(parts))
            {
                parts.Add(" ");
            }

            parts.Add(text);
            return;
        }

        // Binary operators are spaced on both sides, so "a+b" and "a  =b" both become "a + b" and
        // "a = b".
        EnsureTrailingSpace(parts);
        parts.Add(text);
        EnsureTrailingSpace(parts);
    }

    private static bool IsUnary(List<LineToken> tokens, int index)
    {
        // A sign at the very start of the token list has no left operand, so it is treated as
        // unary.
        if (index == 0)
        {
            return true;
        }

        for (int i = index - 1; i >= 0; i--)
        {
            LineToken previous = tokens[i];
            if (previous.Kind == TokenKind.Whitespace)
            {
                continue;
            }

            // A sign counts as unary after an operator, "(", "[", ",", or a keyword from
            // UnaryPrecedingKeywords. So "x = -1" and "Return -x" keep the sign tight against its
            // operand, while "a - 1" is spaced as binary subtraction.
            return previous.Kind is TokenKind.Operator or TokenKind.LeftParen or TokenKind.LeftBracket or TokenKind.Comma
                || (previous.Kind == TokenKind.Keyword && UnaryPrecedingKeywords.Contains(previous.Text));
        }

        // Only whitespace precedes the sign, so it is treated like a line-leading sign.
        return true;
    }

    /// <summary>
    /// Combines keyword pairs such as <c>End If</c> into one canonical token, even
    /// when the author wrote extra whitespace between the words.
    /// </summary>
    private static List<LineToken> MergeMultiWordKeywords(List<LineToken> tokens)
    {
        // Merging runs before output so that "End If" can be treated as a single keyword for
        // spacing and casing.
        List<LineToken> merged = new(tokens.Count);

        for (int index = 0; index < tokens.Count; index++)
        {
            LineToken token = tokens[index];
            // Only Keyword tokens start a merge. A word after a dot was tokenized as an
            // Identifier, so "obj.End" is never merged with a following word.
            if (token.Kind == TokenKind.Keyword
                && MultiWordKeywords.TryGetValue(token.Text, out Dictionary<string, string>? secondWords))
            {
                int next = index + 1;
                while (next < tokens.Count && tokens[next].Kind == TokenKind.Whitespace)
                {
                    next++;
                }

                // The second word must also be a Keyword, so "End" followed by a non-keyword word
                // stays a lone "End".
                if (next < tokens.Count
                    && tokens[next].Kind == TokenKind.Keyword
                    && secondWords.TryGetValue(tokens[next].Text, out string? replacement))
                {
                    // The merged Original joins both typed words with exactly one space. Under
                    // PreserveAsTyped, "end    if" therefore becomes "end if": the casing survives
                    // but the extra spacing does not.
                    merged.Add(new LineToken(
                        TokenKind.Keyword,
                        replacement,
                        token.Original + " " + tokens[next].Original));
                    // Jumping to the second word drops both it and the whitespace between the two
                    // words, so the pair becomes one token.
                    index = next;
                    continue;
                }
            }

            merged.Add(token);
        }

        return merged;
    }

    private static void EnsureTrailingSpace(List<string> parts)
    {
        if (parts.Count == 0)
        {
            return;
        }

        string last = parts[^1];
        // Only the last character of the last part is checked. A part that already ends in a
        // space, such as a keyword operator's padding, therefore gets no second space.
        if (last.Length > 0 && last[^1] != ' ')
        {
            parts.Add(" ");
        }
    }

    private static void TrimTrailingSpace(List<string> parts)
    {
        // Only whole " " parts are removed. Spaces inside literals and comments are never touched.
        while (parts.Count > 0 && parts[^1] == " ")
        {
            parts.RemoveAt(parts.Count - 1);
        }
    }

    private static bool EndsWithSpace(List<string> parts) => parts.Count > 0 && parts[^1] == " ";

    private static bool EndsWithOpenDelimiter(List<string> parts)
    {
        if (parts.Count == 0)
        {
            return false;
        }

        string last = parts[^1];
        // A trailing "-" or "+" counts as an open delimiter so the operand after a unary sign hugs
        // it ("-x"). After a binary sign EmitOperator has already appended a trailing space, so
        // this check never sees the sign itself.
        return last.Length > 0 && last[^1] is '(' or '[' or '{' or '-' or '+' or '.';
    }

    private static bool HasMoreCodeTokens(List<LineToken> tokens, int afterIndex)
    {
        for (int i = afterIndex + 1; i < tokens.Count; i++)
        {
            if (tokens[i].Kind != TokenKind.Whitespace)
            {
                return true;
            }
        }

        return false;
    }

    private static bool NeedsSpaceAfterCloseParen(List<LineToken> tokens, int index)
    {
        for (int i = index + 1; i < tokens.Count; i++)
        {
            if (tokens[i].Kind != TokenKind.Whitespace)
            {
                // Any other token after ")" takes a space, for example a keyword in "(a) And b" or
                // an identifier.
                return tokens[i].Kind is not (TokenKind.LeftParen
                    or TokenKind.RightParen
                    or TokenKind.RightBracket
                    or TokenKind.Comma
                    or TokenKind.Dot);
            }
        }

        return false;
    }

    /// <summary>
    /// True when <c>(</c> calls a function or grouping expression and must hug the
    /// preceding word (<c>foo(x)</c>, <c>routeEvery (x)</c> → <c>routeEvery(x)</c>).
    /// </summary>
    private static bool ShouldTrimSpaceBeforeLeftParen(List<LineToken> tokens, int index)
    {
        int previous = FindPreviousSignificant(tokens, index);
        if (previous < 0)
        {
            return false;
        }

        // A "(" hugs a preceding keyword, identifier, ")" or "]". "foo (x)" becomes "foo(x)", and
        // "Sub Main ()" becomes "Sub Main()".
        return tokens[previous].Kind is TokenKind.Keyword
            or TokenKind.Identifier
            or TokenKind.RightParen
            or TokenKind.RightBracket;
    }

    /// <summary>
    /// True for the parenthesized condition that follows <c>If</c> / <c>ElseIf</c>
    /// (or <c>@If</c> / <c>@ElseIf</c>) at line start — the one place a <c>(</c> after
    /// a keyword keeps a leading space.
    /// </summary>
    private static bool IsStatementConditionLeftParen(List<LineToken> tokens, int index)
    {
        int previous = FindPreviousSignificant(tokens, index);
        if (previous < 0)
        {
            return false;
        }

        var word = tokens[previous];
        bool isConditionKeyword = (word.Kind == TokenKind.Keyword
                                       && (word.Text == "If" || word.Text == "ElseIf"))
                                   || (word.Kind == TokenKind.CompilerDirective
                                       && (word.Text == "@If" || word.Text == "@ElseIf"));
        // The space is kept only when If/ElseIf is the first significant token on the line. "If (a
        // = 1)" keeps its space, but "x = If (a, b)" falls through to the hugging rule and becomes
        // "If(a, b)".
        return isConditionKeyword && FindPreviousSignificant(tokens, previous) < 0;
    }

    /// <summary>
    /// True when a <c>.</c> is at the start of the line or directly follows an
    /// operator, an opening delimiter, a comma, or a keyword that does not name a
    /// value. Every other dot (identifier chains, <c>)</c>/<c>]</c> chains) is a
    /// member access and hugs its surroundings as <c>obj.Prop</c> / <c>foo[0].Prop</c>.
    /// </summary>
    private static bool IsLeadingDot(List<LineToken> tokens, int index)
    {
        if (index == 0)
        {
            return true;
        }

        for (int i = index - 1; i >= 0; i--)
        {
            LineToken previous = tokens[i];
            if (previous.Kind == TokenKind.Whitespace)
            {
                continue;
            }

            // A keyword that names a value (Me, True, a built-in type, and so on) makes a
            // following dot a member access ("Me.Item"). Any other keyword, such as "Return .5",
            // makes the dot a leading dot.
            return previous.Kind is TokenKind.Operator or TokenKind.LeftParen or TokenKind.LeftBracket
                or TokenKind.Comma
                || (previous.Kind == TokenKind.Keyword && !ValueKeywords.Contains(previous.Text));
        }

        // Only whitespace precedes the dot, so it is a line-leading dot.
        return true;
    }

    private static bool NeedsSpaceAfterCloseBracket(List<LineToken> tokens, int index)
    {
        for (int i = index + 1; i < tokens.Count; i++)
        {
            if (tokens[i].Kind != TokenKind.Whitespace)
            {
                return tokens[i].Kind is not (TokenKind.LeftParen
                    or TokenKind.RightParen
                    or TokenKind.LeftBracket
                    or TokenKind.RightBracket
                    or TokenKind.Comma
                    or TokenKind.Dot);
            }
        }

        return false;
    }

    /// <summary>
    /// True when <c>[</c> begins an index or subscript that must hug the preceding
    /// indexed value (<c>foo[i]</c>, <c>bar[0][j]</c>) with no leading space.
    /// </summary>
    private static bool IsIndexerLeftBracket(List<LineToken> tokens, int index)
    {
        int previous = FindPreviousSignificant(tokens, index);
        if (previous < 0)
        {
            return false;
        }

        LineToken token = tokens[previous];

        // Literals, ")", "]" and value keywords can all be indexed, so "\"abc\"[0]" and "Me[i]"
        // hug their bracket.
        return token.Kind is TokenKind.Identifier
            or TokenKind.NumberLiteral
            or TokenKind.StringLiteral
            or TokenKind.InterpolatedStringPart
            or TokenKind.RightParen
            or TokenKind.RightBracket
            || (token.Kind == TokenKind.Keyword && ValueKeywords.Contains(token.Text));
    }

    private static bool IsAfterDot(List<LineToken> tokens, int index)
    {
        int previous = FindPreviousSignificant(tokens, index);
        return previous >= 0 && tokens[previous].Kind == TokenKind.Dot;
    }

    /// <summary>
    /// True when the identifier at <paramref name="index"/> is the member name in a
    /// property access (<c>obj.Prop</c>), i.e. it follows a dot that is not a
    /// leading dot.
    /// </summary>
    private static bool IsAfterPropertyAccessDot(List<LineToken> tokens, int index)
    {
        int previous = FindPreviousSignificant(tokens, index);
        // Requiring a non-leading dot distinguishes "obj.Name" (member access) from "x = .Name",
        // where the name is not treated as a member.
        return previous >= 0
            && tokens[previous].Kind == TokenKind.Dot
            && !IsLeadingDot(tokens, previous);
    }

    private static bool IsTypeNamePosition(List<LineToken> tokens, int index)
    {
        int previous = FindPreviousSignificant(tokens, index);
        if (previous < 0)
        {
            return false;
        }

        LineToken trigger = tokens[previous];
        // TypeTriggerKeywords covers As, New, Inherits, Implements and Of. IsA is checked
        // separately because it is tokenized as a KeywordOperator.
        if (trigger.Kind == TokenKind.Keyword && TypeTriggerKeywords.Contains(trigger.Text))
        {
            return true;
        }

        if (trigger.Kind == TokenKind.KeywordOperator
            && trigger.Text.Equals("IsA", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A name after a comma is a type position only if the comma belongs to an Implements or Of
        // list, such as the second name in "Implements IA, IB".
        return trigger.Kind == TokenKind.Comma && IsInTypeList(tokens, previous);
    }

    private static int FindPreviousSignificant(List<LineToken> tokens, int index)
    {
        for (int i = index - 1; i >= 0; i--)
        {
            if (tokens[i].Kind != TokenKind.Whitespace)
            {
                return i;
            }
        }

        return -1;
    }

    private static bool IsInTypeList(List<LineToken> tokens, int commaIndex)
    {
        // The walk goes backwards over "name ," pairs: each step may skip one identifier and then
        // expects either another comma or the keyword that starts the list.
        int i = commaIndex;
        while (i >= 0)
        {
            i = FindPreviousSignificant(tokens, i);
            if (i < 0)
            {
                return false;
            }

            LineToken candidate = tokens[i];
            if (candidate.Kind == TokenKind.Identifier)
            {
                i = FindPreviousSignificant(tokens, i);
                if (i < 0)
                {
                    return false;
                }

                candidate = tokens[i];
            }

            // The first token that is neither a name nor a comma decides the result. In "Foo(a,
            // b)" the walk reaches "(", so b is not treated as a type.
            if (candidate.Kind != TokenKind.Comma)
            {
                return candidate.Kind == TokenKind.Keyword
                    && (candidate.Text.Equals("Implements", StringComparison.OrdinalIgnoreCase)
                        || candidate.Text.Equals("Of", StringComparison.OrdinalIgnoreCase));
            }
        }

        return false;
    }

    /// <summary>Keywords that denote a type when followed by a name.</summary>
    private static readonly HashSet<string> TypeTriggerKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "As", "New", "Inherits", "Implements", "Of"
    };
}
