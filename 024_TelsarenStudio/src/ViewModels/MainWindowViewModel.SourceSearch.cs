/*
 * Builds the line-indexed declaration table used by source search, along with a filter for the
 * tokens that carry a declaration's value. BuildSearchDeclarations lexes the code without
 * comments, adds an entry for the type header and for each member header and accessor, and stores
 * null entries on closer lines.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Telsaren.Compiler;
using Avalonia.Threading;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using ColorDocument.Avalonia;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    private static Dictionary<int, SearchDeclaration> BuildSearchDeclarations(string code,
      ParsedSourceFile parsed, IReadOnlySet<string> hiddenHandlerNames)
    {
        var declarations = new Dictionary<int, SearchDeclaration>();
        // Returns an empty table when there is no parse result.
        if (parsed == null)
            return declarations;
        Token[] tokens = new Lexer(code, "<source>", null, true, null).Tokenize().Where(token => token.Type is not
          (TokenType.LineComment or TokenType.BlockComment)).ToArray();
        ILookup<int, Token> tokensByLine = tokens.ToLookup(token => token.Location.Line);
        Token typeToken = tokens.FirstOrDefault(token => token.Type is TokenType.Class or TokenType.Struct);
        // A zero length is how the absence of a class or struct keyword is detected.
        if (typeToken.Length > 0)
        {
            AddSearchDeclaration(declarations, tokensByLine, code, hiddenHandlerNames,
              typeToken.Location.Line, typeToken.Location.Line, null);
            // Scans backwards for the last dot followed on the same line by the same type keyword
            // and stores null on that line; only the last such pair is marked.
            for (int i = tokens.Length - 2; i >= 0; i--)
                if (tokens[i].Type == TokenType.Dot && tokens[i + 1].Type == typeToken.Type &&
                    tokens[i].Location.Line == tokens[i + 1].Location.Line)
                {
                    declarations[tokens[i].Location.Line] = null;
                    break;
                }
        }
        foreach (MemberInfo member in parsed.Members)
        {
            if (!member.IsTypeDeclaration)
                AddSearchDeclaration(declarations, tokensByLine, code, hiddenHandlerNames,
                  member.OpenerLine, member.GetHeaderEndLine(), member);
            // The closer line is nulled only when it falls at or after the body start line.
            if (member.CloserLine >= member.GetBodyStartLine())
                declarations[member.CloserLine] = null;
            if (member is ComputedPropertyMemberInfo computed)
            {
                AddAccessorSearchDeclaration(declarations, tokensByLine, code, hiddenHandlerNames,
                  computed.GetterOpenerLine, computed.GetterBodyStartLine, computed.GetterCloserLine);
                AddAccessorSearchDeclaration(declarations, tokensByLine, code, hiddenHandlerNames,
                  computed.SetterOpenerLine, computed.SetterBodyStartLine, computed.SetterCloserLine);
            }
        }
        return declarations;
    }

    /// <summary>
    /// After an assignment, every token is yielded until a comma or closing bracket at the
    /// assignment's depth. For x = f(a, b), y the tokens f ( a , b ) are yielded, and the comma
    /// after ) ends the run because it is back at depth 0.
    /// </summary>
    private static IEnumerable<Token> GetSearchDeclarationValueTokens(IReadOnlyList<Token> tokens)
    {
        int depth = 0;
        int? initializerDepth = null;
        foreach (Token token in tokens)
        {
            bool closesGroup = token.Type is TokenType.RightParen or TokenType.RightBracket or TokenType.RightBrace;
            if (initializerDepth == depth && (token.Type == TokenType.Comma || closesGroup))
                initializerDepth = null;
            if (initializerDepth != null || IsSearchDeclarationValue(token))
                yield return token;
            if (token.Type == TokenType.Assignment && initializerDepth == null)
                initializerDepth = depth;
            if (token.Type is TokenType.LeftParen or TokenType.LeftBracket or TokenType.LeftBrace)
                depth++;
            else if (closesGroup)
                depth--;
        }
    }
}
