using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Compiler;

/// <summary>
/// One instance parses one token list. _current is never reset, so a second call to Parse finds the
/// cursor already at Eof and returns an empty list.
/// </summary>
public class Parser
{
    /// <summary>
    /// Shared by ParseClassMember and the Deprecated path, so a 'Var' inside a class gets the same
    /// message whether or not it is annotated.
    /// </summary>
    private const string ClassVarDeclarationError =
        "Class fields must use 'Property' instead of 'Var'.";

    /// <summary>
    /// Tells ParseDeclarationAfterDeprecation which kind of container the annotation appeared in,
    /// so it can reject declarations that container cannot hold. General is used at top level and
    /// inside statement bodies.
    /// </summary>
    private enum DeprecationDeclarationContext
    {
        General,
        Namespace,
        Module,
        Class,
        Interface
    }

    /// <summary>
    /// Carries no message because Error has already recorded the diagnostic in _errors before this
    /// is thrown. Catching it only unwinds to a recovery point such as ParseDeclarationOrStatement
    /// or one of the body loops.
    /// </summary>
    private class ParseException : Exception
    {
        public ParseException() { }
    }

    private readonly List<Token> _tokens;
    /// <summary>
    /// Index of the next unread token. Advance does not move past the Eof token, so the cursor
    /// helpers stay in range as long as the list ends with Eof.
    /// </summary>
    private int _current;
    /// <summary>
    /// True while a constructor body is being parsed. ParsePrimary reads it to give a targeted
    /// message when 'Super.' is followed directly by '('.
    /// </summary>
    private bool _isInConstructorBody;
    /// <summary>
    /// Extra statements produced alongside the one being parsed, such as names 2..N of 'Var a, b, c
    /// As T'. CollectStatements drains this list right after the parse returns and resets it to
    /// null.
    /// </summary>
    private List<Statement>? _pendingStatements;
    /// <summary>
    /// Diagnostics in the order they were raised. ParseAssignmentOrExpression and
    /// ReplaceTrailingUnexpectedTokenError remove entries only from its tail.
    /// </summary>
    private readonly List<ParserError> _errors = new();
    public IReadOnlyList<ParserError> Errors => _errors;
    public bool HasErrors => _errors.Count > 0;
    /// <summary>
    /// Holds one terminator set per open ParseBlockCore call, innermost on top.
    /// CheckEnclosingBlockTerminator checks every level, so an If body can stop at a token that
    /// closes an outer loop or End-block.
    /// </summary>
    private readonly Stack<TokenType[]> _blockTerminators = new();
    public List<PragmaStatement> Pragmas { get; } = new();

    /// <summary>
    /// Maps a block's <see cref="List{Statement}"/> to its source region starting at the first
    /// token of the body. Used by the verifier to distinguish overlapping bodies (e.g. a Sub
    /// nested inside a Function whose line range overlaps its parent's).
    /// </summary>
    public Dictionary<List<Statement>, SourceSpan> BlockRegions { get; } = new();

    /// <summary>
    /// Keeps the caller's list by reference and never modifies it. The cursor helpers rely on the
    /// list's last token being Eof to know where to stop.
    /// </summary>
    public Parser(List<Token> tokens)
    {
        _tokens = tokens;
    }

    /// <summary>
    /// Parses declarations and statements until Eof. A top-level item whose ParseException reaches
    /// ParseDeclarationOrStatement contributes nothing after recovery. Errors inside nested bodies
    /// are recovered inside those bodies, so the enclosing item is still returned.
    /// </summary>
    public List<Statement> Parse()
    {
        var statements = new List<Statement>();
        SkipNewlines();

        while (!IsAtEnd())
        {
            CollectStatements(ParseDeclarationOrStatement, statements);
            // Blank lines between top-level items are skipped here because each statement parser
            // consumes only its own terminating newline.
            SkipNewlines();
        }

        return statements;
    }

    /// <summary>
    /// Runs one parse callback, stamps the result with a span covering exactly the tokens it
    /// consumed, and appends it to target. Any statements the callback queued in _pendingStatements
    /// are appended after it with the same span. For example, 'Var a, b, c As Integer' yields three
    /// VarDeclarations that all span the whole line.
    /// </summary>
    private void CollectStatements(Func<Statement?> parse, List<Statement> target)
    {
        // Captured before parsing so the span starts at the statement's first token.
        var start = _current;
        var statement = parse();
        if (statement != null)
            SetSpanFromConsumedTokens(statement, start);
        if (statement != null)
            target.Add(statement);

        // Pending statements inherit the span of the statement that produced them. The field is
        // then cleared so the next CollectStatements call does not add them again.
        if (_pendingStatements != null)
        {
            if (statement != null)
            {
                foreach (var stmt in _pendingStatements)
                    stmt.Span = statement.Span;
            }

            target.AddRange(_pendingStatements);
            _pendingStatements = null;
        }
    }

    /// <summary>
    /// Overwrites the node's span and returns the node, so construction and span assignment fit in
    /// one expression. The overloads below build the span from two spans, two tokens or two nodes
    /// with SourceSpan.FromBounds.
    /// </summary>
    private T SetSpan<T>(T node, SourceSpan span) where T : AstNode
    {
        node.Span = span;
        return node;
    }

    private T SetSpan<T>(T node, SourceSpan first, SourceSpan last) where T : AstNode =>
        SetSpan(node, SourceSpan.FromBounds(first, last));

    private T SetSpan<T>(T node, Token first, Token last) where T : AstNode =>
        SetSpan(node, SourceSpan.FromBounds(first.Span, last.Span));

    private T SetSpan<T>(T node, AstNode first, AstNode last) where T : AstNode =>
        SetSpan(node, SourceSpan.FromBounds(first.Span, last.Span));

    /// <summary>
    /// Sets the span from the first consumed token to the last consumed token that is not a Newline
    /// or Eof, which leaves out the terminating line break. For tokens [Return, x, Newline] with
    /// startTokenIndex 0 and _current 3, index starts at 2, steps back over the Newline to 1, and
    /// the span runs from Return to x.
    /// </summary>
    private T SetSpanFromConsumedTokens<T>(T node, int startTokenIndex) where T : AstNode
    {
        // _current - 1 is the last consumed token. It is clamped to the last index so it stays
        // valid even if the cursor has been placed at _tokens.Count.
        var index = Math.Min(_current - 1, _tokens.Count - 1);
        while (index >= startTokenIndex && _tokens[index].Type is TokenType.Newline or TokenType.Eof)
            index--;

        // If nothing but newlines was consumed, index ends below startTokenIndex and the node
        // keeps the span it already had.
        if (startTokenIndex >= 0 && startTokenIndex < _tokens.Count
            && index >= startTokenIndex)
        {
            node.Span = SourceSpan.FromBounds(_tokens[startTokenIndex].Span, _tokens[index].Span);
        }

        return node;
    }

    /// <summary>
    /// Entry point for parsing a lone expression. Leading newlines are skipped, and any tokens
    /// after the expression are left unread. A syntax error is recorded in Errors and also escapes
    /// from this method as an exception.
    /// </summary>
    public Expression ParseSingleExpression()
    {
        SkipNewlines();
        return ParseExpression();
    }

    private Token Peek() => _tokens[_current];
    /// <summary>
    /// Clamps to the last token, normally Eof, so lookahead near the end of the list never indexes
    /// out of range.
    /// </summary>
    private Token PeekNext()
    {
        if (_current + 1 >= _tokens.Count)
            return _tokens[^1];
        return _tokens[_current + 1];
    }

    private Token Previous() => _tokens[_current - 1];
    private bool IsAtEnd() => Peek().Type == TokenType.Eof;
    /// <summary>
    /// Returns the token just consumed. At Eof the cursor does not move and the token before Eof is
    /// returned, so loops must test IsAtEnd rather than rely on Advance to stop them.
    /// </summary>
    private Token Advance()
    {
        if (!IsAtEnd()) _current++;
        return Previous();
    }

    private bool Check(TokenType type) => !IsAtEnd() && Peek().Type == type;

    private bool Match(TokenType type)
    {
        if (!Check(type))
            return false;
        Advance();
        return true;
    }

    /// <summary>
    /// Tries the types in the order given and consumes at most one token. Check is false at Eof, so
    /// Eof itself can never be matched.
    /// </summary>
    private bool Match(params TokenType[] types)
    {
        foreach (var type in types)
        {
            if (Check(type))
            {
                Advance();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Consumes the expected token, or records the message against the current token and throws.
    /// When an identifier is expected, a lone '_' is rejected with its own message even though it
    /// lexes as an identifier, so names read through Consume can never be '_'.
    /// </summary>
    private Token Consume(TokenType type, string message)
    {
        if (Check(type))
        {
            if (type == TokenType.Identifier && Peek().Lexeme == "_")
            {
                throw Error(
                    Peek(),
                    "'_' is reserved for discarding a value ('_ = expression') and cannot be used as a name.");
            }

            return Advance();
        }

        throw Error(Peek(), message);
    }

    /// <summary>
    /// Contextual keywords such as Deprecated and Namespace lex as identifiers, so they are
    /// recognised by their lexeme with case ignored.
    /// </summary>
    private bool CheckIdentifierLexeme(string lexeme) =>
        Check(TokenType.Identifier)
        && string.Equals(Peek().Lexeme, lexeme, StringComparison.OrdinalIgnoreCase);

    private Token ConsumeContextualKeyword(string lexeme, string message)
    {
        if (CheckIdentifierLexeme(lexeme))
            return Advance();

        throw Error(Peek(), message);
    }

    /// <summary>
    /// Accepts Eof as a line end, so the last line of the input needs no trailing newline. Anything
    /// else still on the line is an error.
    /// </summary>
    private void ConsumeNewline()
    {
        if (Check(TokenType.Newline))
            Advance();
        else if (!IsAtEnd())
            throw Error(Peek(), "Expected end of line.");
    }

    private void SkipNewlines()
    {
        while (Check(TokenType.Newline))
            Advance();
    }

    /// <summary>
    /// Reads a type name and returns it as one token, so later stages never deal with a multi-token
    /// type. Built-in type keywords are accepted as the first part. Dotted or generic names become
    /// a synthesized Identifier token whose lexeme is the whole type. Generic arguments are read
    /// recursively by this same method, so Dictionary(Of String, Array(Of Integer)) becomes the
    /// lexeme 'Dictionary(Of String, Array(Of Integer))'.
    /// </summary>
    private Token ConsumeTypeName(string message)
    {
        if (Check(TokenType.Identifier) || Check(TokenType.Integer)
            || Check(TokenType.Double) || Check(TokenType.Decimal)
            || Check(TokenType.String) || Check(TokenType.Boolean)
            || Check(TokenType.DateTime))
        {
            var token = Advance();
            var startSpan = token.Span;
            // A dot is taken only when an identifier follows it, so a trailing '.' is left for the
            // caller.
            while (Check(TokenType.Dot) && PeekNext().Type == TokenType.Identifier)
            {
                Advance(); // consume dot
                var next = Advance(); // consume identifier

                // For dot-separated names like System.Collections.Generic.List,
                // preserve the full qualified name as the token lexeme.
                token = new Token(TokenType.Identifier, token.Lexeme + "." + next.Lexeme, null, SourceSpan.FromBounds(startSpan, next.Span));
            }
            if (IsGenericTypeParameterList())
            {
                var typeArgs = ParseGenericTypeArguments();
                var suffix = string.Join(", ", typeArgs.Select(t => t.Lexeme));
                // The span runs from the first name part to the closing ')' consumed by
                // ParseGenericTypeArguments.
                token = new Token(TokenType.Identifier, token.Lexeme + "(Of " + suffix + ")", null, SourceSpan.FromBounds(startSpan, Previous().Span));
            }
            return token;
        }

        // Me and Self are tested only after the accepted types fail, so they get a specific
        // message instead of the caller's generic one.
        if (Check(TokenType.Me) || Check(TokenType.Self))
        {
            var keyword = Check(TokenType.Me) ? "Me" : "Self";
            throw Error(Peek(), $"The '{keyword}' keyword cannot be used as a type name. Use a declared type name instead.");
        }

        throw Error(Peek(), message);
    }

    // Member (property/method/enum-member) declarations also accept keyword tokens
    // as member names; the keyword tokens all sit after Newline and Eof in the enum.
    private Token ConsumeMemberName(string message)
    {
        if (Check(TokenType.Identifier))
            return Advance();
        // Accepts keyword tokens as well, relying on the enum ordering noted above, so a member
        // spelled like a keyword can follow a dot or appear in an enum body.
        if (!IsAtEnd() && Peek().Type > TokenType.Newline && Peek().Type > TokenType.Eof)
            return Advance();
        throw Error(Peek(), message);
    }

    // Detects `<intLiteral>.` in member-access position: the user wrote a Double literal
    // without the required digits after the decimal point (e.g. `2.`). The lexer folded the
    // dot into the number, so we synthesize a precise error rather than the generic
    // "Expected property name after '.'" message from ConsumeMemberName.
    private bool TryGetTrailingDecimalPointLiteral(
        Expression receiver,
        out string literalText,
        out string suggestedLiteral)
    {
        literalText = string.Empty;
        suggestedLiteral = string.Empty;

        // Only an integer literal receiver can be the '<digits>.' case. Any other receiver falls
        // through to the normal member-name path.
        if (receiver is not LiteralExpression { Value: long longValue })
            return false;

        // If a member name follows the dot, this is ordinary member access on the literal, not a
        // truncated Double.
        if (Check(TokenType.Identifier) || (!IsAtEnd() && Peek().Type > TokenType.Newline && Peek().Type > TokenType.Eof))
            return false;

        // The caller has already matched the dot, so _current - 1 is the dot and _current - 2 must
        // be the integer token. For '2.' at the end of a line this gives literalText '2.' and
        // suggestedLiteral '2.0'.
        var numberIdx = _current - 2;
        if (numberIdx < 0 || _tokens[numberIdx].Type != TokenType.IntegerLiteral)
            return false;

        literalText = _tokens[numberIdx].Lexeme + ".";
        suggestedLiteral = longValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".0";
        return true;
    }

    /// <summary>
    /// Records the diagnostic immediately and returns the exception instead of throwing it. Callers
    /// write 'throw Error(...)' to abort, or call it without throw to report and carry on, as
    /// ParseVarDeclaration does for 'As New' on an array variable.
    /// </summary>
    private ParseException Error(Token token, string message)
    {
        // Adds a hint when the offending token is a string literal directly after another one, as
        // when two string literals are written side by side and the second is unexpected.
        if (IsAdjacentStringLiteral(token))
        {
            message +=
                " Adjacent string literals are not concatenated. To include a double quote inside an ordinary string, escape it as '\\\"'. '\"\"' is an empty string, and doubled quotes are only interpreted inside verbatim '%\"...\"' strings.";
        }

        ReportError(token, message);
        return new ParseException();
    }

    /// <summary>
    /// True only when token is the current token (matched by start offset) and the token just
    /// consumed is also a string literal.
    /// </summary>
    private bool IsAdjacentStringLiteral(Token token) =>
        token.Type == TokenType.StringLiteral
        && _current > 0
        && _current < _tokens.Count
        && token.StartOffset == _tokens[_current].StartOffset
        && _tokens[_current - 1].Type == TokenType.StringLiteral;

    /// <summary>
    /// Records a diagnostic without throwing. It is used where parsing can continue, such as a
    /// missing 'End If' in front of an enclosing terminator.
    /// </summary>
    private void ReportError(Token token, string message)
    {
        _errors.Add(new ParserError(message, token));
    }

    // Parse the right operand of a binary/logical expression. If it fails, substitute a
    // clearer "Expected expression after '<operator>'." for the generic "Unexpected token"
    // error the sub-parser reported, and re-throw so expression-level error recovery
    // still applies.
    private Expression ParseRightOperand(Token op, Func<Expression> parseOperand)
    {
        try
        {
            return parseOperand();
        }
        catch (ParseException)
        {
            ReplaceTrailingUnexpectedTokenError(op, $"Expected expression after '{op.Lexeme}'.");
            // Rethrows the same exception after rewording, so the caller's own recovery still
            // runs. For '1 +' at the end of a line, ParsePrimary reports "Unexpected token" at the
            // newline, and that entry is replaced by "Expected expression after '+'." anchored at
            // the '+'.
            throw;
        }
    }

    private void ReplaceTrailingUnexpectedTokenError(Token token, string message)
    {
        if (_errors.Count == 0)
            return;

        // Only displace a primary-level "Unexpected token" error.
        var lastError = _errors[^1];
        // Errors with any other wording come from more specific checks and are kept. Only the
        // generic message ParsePrimary produces is replaced, and only when it is the newest entry.
        if (!lastError.Message.StartsWith("Unexpected token", StringComparison.Ordinal))
            return;

        _errors.RemoveAt(_errors.Count - 1);
        _errors.Add(new ParserError(message, token));
    }

    /// <summary>
    /// Skips tokens after an error until the previous token is a Newline or the next token begins a
    /// statement, declaration, clause or closer. The next parse attempt then starts at a plausible
    /// boundary.
    /// </summary>
    private void Synchronize()
    {
        // Consumes at least one token (unless at Eof), so a token that keeps failing cannot stall
        // the caller's loop.
        Advance();

        while (!IsAtEnd())
        {
            // Stopping right after a line break resumes parsing at the start of the next line.
            if (Previous().Type == TokenType.Newline)
                return;

            // Stopping before these keywords lets the caller's loop see block terminators such as
            // End, Next, Loop and Wend instead of skipping past them.
            switch (Peek().Type)
            {
                // Namespace is not a token type, so it is recognised by its lexeme.
                case TokenType.Identifier when string.Equals(Peek().Lexeme, "Namespace", StringComparison.OrdinalIgnoreCase):
                case TokenType.Class:
                case TokenType.Sub:
                case TokenType.Function:
                case TokenType.Constructor:
                case TokenType.Destructor:
                case TokenType.Property:
                case TokenType.Var:
                case TokenType.Const:
                case TokenType.If:
                case TokenType.While:
                case TokenType.Do:
                case TokenType.For:
                case TokenType.Select:
                case TokenType.Try:
                case TokenType.Throw:
                case TokenType.Return:
                case TokenType.Import:
                case TokenType.Break:
                case TokenType.Continue:
                case TokenType.Catch:
                case TokenType.Finally:
                case TokenType.Module:
                case TokenType.Interface:
                case TokenType.Next:
                case TokenType.Loop:
                case TokenType.Wend:
                case TokenType.Exit:
                case TokenType.End:
                case TokenType.Else:
                case TokenType.ElseIf:
                case TokenType.Public:
                case TokenType.Private:
                case TokenType.Protected:
                case TokenType.Shared:
                case TokenType.Readonly:
                case TokenType.Abstract:
                case TokenType.Override:
                case TokenType.RaiseEvent:
                case TokenType.AddHandler:
                case TokenType.RemoveHandler:
                case TokenType.Pragma:
                case TokenType.Enum:
                case TokenType.Async:
                case TokenType.Lock:
                    return;
            }

            Advance();
        }
    }

    /// <summary>
    /// After a failed member, tries to skip the member's whole broken body instead of resyncing
    /// line by line, which would parse the body's statements as stray members. It scans the
    /// declaration's first line, after an optional Deprecated line, for Constructor, Destructor,
    /// Event, Function or Sub, then jumps past the next 'End &lt;that keyword&gt;' found from the
    /// error position. It returns false, leaving recovery to Synchronize, for abstract members,
    /// which have no body, and when no such closer is found.
    /// </summary>
    private bool RecoverMalformedBodyDeclaration(int declarationStart)
    {
        var index = declarationStart;
        // A Deprecated annotation sits on its own line, so that line and its newline are skipped
        // to reach the declaration's keywords.
        if (index < _tokens.Count
            && _tokens[index].Type == TokenType.Identifier
            && string.Equals(_tokens[index].Lexeme, "Deprecated", StringComparison.OrdinalIgnoreCase))
        {
            while (index < _tokens.Count && _tokens[index].Type != TokenType.Newline)
                index++;

            if (index < _tokens.Count && _tokens[index].Type == TokenType.Newline)
                index++;
        }

        var isAbstract = false;
        TokenType? kind = null;
        // Only the declaration's first line is scanned, and the first body keyword found wins.
        // 'Public Function F(a As Integer) As Integer' gives Function.
        for (var scan = index; scan < _tokens.Count; scan++)
        {
            var type = _tokens[scan].Type;
            if (type is TokenType.Newline or TokenType.Eof)
                break;

            if (type == TokenType.Abstract)
                isAbstract = true;

            if (type is TokenType.Constructor or TokenType.Destructor or TokenType.Event or TokenType.Function or TokenType.Sub)
            {
                kind = type;
                break;
            }
        }

        // An abstract member or a line with none of these keywords has no body to skip.
        if (kind == null || isAbstract)
            return false;

        // Body-less Events are signatures; only skip to an 'End Event' that
        // actually closes this event, so a runaway parse does not swallow the
        // rest of the file.
        if (kind == TokenType.Event && !HasMatchingEndEvent())
            return false;

        // The search starts at the error position, not the declaration start, and takes the first
        // 'End <kind>' pair after it. For a Function with a broken header, parsing resumes on the
        // line after its 'End Function'.
        var start = _current;
        while (start + 1 < _tokens.Count)
        {
            if (_tokens[start].Type == TokenType.End && _tokens[start + 1].Type == kind)
            {
                // Continue after the closing 'End <kind>' and its line break.
                _current = start + 2;
                // The newline after the closer is consumed so the body loop resumes on a fresh
                // line.
                if (Check(TokenType.Newline))
                    Advance();
                return true;
            }

            start++;
        }

        return false;
    }

    /// <summary>
    /// Parses one top-level or body-level item. It checks for an annotation first, then modifiers,
    /// a Namespace header, each declaration keyword, and finally any statement. A ParseException
    /// from anywhere inside is caught here, recovery moves the cursor, and null is returned so
    /// nothing is added for the failed item.
    /// </summary>
    private Statement? ParseDeclarationOrStatement()
    {
        var start = _current;
        try
        {
            // Deprecated must be tested first because it lexes as an identifier and would
            // otherwise be parsed as an expression statement.
            if (IsDeprecationAnnotationStart())
            {
                var deprecation = ParseDeprecationAnnotation();
                return ParseDeclarationAfterDeprecation(deprecation, DeprecationDeclarationContext.General);
            }
            // Every modifier keyword leads into ParseModifiedDeclaration, which reads the
            // modifiers in its own fixed order.
            if (Check(TokenType.Public) || Check(TokenType.Protected) || Check(TokenType.Private))
                return ParseModifiedDeclaration();
            if (Check(TokenType.Shared)) return ParseModifiedDeclaration();
            if (Check(TokenType.Abstract)) return ParseModifiedDeclaration();
            if (Check(TokenType.Override)) return ParseModifiedDeclaration();
            if (Check(TokenType.Async)) return ParseModifiedDeclaration();
            if (IsNamespaceStart()) return ParseNamespaceDeclaration();

            // Unmodified declarations default to Public and non-shared.
            if (Check(TokenType.Var)) return ParseVarDeclaration();
            if (Check(TokenType.Const)) return ParseConstDeclaration();
            if (Check(TokenType.Sub)) return ParseSubDeclaration(AccessModifier.Public, false);
            if (Check(TokenType.Function)) return ParseFunctionDeclaration(AccessModifier.Public, false);
            if (Check(TokenType.Class)) return ParseClassDeclaration(AccessModifier.Public);
            if (Check(TokenType.Constructor)) return ParseConstructorDeclaration(AccessModifier.Public);
            if (Check(TokenType.Readonly)) return ParsePropertyDeclaration(AccessModifier.Public, false, true);
            if (Check(TokenType.Property)) return ParsePropertyDeclaration(AccessModifier.Public, false, false);
            if (Check(TokenType.Enum)) return ParseEnumDeclaration(AccessModifier.Public);
            if (Check(TokenType.Interface)) return ParseInterfaceDeclaration(AccessModifier.Public);
            if (Check(TokenType.Module)) return ParseModuleDeclaration(AccessModifier.Public);
            if (Check(TokenType.Import)) return ParseImportStatement();

            return ParseStatement();
        }
        catch (ParseException)
        {
            // start is the item's first token, which lets the body-skipping recovery examine the
            // declaration's header line.
            if (!RecoverMalformedBodyDeclaration(start))
                Synchronize();
            return null;
        }
    }

    /// <summary>
    /// A `Deprecated` annotation is an identifier followed by an optional message
    /// (a string literal) — or by end-of-line. The keyword classifies as a plain
    /// identifier, so we look for it there.
    /// </summary>
    private bool IsDeprecationAnnotationStart()
    {
        if (!CheckIdentifierLexeme("Deprecated"))
            return false;
        // Bounds check before looking one token ahead.
        if (_current + 1 >= _tokens.Count)
            return false;
        // Only a string literal or end of line may follow. A variable named Deprecated, as in
        // 'Deprecated = 1' or 'Deprecated.Foo()', therefore still parses as an ordinary statement.
        return _tokens[_current + 1].Type is TokenType.StringLiteral or TokenType.Newline;
    }

    /// <summary>
    /// Consumes the whole annotation line, so the annotated declaration must begin on the next
    /// line.
    /// </summary>
    private DeprecationInfo ParseDeprecationAnnotation()
    {
        ConsumeContextualKeyword("Deprecated", "Expected 'Deprecated'.");
        string? message = null;
        if (Match(TokenType.StringLiteral))
            message = (string)Previous().Literal!;
        ConsumeNewline();
        // An empty or whitespace-only message is stored as null, the same as no message at all.
        return new DeprecationInfo(string.IsNullOrWhiteSpace(message) ? null : message);
    }

    /// <summary>
    /// Parses the declaration that follows a Deprecated line and enforces where annotations are
    /// allowed in each context. An annotated 'Var' is accepted in a module. In a class it gets the
    /// class-field message, and anywhere else it is rejected as a local variable.
    /// </summary>
    private Statement ParseDeclarationAfterDeprecation(
        DeprecationInfo deprecation,
        DeprecationDeclarationContext context)
    {
        // A second Deprecated line directly after the first is rejected before any declaration is
        // parsed.
        if (IsDeprecationAnnotationStart())
            throw Error(Peek(), "Duplicate Deprecated annotation.");

        if (context == DeprecationDeclarationContext.Interface)
        {
            return ParseInterfaceMemberAfterDeprecation(deprecation);
        }

        if (Check(TokenType.Public) || Check(TokenType.Protected) || Check(TokenType.Private)
            || Check(TokenType.Shared) || Check(TokenType.Readonly) || Check(TokenType.Abstract)
            || Check(TokenType.Override) || Check(TokenType.Async))
        {
            // Modified Var declarations are enabled only when the annotation is directly inside a
            // module.
            var declaration = ParseModifiedDeclaration(deprecation,
                allowModuleVariables: context == DeprecationDeclarationContext.Module);
            // In a namespace the declaration is parsed completely first and then rejected if it is
            // not a type or module, so the error points at the token after it.
            if (context == DeprecationDeclarationContext.Namespace && !IsValidNamespaceMember(declaration))
                throw Error(Peek(), "Namespaces can contain only classes, interfaces, enums, modules, imports, and nested namespaces.");
            return declaration;
        }

        if (Check(TokenType.Sub))
            return ParseSubDeclaration(AccessModifier.Public, false, deprecation: deprecation);
        if (Check(TokenType.Function))
            return ParseFunctionDeclaration(AccessModifier.Public, false, deprecation: deprecation);
        if (Check(TokenType.Constructor))
        {
            // General is allowed as well, so an annotated constructor at top level or in a
            // statement body passes this check.
            if (context != DeprecationDeclarationContext.Class && context != DeprecationDeclarationContext.General)
                throw Error(Peek(), "Deprecated can only be applied to constructors in classes.");
            return ParseConstructorDeclaration(AccessModifier.Public, deprecation);
        }
        if (Check(TokenType.Destructor))
        {
            if (context != DeprecationDeclarationContext.Class && context != DeprecationDeclarationContext.General)
                throw Error(Peek(), "Deprecated can only be applied to destructors in classes.");
            return ParseDestructorDeclaration(AccessModifier.Public, deprecation);
        }
        if (Check(TokenType.Event))
        {
            if (context == DeprecationDeclarationContext.Namespace)
                throw Error(Peek(), "Deprecated can only be applied to events in classes, modules, or interfaces.");
            return ParseEventDeclaration(false, deprecation);
        }
        if (Check(TokenType.Readonly))
            return ParsePropertyDeclaration(AccessModifier.Public, false, true, deprecation);
        if (Check(TokenType.Property))
            return ParsePropertyDeclaration(AccessModifier.Public, false, false, deprecation);
        if (Check(TokenType.Const))
            return ParseConstDeclaration(deprecation: deprecation);
        if (Check(TokenType.Var))
        {
            // The class check comes first so a class field gets the Property hint rather than the
            // local-variable message.
            if (context == DeprecationDeclarationContext.Class)
                throw Error(Peek(), ClassVarDeclarationError);
            if (context != DeprecationDeclarationContext.Module)
                throw Error(Peek(), "Deprecated cannot be applied to local variable declarations.");
            // Module-level Public Var is a mutable module variable.
            return ParseVarDeclaration(deprecation);
        }
        if (Check(TokenType.Class))
            return ParseClassDeclaration(AccessModifier.Public, false, deprecation);
        if (Check(TokenType.Enum))
            return ParseEnumDeclaration(AccessModifier.Public, deprecation);
        if (Check(TokenType.Interface))
            return ParseInterfaceDeclaration(AccessModifier.Public, deprecation);
        if (Check(TokenType.Module))
            return ParseModuleDeclaration(AccessModifier.Public, deprecation);

        throw Error(Peek(), "Deprecated must be followed immediately by a declaration.");
    }

    /// <summary>
    /// Interface members may carry access and Abstract keywords, which are consumed and ignored in
    /// this fixed order. After them a signature must follow.
    /// </summary>
    private Statement ParseInterfaceMemberAfterDeprecation(DeprecationInfo deprecation)
    {
        // Each keyword is tried once in sequence, so 'Abstract Public Sub' matches Abstract,
        // leaves Public unconsumed, and then fails the signature check.
        Match(TokenType.Public);
        Match(TokenType.Private);
        Match(TokenType.Protected);
        Match(TokenType.Abstract);

        if (Check(TokenType.Sub))
            return ParseInterfaceSubSignature(deprecation);
        if (Check(TokenType.Function))
            return ParseInterfaceFunctionSignature(deprecation);
        if (Check(TokenType.Event))
            return ParseInterfaceEventSignature(deprecation);
        if (Check(TokenType.Readonly) || Check(TokenType.Property))
            return ParseInterfacePropertySignature(deprecation);

        throw Error(Peek(), "Deprecated can only be applied to interface Sub, Function, Event, or Property signatures.");
    }

    /// <summary>
    /// Reads modifiers in a fixed order: one access keyword, then Shared, Abstract, Override,
    /// Readonly and Async, each at most once. A different order fails. For example, 'Shared Public
    /// Sub' matches Shared, then finds Public where a declaration keyword is expected and reports
    /// "Expected declaration after modifier.". The flags go to the matching declaration parser
    /// after the combinations rejected here are ruled out.
    /// </summary>
    private Statement ParseModifiedDeclaration(DeprecationInfo? deprecation = null, bool allowModuleVariables = false)
    {
        // Access defaults to Public when only non-access modifiers are written.
        var access = AccessModifier.Public;
        var isShared = false;
        var isReadonly = false;
        var isAbstract = false;
        var isOverride = false;
        var isAsync = false;

        if (Match(TokenType.Public)) access = AccessModifier.Public;
        else if (Match(TokenType.Protected)) access = AccessModifier.Protected;
        else if (Match(TokenType.Private)) access = AccessModifier.Private;

        if (Match(TokenType.Shared)) isShared = true;
        if (Match(TokenType.Abstract)) isAbstract = true;
        if (Match(TokenType.Override)) isOverride = true;
        if (Match(TokenType.Readonly)) isReadonly = true;
        if (Match(TokenType.Async)) isAsync = true;

        if (Check(TokenType.Sub))
            return ParseSubDeclaration(access, isShared, isAbstract, isOverride, isAsync, deprecation);
        if (Check(TokenType.Function))
            return ParseFunctionDeclaration(access, isShared, isAbstract, isOverride, isAsync, deprecation);
        if (Check(TokenType.Class))
            return ParseClassDeclaration(access, isAbstract, deprecation);
        if (Check(TokenType.Constructor))
        {
            if (isShared) throw Error(Peek(), "Constructors cannot be shared.");
            if (isAsync) throw Error(Peek(), "Constructors cannot be async.");
            return ParseConstructorDeclaration(access, deprecation);
        }
        if (Check(TokenType.Destructor))
        {
            if (isShared) throw Error(Peek(), "Destructors cannot be shared.");
            if (isAsync) throw Error(Peek(), "Destructors cannot be async.");
            return ParseDestructorDeclaration(access, deprecation);
        }
        if (Check(TokenType.Var))
        {
            if (!allowModuleVariables)
                throw Error(Peek(), "Modified 'Var' declarations are only allowed directly in modules.");
            if (access == AccessModifier.Protected || isShared || isReadonly || isAbstract || isOverride || isAsync)
                throw Error(Peek(), "Module variables support only 'Public' or 'Private' modifiers.");
            return ParseVarDeclaration(deprecation, access);
        }
        // A matched Readonly routes here even without Property, so ParsePropertyDeclaration
        // reports the missing 'Property' instead of the generic modifier error.
        if (Check(TokenType.Property) || isReadonly)
        {
            if (isOverride) throw Error(Peek(), "Properties cannot be overridden; remove the 'Override' modifier.");
            return ParsePropertyDeclaration(access, isShared, isReadonly, deprecation);
        }
        if (Check(TokenType.Enum))
            return ParseEnumDeclaration(access, deprecation);
        if (Check(TokenType.Interface))
            return ParseInterfaceDeclaration(access, deprecation);
        if (Check(TokenType.Const))
            return ParseConstDeclaration(access, deprecation);
        if (Check(TokenType.Module))
            return ParseModuleDeclaration(access, deprecation);
        // Async is the only modifier passed on for events. Access, Shared and the others are
        // dropped.
        if (Check(TokenType.Event))
            return ParseEventDeclaration(isAsync, deprecation);

        throw Error(Peek(), "Expected declaration after modifier.");
    }

    /// <summary>
    /// Chooses a parser by the leading keyword. Stray block closers get a named error here instead
    /// of the generic unexpected-token message, and anything else is parsed as an expression
    /// statement.
    /// </summary>
    private Statement ParseStatement()
    {
        if (Check(TokenType.If)) return ParseIfStatement();
        if (Check(TokenType.While)) return ParseWhileStatement();
        if (Check(TokenType.Do)) return ParseDoLoopStatement();
        if (Check(TokenType.For)) return ParseForStatement();
        if (Check(TokenType.Select)) return ParseSelectCaseStatement();
        if (Check(TokenType.Try)) return ParseTryCatchStatement();
        if (Check(TokenType.Throw)) return ParseThrowStatement();
        if (Check(TokenType.Return)) return ParseReturnStatement();
        if (Check(TokenType.Break)) return ParseBreakStatement();
        if (Check(TokenType.Exit)) return ParseExitStatement();
        if (Check(TokenType.Continue)) return ParseContinueStatement();
        if (Check(TokenType.RaiseEvent)) return ParseRaiseEventStatement();
        if (Check(TokenType.AddHandler)) return ParseAddHandlerStatement();
        if (Check(TokenType.RemoveHandler)) return ParseRemoveHandlerStatement();
        if (Check(TokenType.Pragma)) return ParsePragmaStatement();
        if (Check(TokenType.Lock)) return ParseLockStatement();
        if (Check(TokenType.Next)) throw Error(Peek(), "'Next' without matching 'For'.");
        if (Check(TokenType.Loop)) throw Error(Peek(), "'Loop' without matching 'Do'.");
        if (Check(TokenType.Wend)) throw Error(Peek(), "'Wend' without matching 'While'.");
        // Both End and If are consumed before throwing. Synchronize skips only one token before
        // checking for a keyword, so without this it would stop at the If and start a new If
        // statement there.
        if (CheckEndIf())
        {
            var endToken = Advance();
            Advance();
            throw Error(endToken, "'End If' without matching 'If'.");
        }
        // An End that no enclosing block parser accepted as its closer lands here, for example
        // 'End Sub' inside a While body.
        if (Check(TokenType.End)) throw Error(Peek(), "'End' without matching block opener (If, Sub, Function, Class, etc.).");
        if (Check(TokenType.Else)) throw Error(Peek(), "'Else' without matching 'If'.");
        if (Check(TokenType.ElseIf)) throw Error(Peek(), "'ElseIf' without matching 'If'.");
        if (Check(TokenType.Case)) throw Error(Peek(), "'Case' without matching 'Select'.");
        if (Check(TokenType.Catch)) throw Error(Peek(), "'Catch' without matching 'Try'.");
        if (Check(TokenType.Finally)) throw Error(Peek(), "'Finally' without matching 'Try'.");

        return ParseExpressionStatement();
    }

    /// <summary>
    /// Parses 'Var name As Type [= value]', 'Var name As New Class(args)', the empty-array form
    /// 'Var name() As Type', and the multi-name form 'Var a, b As Type'. Module variables pass in
    /// their access and deprecation, and local variables use the defaults.
    /// </summary>
    private VarDeclaration ParseVarDeclaration(DeprecationInfo? deprecation = null, AccessModifier access = AccessModifier.Public)
    {
        var varToken = Consume(TokenType.Var, "Expected 'Var'.");
        var name = Consume(TokenType.Identifier, "Expected variable name.");

        var isArray = false;
        // Only empty parentheses may follow the name. Anything inside them is rejected with a
        // message chosen by FormatSizedArrayDeclarationMessage.
        if (Match(TokenType.LeftParen))
        {
            if (!Check(TokenType.RightParen))
                throw Error(Peek(), FormatSizedArrayDeclarationMessage(name));
            Consume(TokenType.RightParen, "Expected ')' after '(' for array variable.");
            isArray = true;
        }

        // In the multi-name form every name shares one type, and no name may be an array, use 'As
        // New' or have an initializer.
        if (Check(TokenType.Comma))
        {
            if (isArray)
                throw Error(name, "Array variable syntax is not allowed in multi-variable declarations.");
            var additionalNames = new List<Token>();
            while (Match(TokenType.Comma))
            {
                var extraName = Consume(TokenType.Identifier, "Expected variable name.");
                if (Check(TokenType.LeftParen))
                    throw Error(extraName, "Array variable syntax is not allowed in multi-variable declarations.");
                additionalNames.Add(extraName);
            }
            // 'As New' is rejected both where New appears in place of As and where it appears
            // after As.
            if (Check(TokenType.New))
                throw Error(Peek(), "'As New' is not allowed in multi-variable declarations.");
            Consume(TokenType.As, "Variable declaration requires a type annotation. Use 'Var name As Type'.");
            if (Check(TokenType.New))
                throw Error(Peek(), "'As New' is not allowed in multi-variable declarations.");
            var sharedType = ConsumeTypeName("Expected type name after 'As'.");
            if (Check(TokenType.Equal))
                throw Error(Peek(), "Initializers are not allowed in multi-variable declarations.");
            ConsumeNewline();
            // Synthesize extra VarDeclaration statements for names 2..N
            _pendingStatements = new List<Statement>();
            foreach (var extraName in additionalNames)
                _pendingStatements.Add(new VarDeclaration(extraName, sharedType, null, varToken.Location, false, deprecation, access));

            return new VarDeclaration(name, sharedType, null, varToken.Location, false, deprecation, access);
        }

        Token? typeName = null;
        Expression? initializer = null;

        // A type annotation is mandatory, so 'Var x = 1' fails here.
        Consume(TokenType.As, "Variable declaration requires a type annotation. Use 'Var name As Type' or 'Var name As Type = value'.");

        // 'As New' supplies both the type and the initializer, so no '=' is looked for afterwards.
        if (Match(TokenType.New))
        {
            if (isArray)
            {
                // Reported without throwing, and the declaration is returned at once with no type.
                Error(Previous(), "Array variable cannot use 'As New'.");
                return new VarDeclaration(name, null, null, varToken.Location, isArray, deprecation, access);
            }

            var newKeyword = Previous();
            // Decimal and DateTime are keywords but can be constructed like classes. Only
            // identifier names may continue with dotted parts.
            var className = Check(TokenType.DateTime) || Check(TokenType.Decimal)
                ? Advance()
                : Consume(TokenType.Identifier, "Expected class name after 'New'.");
            var qualifiedName = className.Lexeme;
            var last = className;
            while (className.Type == TokenType.Identifier && Match(TokenType.Dot))
            {
                var part = Consume(TokenType.Identifier, "Expected name after '.'.");
                qualifiedName += "." + part.Lexeme;
                last = part;
            }
            List<Token>? newTypeArguments = null;
            if (IsGenericTypeParameterList())
                newTypeArguments = ParseGenericTypeArguments();
            var args = ParseNewArguments();
            // A plain name uses the class token itself as the type. A dotted name gets a
            // synthesized Identifier token spanning all parts, so 'New A.B.C' gives the type
            // lexeme 'A.B.C'.
            typeName = string.Equals(qualifiedName, className.Lexeme, StringComparison.Ordinal)
                ? className
                : new Token(TokenType.Identifier, qualifiedName, null, SourceSpan.FromBounds(className.Span, last.Span));
            initializer = SetSpan(new NewExpression(className, qualifiedName, args, newKeyword.Location, newTypeArguments), newKeyword, Previous());
        }
        else
        {
            typeName = ConsumeTypeName("Expected type name after 'As'.");
        }

        // If the initializer fails to parse, the generic error is reworded to "Expected expression
        // after '='.", and the declaration is returned without the initializer instead of
        // throwing.
        if (initializer == null && Match(TokenType.Equal))
        {
            var equalToken = Previous();
            try
            {
                initializer = ParseExpression();
            }
            catch (ParseException)
            {
                ReplaceTrailingUnexpectedTokenError(equalToken, "Expected expression after '='.");
                return new VarDeclaration(name, typeName, null, varToken.Location, isArray, deprecation, access);
            }
        }
        else if (initializer == null && CanStartVariableInitialValue())
        {
            throw Error(Peek(), "Expected '=' before the initial value.");
        }

        if (isArray && !typeName.HasValue && initializer == null)
            Error(name, "Array variable requires a type annotation or initializer.");

        ConsumeNewline();
        return new VarDeclaration(name, typeName, initializer, varToken.Location, isArray, deprecation, access);
    }

    private bool CanStartVariableInitialValue()
    {
        // Lists the tokens that can begin an expression. Function and If count only when '('
        // follows, because that is the inline-function and conditional-expression form.
        return Peek().Type switch
        {
            TokenType.IntegerLiteral or TokenType.DoubleLiteral or TokenType.DecimalLiteral
                or TokenType.StringLiteral or TokenType.InterpolatedStringStart or TokenType.InterpolatedStringFull
                or TokenType.Identifier or TokenType.Minus or TokenType.LeftParen or TokenType.LeftBracket
                or TokenType.LeftBrace or TokenType.Await or TokenType.Boolean
                or TokenType.DateTime or TokenType.Decimal or TokenType.Double or TokenType.False
                or TokenType.Integer or TokenType.Me or TokenType.New or TokenType.Not
                or TokenType.Nothing or TokenType.Self or TokenType.String
                or TokenType.Super or TokenType.True or TokenType.AddressOf => true,
            TokenType.Function or TokenType.If => PeekNext().Type == TokenType.LeftParen,
            _ => false
        };
    }

    /// <summary>
    /// Chooses between two messages by scanning inside the parentheses for a comma at the outer
    /// level. 'Var grid(3, 4)' reaches a comma at depth 1 and gets the multidimensional message.
    /// 'Var a(f(1, 2))' has a comma only at depth 2 and stops when its closing ')' brings depth to
    /// 0, which gives the sized-array message.
    /// </summary>
    private string FormatSizedArrayDeclarationMessage(Token name)
    {
        var sawTopLevelComma = false;
        // Starts at 1 because the opening '(' has already been consumed.
        var depth = 1;
        for (var i = _current; i < _tokens.Count; i++)
        {
            var token = _tokens[i];
            if (token.Type is TokenType.Newline or TokenType.Eof)
                break;

            if (token.Type == TokenType.LeftParen)
            {
                depth++;
            }
            else if (token.Type == TokenType.RightParen)
            {
                depth--;
                if (depth == 0)
                    break;
            }
            else if (token.Type == TokenType.Comma && depth == 1)
            {
                sawTopLevelComma = true;
                break;
            }
        }

        return sawTopLevelComma
            ? $"Telsaren does not support Xojo-style multidimensional array declarations like 'Var {name.Lexeme}(-1, -1)'. Use 'Var {name.Lexeme} As Array(Of Array(Of T))' and access values with '{name.Lexeme}[row][column]', or create a rectangular grid with 'Array.Grid(Of T)(rows, columns, defaultValue)'."
            : $"Telsaren does not support sized array declarations like 'Var {name.Lexeme}(10)'. Use 'Var {name.Lexeme}() As T' for an empty array or create a rectangular grid with 'Array.Grid(Of T)(rows, columns, defaultValue)'.";
    }

    /// <summary>
    /// Constants always need both a type and an '=' value. If the value fails to parse, the error
    /// is reworded as for a Var initializer and the declaration is returned with a null value.
    /// </summary>
    private ConstDeclaration ParseConstDeclaration(
        AccessModifier access = AccessModifier.Public,
        DeprecationInfo? deprecation = null)
    {
        var constToken = Consume(TokenType.Const, "Expected 'Const'.");
        var name = Consume(TokenType.Identifier, "Expected constant name.");
        Consume(TokenType.As, "Constant declaration requires a type annotation. Use 'Const NAME As Type = value'.");
        var typeName = ConsumeTypeName("Expected type name after 'As'.");
        var equalToken = Consume(TokenType.Equal, "Expected '=' after type name.");
        Expression? value = null;
        try
        {
            value = ParseExpression();
        }
        catch (ParseException)
        {
            ReplaceTrailingUnexpectedTokenError(equalToken, "Expected expression after '='.");
            return new ConstDeclaration(name, typeName, value, access, constToken.Location, deprecation);
        }
        ConsumeNewline();
        return new ConstDeclaration(name, typeName, value, access, constToken.Location, deprecation);
    }

    /// <summary>
    /// Parses an optional '(Of ...)' type parameter list, the parameter list and, unless the Sub is
    /// abstract, a body closed by 'End Sub'.
    /// </summary>
    private SubDeclaration ParseSubDeclaration(AccessModifier access, bool isShared, bool isAbstract = false, bool isOverride = false, bool isAsync = false, DeprecationInfo? deprecation = null)
    {
        var subToken = Consume(TokenType.Sub, "Expected 'Sub'.");
        var name = Consume(TokenType.Identifier, "Expected sub name.");
        List<GenericTypeParameter>? typeParameters = null;
        if (IsGenericTypeParameterList())
            typeParameters = ParseGenericTypeParameters();
        var parameters = ParseParameterList();

        ConsumeNewline();

        // An abstract Sub consists of its header line only, so the next line is parsed as the next
        // member.
        if (isAbstract)
        {
            // Abstract - no body, no End Sub
            return new SubDeclaration(name, parameters, new List<Statement>(), access, isShared, subToken.Location, isAbstract, false, typeParameters, isAsync, deprecation);
        }

        // ParseEndBlock stops only at 'End Sub', so an 'End If' or 'End Function' inside the body
        // is not taken as this Sub's end.
        var body = ParseEndBlock(TokenType.Sub);
        Consume(TokenType.End, "Expected 'End Sub'.");
        Consume(TokenType.Sub, "Expected 'Sub' after 'End'.");
        ConsumeNewline();

        return new SubDeclaration(name, parameters, body, access, isShared, subToken.Location, false, isOverride, typeParameters, isAsync, deprecation);
    }

    /// <summary>
    /// Works like ParseSubDeclaration but adds an optional return type after the parameters. A '()'
    /// after the type marks an array return, as in 'As Integer()'. Without 'As' the return type
    /// stays null.
    /// </summary>
    private FunctionDeclaration ParseFunctionDeclaration(
        AccessModifier access,
        bool isShared,
        bool isAbstract = false,
        bool isOverride = false,
        bool isAsync = false,
        DeprecationInfo? deprecation = null)
    {
        var funcToken = Consume(TokenType.Function, "Expected 'Function'.");
        var name = Consume(TokenType.Identifier, "Expected function name.");
        List<GenericTypeParameter>? typeParameters = null;
        if (IsGenericTypeParameterList())
            typeParameters = ParseGenericTypeParameters();
        var parameters = ParseParameterList();

        Token? returnType = null;
        var isArrayReturn = false;
        if (Match(TokenType.As))
        {
            returnType = ConsumeTypeName("Expected return type after 'As'.");
            if (Match(TokenType.LeftParen))
            {
                Consume(TokenType.RightParen, "Expected ')' after '(' for array return type.");
                isArrayReturn = true;
            }
        }

        ConsumeNewline();

        if (isAbstract)
        {
            // Abstract - no body, no End Function
            return new FunctionDeclaration(name, parameters, returnType, new List<Statement>(), access, isShared, funcToken.Location, isAbstract, false, typeParameters, isAsync, isArrayReturn, deprecation);
        }

        var body = ParseEndBlock(TokenType.Function);
        Consume(TokenType.End, "Expected 'End Function'.");
        Consume(TokenType.Function, "Expected 'Function' after 'End'.");
        ConsumeNewline();

        return new FunctionDeclaration(name, parameters, returnType, body, access, isShared, funcToken.Location, false, isOverride, typeParameters, isAsync, isArrayReturn, deprecation);
    }

    /// <summary>
    /// Constructors have no name or type parameters. The body is parsed with _isInConstructorBody
    /// set.
    /// </summary>
    private ConstructorDeclaration ParseConstructorDeclaration(AccessModifier access, DeprecationInfo? deprecation = null)
    {
        var ctorToken = Consume(TokenType.Constructor, "Expected 'Constructor'.");
        var parameters = ParseParameterList();
        ConsumeNewline();

        // The previous value is restored in finally, so an exception escaping the body still
        // leaves the flag as it was outside this constructor.
        var wasInConstructorBody = _isInConstructorBody;
        _isInConstructorBody = true;
        List<Statement> body;
        try
        {
            body = ParseEndBlock(TokenType.Constructor);
        }
        finally
        {
            _isInConstructorBody = wasInConstructorBody;
        }

        Consume(TokenType.End, "Expected 'End Constructor'.");
        Consume(TokenType.Constructor, "Expected 'Constructor' after 'End'.");
        ConsumeNewline();

        return new ConstructorDeclaration(parameters, body, access, ctorToken.Location, deprecation);
    }

    /// <summary>
    /// Parses '(' and zero or more comma-separated parameters up to ')', then checks the list's
    /// placement rules.
    /// </summary>
    private List<Parameter> ParseParameterList()
    {
        Consume(TokenType.LeftParen, "Expected '(' after name.");
        var parameters = new List<Parameter>();

        if (!Check(TokenType.RightParen))
        {
            do
            {
                parameters.Add(ParseParameter());
            } while (Match(TokenType.Comma));

            // A parameter name followed by another word, as in '(first name As String)', ends up
            // here after 'first' because 'name' is neither ',' nor ')'.
            if (!Check(TokenType.RightParen))
            {
                var previousName = parameters[^1].Name.Lexeme;
                throw Error(
                    Peek(),
                    $"Expected ',' or ')' after parameter '{previousName}'. Parameter names cannot contain spaces, and parameters must be separated by commas.");
            }
        }

        Consume(TokenType.RightParen, "Expected ')' after parameters.");
        ValidateParameterList(parameters);
        return parameters;
    }

    /// <summary>
    /// Checks placement and combination rules across the list and throws at the first violation.
    /// Extends may appear only on the first parameter. At most one ParamArray is allowed, it must
    /// be last, and it cannot be Optional. Assigns must be last and cannot be combined with
    /// Optional, ParamArray, ByRef or Extends. No required parameter may follow an Optional one.
    /// For example, '(Optional a As Integer = 1, b As Integer)' fails on b, while '(Optional a As
    /// Integer = 1, ParamArray rest As Integer)' passes because ParamArray is exempt.
    /// </summary>
    private void ValidateParameterList(List<Parameter> parameters)
    {
        var seenOptional = false;
        var paramArrayCount = 0;

        for (var i = 0; i < parameters.Count; i++)
        {
            var param = parameters[i];

            if (param.IsExtends && i != 0)
                throw Error(param.Name, "Extends can only be used on the first parameter.");

            if (param.IsParamArray)
            {
                paramArrayCount++;
                if (paramArrayCount > 1)
                    throw Error(param.Name, "Only one ParamArray parameter is allowed.");
                if (i != parameters.Count - 1)
                    throw Error(param.Name, "ParamArray must be the last parameter.");
                if (param.IsOptional)
                    throw Error(param.Name, "A parameter cannot be both Optional and ParamArray.");
            }

            if (param.IsAssigns)
            {
                if (i != parameters.Count - 1)
                    throw Error(param.Name, "Assigns can only be used on the last parameter.");
                if (param.IsOptional)
                    throw Error(param.Name, "A parameter cannot be both Optional and Assigns.");
                if (param.IsParamArray)
                    throw Error(param.Name, "A parameter cannot be both ParamArray and Assigns.");
                if (param.IsByRef)
                    throw Error(param.Name, "A parameter cannot be both ByRef and Assigns.");
                if (param.IsExtends)
                    throw Error(param.Name, "A parameter cannot be both Extends and Assigns.");
            }

            if (param.IsOptional)
            {
                seenOptional = true;
            }
            else if (seenOptional && !param.IsParamArray)
            {
                throw Error(param.Name, "Required parameter cannot appear after an Optional parameter.");
            }
        }
    }

    /// <summary>
    /// Modifiers must appear in the order Optional, ParamArray, Extends, Assigns, then ByRef or
    /// ByVal, and each is matched once. A different order, such as 'ByRef Optional x', leaves a
    /// keyword where the name is expected.
    /// </summary>
    private Parameter ParseParameter()
    {
        var isOptional = false;
        var isParamArray = false;
        var isExtends = false;
        var isAssigns = false;
        if (Match(TokenType.Optional)) isOptional = true;
        if (Match(TokenType.ParamArray)) isParamArray = true;
        if (Match(TokenType.Extends)) isExtends = true;
        if (Match(TokenType.Assigns)) isAssigns = true;

        var isByRef = false;
        // ByVal is accepted but only restates the default.
        if (Match(TokenType.ByRef)) isByRef = true;
        else if (Match(TokenType.ByVal)) isByRef = false;

        var name = Consume(TokenType.Identifier, "Expected parameter name.");

        var isArray = false;
        // 'name()' marks an array parameter, and only empty parentheses are allowed.
        if (Match(TokenType.LeftParen))
        {
            Consume(TokenType.RightParen, "Expected ')' after '(' for array parameter.");
            isArray = true;
        }

        Token? typeName = null;
        if (Match(TokenType.As))
        {
            typeName = ConsumeTypeName("Expected type name after 'As'.");
        }

        Expression? defaultValue = null;
        if (Match(TokenType.Equal))
        {
            defaultValue = ParseExpression();
        }

        // Optional and a default value must appear together, and a ParamArray may not have a
        // default.
        if (isOptional && defaultValue == null)
            throw Error(name, "Optional parameter must have a default value.");
        if (isParamArray && defaultValue != null)
            throw Error(name, "ParamArray parameter cannot have a default value.");
        if (!isOptional && defaultValue != null)
            throw Error(name, "A parameter with a default value must be Optional.");

        return new Parameter(name, typeName, defaultValue, isByRef, isOptional, isParamArray, isExtends, isArray, isAssigns);
    }

    /// <summary>
    /// Destructors take an empty parameter list, so any token after '(' other than ')' is reported
    /// as "Destructor cannot have parameters."
    /// </summary>
    private DestructorDeclaration ParseDestructorDeclaration(AccessModifier access, DeprecationInfo? deprecation = null)
    {
        var destructorToken = Consume(TokenType.Destructor, "Expected 'Destructor'.");
        Consume(TokenType.LeftParen, "Expected '(' after 'Destructor'.");
        Consume(TokenType.RightParen, "Destructor cannot have parameters.");

        ConsumeNewline();

        var body = ParseEndBlock(TokenType.Destructor);
        Consume(TokenType.End, "Expected 'End Destructor'.");
        Consume(TokenType.Destructor, "Expected 'Destructor' after 'End'.");
        ConsumeNewline();

        return new DestructorDeclaration(body, access, destructorToken.Location, deprecation);
    }

    /// <summary>
    /// Members are written one per line, each a name with an optional '= expression'. Names are
    /// read with ConsumeMemberName, so keyword spellings are allowed. The loop stops at 'End Enum'
    /// or Eof.
    /// </summary>
    private EnumDeclaration ParseEnumDeclaration(AccessModifier access, DeprecationInfo? deprecation = null)
    {
        var enumToken = Consume(TokenType.Enum, "Expected 'Enum'.");
        var name = Consume(TokenType.Identifier, "Expected enum name.");

        ConsumeNewline();

        var members = new List<(Token Name, Expression? Value)>();
        SkipNewlines();

        while (!CheckEndEnum() && !IsAtEnd())
        {
            var memberName = ConsumeMemberName("Expected enum member name.");
            Expression? memberValue = null;

            if (Match(TokenType.Equal))
            {
                memberValue = ParseExpression();
            }

            ConsumeNewline();
            members.Add((memberName, memberValue));
            SkipNewlines();
        }

        // An empty enum is rejected at the closer, before End Enum is consumed.
        if (members.Count == 0)
        {
            throw Error(Peek(), "Enum must have at least one member.");
        }

        Consume(TokenType.End, "Expected 'End Enum'.");
        Consume(TokenType.Enum, "Expected 'Enum' after 'End'.");
        ConsumeNewline();

        return new EnumDeclaration(name, members, access, enumToken.Location, deprecation);
    }

    private bool CheckEndEnum()
    {
        return Check(TokenType.End)
            && _current + 1 < _tokens.Count
            && _tokens[_current + 1].Type == TokenType.Enum;
    }

    /// <summary>
    /// Interface bodies hold signatures only. Each member is parsed inside its own try, so one bad
    /// member is skipped with Synchronize and the rest of the interface still parses. The body ends
    /// at 'End Interface' or Eof.
    /// </summary>
    private InterfaceDeclaration ParseInterfaceDeclaration(AccessModifier access, DeprecationInfo? deprecation = null)
    {
        var interfaceToken = Consume(TokenType.Interface, "Expected 'Interface'.");
        var name = Consume(TokenType.Identifier, "Expected interface name.");

        List<GenericTypeParameter>? typeParameters = null;
        if (IsGenericTypeParameterList())
            typeParameters = ParseGenericTypeParameters();

        ConsumeNewline();

        var declarations = new List<Statement>();
        SkipNewlines();

        while (!CheckEndInterface() && !IsAtEnd())
        {
            var memberStart = _current;
            try
            {
                // An annotated member gets the Interface context, which sends it to the signature
                // parsers below.
                if (IsDeprecationAnnotationStart())
                {
                    var memberDeprecation = ParseDeprecationAnnotation();
                    var member = ParseDeclarationAfterDeprecation(memberDeprecation, DeprecationDeclarationContext.Interface);
                    // Spans are set directly here because interface members are not collected
                    // through CollectStatements.
                    declarations.Add(SetSpanFromConsumedTokens(member, memberStart));
                    SkipNewlines();
                    continue;
                }

                // Access and Abstract keywords are accepted and discarded, and the signatures are
                // built with Public access.
                Match(TokenType.Public);
                Match(TokenType.Private);
                Match(TokenType.Protected);
                Match(TokenType.Abstract);

                if (Check(TokenType.Sub))
                {
                    declarations.Add(SetSpanFromConsumedTokens(ParseInterfaceSubSignature(), memberStart));
                }
                else if (Check(TokenType.Function))
                {
                    declarations.Add(SetSpanFromConsumedTokens(ParseInterfaceFunctionSignature(), memberStart));
                }
                else if (Check(TokenType.Event))
                {
                    declarations.Add(SetSpanFromConsumedTokens(ParseInterfaceEventSignature(), memberStart));
                }
                else if (Check(TokenType.Readonly) || Check(TokenType.Property))
                {
                    declarations.Add(SetSpanFromConsumedTokens(ParseInterfacePropertySignature(), memberStart));
                }
                else
                {
                    throw Error(Peek(), "Only Sub, Function, Event, and Property signatures are allowed in interfaces.");
                }
            }
            catch (ParseException)
            {
                Synchronize();
            }

            SkipNewlines();
        }

        Consume(TokenType.End, "Expected 'End Interface'.");
        Consume(TokenType.Interface, "Expected 'Interface' after 'End'.");
        ConsumeNewline();

        return new InterfaceDeclaration(name, declarations, access, interfaceToken.Location, typeParameters, deprecation);
    }

    /// <summary>
    /// Interface Sub signatures take no '(Of ...)' list. They are built abstract, public and
    /// non-shared, with an empty body.
    /// </summary>
    private SubDeclaration ParseInterfaceSubSignature(DeprecationInfo? deprecation = null)
    {
        var subToken = Consume(TokenType.Sub, "Expected 'Sub'.");
        var name = Consume(TokenType.Identifier, "Expected sub name.");
        var parameters = ParseParameterList();
        ConsumeNewline();

        return new SubDeclaration(name, parameters, new List<Statement>(), AccessModifier.Public, false, subToken.Location, true, false, null, false, deprecation);
    }

    private FunctionDeclaration ParseInterfaceFunctionSignature(DeprecationInfo? deprecation = null)
    {
        var funcToken = Consume(TokenType.Function, "Expected 'Function'.");
        var name = Consume(TokenType.Identifier, "Expected function name.");
        var parameters = ParseParameterList();

        Token? returnType = null;
        var isArrayReturn = false;
        if (Match(TokenType.As))
        {
            returnType = ConsumeTypeName("Expected return type after 'As'.");
            if (Match(TokenType.LeftParen))
            {
                Consume(TokenType.RightParen, "Expected ')' after '(' for array return type.");
                isArrayReturn = true;
            }
        }
        ConsumeNewline();

        return new FunctionDeclaration(name, parameters, returnType, new List<Statement>(), AccessModifier.Public, false, funcToken.Location, true, false, null, false, isArrayReturn, deprecation);
    }

    /// <summary>
    /// Has the same shape as a Function signature. The result is always a body-less
    /// EventDeclaration, never a handler.
    /// </summary>
    private EventDeclaration ParseInterfaceEventSignature(DeprecationInfo? deprecation = null)
    {
        var eventToken = Consume(TokenType.Event, "Expected 'Event'.");
        var name = Consume(TokenType.Identifier, "Expected event name.");
        var parameters = ParseParameterList();

        Token? returnType = null;
        var isArrayReturn = false;
        if (Match(TokenType.As))
        {
            returnType = ConsumeTypeName("Expected return type after 'As'.");
            if (Match(TokenType.LeftParen))
            {
                Consume(TokenType.RightParen, "Expected ')' after '(' for array return type.");
                isArrayReturn = true;
            }
        }
        ConsumeNewline();

        return new EventDeclaration(name, parameters, eventToken.Location, returnType, isArrayReturn, deprecation);
    }

    /// <summary>
    /// An interface property takes a name, an optional '()' and 'As Type'. Initializers and Get/Set
    /// blocks are rejected.
    /// </summary>
    private PropertyDeclaration ParseInterfacePropertySignature(DeprecationInfo? deprecation = null)
    {
        var isReadonly = Match(TokenType.Readonly);
        var propertyToken = Consume(TokenType.Property, "Expected 'Property'.");
        var name = Consume(TokenType.Identifier, "Expected property name.");

        // Detect array syntax: Property Name() As Type
        var isArray = false;
        if (Match(TokenType.LeftParen))
        {
            Consume(TokenType.RightParen, "Expected ')' after '(' for array property.");
            isArray = true;
        }

        Consume(TokenType.As, "Expected 'As' after property name.");
        var typeName = ConsumeTypeName("Expected type name after 'As'.");

        if (Match(TokenType.Equal))
            throw Error(Previous(), "Interface properties cannot have initializers.");

        ConsumeNewline();

        // Interface properties must not have Get/Set bodies
        if (Check(TokenType.Get) || Check(TokenType.Set))
            throw Error(Peek(), "Interface properties cannot have Get/Set bodies.");

        return new PropertyDeclaration(name, typeName, isReadonly, AccessModifier.Public, false, null, propertyToken.Location, null, null, isArray, deprecation);
    }

    private bool CheckEndInterface()
    {
        return Check(TokenType.End)
            && _current + 1 < _tokens.Count
            && _tokens[_current + 1].Type == TokenType.Interface;
    }

    /// <summary>
    /// Namespace counts as a keyword only when a name follows, so a variable called Namespace in an
    /// expression statement is left alone.
    /// </summary>
    private bool IsNamespaceStart() =>
        CheckIdentifierLexeme("Namespace")
        && _current + 1 < _tokens.Count
        && _tokens[_current + 1].Type == TokenType.Identifier;

    /// <summary>
    /// The dotted name is kept as separate tokens, so 'Namespace A.B' gives the parts [A, B].
    /// </summary>
    private NamespaceDeclaration ParseNamespaceDeclaration()
    {
        var namespaceToken = ConsumeContextualKeyword("Namespace", "Expected 'Namespace'.");
        var parts = new List<Token> { Consume(TokenType.Identifier, "Expected namespace name after 'Namespace'.") };
        while (Match(TokenType.Dot))
            parts.Add(Consume(TokenType.Identifier, "Expected namespace name after '.'."));

        ConsumeNewline();

        var declarations = ParseNamespaceBody();

        Consume(TokenType.End, "Expected 'End Namespace'.");
        ConsumeContextualKeyword("Namespace", "Expected 'Namespace' after 'End'.");
        ConsumeNewline();

        return new NamespaceDeclaration(parts, declarations, namespaceToken.Location);
    }

    /// <summary>
    /// Collects namespace members until 'End Namespace' or Eof. A failing member is skipped with
    /// Synchronize rather than the body-skipping recovery used for classes and modules.
    /// </summary>
    private List<Statement> ParseNamespaceBody()
    {
        var declarations = new List<Statement>();
        SkipNewlines();

        while (!CheckEndNamespace() && !IsAtEnd())
        {
            try
            {
                CollectStatements(ParseNamespaceMember, declarations);
            }
            catch (ParseException)
            {
                Synchronize();
            }

            SkipNewlines();
        }

        return declarations;
    }

    /// <summary>
    /// Only types, modules, imports and nested namespaces are accepted. A modified member may start
    /// only with an access keyword or Abstract, and the parsed declaration is then checked with
    /// IsValidNamespaceMember.
    /// </summary>
    private Statement ParseNamespaceMember()
    {
        if (IsDeprecationAnnotationStart())
        {
            var deprecation = ParseDeprecationAnnotation();
            return ParseDeclarationAfterDeprecation(deprecation, DeprecationDeclarationContext.Namespace);
        }
        if (IsNamespaceStart())
            return ParseNamespaceDeclaration();
        if (Check(TokenType.Import))
            return ParseImportStatement();
        // A member such as 'Public Sub X()' is parsed completely, body included, before being
        // rejected, so the cursor is already past it when the error is thrown.
        if (Check(TokenType.Public) || Check(TokenType.Protected) || Check(TokenType.Private) || Check(TokenType.Abstract))
        {
            var declaration = ParseModifiedDeclaration();
            if (IsValidNamespaceMember(declaration))
                return declaration;
            throw Error(Peek(), "Namespaces can contain only classes, interfaces, enums, modules, imports, and nested namespaces.");
        }
        if (Check(TokenType.Class))
            return ParseClassDeclaration(AccessModifier.Public);
        if (Check(TokenType.Enum))
            return ParseEnumDeclaration(AccessModifier.Public);
        if (Check(TokenType.Interface))
            return ParseInterfaceDeclaration(AccessModifier.Public);
        if (Check(TokenType.Module))
            return ParseModuleDeclaration(AccessModifier.Public);

        throw Error(Peek(), "Expected namespace member declaration (Class, Interface, Enum, Module, Import, or Namespace).");
    }

    private static bool IsValidNamespaceMember(Statement member) =>
        member is ClassDeclaration or EnumDeclaration or InterfaceDeclaration or ModuleDeclaration;

    /// <summary>
    /// End Namespace is detected by lexeme because Namespace is not a token type.
    /// </summary>
    private bool CheckEndNamespace() =>
        Check(TokenType.End)
        && _current + 1 < _tokens.Count
        && _tokens[_current + 1].Type == TokenType.Identifier
        && string.Equals(_tokens[_current + 1].Lexeme, "Namespace", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The module's members are read by ParseModuleBody and may be subs, functions, properties,
    /// variables, constants and nested types.
    /// </summary>
    private ModuleDeclaration ParseModuleDeclaration(AccessModifier access, DeprecationInfo? deprecation = null)
    {
        var moduleToken = Consume(TokenType.Module, "Expected 'Module'.");
        var name = Consume(TokenType.Identifier, "Expected module name.");

        ConsumeNewline();

        var declarations = ParseModuleBody();

        Consume(TokenType.End, "Expected 'End Module'.");
        Consume(TokenType.Module, "Expected 'Module' after 'End'.");
        ConsumeNewline();

        return new ModuleDeclaration(name, declarations, access, moduleToken.Location, deprecation);
    }

    /// <summary>
    /// As in ParseClassBody, a failed member first tries RecoverMalformedBodyDeclaration from the
    /// member's first token, so a broken Sub or Function is skipped up to its End line.
    /// </summary>
    private List<Statement> ParseModuleBody()
    {
        var declarations = new List<Statement>();
        SkipNewlines();

        while (!CheckEndModule() && !IsAtEnd())
        {
            var memberStart = _current;
            try
            {
                CollectStatements(ParseModuleMember, declarations);
            }
            catch (ParseException)
            {
                if (!RecoverMalformedBodyDeclaration(memberStart))
                    Synchronize();
            }

            SkipNewlines();
        }

        return declarations;
    }

    /// <summary>
    /// Members that start with a modifier may be module variables, so 'Private Var count As
    /// Integer' is accepted here but rejected inside a class.
    /// </summary>
    private Statement ParseModuleMember()
    {
        if (IsDeprecationAnnotationStart())
        {
            var deprecation = ParseDeprecationAnnotation();
            return ParseDeclarationAfterDeprecation(deprecation, DeprecationDeclarationContext.Module);
        }
        // Modules can have members with any access level
        if (Check(TokenType.Public) || Check(TokenType.Protected) || Check(TokenType.Private)
            || Check(TokenType.Shared) || Check(TokenType.Readonly) || Check(TokenType.Abstract)
            || Check(TokenType.Override) || Check(TokenType.Async))
            return ParseModifiedDeclaration(null, allowModuleVariables: true);
        if (Check(TokenType.Sub))
            return ParseSubDeclaration(AccessModifier.Public, false);
        if (Check(TokenType.Function))
            return ParseFunctionDeclaration(AccessModifier.Public, false);
        if (Check(TokenType.Property))
            return ParsePropertyDeclaration(AccessModifier.Public, false, false);
        if (Check(TokenType.Var))
            return ParseVarDeclaration();
        if (Check(TokenType.Const))
            return ParseConstDeclaration();
        if (Check(TokenType.Class))
            return ParseClassDeclaration(AccessModifier.Public);
        if (Check(TokenType.Enum))
            return ParseEnumDeclaration(AccessModifier.Public);
        if (Check(TokenType.Interface))
            return ParseInterfaceDeclaration(AccessModifier.Public);
        if (Check(TokenType.Module))
            return ParseModuleDeclaration(AccessModifier.Public);

        // Constructors and destructors get explicit errors instead of the generic one.
        if (Check(TokenType.Constructor))
            throw Error(Peek(), "Constructors are not allowed in modules.");
        if (Check(TokenType.Destructor))
            throw Error(Peek(), "Destructors are not allowed in modules.");

        throw Error(Peek(), "Expected module member declaration.");
    }

    private bool CheckEndModule()
    {
        return Check(TokenType.End)
            && _current + 1 < _tokens.Count
            && _tokens[_current + 1].Type == TokenType.Module;
    }

    /// <summary>
    /// Import takes one name or a dotted path, kept as separate tokens.
    /// </summary>
    private ImportStatement ParseImportStatement()
    {
        var importToken = Consume(TokenType.Import, "Expected 'Import'.");
        var moduleName = new List<Token>();
        
        // Parse potentially dotted module name (e.g. MyLibrary.MathModule)
        moduleName.Add(Consume(TokenType.Identifier, "Expected module name after 'Import'."));
        while (Match(TokenType.Dot))
        {
            moduleName.Add(Consume(TokenType.Identifier, "Expected module name after '.'."));
        }

        ConsumeNewline();

        return new ImportStatement(moduleName, importToken.Location);
    }

    /// <summary>
    /// Parses either an auto property with an optional initializer, or a property with a Get block
    /// and an optional Set block closed by 'End Property'. Readonly may arrive already consumed
    /// through the isReadonly argument, or as the next token.
    /// </summary>
    private PropertyDeclaration ParsePropertyDeclaration(AccessModifier access, bool isShared, bool isReadonly, DeprecationInfo? deprecation = null)
    {
        if (Match(TokenType.Readonly))
            isReadonly = true;

        var propertyToken = Consume(TokenType.Property, "Expected 'Property'.");
        var name = Consume(TokenType.Identifier, "Expected property name.");

        // Detect array syntax: Property Name() As Type
        var isArray = false;
        if (Match(TokenType.LeftParen))
        {
            Consume(TokenType.RightParen, "Expected ')' after '(' for array property.");
            isArray = true;
        }

        Consume(TokenType.As, "Expected 'As' after property name.");
        var typeName = ConsumeTypeName("Expected type name after 'As'.");

        // With an initializer the declaration ends on this line, and no accessor blocks are looked
        // for.
        if (Match(TokenType.Equal))
        {
            var initializer = ParseExpression();
            ConsumeNewline();
            return new PropertyDeclaration(name, typeName, isReadonly, access, isShared, initializer, propertyToken.Location, null, null, isArray, deprecation);
        }

        ConsumeNewline();

        // Check for Get/End Get, Set/End Set blocks
        SkipNewlines();
        // Without a Get block the property is an auto property, and whatever follows belongs to
        // the enclosing body. A Set block is looked for only after a Get block.
        if (Check(TokenType.Get))
        {
            var getStatements = ParseGetBlock();
            List<Statement>? setStatements = null;
            SkipNewlines();
            if (Check(TokenType.Set))
            {
                // A readonly property may have Get but not Set, and the error is raised at the Set
                // keyword.
                if (isReadonly)
                    throw Error(Peek(), "Readonly property cannot have a Set accessor.");
                setStatements = ParseSetBlock();
            }
            SkipNewlines();
            Consume(TokenType.End, "Expected 'End Property'.");
            Consume(TokenType.Property, "Expected 'Property' after 'End'.");
            ConsumeNewline();

            return new PropertyDeclaration(name, typeName, isReadonly, access, isShared, null, propertyToken.Location, getStatements, setStatements, isArray, deprecation);
        }

        return new PropertyDeclaration(name, typeName, isReadonly, access, isShared, null, propertyToken.Location, null, null, isArray, deprecation);
    }

    private List<Statement> ParseGetBlock()
    {
        Consume(TokenType.Get, "Expected 'Get'.");
        ConsumeNewline();
        var statements = ParseEndBlock(TokenType.Get);
        Consume(TokenType.End, "Expected 'End Get'.");
        Consume(TokenType.Get, "Expected 'Get' after 'End'.");
        ConsumeNewline();
        return statements;
    }

    private List<Statement> ParseSetBlock()
    {
        Consume(TokenType.Set, "Expected 'Set'.");
        ConsumeNewline();
        var statements = ParseEndBlock(TokenType.Set);
        Consume(TokenType.End, "Expected 'End Set'.");
        Consume(TokenType.Set, "Expected 'Set' after 'End'.");
        ConsumeNewline();
        return statements;
    }

    /// <summary>
    /// Uses two tokens of lookahead: '(' followed by Of. Plain parentheses, as in a parameter list
    /// or a call, do not match.
    /// </summary>
    private bool IsGenericTypeParameterList()
    {
        return Check(TokenType.LeftParen) && PeekNext().Type == TokenType.Of;
    }

    /// <summary>
    /// Parses '(Of T [As C1 [And C2 ...]], U ...)'. A parameter without 'As' has a null constraint
    /// list, so '(Of T As IComparable And IDisposable, U)' gives T with two constraints and U with
    /// none.
    /// </summary>
    private List<GenericTypeParameter> ParseGenericTypeParameters()
    {
        Consume(TokenType.LeftParen, "Expected '(' before generic type parameters.");
        Consume(TokenType.Of, "Expected 'Of' in generic type parameter list.");

        var typeParameters = new List<GenericTypeParameter>();
        do
        {
            var name = Consume(TokenType.Identifier, "Expected type parameter name.");
            List<Token>? constraintTypes = null;
            if (Match(TokenType.As))
            {
                constraintTypes = new List<Token>();
                constraintTypes.Add(ConsumeTypeName("Expected constraint type name after 'As'."));
                // Constraints are joined with And because a comma already starts the next type
                // parameter.
                while (Match(TokenType.And))
                {
                    constraintTypes.Add(ConsumeTypeName("Expected constraint type name after 'And'."));
                }
            }
            typeParameters.Add(new GenericTypeParameter(name, constraintTypes));
        } while (Match(TokenType.Comma));

        Consume(TokenType.RightParen, "Expected ')' after generic type parameters.");
        return typeParameters;
    }

    /// <summary>
    /// Each argument is a full type name, so nested generic arguments are parsed recursively
    /// through ConsumeTypeName.
    /// </summary>
    private List<Token> ParseGenericTypeArguments()
    {
        Consume(TokenType.LeftParen, "Expected '(' before generic type arguments.");
        Consume(TokenType.Of, "Expected 'Of' in generic type argument list.");

        var typeArguments = new List<Token>();
        do
        {
            typeArguments.Add(ConsumeTypeName("Expected type name in generic type argument list."));
        } while (Match(TokenType.Comma));

        Consume(TokenType.RightParen, "Expected ')' after generic type arguments.");
        return typeArguments;
    }

    /// <summary>
    /// The header order is fixed: name, an optional '(Of ...)', an optional 'Inherits Type', then
    /// an optional 'Implements A, B'.
    /// </summary>
    private ClassDeclaration ParseClassDeclaration(AccessModifier access, bool isAbstract = false, DeprecationInfo? deprecation = null)
    {
        var classToken = Consume(TokenType.Class, "Expected 'Class'.");
        var name = Consume(TokenType.Identifier, "Expected class name.");
        List<GenericTypeParameter>? typeParameters = null;
        if (IsGenericTypeParameterList())
            typeParameters = ParseGenericTypeParameters();
        Token? superclass = null;

        if (Match(TokenType.Inherits))
            superclass = ConsumeTypeName("Expected superclass name after 'Inherits'.");

        List<Token>? interfaces = null;
        if (Match(TokenType.Implements))
        {
            interfaces = new List<Token>();
            interfaces.Add(ConsumeTypeName("Expected interface name after 'Implements'."));
            while (Match(TokenType.Comma))
            {
                interfaces.Add(ConsumeTypeName("Expected interface name after ','."));
            }
        }

        ConsumeNewline();

        var body = ParseClassBody();

        Consume(TokenType.End, "Expected 'End Class'.");
        Consume(TokenType.Class, "Expected 'Class' after 'End'.");
        ConsumeNewline();

        return new ClassDeclaration(
            name,
            superclass,
            body,
            access,
            isAbstract,
            classToken.Location,
            interfaces,
            typeParameters,
            deprecation);
    }

    /// <summary>
    /// Members are collected until any End token or Eof. A stray 'End If' at member level therefore
    /// ends the body, and the closing Consume then reports "Expected 'Class' after 'End'."
    /// </summary>
    private List<Statement> ParseClassBody()
    {
        var body = new List<Statement>();
        SkipNewlines();

        while (!Check(TokenType.End) && !IsAtEnd())
        {
            var memberStart = _current;
            try
            {
                // memberStart lets the recovery below look at the failed member's header line.
                CollectStatements(ParseClassMember, body);
            }
            catch (ParseException)
            {
                if (!RecoverMalformedBodyDeclaration(memberStart))
                    Synchronize();
            }

            SkipNewlines();
        }

        return body;
    }

    /// <summary>
    /// Without a modifier, a class member may be a Sub, Function, Constructor, Destructor,
    /// Property, Const, Event or Enum. Var is rejected. A nested Class needs a modifier so that it
    /// goes through ParseModifiedDeclaration.
    /// </summary>
    private Statement ParseClassMember()
    {
        if (IsDeprecationAnnotationStart())
        {
            var deprecation = ParseDeprecationAnnotation();
            return ParseDeclarationAfterDeprecation(deprecation, DeprecationDeclarationContext.Class);
        }
        if (Check(TokenType.Public) || Check(TokenType.Protected) || Check(TokenType.Private)
            || Check(TokenType.Shared) || Check(TokenType.Readonly) || Check(TokenType.Abstract)
            || Check(TokenType.Override) || Check(TokenType.Async))
            return ParseModifiedDeclaration();
        if (Check(TokenType.Sub))
            return ParseSubDeclaration(AccessModifier.Public, false);
        if (Check(TokenType.Function))
            return ParseFunctionDeclaration(AccessModifier.Public, false);
        if (Check(TokenType.Constructor))
            return ParseConstructorDeclaration(AccessModifier.Public);
        if (Check(TokenType.Destructor))
            return ParseDestructorDeclaration(AccessModifier.Public);
        if (Check(TokenType.Property))
            return ParsePropertyDeclaration(AccessModifier.Public, false, false);
        if (Check(TokenType.Var))
            throw Error(Peek(), ClassVarDeclarationError);
        if (Check(TokenType.Const))
            return ParseConstDeclaration();
        if (Check(TokenType.Event))
            return ParseEventDeclaration(false);
        if (Check(TokenType.Enum))
            return ParseEnumDeclaration(AccessModifier.Public);

        throw Error(Peek(), "Expected class member declaration.");
    }

    /// <summary>
    /// Handles both the single-line form 'If cond Then statement' and the block form with ElseIf,
    /// Else and 'End If'. The form is decided after parsing at most one statement after Then.
    /// </summary>
    private IfStatement ParseIfStatement()
    {
        var ifToken = Consume(TokenType.If, "Expected 'If'.");
        Expression condition;
        // A bad condition or a missing Then returns an If with empty branches instead of throwing,
        // so the enclosing body is not abandoned.
        try
        {
            condition = ParseExpression();
        }
        catch (ParseException)
        {
            var placeholderCondition = SetSpan(new BooleanExpression(false, ifToken.Location), ifToken, ifToken);
            return new IfStatement(placeholderCondition, new List<Statement>(), new List<(Expression Condition, List<Statement> Body)>(), null, ifToken.Location);
        }

        Token thenToken;
        try
        {
            thenToken = Consume(TokenType.Then, "Expected 'Then' after condition.");
        }
        catch (ParseException)
        {
            return new IfStatement(condition, new List<Statement>(), new List<(Expression Condition, List<Statement> Body)>(), null, ifToken.Location);
        }
        // Captured right after Then, so the then-branch region starts there, before any newline.
        var thenBranchStartIndex = _current;

        var thenBranch = new List<Statement>();
        var elseIfBranches = new List<(Expression Condition, List<Statement> Body)>();
        List<Statement>? elseBranch = null;

        SkipNewlines();

        // Parses a first statement only if one starts before a branch keyword, End If or an
        // enclosing terminator.
        if (!Check(TokenType.ElseIf) && !Check(TokenType.Else) && !CheckEndIf() && !CheckEnclosingBlockTerminator() && !IsAtEnd())
        {
            CollectStatements(ParseDeclarationOrStatement, thenBranch);
        }

        SkipNewlines();
        // The body is multi-line when the first statement sits on a later line than Then, or when
        // there is no statement and the next token is a branch keyword or closer. 'If a Then x =
        // 1' on one line stays single-line and needs no End If.
        var hasMultilineBody = thenBranch.Count > 0 && thenBranch[0].Location.Line > thenToken.Location.Line
            || thenBranch.Count == 0 && (Check(TokenType.ElseIf) || Check(TokenType.Else) || CheckEndIf() || CheckEnclosingBlockTerminator());

        if (hasMultilineBody)
        {
            // Reads further then-branch statements until a branch keyword, End If, a token that
            // closes an enclosing block, or Eof.
            while (!Check(TokenType.ElseIf) && !Check(TokenType.Else) && !CheckEndIf() && !CheckEnclosingBlockTerminator() && !IsAtEnd())
            {
                CollectStatements(ParseDeclarationOrStatement, thenBranch);
                SkipNewlines();
            }

            RecordBlockRegion(thenBranch, thenBranchStartIndex);

            // Each ElseIf needs its own Then, and its body runs to the next ElseIf, Else or
            // closer.
            while (Match(TokenType.ElseIf))
            {
                var elseIfCondition = ParseExpression();
                Consume(TokenType.Then, "Expected 'Then' after ElseIf condition.");
                var elseIfStartIndex = _current;
                SkipNewlines();
                var elseIfBody = new List<Statement>();
                while (!Check(TokenType.ElseIf) && !Check(TokenType.Else) && !CheckEndIf() && !CheckEnclosingBlockTerminator() && !IsAtEnd())
                {
                    CollectStatements(ParseDeclarationOrStatement, elseIfBody);
                    SkipNewlines();
                }
                RecordBlockRegion(elseIfBody, elseIfStartIndex);
                elseIfBranches.Add((elseIfCondition, elseIfBody));
            }

            if (Match(TokenType.Else))
            {
                var elseStartIndex = _current;
                SkipNewlines();
                elseBranch = new List<Statement>();
                while (!CheckEndIf() && !CheckEnclosingBlockTerminator() && !IsAtEnd())
                {
                    CollectStatements(ParseDeclarationOrStatement, elseBranch);
                    SkipNewlines();
                }
                RecordBlockRegion(elseBranch, elseStartIndex);
            }

            // If an enclosing block's terminator comes before End If, the missing End If is
            // reported without throwing and without consuming that token, so the enclosing block
            // can still close on it. Because an End-block registers End itself, 'End Sub' after an
            // unclosed If inside a Sub takes this path.
            if (!CheckEndIf() && CheckEnclosingBlockTerminator())
            {
                ReportError(Peek(), "Expected 'End If'.");
                return new IfStatement(condition, thenBranch, elseIfBranches, elseBranch, ifToken.Location);
            }

            Consume(TokenType.End, "Expected 'End If'.");
            Consume(TokenType.If, "Expected 'If' after 'End'.");
            ConsumeNewline();
        }
        else
        {
            // A single-line If has no ElseIf or Else and does not consume End If.
            RecordBlockRegion(thenBranch, thenBranchStartIndex);
        }
        return new IfStatement(condition, thenBranch, elseIfBranches, elseBranch, ifToken.Location);
    }

    private bool CheckEndIf()
    {
        return Check(TokenType.End)
            && _current + 1 < _tokens.Count
            && _tokens[_current + 1].Type == TokenType.If;
    }

    /// <summary>
    /// While bodies end at Wend, which stays on the terminator stack while the body is parsed so
    /// nested If statements can stop at it.
    /// </summary>
    private WhileStatement ParseWhileStatement()
    {
        var whileToken = Consume(TokenType.While, "Expected 'While'.");
        var condition = ParseExpression();
        ConsumeNewline();

        var body = ParseBlock(TokenType.Wend);
        Consume(TokenType.Wend, "Expected 'Wend'.");
        ConsumeNewline();

        return new WhileStatement(condition, body, whileToken.Location);
    }

    /// <summary>
    /// Supports five forms: 'Do While c ... Loop', 'Do Until c ... Loop', and a bare 'Do ... Loop'
    /// optionally followed by 'While c' or 'Until c'. A condition after Do rules out one after
    /// Loop, because those branches consume Loop and then require end of line.
    /// </summary>
    private DoLoopStatement ParseDoLoopStatement()
    {
        var doToken = Consume(TokenType.Do, "Expected 'Do'.");

        if (Match(TokenType.While))
        {
            var condition = ParseExpression();
            ConsumeNewline();

            var body = ParseBlock(TokenType.Loop);
            Consume(TokenType.Loop, "Expected 'Loop'.");
            ConsumeNewline();

            return new DoLoopStatement(DoLoopKind.DoWhile, condition, body, doToken.Location);
        }

        if (Match(TokenType.Until))
        {
            var condition = ParseExpression();
            ConsumeNewline();

            var body = ParseBlock(TokenType.Loop);
            Consume(TokenType.Loop, "Expected 'Loop'.");
            ConsumeNewline();

            return new DoLoopStatement(DoLoopKind.DoUntil, condition, body, doToken.Location);
        }

        // In the bare Do form, the condition after Loop, if any, decides between LoopWhile,
        // LoopUntil and Infinite.
        ConsumeNewline();
        var bodyStatements = ParseBlock(TokenType.Loop);
        Consume(TokenType.Loop, "Expected 'Loop'.");

        if (Match(TokenType.While))
        {
            var condition = ParseExpression();
            ConsumeNewline();
            return new DoLoopStatement(DoLoopKind.LoopWhile, condition, bodyStatements, doToken.Location);
        }

        if (Match(TokenType.Until))
        {
            var condition = ParseExpression();
            ConsumeNewline();
            return new DoLoopStatement(DoLoopKind.LoopUntil, condition, bodyStatements, doToken.Location);
        }

        ConsumeNewline();

        return new DoLoopStatement(DoLoopKind.Infinite, null, bodyStatements, doToken.Location);
    }

    /// <summary>
    /// Parses 'For Each item As Type In collection ... Next' or 'For i As Type = start To|DownTo
    /// end [Step s] ... Next'. Both forms require the loop variable's type and accept an optional
    /// variable name after Next, which must match.
    /// </summary>
    private Statement ParseForStatement()
    {
        var forToken = Consume(TokenType.For, "Expected 'For'.");

        if (Match(TokenType.Each))
        {
            var itemName = Consume(TokenType.Identifier, "Expected variable name after 'For Each'.");
            Consume(TokenType.As, "For Each variable requires a type annotation. Use 'For Each item As Type In collection'.");
            var typeName = ConsumeTypeName("Expected type name after 'As'.");
            Consume(TokenType.In, "Expected 'In' after type name.");
            var collection = ParseExpression();
            ConsumeNewline();

            var body = ParseBlock(TokenType.Next);
            Consume(TokenType.Next, "Expected 'Next'.");
            ValidateNextVariable(itemName);
            ConsumeNewline();

            return new ForEachStatement(itemName, typeName, collection, body, forToken.Location);
        }

        var loopVar = Consume(TokenType.Identifier, "Expected variable name after 'For'.");
        Consume(TokenType.As, "For loop variable requires a type annotation. Use 'For i As Integer = start To end'.");
        var loopVarType = ConsumeTypeName("Expected type name after 'As'.");
        Consume(TokenType.Equal, "Expected '=' after type name.");
        var start = ParseExpression();

        // DownTo marks a descending loop. The Step expression is kept separately and is null when
        // absent.
        bool isDescending;
        if (Match(TokenType.To)) isDescending = false;
        else if (Match(TokenType.DownTo)) isDescending = true;
        else throw Error(Peek(), "Expected 'To' or 'DownTo'.");

        var end = ParseExpression();

        Expression? step = null;
        if (Match(TokenType.Step))
            step = ParseExpression();

        ConsumeNewline();

        var forBody = ParseBlock(TokenType.Next);
        Consume(TokenType.Next, "Expected 'Next'.");
        ValidateNextVariable(loopVar);
        ConsumeNewline();

        return new ForStatement(loopVar, loopVarType, start, end, step, isDescending, forBody, forToken.Location);
    }

    /// <summary>
    /// A Next with no identifier passes. A name after Next must equal the loop variable with case
    /// ignored, so 'For i ... Next I' is accepted and 'Next j' is an error.
    /// </summary>
    private void ValidateNextVariable(Token loopVariable)
    {
        if (!Check(TokenType.Identifier))
            return;

        var nextVariable = Advance();
        if (!string.Equals(nextVariable.Lexeme, loopVariable.Lexeme, StringComparison.OrdinalIgnoreCase))
            throw Error(nextVariable, $"'Next' variable '{nextVariable.Lexeme}' does not match loop variable '{loopVariable.Lexeme}'.");
    }

    private BreakStatement ParseBreakStatement()
    {
        var breakToken = Consume(TokenType.Break, "Expected 'Break'.");
        ConsumeNewline();
        return new BreakStatement(breakToken, breakToken.Location);
    }

    private PragmaStatement ParsePragmaStatement()
    {
        var pragmaToken = Consume(TokenType.Pragma, "Expected 'Pragma'.");
        var type = Consume(TokenType.Identifier, "Expected pragma type (e.g. 'Todo', 'Hack', 'Unused').");

        string messageText;
        IReadOnlyList<Token> unusedVariableTargets = Array.Empty<Token>();

        if (string.Equals(type.Lexeme, "Unused", StringComparison.OrdinalIgnoreCase))
        {
            var targets = new List<Token> { Consume(TokenType.Identifier, "Expected variable name after 'Pragma Unused'.") };
            while (Match(TokenType.Comma))
            {
                targets.Add(Consume(TokenType.Identifier, "Expected variable name after ',' in 'Pragma Unused'."));
            }

            unusedVariableTargets = targets;
            messageText = string.Join(", ", targets.Select(target => target.Lexeme));
        }
        else
        {
            messageText = (string)Consume(TokenType.StringLiteral, "Expected string message after pragma type.").Literal!;
        }

        ConsumeNewline();

        var pragmaStatement = new PragmaStatement(pragmaToken, type.Lexeme, messageText, pragmaToken.Location, unusedVariableTargets);
        Pragmas.Add(pragmaStatement);
        return pragmaStatement;
    }

    /// <summary>
    /// The value is optional, so a Return followed by end of line or Eof has a null value.
    /// </summary>
    private ReturnStatement ParseReturnStatement()
    {
        var returnToken = Consume(TokenType.Return, "Expected 'Return'.");

        Expression? value = null;
        if (!Check(TokenType.Newline) && !IsAtEnd())
        {
            value = ParseExpression();
        }

        ConsumeNewline();
        return new ReturnStatement(returnToken, value, returnToken.Location);
    }

    /// <summary>
    /// An optional For, While or Do after Exit names the kind of loop to leave. Without it, kind is
    /// null.
    /// </summary>
    private ExitStatement ParseExitStatement()
    {
        var exitToken = Consume(TokenType.Exit, "Expected 'Exit'.");

        Token? kind = null;
        if (Match(TokenType.For) || Match(TokenType.While) || Match(TokenType.Do))
        {
            kind = Previous();
        }

        ConsumeNewline();
        return new ExitStatement(exitToken, kind, exitToken.Location);
    }

    /// <summary>
    /// Takes the same optional loop kind as Exit.
    /// </summary>
    private ContinueStatement ParseContinueStatement()
    {
        var continueToken = Consume(TokenType.Continue, "Expected 'Continue'.");

        Token? kind = null;
        if (Match(TokenType.For) || Match(TokenType.While) || Match(TokenType.Do))
        {
            kind = Previous();
        }

        ConsumeNewline();
        return new ContinueStatement(continueToken, kind, continueToken.Location);
    }

    /// <summary>
    /// Parses 'Select Case expr', any number of 'Case values' clauses, an optional Else clause and
    /// 'End Select'. Each Case body runs to the next Case, Else or End Select.
    /// </summary>
    private SelectCaseStatement ParseSelectCaseStatement()
    {
        var selectToken = Consume(TokenType.Select, "Expected 'Select'.");
        Consume(TokenType.Case, "Expected 'Case' after 'Select'.");

        var expression = ParseExpression();
        ConsumeNewline();

        var cases = new List<(List<Expression>, List<Statement>, SourceLocation)>();
        List<Statement>? elseBranch = null;
        SourceLocation? elseLocation = null;

        SkipNewlines();
        // The default clause is a bare Else that comes after all Case clauses.
        while (Check(TokenType.Case) && !IsAtEnd())
        {
            var caseToken = Consume(TokenType.Case, "Expected 'Case'.");
            var values = new List<Expression>();

            // A clause may list several comma-separated values, and each may be a plain value, a
            // range or an Is/IsA test.
            values.Add(ParseCaseValue());

            while (Match(TokenType.Comma))
            {
                values.Add(ParseCaseValue());
            }

            ConsumeNewline();
            SkipNewlines();

            var caseBodyStartIndex = _current;
            var body = new List<Statement>();
            while (!Check(TokenType.Case) && !Check(TokenType.Else) && !CheckEndSelect() && !IsAtEnd())
            {
                CollectStatements(ParseDeclarationOrStatement, body);
                SkipNewlines();
            }

            RecordBlockRegion(body, caseBodyStartIndex);
            cases.Add((values, body, caseToken.Location));
        }

        if (Match(TokenType.Else))
        {
            elseLocation = Previous().Location;
            var elseBodyStartIndex = _current;
            SkipNewlines();
            elseBranch = new List<Statement>();
            while (!CheckEndSelect() && !IsAtEnd())
            {
                CollectStatements(ParseDeclarationOrStatement, elseBranch);
                SkipNewlines();
            }

            RecordBlockRegion(elseBranch, elseBodyStartIndex);
        }

        Consume(TokenType.End, "Expected 'End Select'.");
        Consume(TokenType.Select, "Expected 'Select' after 'End'.");
        ConsumeNewline();

        return new SelectCaseStatement(expression, cases, elseBranch, elseLocation, selectToken.Location);
    }

    private bool CheckEndSelect()
    {
        return Check(TokenType.End)
            && _current + 1 < _tokens.Count
            && _tokens[_current + 1].Type == TokenType.Select;
    }

    /// <summary>
    /// Reads one Case value: 'IsA Type' for a type test, 'Is &lt;op&gt; expr' for a comparison, 'a
    /// To b' for a range, or a plain expression. For 'Case Is &gt;= 10' the CaseIsExpression holds
    /// the '&gt;=' token and the value 10.
    /// </summary>
    private Expression ParseCaseValue()
    {
        // For IsA, the type name is wrapped as a VariableExpression and the IsA token itself is
        // stored as the operator.
        if (Match(TokenType.IsA))
        {
            var isaToken = Previous();
            var typeName = ConsumeTypeName("Expected type name after 'IsA'.");
            var typeExpr = SetSpan(new VariableExpression(typeName, typeName.Location), typeName, typeName);
            return SetSpan(new CaseIsExpression(isaToken, typeExpr, isaToken.Location), isaToken.Span, typeExpr.Span);
        }

        if (Match(TokenType.Is))
        {
            var isToken = Previous();
            if (!Check(TokenType.Less) && !Check(TokenType.Greater) &&
                !Check(TokenType.LessEqual) && !Check(TokenType.GreaterEqual) &&
                !Check(TokenType.Equal) && !Check(TokenType.NotEqual))
            {
                throw Error(Peek(), "Expected comparison operator after 'Is'.");
            }

            var op = Advance();
            var value = ParseExpression();
            return SetSpan(new CaseIsExpression(op, value, isToken.Location), isToken.Span, value.Span);
        }

        var first = ParseExpression();

        if (Match(TokenType.To))
        {
            var toToken = Previous();
            var second = ParseExpression();
            return SetSpan(new CaseRangeExpression(first, toToken, second, first.Location), first, second);
        }

        return first;
    }

    /// <summary>
    /// The Try body runs until Catch, Finally or End Try. Each Catch needs 'name As Type', and an
    /// optional Finally follows. A block region is recorded for every non-empty body.
    /// </summary>
    private TryCatchStatement ParseTryCatchStatement()
    {
        var tryToken = Consume(TokenType.Try, "Expected 'Try'.");
        ConsumeNewline();

        var tryBody = new List<Statement>();
        SkipNewlines();
        var tryBodyStartIndex = _current;

        while (!Check(TokenType.Catch) && !Check(TokenType.Finally) && !CheckEndTry() && !IsAtEnd())
        {
            CollectStatements(ParseDeclarationOrStatement, tryBody);
            SkipNewlines();
        }

        RecordBlockRegion(tryBody, tryBodyStartIndex);
        var catches = new List<(Token VariableName, Token ExceptionClassName, List<Statement> Body)>();

        while (Match(TokenType.Catch))
        {
            var catchVar = Consume(TokenType.Identifier, "Expected variable name after 'Catch'.");
            Consume(TokenType.As, "Expected 'As' after catch variable name.");
            var exceptionClass = ConsumeTypeName("Expected type name after 'As'.");
            ConsumeNewline();

            var catchBody = new List<Statement>();
            SkipNewlines();
            var catchBodyStartIndex = _current;
            while (!Check(TokenType.Catch) && !Check(TokenType.Finally) && !CheckEndTry() && !IsAtEnd())
            {
                CollectStatements(ParseDeclarationOrStatement, catchBody);
                SkipNewlines();
            }
            RecordBlockRegion(catchBody, catchBodyStartIndex);

            catches.Add((catchVar, exceptionClass, catchBody));
        }

        List<Statement>? finallyBody = null;
        if (Match(TokenType.Finally))
        {
            ConsumeNewline();
            finallyBody = new List<Statement>();
            SkipNewlines();
            var finallyBodyStartIndex = _current;

            while (!CheckEndTry() && !IsAtEnd())
            {
                CollectStatements(ParseDeclarationOrStatement, finallyBody);
                SkipNewlines();
            }

            RecordBlockRegion(finallyBody, finallyBodyStartIndex);
        }

        // The rule is checked before End Try is consumed, so the error points at the closing End.
        if (catches.Count == 0 && finallyBody == null)
        {
            throw Error(Peek(), "Try must have at least one Catch clause or a Finally block.");
        }

        Consume(TokenType.End, "Expected 'End Try'.");
        Consume(TokenType.Try, "Expected 'Try' after 'End'.");
        ConsumeNewline();

        return new TryCatchStatement(tryBody, catches, finallyBody, tryToken.Location);
    }

    private bool CheckEndTry()
    {
        return Check(TokenType.End)
            && _current + 1 < _tokens.Count
            && _tokens[_current + 1].Type == TokenType.Try;
    }

    /// <summary>
    /// Parses 'Lock expr', a body, and 'End Lock'.
    /// </summary>
    private LockStatement ParseLockStatement()
    {
        var lockToken = Consume(TokenType.Lock, "Expected 'Lock'.");
        var targetExpression = ParseExpression();
        ConsumeNewline();
        var body = ParseEndBlock(TokenType.Lock);
        Consume(TokenType.End, "Expected 'End Lock'.");
        Consume(TokenType.Lock, "Expected 'Lock' after 'End'.");
        ConsumeNewline();

        return new LockStatement(targetExpression, body, lockToken.Location);
    }

    private bool CheckEndLock()
    {
        return Check(TokenType.End)
            && _current + 1 < _tokens.Count
            && _tokens[_current + 1].Type == TokenType.Lock;
    }

    /// <summary>
    /// Throw always requires an expression.
    /// </summary>
    private ThrowStatement ParseThrowStatement()
    {
        var throwToken = Consume(TokenType.Throw, "Expected 'Throw'.");
        var value = ParseExpression();
        ConsumeNewline();
        return new ThrowStatement(value, throwToken.Location);
    }

    // Body closed by any of the given terminator tokens (Wend, Loop, Next).
    private List<Statement> ParseBlock(params TokenType[] terminators)
        => ParseBlockCore(terminators, null);

    // Body closed by 'End <endKeyword>'; an 'End' followed by any other keyword
    // is parsed as a statement of the body.
    private List<Statement> ParseEndBlock(TokenType endKeyword)
        => ParseBlockCore([TokenType.End], endKeyword);

    /// <summary>
    /// Shared loop behind ParseBlock and ParseEndBlock. It pushes the terminator set so nested If
    /// statements can see it, parses statements until a terminator is current, records the block's
    /// region, and returns without consuming the terminator. The caller consumes the closer itself.
    /// </summary>
    private List<Statement> ParseBlockCore(TokenType[] terminators, TokenType? endKeyword)
    {
        var statements = new List<Statement>();
        // Pushed before parsing and popped in finally, so the stack stays matched to the nesting
        // even when an exception unwinds through.
        _blockTerminators.Push(terminators);

        try
        {
            // Taken before blank lines are skipped, so the region starts where the body starts.
            var startIndex = Math.Min(_current, _tokens.Count - 1);
            SkipNewlines();

            while (!IsAtEnd())
            {
                foreach (var terminator in terminators)
                {
                    if (Check(terminator))
                    {
                        // With End and an endKeyword, only 'End <endKeyword>' stops the block. In
                        // a Sub body, 'End If' goes on into ParseStatement, while 'End Sub' ends
                        // the loop.
                        var isTerminator = terminator != TokenType.End
                            || !endKeyword.HasValue
                            || PeekNext().Type == endKeyword.Value;
                        if (isTerminator)
                        {
                            RecordBlockRegion(statements, startIndex);
                            return statements;
                        }
                    }
                }

                // Statements go through ParseDeclarationOrStatement, so nested declarations such
                // as a Sub inside a Function body parse here, and errors are recovered without
                // leaving the block.
                CollectStatements(ParseDeclarationOrStatement, statements);
                SkipNewlines();
            }

            // Eof also ends the body, and the caller's Consume then reports the missing closer.
            RecordBlockRegion(statements, startIndex);
            return statements;
        }
        finally
        {
            _blockTerminators.Pop();
        }
    }

    /// <summary>
    /// Stores a span from the start token to the current token, which is the body's terminator or
    /// whatever follows the body. Empty bodies are not recorded. If either token has a negative
    /// source offset, both offsets are stored as -1.
    /// </summary>
    private void RecordBlockRegion(List<Statement> statements, int startIndex)
    {
        if (statements.Count == 0) return;
        var lastIndex = Math.Min(_current, _tokens.Count - 1);
        var startSpan = _tokens[startIndex].Span;
        var endSpan = _tokens[lastIndex].Span;
        var hasOffsets = startSpan.StartOffset >= 0 && endSpan.StartOffset >= 0;
        BlockRegions[statements] = new SourceSpan(
            startSpan.Start,
            endSpan.Start,
            hasOffsets ? startSpan.StartOffset : -1,
            hasOffsets ? endSpan.StartOffset : -1);
    }

    /// <summary>
    /// True if the current token appears in the terminator set of any open block, checked innermost
    /// first. Because End-blocks register End itself, any End token matches while one is open.
    /// </summary>
    private bool CheckEnclosingBlockTerminator()
    {
        foreach (var terminators in _blockTerminators)
        {
            foreach (var terminator in terminators)
            {
                if (Check(terminator))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Wraps an assignment or plain expression and requires the line to end after it.
    /// </summary>
    private Statement ParseExpressionStatement()
    {
        var expr = ParseAssignmentOrExpression();
        ConsumeNewline();
        return new ExpressionStatement(expr, expr.Location);
    }

    /// <summary>
    /// Parses a call chain speculatively as a possible assignment target. If '=' follows a
    /// variable, member, index or member call, the right side is parsed and an assignment node is
    /// built. A compound operator builds a CompoundAssignmentExpression. Otherwise, or if the
    /// speculative parse throws, the cursor is rewound and everything is reparsed with
    /// ParseExpression, where '=' is a comparison. For 'x =' at the end of a line the right side
    /// fails, the speculative error is discarded, and the reparse reports "Expected expression
    /// after '='."
    /// </summary>
    private Expression ParseAssignmentOrExpression()
    {
        var saved = _current;
        // Remembered so that errors from the speculative attempt can be dropped before the reparse
        // reports them again.
        var savedErrorCount = _errors.Count;

        try
        {
            var expr = ParseCall();

            // Only targets that IsAssignmentTarget accepts turn '=' into assignment. '(a) = b' is
            // a grouping, not a target, so after the rewind it parses as an equality comparison.
            if (Check(TokenType.Equal) && IsAssignmentTarget(expr))
            {
                Advance(); // consume the '='
                var value = ParseExpression();

                // Variable = value → AssignmentExpression
                if (expr is VariableExpression ve)
                    return SetSpan(new AssignmentExpression(ve.Name, value, expr.Location), expr, value);

                // obj.Property = value → SetExpression
                if (expr is GetExpression ge)
                    return SetSpan(new SetExpression(ge.Object, ge.Name, value, expr.Location), expr, value);

                // arr[index] = value → IndexSetExpression
                if (expr is IndexExpression ie)
                    return SetSpan(new IndexSetExpression(ie.Object, ie.Indices, value, ie.Bracket, expr.Location), expr, value);

                // obj.Method(args) = value → obj.Method(args, value), marked as an Assigns call
                if (expr is CallExpression ca && ca.Callee is GetExpression)
                {
                    // The assigned value becomes the last argument, so 'obj.Item(2) = v' becomes
                    // the call obj.Item(2, v) with IsAssignsCall set.
                    var newArgs = new List<Expression>(ca.Arguments) { value };
                    return SetSpan(new CallExpression(ca.Callee, ca.Paren, newArgs, expr.Location, ca.TypeArguments)
                    {
                        IsAssignsCall = true,
                    }, expr, value);
                }
            }

            // Compound assignment: x += expr, x -= expr, etc.
            if (Match(TokenType.PlusEqual, TokenType.MinusEqual, TokenType.StarEqual,
                      TokenType.SlashEqual, TokenType.BackslashEqual))
            {
                var op = Previous();
                var rightOperand = ParseExpression();

                if (IsCompoundAssignmentTarget(expr))
                    return SetSpan(new CompoundAssignmentExpression(expr, op, rightOperand, expr.Location), expr, rightOperand);

                throw Error(op, "Invalid compound assignment target.");
            }

            // Not an assignment — rewind
            _current = saved;
        }
        catch (ParseException)
        {
            // Failed parse — rewind and fall through
            _current = saved;
            // Discard any error added during the failed speculative parse so we
            // don't report spurious errors for expressions that are handled elsewhere.
            while (_errors.Count > savedErrorCount)
                _errors.RemoveAt(_errors.Count - 1);
        }

        // Reached after a rewind, so parsing restarts from the statement's first token.
        return ParseExpression();
    }

    /// <summary>
    /// A bare call such as 'f(x)' is not a target. Only a call whose callee is a member access
    /// qualifies.
    /// </summary>
    private static bool IsAssignmentTarget(Expression expr)
    {
        return expr is VariableExpression
            or GetExpression
            or IndexExpression
            || expr is CallExpression { Callee: GetExpression };
    }

    private static bool IsCompoundAssignmentTarget(Expression expr)
    {
        return IsAssignmentTarget(expr);
    }

    /// <summary>
    /// Precedence from loosest to tightest is Or, Xor, And, equality and IsA, comparison, plus and
    /// minus, the multiplicative operators with Mod, caret, unary, then postfix calls, member
    /// access and indexing. Every binary level except caret is left-associative.
    /// </summary>
    private Expression ParseExpression() => ParseOr();

    private Expression ParseOr()
    {
        var expr = ParseXor();
        while (Match(TokenType.Or))
        {
            var op = Previous();
            var right = ParseRightOperand(op, ParseXor);
            expr = SetSpan(new LogicalExpression(expr, op, right, expr.Location), expr, right);
        }

        return expr;
    }

    private Expression ParseXor()
    {
        var expr = ParseAnd();
        while (Match(TokenType.Xor))
        {
            var op = Previous();
            var right = ParseRightOperand(op, ParseAnd);
            expr = SetSpan(new LogicalExpression(expr, op, right, expr.Location), expr, right);
        }

        return expr;
    }

    private Expression ParseAnd()
    {
        var expr = ParseEquality();
        while (Match(TokenType.And))
        {
            var op = Previous();
            var right = ParseRightOperand(op, ParseEquality);
            expr = SetSpan(new LogicalExpression(expr, op, right, expr.Location), expr, right);
        }

        return expr;
    }

    /// <summary>
    /// Equality sits below comparison, so 'a &lt; b = c' parses as '(a &lt; b) = c'.
    /// </summary>
    private Expression ParseEquality()
    {
        var expr = ParseComparison();

        // Is has meaning only inside a Case value, so here it gets an explanatory error.
        if (Check(TokenType.Is))
            throw Error(Peek(), "The 'Is' keyword is only valid in Select Case comparisons; use 'IsA' to check an object's type.");

        while (Match(TokenType.Equal, TokenType.NotEqual, TokenType.IsA))
        {
            var op = Previous();
            // IsA takes a type name rather than an expression, so 'x IsA Foo(Of T)' reads the
            // whole generic type.
            if (op.Type == TokenType.IsA)
            {
                var typeName = ConsumeTypeName("Expected type name after 'IsA'.");
                var typeExpr = SetSpan(new VariableExpression(typeName, typeName.Location), typeName, typeName);
                expr = SetSpan(new BinaryExpression(expr, op, typeExpr, expr.Location), expr, typeExpr);
            }
            else
            {
                var right = ParseRightOperand(op, ParseComparison);
                expr = SetSpan(new BinaryExpression(expr, op, right, expr.Location), expr, right);
            }
        }

        return expr;
    }

    private Expression ParseComparison()
    {
        var expr = ParseAddition();

        while (Match(TokenType.Less, TokenType.Greater, TokenType.LessEqual, TokenType.GreaterEqual))
        {
            var op = Previous();
            var right = ParseRightOperand(op, ParseAddition);
            expr = SetSpan(new BinaryExpression(expr, op, right, expr.Location), expr, right);
        }

        return expr;
    }

    private Expression ParseAddition()
    {
        var expr = ParseMultiplication();

        while (Match(TokenType.Plus, TokenType.Minus))
        {
            var op = Previous();
            var right = ParseRightOperand(op, ParseMultiplication);
            expr = SetSpan(new BinaryExpression(expr, op, right, expr.Location), expr, right);
        }

        return expr;
    }

    private Expression ParseMultiplication()
    {
        var expr = ParseExponentiation();

        while (Match(TokenType.Star, TokenType.Slash, TokenType.Backslash, TokenType.Mod))
        {
            var op = Previous();
            var right = ParseRightOperand(op, ParseExponentiation);
            expr = SetSpan(new BinaryExpression(expr, op, right, expr.Location), expr, right);
        }

        return expr;
    }

    /// <summary>
    /// Right-associative through recursion on the right operand, so '2 ^ 3 ^ 2' is 2 ^ (3 ^ 2). The
    /// left operand comes from ParseUnary, so '-2 ^ 2' is (-2) ^ 2.
    /// </summary>
    private Expression ParseExponentiation()
    {
        var expr = ParseUnary();

        if (Match(TokenType.Caret))
        {
            var op = Previous();
            var right = ParseRightOperand(op, ParseExponentiation);
            expr = SetSpan(new BinaryExpression(expr, op, right, expr.Location), expr, right);
        }

        return expr;
    }

    /// <summary>
    /// Minus and Not nest by recursion and bind tighter than any binary operator, so 'Not a = b'
    /// parses as '(Not a) = b'.
    /// </summary>
    private Expression ParseUnary()
    {
        if (Match(TokenType.Minus, TokenType.Not))
        {
            var op = Previous();
            var right = ParseUnary();
            return SetSpan(new UnaryExpression(op, right, op.Location), op.Span, right.Span);
        }

        if (Match(TokenType.Await))
        {
            var awaitToken = Previous();
            var expression = ParseUnary();
            return SetSpan(new AwaitExpression(awaitToken, expression, awaitToken.Location), awaitToken.Span, expression.Span);
        }

        // AddressOf takes a whole call chain, so 'AddressOf obj.Handler' captures the member
        // access.
        if (Match(TokenType.AddressOf))
        {
            var addressOfToken = Previous();
            var functionName = ParseCall();
            return SetSpan(new AddressOfExpression(functionName, addressOfToken.Location), addressOfToken.Span, functionName.Span);
        }

        return ParseCall();
    }

    /// <summary>
    /// Applies postfix operations to a primary in a loop: '(Of ...)' type arguments followed by a
    /// call, '(...)' calls, '.name' member access and '[...]' indexing. 'a.b(1)[2]' builds a Get,
    /// then a Call, then an Index.
    /// </summary>
    private Expression ParseCall()
    {
        var expr = ParsePrimary();

        while (true)
        {
            if (IsGenericTypeParameterList())
            {
                var typeArgs = ParseGenericTypeArguments();
                // A known generic type name that has type arguments but no call gets a message
                // explaining that it is a type, as when 'Array(Of Integer)' is used alone as a
                // value.
                if (!Check(TokenType.LeftParen)
                    && expr is VariableExpression genericTypeName
                    && IsKnownGenericTypeName(genericTypeName.Name.Lexeme))
                {
                    throw Error(genericTypeName.Name, FormatTypeUsedAsValueMessage(genericTypeName.Name.Lexeme, typeArgs));
                }

                // Any other type argument list must be followed by a call's '('.
                Consume(TokenType.LeftParen, "Expected '(' after generic type arguments.");
                expr = FinishCall(expr, typeArgs);
                continue;
            }

            if (Match(TokenType.LeftParen))
            {
                expr = FinishCall(expr);
            }
            else if (Match(TokenType.Dot))
            {
                // Checked right after the dot, so '2.' gets the literal-specific message before
                // ConsumeMemberName would report a missing member name.
                if (TryGetTrailingDecimalPointLiteral(expr, out var literalText, out var suggestedLiteral))
                {
                    throw Error(
                        Previous(),
                        $"Invalid numeric literal '{literalText}'. Double literals must include digits after the decimal point; use '{suggestedLiteral}'.");
                }

                var name = ConsumeMemberName("Expected property name after '.'.");
                expr = SetSpan(new GetExpression(expr, name, expr.Location), expr.Span, name.Span);
            }
            else if (Match(TokenType.LeftBracket))
            {
                var indices = new List<Expression>();
                // Empty brackets are rejected, and several comma-separated indices are allowed, as
                // in 'grid[1, 2]'.
                if (Check(TokenType.RightBracket))
                    throw Error(Peek(), "Expected index expression before ']'.");
                do
                {
                    indices.Add(ParseExpression());
                }
                while (Match(TokenType.Comma));
                var rightBracket = Consume(TokenType.RightBracket, "Expected ']' after index.");
                expr = SetSpan(new IndexExpression(expr, indices, rightBracket, expr.Location), expr.Span, rightBracket.Span);
            }
            else
            {
                break;
            }
        }

        return expr;
    }

    /// <summary>
    /// Built-in generic names, compared with case ignored, that get the type-used-as-value message.
    /// </summary>
    private static bool IsKnownGenericTypeName(string name) =>
        string.Equals(name, "Array", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "Dictionary", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "HashSet", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "KeyValuePair", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the display name from the arguments, so Dictionary with String and Integer gives
    /// 'Dictionary(Of String, Integer)'. Dictionary also gets a hint about '{}'.
    /// </summary>
    private static string FormatTypeUsedAsValueMessage(string typeName, IReadOnlyList<Token> typeArgs)
    {
        var displayName = $"{typeName}(Of {string.Join(", ", typeArgs.Select(arg => arg.Lexeme))})";
        if (string.Equals(typeName, "Dictionary", StringComparison.OrdinalIgnoreCase))
        {
            return displayName + " is a type, not a value. Use '{}' to create an empty Dictionary in a typed context, or 'New " + displayName + "' to construct one.";
        }

        return displayName + " is a type, not a value. Use it after 'As' in a declaration or after 'New' in a constructor expression.";
    }

    /// <summary>
    /// Called after '(' has been consumed. It parses comma-separated arguments up to ')' and spans
    /// the call from the callee to that ')'.
    /// </summary>
    private Expression FinishCall(
        Expression callee,
        List<Token>? typeArguments = null)
    {
        var arguments = new List<Expression>();

        if (!Check(TokenType.RightParen))
        {
            do
            {
                arguments.Add(ParseExpression());
            } while (Match(TokenType.Comma));
        }

        var paren = Consume(TokenType.RightParen, "Expected ')' after arguments.");
        return SetSpan(new CallExpression(callee, paren, arguments, callee.Location, typeArguments), callee.Span, paren.Span);
    }

    /// <summary>
    /// Arguments after New are optional, so 'New Foo' has an empty list, the same as 'New Foo()'.
    /// </summary>
    private List<Expression> ParseNewArguments()
    {
        var arguments = new List<Expression>();
        if (Match(TokenType.LeftParen))
        {
            if (!Check(TokenType.RightParen))
            {
                do
                {
                    arguments.Add(ParseExpression());
                }
                while (Match(TokenType.Comma));
            }
            Consume(TokenType.RightParen, "Expected ')' after arguments.");
        }
        return arguments;
    }

    /// <summary>
    /// Parses one atomic expression. When the current token begins nothing known, the "Unexpected
    /// token" error at the end is raised, and that is the message ParseRightOperand and the
    /// initializer paths reword.
    /// </summary>
    private Expression ParsePrimary()
    {
        var current = Peek();

        // If in primary position is the conditional-expression form 'If(cond, a, b)'.
        if (Match(TokenType.If))
            return ParseConditionalExpression(Previous());

        // A leading dot with no receiver builds a shorthand member reference such as '.Red'.
        if (Match(TokenType.Dot))
        {
            var dotToken = Previous();
            var memberName = ConsumeMemberName("Expected member name after '.'.");
            return SetSpan(new DotShorthandExpression(memberName, memberName.Location), dotToken, memberName);
        }

        // Numeric literals keep their source lexeme alongside the value supplied with the token.
        if (Match(TokenType.IntegerLiteral))
        {
            var token = Previous();
            return SetSpan(new LiteralExpression(token.Literal!, token.Location, token.Lexeme), token, token);
        }

        if (Match(TokenType.DoubleLiteral))
        {
            var token = Previous();
            return SetSpan(new LiteralExpression(token.Literal!, token.Location, token.Lexeme), token, token);
        }

        if (Match(TokenType.DecimalLiteral))
        {
            var token = Previous();
            return SetSpan(new LiteralExpression(token.Literal!, token.Location, token.Lexeme), token, token);
        }

        if (Match(TokenType.StringLiteral))
        {
            var token = Previous();
            return SetSpan(new LiteralExpression(token.Literal!, token.Location), token, token);
        }

        if (Match(TokenType.True))
        {
            var token = Previous();
            return SetSpan(new BooleanExpression(true, token.Location), token, token);
        }

        if (Match(TokenType.False))
        {
            var token = Previous();
            return SetSpan(new BooleanExpression(false, token.Location), token, token);
        }

        if (Match(TokenType.Nothing))
        {
            var token = Previous();
            return SetSpan(new NothingExpression(token.Location), token, token);
        }

        if (Match(TokenType.Me))
        {
            var meToken = Previous();
            return SetSpan(new MeExpression(meToken, meToken.Location), meToken, meToken);
        }
        if (Match(TokenType.Self))
        {
            var selfToken = Previous();
            return SetSpan(new SelfExpression(selfToken, selfToken.Location), selfToken, selfToken);
        }

        // Super must be followed by '.' and a member name. Inside a constructor, 'Super.(' gets a
        // hint to call Super.Constructor instead.
        if (Match(TokenType.Super))
        {
            var superToken = Previous();
            Consume(TokenType.Dot, "Expected '.' after 'Super'.");
            if (_isInConstructorBody && Check(TokenType.LeftParen))
                throw Error(
                    Peek(),
                    "Expected method name after 'Super.'. To call the superclass constructor, use Super.Constructor(...).");
            var methodName = ConsumeMemberName("Expected method name after 'Super.'.");
            return SetSpan(new SuperExpression(superToken, methodName, superToken.Location), superToken, methodName);
        }

        // New accepts a dotted class name or a Decimal or DateTime keyword, then an optional '(Of
        // ...)' and optional arguments. Any other token fails the DateTime Consume with "Expected
        // class name after 'New'."
        if (Match(TokenType.New))
        {
            var newToken = Previous();
            Token className;
            string qualifiedName;
            if (Check(TokenType.Identifier))
            {
                className = Consume(TokenType.Identifier, "Expected class name after 'New'.");
                qualifiedName = className.Lexeme;
                while (Match(TokenType.Dot))
                {
                    var next = Consume(TokenType.Identifier, "Expected name after '.'.");
                    qualifiedName += "." + next.Lexeme;
                }
            }
            else
            {
                className = Check(TokenType.Decimal)
                    ? Consume(TokenType.Decimal, "Expected class name after 'New'.")
                    : Consume(TokenType.DateTime, "Expected class name after 'New'.");
                qualifiedName = className.Lexeme;
            }
            List<Token>? newTypeArguments = null;
            if (IsGenericTypeParameterList())
                newTypeArguments = ParseGenericTypeArguments();
            var args = ParseNewArguments();
            return SetSpan(new NewExpression(className, qualifiedName, args, newToken.Location, newTypeArguments), newToken, Previous());
        }

        // A string with no embedded expressions arrives as one token and becomes a plain literal.
        if (Match(TokenType.InterpolatedStringFull))
        {
            var token = Previous();
            return SetSpan(new LiteralExpression(token.Literal!, token.Location), token, token);
        }

        if (Check(TokenType.InterpolatedStringStart))
            return ParseInterpolatedString();

        // Function followed by '(' in expression position is an inline function. Lookahead is used
        // so the check consumes nothing.
        if (Check(TokenType.Function) && _current + 1 < _tokens.Count
            && _tokens[_current + 1].Type == TokenType.LeftParen)
        {
            return ParseInlineFunctionExpression();
        }

        if (Match(TokenType.LeftBracket))
            return ParseArrayLiteral();

        if (Match(TokenType.LeftBrace))
            return ParseDictionaryLiteral();

        // The grouping's location comes from the '(' token captured before matching.
        if (Match(TokenType.LeftParen))
        {
            var startToken = Previous();
            var expr = ParseExpression();
            var rightParen = Consume(TokenType.RightParen, "Expected ')' after expression.");
            return SetSpan(new GroupingExpression(expr, current.Location), startToken, rightParen);
        }

        // Built-in type keywords become VariableExpressions named by their lexeme, so ParseCall
        // can then apply '.member' or a call to them like any other name.
        if (Match(TokenType.Integer, TokenType.Double, TokenType.Decimal, TokenType.String, TokenType.Boolean, TokenType.DateTime))
        {
            var keywordToken = Previous();
            var identToken = new Token(TokenType.Identifier, keywordToken.Lexeme, null, keywordToken.Span);
            return SetSpan(new VariableExpression(identToken, keywordToken.Location), keywordToken, keywordToken);
        }

        if (Match(TokenType.Identifier))
        {
            var token = Previous();
            return SetSpan(new VariableExpression(token, token.Location), token, token);
        }

        throw Error(current, $"Unexpected token '{current.Lexeme}'.");
    }

    /// <summary>
    /// Requires exactly three comma-separated expressions inside the parentheses.
    /// </summary>
    private Expression ParseConditionalExpression(Token keyword)
    {
        Consume(TokenType.LeftParen, "Expected '(' after 'If' in conditional expression.");
        var condition = ParseExpression();
        Consume(TokenType.Comma, "Expected ',' after conditional expression condition.");
        var trueExpression = ParseExpression();
        Consume(TokenType.Comma, "Expected ',' after conditional expression true result.");
        var falseExpression = ParseExpression();
        var rightParen = Consume(TokenType.RightParen, "Expected ')' after conditional expression false result.");

        return SetSpan(new ConditionalExpression(condition, trueExpression, falseExpression, keyword.Location), keyword, rightParen);
    }

    /// <summary>
    /// Rebuilds an interpolated string from Start, an expression, any number of
    /// Middle-and-expression pairs, and End. Empty text pieces are left out, so the token sequence
    /// Start "a", x, Middle "b", y, End "" gives the parts ["a", x, "b", y].
    /// </summary>
    private Expression ParseInterpolatedString()
    {
        var parts = new List<Expression>();

        var startToken = Consume(TokenType.InterpolatedStringStart, "Expected interpolated string start.");
        if (startToken.Literal is string start && start.Length > 0)
            parts.Add(SetSpan(new LiteralExpression(start, startToken.Location), startToken, startToken));

        parts.Add(ParseExpression());

        while (Match(TokenType.InterpolatedStringMiddle))
        {
            var middle = Previous();
            if (middle.Literal is string middleLiteral && middleLiteral.Length > 0)
                parts.Add(SetSpan(new LiteralExpression(middleLiteral, middle.Location), middle, middle));
            parts.Add(ParseExpression());
        }

        var end = Consume(TokenType.InterpolatedStringEnd, "Expected interpolated string end.");
        if (end.Literal is string endLiteral && endLiteral.Length > 0)
            parts.Add(SetSpan(new LiteralExpression(endLiteral, end.Location), end, end));

        return SetSpan(new InterpolatedStringExpression(parts, startToken.Location), startToken, end);
    }

    /// <summary>
    /// Parameters are plain names with an optional 'As Type', and the body is a single expression,
    /// so no End Function is read.
    /// </summary>
    private Expression ParseInlineFunctionExpression()
    {
        var functionToken = Consume(TokenType.Function, "Expected 'Function'.");
        Consume(TokenType.LeftParen, "Expected '(' after 'Function'.");

        // Parse parameters (simple identifiers only, no Optional/ParamArray/ByVal)
        var parameters = new System.Collections.Generic.List<Parameter>();
        if (!Check(TokenType.RightParen))
        {
            do
            {
                var name = Consume(TokenType.Identifier, "Expected parameter name.");
                Token? typeName = null;
                if (Match(TokenType.As))
                    typeName = ConsumeTypeName("Expected type name after 'As'.");
                // Inline parameters are never ByRef, Optional, ParamArray, Extends, array or
                // Assigns.
                parameters.Add(new Parameter(name, typeName, null, false, false, false, false, false, false));
            } while (Match(TokenType.Comma));
        }
        Consume(TokenType.RightParen, "Expected ')' after parameters.");

        // Parse single expression body: (param) expression
        var bodyExpression = ParseExpression();

        return SetSpan(new InlineFunctionExpression(parameters, bodyExpression, functionToken.Location), functionToken.Span, bodyExpression.Span);
    }

    /// <summary>
    /// Chooses between a body-less signature and a handler with a body by looking ahead for a
    /// matching 'End Event'. Handlers cannot carry Deprecated and are returned as
    /// EventHandlerDeclaration.
    /// </summary>
    private Statement ParseEventDeclaration(bool isAsync, DeprecationInfo? deprecation = null)
    {
        var eventToken = Consume(TokenType.Event, "Expected 'Event'.");
        var name = Consume(TokenType.Identifier, "Expected event name.");
        var parameters = ParseParameterList();

        Token? returnType = null;
        var isArrayReturn = false;
        if (Match(TokenType.As))
        {
            returnType = ConsumeTypeName("Expected return type after 'As'.");
            if (Match(TokenType.LeftParen))
            {
                Consume(TokenType.RightParen, "Expected ')' after '(' for array return type.");
                isArrayReturn = true;
            }
        }

        ConsumeNewline();

        SkipNewlines();

        // Look ahead to determine whether this is a signature (no body) or an
        // implementation (body + End Event). We need to check whether there is
        // a matching "End Event" before the next event/class/module/interface
        // member begins. Missing "End Event" must not be treated as implicit.
        if (!HasMatchingEndEvent())
        {
            // Signature only, no END EVENT — no body
            return new EventDeclaration(name, parameters, eventToken.Location, returnType, isArrayReturn, deprecation);
        }

        if (deprecation != null)
            throw Error(eventToken, "Deprecated cannot be applied to event handler implementations.");

        var body = ParseEndBlock(TokenType.Event);
        Consume(TokenType.End, "Expected 'End Event'.");
        Consume(TokenType.Event, "Expected 'Event' after 'End'.");
        ConsumeNewline();

        return new EventHandlerDeclaration(name, parameters, body, eventToken.Location, returnType, isAsync, isArrayReturn);
    }

    /// <summary>
    /// Scans forward from the cursor for an 'End Event' at depth 0, counting nested 'Event
    /// &lt;name&gt;' headers. Take a class containing 'Event A()', then 'Event B()', a body, and
    /// 'End Event'. Scanning from the line after A raises the depth at B, the End Event brings it
    /// back to 0, and the later 'End Class' returns false. So A is a signature and B is a handler.
    /// </summary>
    private bool HasMatchingEndEvent()
    {
        var eventDepth = 0;
        var scan = _current;
        while (scan < _tokens.Count - 1)
        {
            var currentType = _tokens[scan].Type;
            var nextType = _tokens[scan + 1].Type;

            // Only Event followed by a name counts as a header. The extra scan++ below also steps
            // over the Event that belongs to 'End Event'.
            if (currentType == TokenType.Event && nextType == TokenType.Identifier)
            {
                eventDepth++;
            }
            else if (currentType == TokenType.End)
            {
                if (nextType == TokenType.Event)
                {
                    if (eventDepth == 0)
                        return true;
                    eventDepth--;
                    scan++;
                }
                // Reaching the end of an enclosing type declaration means
                // this event has no body.
                else if (nextType is TokenType.Class or TokenType.Interface or TokenType.Enum or TokenType.Module)
                {
                    // Reaching a closer of the enclosing type ends the search.
                    return false;
                }
            }

            scan++;
        }

        return false;
    }

    /// <summary>
    /// Arguments are optional, so a RaiseEvent without parentheses has none.
    /// </summary>
    private RaiseEventStatement ParseRaiseEventStatement()
    {
        var raiseToken = Consume(TokenType.RaiseEvent, "Expected 'RaiseEvent'.");
        var name = Consume(TokenType.Identifier, "Expected event name.");

        var arguments = new List<Expression>();
        if (Match(TokenType.LeftParen))
        {
            if (!Check(TokenType.RightParen))
            {
                do
                {
                    arguments.Add(ParseExpression());
                } while (Match(TokenType.Comma));
            }
            Consume(TokenType.RightParen, "Expected ')' after arguments.");
        }

        ConsumeNewline();

        return new RaiseEventStatement(name, arguments, raiseToken.Location);
    }

    /// <summary>
    /// The first operand must parse to a member access that names the event, as in 'AddHandler
    /// btn.Click, AddressOf OnClick'. Its receiver and name are stored separately.
    /// </summary>
    private AddHandlerStatement ParseAddHandlerStatement()
    {
        var addToken = Consume(TokenType.AddHandler, "Expected 'AddHandler'.");

        // AddHandler is parsed as a statement (not an expression) because it is only
        // valid in statement position and the parser already owns that context.
        var target = ParseExpression();
        // The error points at the token after the target because the target has already been
        // consumed.
        if (target is not GetExpression getExpression)
            throw Error(Peek(), "Expected 'instance.EventName' after AddHandler.");

        Consume(TokenType.Comma, "Expected ',' after event reference.");
        var handler = ParseExpression();

        ConsumeNewline();

        return new AddHandlerStatement(getExpression.Object, getExpression.Name, handler, addToken.Location);
    }

    /// <summary>
    /// Has the same shape and checks as AddHandler.
    /// </summary>
    private RemoveHandlerStatement ParseRemoveHandlerStatement()
    {
        var removeToken = Consume(TokenType.RemoveHandler, "Expected 'RemoveHandler'.");

        // RemoveHandler is parsed as a statement (not an expression) because it is
        // only valid in statement position and the parser already owns that context.
        var target = ParseExpression();
        if (target is not GetExpression getExpression)
            throw Error(Peek(), "Expected 'instance.EventName' after RemoveHandler.");

        Consume(TokenType.Comma, "Expected ',' after event reference.");
        var handler = ParseExpression();

        ConsumeNewline();

        return new RemoveHandlerStatement(getExpression.Object, getExpression.Name, handler, removeToken.Location);
    }

    /// <summary>
    /// Called after '[' has been matched. Elements are comma-separated, and '[]' gives an empty
    /// list.
    /// </summary>
    private Expression ParseArrayLiteral()
    {
        var leftBracket = Previous();
        var location = leftBracket.Location;
        var elements = new List<Expression>();

        if (!Check(TokenType.RightBracket))
        {
            do
            {
                elements.Add(ParseExpression());
            }
            while (Match(TokenType.Comma));
        }

        var rightBracket = Consume(TokenType.RightBracket, "Expected ']' after array elements.");
        return SetSpan(new ArrayLiteralExpression(elements, location), leftBracket, rightBracket);
    }

    /// <summary>
    /// Called after '{' has been matched. Each entry is 'key: value', and '{}' is an empty
    /// dictionary literal.
    /// </summary>
    private Expression ParseDictionaryLiteral()
    {
        var leftBrace = Previous();
        var location = leftBrace.Location;
        var entries = new List<(Expression Key, Expression Value)>();

        if (!Check(TokenType.RightBrace))
        {
            do
            {
                var key = ParseExpression();
                Consume(TokenType.Colon, "Expected ':' after dictionary key.");
                var value = ParseExpression();
                entries.Add((key, value));
            }
            while (Match(TokenType.Comma));
        }

        var rightBrace = Consume(TokenType.RightBrace, "Expected '}' after dictionary entries.");
        return SetSpan(new DictionaryLiteralExpression(entries, location), leftBrace, rightBrace);
    }
}
