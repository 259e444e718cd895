/*
 * Supports leading-dot shorthand completion, where typing ".Red" where a type is expected lists
 * that type's enum members or shared properties, together with the text scanners and detail
 * formatters it relies on. IsLeadingDotPrefix decides whether the dot before the cursor starts
 * such a shorthand rather than a member access. GetLeadingDotCompletions then asks
 * ResolveLeadingDotExpectedType for the expected type, tried from a call argument, a Var or Const
 * declaration, an assignment or comparison, a Return, and an enclosing Select Case in that order.
 * It turns each member yielded by EnumerateContextualDotShorthandMembers into a completion item.
 * The scanners read string literals through TryReadStringSpan, directly or via SkipStringBackward,
 * so quotes, parentheses and brackets inside literals are not counted. The lookup helpers read the
 * shared _typeCheckResult, treat a missing result as having no data, and in places fall back to
 * _builtInApiCatalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Telsaren.Compiler;

namespace Telsaren.Studio.Services;

public partial class CompletionProvider
{
    /// <summary>
    /// Extract number of top-level arguments from argument text (text after opening paren).
    /// Returns the count of commas at depth 0 + 1, or null when parens or brackets are unbalanced.
    /// </summary>
    private static int? TryCountTopLevelArguments(string argumentText)
    {
        // Trimming first means whitespace-only text is treated like empty text and yields null
        // rather than a count of one.
        var text = argumentText.Trim();
        if (text.Length == 0)
        {
            return null;
        }

        // Count commas at depth 0
        int commaCount = 0;
        // genericDepth tracks every round parenthesis, not only (Of ...) groups, and bracketDepth
        // tracks square brackets; a comma counts only when both are zero. Example: "a, f(b, c),
        // [d, e]" has two top-level commas and returns 3, and "a," returns 2.
        int genericDepth = 0;
        int bracketDepth = 0;
        int i = 0;
        while (i < text.Length)
        {
            // A string literal is jumped over whole so commas or brackets inside quotes don't
            // count; an unterminated literal (spanEnd -1) makes the count unknowable, so null is
            // returned.
            if (TryReadStringSpan(text, i, out _, out var spanEnd))
            {
                if (spanEnd < 0)
                {
                    return null;
                }

                i = spanEnd + 1;
                continue;
            }

            var ch = text[i];
            switch (ch)
            {
                case '(':
                    genericDepth++;
                    break;
                case ')':
                    genericDepth--;
                    break;
                case '[':
                    bracketDepth++;
                    break;
                case ']':
                    bracketDepth--;
                    break;
                case ',' when genericDepth == 0 && bracketDepth == 0:
                    commaCount++;
                    break;
            }
            // A closer with no opener, as in "a), b", drives a depth below zero and the scan stops
            // at once with null.
            if (genericDepth < 0 || bracketDepth < 0)
            {
                return null;
            }
            i++;
        }

        // Openers left unclosed, as in "f(a, b", also give null, so a count is returned only for
        // balanced text.
        if (genericDepth != 0 || bracketDepth != 0)
        {
            return null;
        }

        return commaCount + 1;
    }

    private static bool IsIdentifierChar(char ch)
    {
        // char.IsLetterOrDigit accepts any Unicode letter or digit, so non-ASCII identifiers
        // count. The dot is not included; callers that accept qualified names test for '.'
        // separately.
        return char.IsLetterOrDigit(ch) || ch == '_';
    }

    /// <summary>
    /// Recognize a bare leading-dot member such as ".Red" and return the member name ("Red").
    /// </summary>
    private static bool TryExtractSimpleDotShorthandMember(string expression, out string memberName)
    {
        memberName = "";
        // The character after the dot must be a letter or underscore, so ".5" is rejected and "."
        // alone is too short. Nothing is trimmed, so " .Red" also fails.
        if (expression.Length < 2 || expression[0] != '.' || (!char.IsLetter(expression[1]) && expression[1] != '_'))
        {
            return false;
        }

        // Every remaining character must be an identifier character, so a chained ".Red.Dark" or
        // ".Red()" is rejected.
        for (var i = 2; i < expression.Length; i++)
        {
            if (!IsIdentifierChar(expression[i]))
            {
                return false;
            }
        }
        memberName = expression.Substring(1);
        return true;
    }

    private static string GetLineTextThroughExpression(string line, string expression)
    {
        // With nothing to search, or an expression longer than the line, the line comes back
        // unchanged; the same happens when no occurrence qualifies.
        if (string.IsNullOrEmpty(line) || string.IsNullOrEmpty(expression) || expression.Length > line.Length)
        {
            return line;
        }

        // LastIndexOf's start index is the last column a match may end on, so searchFrom + length
        // - 1 makes searchFrom the greatest start column allowed. Example: for line "Foo(Color,
        // Colors)" and expression "Color", the match inside "Colors" is followed by 's' and
        // skipped; the earlier one is followed by ',' and "Foo(Color" is returned.
        var searchFrom = line.Length - expression.Length;
        while (searchFrom >= 0)
        {
            var start = line.LastIndexOf(expression, searchFrom + expression.Length - 1, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                break;
            }

            var end = start + expression.Length;
            // Only the character after the match is tested, not the one before it, so an
            // occurrence at the tail of a longer word still qualifies.
            if (end == line.Length || !IsIdentifierChar(line[end]))
            {
                return line.Substring(0, end);
            }

            // Moving searchFrom to one before the rejected start means the next search only finds
            // matches that begin earlier, so the loop always ends.
            searchFrom = start - 1;
        }

        return line;
    }

    internal static string FormatMemberDetail(MemberDescriptor member)
    {
        // A constant value takes precedence over every other kind. Strings go through
        // JsonSerializer so they appear quoted and escaped; other values use the invariant
        // culture, so 1.5 stays "1.5" under any locale. Example: "Constant Max As Integer = 10".
        if (member.ConstantValue != null)
        {
            var literal = member.ConstantValue is string s
                ? JsonSerializer.Serialize(s)
                : Convert.ToString(member.ConstantValue, System.Globalization.CultureInfo.InvariantCulture);
            return $"Constant {member.Name} As {FormatTypeName(member.Type)} = {literal}";
        }

        // Constants never get the Shared prefix because they return before it is built.
        var sharedPrefix = member.IsShared ? "Shared " : "";
        if (member.Kind == MemberDescriptorKind.PropertyDeclaration)
        {
            var readonlyPrefix = member.IsReadonly ? "Readonly " : "";
            return $"{sharedPrefix}{readonlyPrefix}Property {member.Name} As {FormatTypeName(member.Type)}";
        }

        // Any member that is neither a constant nor a property is rendered as a Sub when its type
        // is TypeSymbol.Void and as a Function otherwise.
        var paramList = string.Join(", ", member.Parameters.Select(FormatParameter));
        if (member.Type == TypeSymbol.Void)
        {
            if (member.Parameters.Count > 0)
            {
                return $"{sharedPrefix}Sub {member.Name}({paramList})";
            }
            return $"{sharedPrefix}Sub {member.Name}()";
        }
        // IsArrayReturn appends "()" after the return type, e.g. "Function Names() As String()";
        // generic types come from FormatTypeName, e.g. "List(Of Integer)".
        var returnSuffix = member.IsArrayReturn ? "()" : "";
        if (member.Parameters.Count > 0)
        {
            return $"{sharedPrefix}Function {member.Name}({paramList}) As {FormatTypeName(member.Type)}{returnSuffix}";
        }
        return $"{sharedPrefix}Function {member.Name}() As {FormatTypeName(member.Type)}{returnSuffix}";
    }

    internal static string FormatConstructorDetail(string typeName, MemberDescriptor member, bool includeNewKeyword = true)
    {
        var paramList = string.Join(", ", member.Parameters.Select(FormatParameter));
        // With includeNewKeyword the detail reads like the call, e.g. "New Point(X As Integer, Y
        // As Integer)"; without it the type name is dropped and "Constructor(...)" is shown.
        var prefix = includeNewKeyword ? $"New {typeName}" : "Constructor";
        if (member.Parameters.Count > 0)
        {
            return $"{prefix}({paramList})";
        }
        return $"{prefix}()";
    }

    internal static string FormatParameter(ParameterDescriptor p)
    {
        var byRef = p.IsByRef ? "ByRef " : "";
        var optional = p.IsOptional ? "Optional " : "";
        var paramArray = p.IsParamArray ? "ParamArray " : "";
        var extends = p.IsExtends ? "Extends " : "";
        var assigns = p.IsAssigns ? "Assigns " : "";
        // Modifiers always come out in the order Optional, ParamArray, Extends, ByRef, Assigns,
        // e.g. "Optional ByRef count As Integer".
        return $"{optional}{paramArray}{extends}{byRef}{assigns}{p.Name} As {FormatTypeName(p.Type)}";
    }

    /// <summary>
    /// Returns false when <paramref name="name"/> is a module name. Short names that are
    /// re-exported under a nested module qualifier (e.g. <c>AppMode</c> from
    /// <c>Api.AppMode</c>) are suppressed as well so the editor's partial-completion
    /// engine cannot align a typed prefix against the qualified component and
    /// splice it into the middle of <c>Api.AppMode</c>.
    /// </summary>
    private bool IsUserTypeNameAvailableInTypePositions(string name)
    {
        // A name in _nestedShortNames is rejected before module data is consulted. When
        // _typeCheckResult is null the ?. yields null, null != true holds, and the name counts as
        // available.
        if (_nestedShortNames.Contains(name))
        {
            return false;
        }
        return _typeCheckResult?.ModuleNames.Contains(name) != true;
    }

    private static string FormatTypeName(TypeSymbol type)
    {
        // Recurses into type arguments, so nested generics render fully, e.g. "Dictionary(Of
        // String, List(Of Integer))"; null or empty TypeArguments give the bare name.
        if (type.TypeArguments is { Count: > 0 })
        {
            return type.Name + "(Of " + string.Join(", ", type.TypeArguments.Select(FormatTypeName)) + ")";
        }
        return type.Name;
    }

    internal string FormatPropertyOrConstantDetail(string typeName, string memberName, TypeSymbol memberType)
    {
        // The constant test decides the label before the readonly test, and a constant never
        // carries "Shared ". Example: a constant Pi of Double whose recorded literal is "3.14"
        // becomes "Constant Pi As Double = 3.14".
        var isConstant = IsConstant(typeName, memberName);
        var sharedPrefix = !isConstant && IsSharedProperty(typeName, memberName) ? "Shared " : "";
        var kindLabel = isConstant ? "Constant" : IsReadonlyProperty(typeName, memberName) ? "Readonly Property" : "Property";
        var detail = $"{sharedPrefix}{kindLabel} {memberName} As {FormatTypeName(memberType)}";
        // The literal is appended only when a type-check result exists, has a value table for the
        // type and holds a nonblank entry for the member; otherwise the detail ends after the type
        // name.
        if (isConstant
            && (_typeCheckResult?.ConstantValues.TryGetValue(typeName, out var constantValues) ?? false)
            && constantValues.TryGetValue(memberName, out var literalValue)
            && !string.IsNullOrWhiteSpace(literalValue))
        {
            detail += $" = {literalValue}";
        }
        return detail;
    }

    internal MemberDescriptor? GetPropertyDescriptor(string typeName, string memberName)
    {
        // Two-level lookup, type name then member name; a missing result, type or member each give
        // null.
        return (_typeCheckResult?.ClassPropertyDescriptors.TryGetValue(typeName, out var pd) ?? false)
            && pd.TryGetValue(memberName, out var descriptor)
            ? descriptor
            : null;
    }

    internal MemberDescriptor? GetEventDescriptor(string typeName, string eventName)
    {
        // Same two-level lookup against ClassEvents, keyed by event name.
        return (_typeCheckResult?.ClassEvents.TryGetValue(typeName, out var events) ?? false)
            && events.TryGetValue(eventName, out var descriptor)
            ? descriptor
            : null;
    }

    internal DeprecationInfo? GetTypeDeprecation(string typeName)
    {
        // Lookup order: user deprecations under the full name, the built-in catalog under the full
        // name, then both again under the part after the last dot. Example: "Api.AppMode" misses
        // on the full name and is retried as "AppMode".
        if (_typeCheckResult?.TypeDeprecations.TryGetValue(typeName, out var deprecation) == true)
        {
            return deprecation;
        }

        var builtInDeprecation = _builtInApiCatalog.GetTypeDeprecation(typeName);
        if (builtInDeprecation != null)
        {
            return builtInDeprecation;
        }

        // A name with no dot, or one ending in a dot, has no short form to retry, so the search
        // ends with null.
        var dot = typeName.LastIndexOf('.');
        if (dot < 0 || dot == typeName.Length - 1)
        {
            return null;
        }

        var shortName = typeName[(dot + 1)..];
        return _typeCheckResult?.TypeDeprecations.TryGetValue(shortName, out deprecation) == true
            ? deprecation
            : _builtInApiCatalog.GetTypeDeprecation(shortName);
    }

    private bool IsConstant(string typeName, string memberName)
    {
        // False when there is no type-check result, the type has no entry, or the member isn't
        // listed.
        return (_typeCheckResult?.ConstantNames.TryGetValue(typeName, out var names) ?? false)
            && names.Contains(memberName);
    }

    private bool IsSharedProperty(string typeName, string memberName)
    {
        // Same rule as IsConstant, against SharedPropertyNames.
        return (_typeCheckResult?.SharedPropertyNames.TryGetValue(typeName, out var names) ?? false)
            && names.Contains(memberName);
    }

    private bool IsReadonlyProperty(string typeName, string memberName)
    {
        // Enum members are never reported readonly even if ReadonlyPropertyNames lists them, so
        // FormatPropertyOrConstantDetail labels them Property unless they are constants.
        if (_typeCheckResult?.EnumNames.Contains(typeName) == true)
        {
            return false;
        }
        return (_typeCheckResult?.ReadonlyPropertyNames.TryGetValue(typeName, out var names) ?? false)
            && names.Contains(memberName);
    }

    private string FormatMethodDetail(string methodName, IReadOnlyList<MemberDescriptor> sigs, TypeSymbol returnType)
    {
        // ChooseDisplaySignature picks the overload to show and the suffix counts the rest, e.g.
        // three signatures give "... (+2 overloads)". When it yields none, a parameterless Sub or
        // Function line is built from returnType alone.
        var sig = ChooseDisplaySignature(sigs);
        if (sig != null)
        {
            var suffix = OverloadSuffix(sigs.Count);
            return FormatMemberDetail(sig) + suffix;
        }
        if (returnType == TypeSymbol.Void)
        {
            return $"Sub {methodName}()";
        }
        return $"Function {methodName}() As {FormatTypeName(returnType)}";
    }

    private static string OverloadSuffix(int totalOverloads)
    {
        // Zero or one signature gives no suffix; two give " (+1 overload)", and the plural s
        // appears only from three on.
        if (totalOverloads <= 1)
        {
            return "";
        }
        var extra = totalOverloads - 1;
        return $" (+{extra} overload{(extra > 1 ? "s" : "")})";
    }
    /// <summary>
    /// Given the line text up to the dot, extract the expression immediately before it.
    /// Handles nested parens, brackets and string literals (e.g., <c>items[0](1)</c>).
    /// A string literal ends the expression on its left side.
    /// </summary>
    internal static string ExtractExpressionBeforeDot(string line, int dotIndex)
    {
        // Scans backward from the character before the dot and stops at the first character that
        // cannot belong to the receiver, such as a space, an operator or an unmatched opener.
        // Example: for "x = items[0](1)." the ")" and "]" groups are skipped whole and
        // "items[0](1)" is returned; "x = New Foo()." yields "Foo()".
        var i = dotIndex - 1;

        // Skip whitespace before the dot
        while (i >= 0 && line[i] == ' ') i--;
        // Only spaces are skipped, not tabs; a dot preceded by nothing but spaces gives "".
        if (i < 0) return "";

        while (i >= 0)
        {
            var ch = line[i];

            // Inside a group, a quote jumps to the literal's start through SkipStringBackward, so
            // parentheses inside strings don't change the depth.
            if (ch == ')')
            {
                // Skip past matched parens
                var depth = 1;
                i--;
                while (i >= 0 && depth > 0)
                {
                    var c2 = line[i];
                    if (c2 == '"') { i = SkipStringBackward(line, i); if (i < 0) break; }
                    else if (c2 == ')') depth++;
                    else if (c2 == '(') depth--;
                    if (depth > 0) i--;
                }
                // If the line start is reached before the opener is matched, or a literal cannot
                // be traced back, i is negative and Math.Max below makes the result start at
                // column 0.
                if (i < 0) break;
                i--; // skip past '('
            }
            else if (ch == ']')
            {
                // Skip past matched brackets [...]
                var depth = 1;
                i--;
                while (i >= 0 && depth > 0)
                {
                    var c2 = line[i];
                    if (c2 == '"') { i = SkipStringBackward(line, i); if (i < 0) break; }
                    else if (c2 == ']') depth++;
                    else if (c2 == '[') depth--;
                    if (depth > 0) i--;
                }
                if (i < 0) break;
                i--; // skip past '['
            }
            else if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '.')
            {
                // Letters, digits, underscores and dots are all taken, so a qualified receiver
                // such as "Api.Colors" is returned whole.
                i--;
            }
            else if (ch == '"')
            {
                // Skip past a string literal
                i = SkipStringBackward(line, i);
                // A string literal becomes the whole expression: i goes to the literal's start
                // (its quote, or the $ or % prefix) and the loop ends, so nothing to its left is
                // included. For Foo "abc". the result is "abc" with its quotes.
                if (i < 0) break;
                i--; // skip past opening quote
                break;
            }
            else
            {
                break;
            }
        }

        var start = Math.Max(0, i + 1);
        // start reaches dotIndex when the character just before the dot stops the scan, as in
        // "x+.", which gives "".
        if (start >= dotIndex) return "";
        // Trim drops any spaces between the expression and the dot, so "a ." gives "a".
        return line[start..dotIndex].Trim();
    }

    private static int SkipStringBackward(string line, int pos)
    {
        // Finds the literal whose closing quote is at pos by reading literals forward from column
        // 0, so escapes and doubled quotes are read in writing order. Returns that literal's
        // start, possibly a $ or % prefix, or -1 when pos lies inside a literal that closes later
        // or is unterminated, or no literal ends there. Each call rescans from column 0.
        var i = 0;
        while (i <= pos)
        {
            if (TryReadStringSpan(line, i, out var start, out var end))
            {
                if (end == pos)
                {
                    return start;
                }
                if (end < 0 || end > pos)
                {
                    return -1;
                }
                i = end + 1;
            }
            else
            {
                i++;
            }
        }
        return -1;
    }

    private static bool MatchesPrefix(string name, string prefix)
    {
        // A null or empty prefix matches every name; otherwise the comparison is a
        // case-insensitive prefix test.
        if (string.IsNullOrEmpty(prefix))
        {
            return true;
        }
        return name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Extract the trailing identifier from a string (e.g., "resultun" from "Return resultun").
    /// </summary>
    private static string ExtractIdentifier(string text)
    {
        // Trailing whitespace is ignored and any character other than a letter, digit or
        // underscore ends the identifier, so "obj.Paint" gives "Paint" and text ending in ")"
        // gives "".
        var str = text.TrimEnd();
        var end = str.Length;
        var start = end;
        while (start > 0 && (char.IsLetterOrDigit(str[start - 1]) || str[start - 1] == '_'))
            start--;
        return str.Substring(start);
    }

    private static bool TryExtractConstructorTypeName(string beforeParen, out string typeName)
    {
        typeName = "";

        // Skip optional type arguments before the opening parenthesis, e.g. New List(Of String)(.
        var text = StripTrailingGenericTypeArguments(beforeParen.TrimEnd());
        // Walking back over identifier characters and dots takes a qualified name like
        // "Shapes.Point" whole; Trim('.') then drops stray outer dots, and a run of dots alone is
        // rejected.
        var end = text.Length;
        var start = end;
        while (start > 0 && (IsIdentifierChar(text[start - 1]) || text[start - 1] == '.'))
        {
            start--;
        }

        if (start == end)
        {
            return false;
        }

        var extractedTypeName = text[start..end].Trim('.');
        if (string.IsNullOrWhiteSpace(extractedTypeName))
        {
            return false;
        }

        var beforeType = text[..start].TrimEnd();
        // The name must follow the whole word New in any case: "x = New Shapes.Point" yields
        // "Shapes.Point", while "Renew Point" and "Foo Point" are rejected.
        if (!EndsWithKeyword(beforeType, "New"))
        {
            return false;
        }

        typeName = extractedTypeName;
        return true;
    }

    private static string StripTrailingGenericTypeArguments(string text)
    {
        // Removes one trailing "(Of ...)" group, so "New List(Of String)" becomes "New List". A
        // trailing group that doesn't start with Of, like "Foo(1)", or one whose opener can't be
        // matched, leaves the text as is; in "Foo(Of A)(Of B)" only "(Of B)" is removed.
        var result = text.TrimEnd();
        if (!result.EndsWith(')'))
        {
            return result;
        }

        var open = FindMatchingOpenParen(result, result.Length - 1);
        if (open < 0)
        {
            return result;
        }

        // result[(open + 1)..^1] is the text between the parentheses; leading spaces are trimmed
        // before the keyword test.
        if (!StartsWithKeyword(result[(open + 1)..^1].TrimStart(), "Of"))
        {
            return result;
        }

        return result[..open].TrimEnd();
    }

    private static bool EndsWithKeyword(string text, string keyword)
    {
        // The match is case-insensitive and must be preceded by the start of text or a
        // non-identifier character, so "x = new" matches but "Renew" does not.
        var value = text.TrimEnd();
        if (value.Length < keyword.Length)
        {
            return false;
        }

        var start = value.Length - keyword.Length;
        if (!string.Equals(value[start..], keyword, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return start == 0 || !IsIdentifierChar(value[start - 1]);
    }

    private static int FindMatchingOpenParen(string text, int closeIndex)
    {
        // An index out of range or not on ')' gives -1 immediately.
        if (closeIndex < 0 || closeIndex >= text.Length || text[closeIndex] != ')')
        {
            return -1;
        }

        // Scans forward from column 0 with a stack of opener positions, skipping literals, so the
        // result reflects the real nesting. Example: for "f(g(x))" and closeIndex 6, the ')' at 5
        // pops 3 and the one at 6 pops 1, giving 1. Returns -1 when a ')' has no opener, a literal
        // is unterminated or runs past closeIndex, or closeIndex lies inside a literal.
        var stack = new Stack<int>();
        var index = 0;
        while (index <= closeIndex)
        {
            if (TryReadStringSpan(text, index, out _, out var closeQuote))
            {
                if (closeQuote < 0 || closeQuote > closeIndex)
                {
                    return -1;
                }
                index = closeQuote + 1;
                continue;
            }

            if (text[index] == '(')
            {
                stack.Push(index);
            }
            else if (text[index] == ')')
            {
                if (stack.Count == 0)
                {
                    return -1;
                }
                var open = stack.Pop();
                if (index == closeIndex)
                {
                    return open;
                }
            }
            index++;
        }
        return -1;
    }

    private static int FindMatchingOpenBracket(string text, int closeIndex)
    {
        if (closeIndex < 0 || closeIndex >= text.Length || text[closeIndex] != ']')
        {
            return -1;
        }

        // Same algorithm as FindMatchingOpenParen with '[' and ']'; parentheses are not tracked,
        // so only bracket nesting matters.
        var stack = new Stack<int>();
        var index = 0;
        while (index <= closeIndex)
        {
            if (TryReadStringSpan(text, index, out _, out var closeQuote))
            {
                if (closeQuote < 0 || closeQuote > closeIndex)
                {
                    return -1;
                }
                index = closeQuote + 1;
                continue;
            }

            if (text[index] == '[')
            {
                stack.Push(index);
            }
            else if (text[index] == ']')
            {
                if (stack.Count == 0)
                {
                    return -1;
                }
                var open = stack.Pop();
                if (index == closeIndex)
                {
                    return open;
                }
            }
            index++;
        }
        return -1;
    }
    private static bool TryReadStringSpan(string text, int index, out int start, out int closingQuote)
    {
        // Recognizes a plain quote, a $-prefixed quote and a %-prefixed quote at index; a $ or %
        // not directly followed by a quote gives false. start is the prefix position when there is
        // one, and index must lie within text.
        start = -1;
        closingQuote = -1;
        var verbatim = false;
        var quote = index;
        if ((text[index] is '$' or '%') && index + 1 < text.Length && text[index + 1] == '"')
        {
            start = index;
            verbatim = text[index] == '%';
            quote = index + 1;
        }
        else if (text[index] == '"')
        {
            start = index;
        }
        else
        {
            return false;
        }

        for (var j = quote + 1; j < text.Length; j++)
        {
            // In % literals a backslash is ordinary and a doubled quote stands for one quote: for
            // %"a""b" the pair at 3 and 4 is skipped and the literal closes at 6. Plain and $
            // literals instead let a backslash escape the next character, so in "a\"b" the close
            // is at 5.
            if (verbatim)
            {
                if (text[j] == '"')
                {
                    if (j + 1 < text.Length && text[j + 1] == '"')
                    {
                        j++;
                        continue;
                    }

                    closingQuote = j;
                    return true;
                }
                continue;
            }

            if (text[j] == '\\' && j + 1 < text.Length)
            {
                j++;
                continue;
            }
            if (text[j] == '"')
            {
                closingQuote = j;
                return true;
            }
        }
        // An unterminated literal still returns true but leaves closingQuote at -1; the callers
        // above check for that and treat the text as unbalanced.
        return true;
    }
    private bool IsLeadingDotPrefix(CompletionContext context)
    {
        // Assumes Prefix is the tail of LineTextUpToCursor, so the character just before it must
        // be the dot.
        var line = context.LineTextUpToCursor;
        var prefix = context.Prefix;
        var prefixStart = line.Length - prefix.Length;
        var dotIndex = prefixStart - 1;
        if (dotIndex < 0 || line[dotIndex] != '.')
        {
            return false;
        }

        var beforeDot = dotIndex - 1;
        while (beforeDot >= 0 && line[beforeDot] == ' ')
        {
            beforeDot--;
        }

        // A dot with only spaces before it on the line is always a shorthand, e.g. a line that is
        // just ".Re".
        if (beforeDot < 0)
        {
            return true;
        }

        var previous = line[beforeDot];
        // When a word precedes the dot, it is a shorthand only if that word is in
        // LeadingDotLanguageKeywords or is a built-in global function name; any other word, as in
        // "obj.Re" or "obj .Re", means member access.
        if (char.IsLetterOrDigit(previous) || previous == '_')
        {
            var wordEnd = beforeDot + 1;
            var wordStart = beforeDot;
            while (wordStart > 0 && (char.IsLetterOrDigit(line[wordStart - 1]) || line[wordStart - 1] == '_'))
            {
                wordStart--;
            }

            var word = line[wordStart..wordEnd];
            return IsLeadingDotKeyword(word);
        }

        // Other characters such as "=", "(" or "," mean shorthand; ')' and '"' are excluded
        // because a dot after a call or a string literal reaches that value's members, as in
        // f().Re.
        return previous != ')' && previous != '"';
    }

    private bool IsLeadingDotKeyword(string word)
    {
        return LeadingDotLanguageKeywords.Contains(word) || _builtInApiCatalog.ContainsGlobalFunction(word);
    }

    private CompletionResult GetLeadingDotCompletions(CompletionContext context)
    {
        var results = new List<CompletionItem>();
        // When no usable expected type is found, the result is an empty list that still carries
        // the Dot trigger.
        var expectedType = ResolveLeadingDotExpectedType(context);
        if (!CanProvideDotShorthandCompletions(expectedType))
        {
            return new CompletionResult { Items = results, Trigger = CompletionTrigger.Dot };
        }

        var actualExpectedType = expectedType!;
        // Members are filtered by the typed prefix case-insensitively. Every item, whether enum
        // member or shared property, gets the Property kind and detail "Type.Member", such as
        // "Color.Red".
        foreach (var resolution in EnumerateContextualDotShorthandMembers(actualExpectedType, context))
        {
            if (!MatchesPrefix(resolution.Name, context.Prefix))
            {
                continue;
            }

            results.Add(new CompletionItem
            {
                Label = resolution.Name,
                InsertText = resolution.Name,
                Kind = CompletionItemKind.Property,
                Detail = actualExpectedType.Name + "." + resolution.Name,
                Description = resolution.Descriptor?.Description,
                Deprecation = resolution.Descriptor?.Deprecation
            });
        }

        // Sorting case-insensitively by label puts the list in name order regardless of the order
        // the members were enumerated in.
        results.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Label, right.Label));
        return new CompletionResult { Items = results, Trigger = CompletionTrigger.Dot };
    }

    private TypeSymbol? ResolveLeadingDotExpectedType(CompletionContext context)
    {
        return ResolveLeadingDotExpectedType(context, context.LineTextUpToCursor);
    }

    private TypeSymbol? ResolveLeadingDotExpectedType(CompletionContext context, string line)
    {
        // The first source whose type CanProvideDotShorthandCompletions accepts wins. Trying the
        // call argument first makes the innermost context win: in "Var c As Color = Mix(." Mix's
        // parameter type is used rather than Color, unless no single usable type comes from Mix's
        // signatures.
        var callArgumentType = TryResolveCallArgumentExpectedType(line, context);
        if (CanProvideDotShorthandCompletions(callArgumentType))
        {
            return callArgumentType;
        }

        var declaredType = TryExtractVarDeclExpectedType(line);
        if (declaredType != null)
        {
            // The declared name is resolved against the body scope at the cursor offset and the
            // containing type name.
            var variableScope = GetBodyScope(context, context.CursorOffset);
            var varDeclaredType = ResolveTypeName(declaredType, context.ContainingTypeName, variableScope);
            if (CanProvideDotShorthandCompletions(varDeclaredType))
            {
                return varDeclaredType;
            }
        }

        var assignmentType = TryResolveAssignmentExpectedType(line, context);
        if (CanProvideDotShorthandCompletions(assignmentType))
        {
            return assignmentType;
        }

        var returnType = TryResolveReturnExpectedType(line, context);
        if (CanProvideDotShorthandCompletions(returnType))
        {
            return returnType;
        }

        var selectCaseType = FindEnclosingSelectCaseType(context);
        if (CanProvideDotShorthandCompletions(selectCaseType))
        {
            return selectCaseType;
        }

        return null;
    }

    private static string? TryExtractVarDeclExpectedType(string line)
    {
        var text = line.TrimStart();
        // Qualifies only for a line starting with "Var " or "Const ", with " As ", a plain or
        // dotted type name and then "=": "Var c As Color = ." gives "Color". A generic type such
        // as "List(Of X)" stops the name at "(", so the rest doesn't start with "=" and null is
        // returned; so does a declaration without an initializer.
        if (!text.StartsWith("Var ", StringComparison.OrdinalIgnoreCase)
            && !text.StartsWith("Const ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var asIndex = text.IndexOf(" As ", StringComparison.OrdinalIgnoreCase);
        if (asIndex < 0)
        {
            return null;
        }

        var afterAs = text[(asIndex + 4)..].TrimStart();
        var typeEnd = 0;
        while (typeEnd < afterAs.Length && (char.IsLetterOrDigit(afterAs[typeEnd]) || afterAs[typeEnd] == '.' || afterAs[typeEnd] == '_'))
        {
            typeEnd++;
        }

        if (typeEnd == 0 || !afterAs[typeEnd..].TrimStart().StartsWith("="))
        {
            return null;
        }

        return afterAs[..typeEnd];
    }

    private TypeSymbol? TryResolveAssignmentExpectedType(string line, CompletionContext context)
    {
        var text = line.TrimStart();
        // The last '=', '<' or '>' on the line is taken as the operator, and the loop steps back
        // over the whole run so "<>", "<=" and ">=" leave just the left operand. Example: "If mode
        // <> ." gives left "If mode", which becomes "mode" once If is stripped. An operator in the
        // first column gives null.
        var equalsIndex = text.LastIndexOfAny(['=', '<', '>']);
        if (equalsIndex <= 0)
        {
            return null;
        }

        var end = equalsIndex;
        while (end > 0 && text[end - 1] is '<' or '=' or '>')
        {
            end--;
        }

        var left = text[..end].TrimEnd();
        // At most one leading condition keyword is removed; the rest must not start with Var or
        // Const, which belong to the declaration path.
        foreach (var keyword in new[] { "ElseIf", "While", "Until", "If" })
        {
            if (StartsWithKeyword(left, keyword))
            {
                left = left[keyword.Length..].TrimStart();
                break;
            }
        }

        if (string.IsNullOrWhiteSpace(left) || StartsWithKeyword(left, "Var") || StartsWithKeyword(left, "Const"))
        {
            return null;
        }

        // Appending a dot makes the end of left a dot position, so only the trailing operand is
        // kept: "a And b.Kind" becomes "b.Kind" because the space before b stops the scan.
        left = ExtractExpressionBeforeDot(left + ".", left.Length);
        if (string.IsNullOrWhiteSpace(left))
        {
            return null;
        }

        return ResolveExpressionType(left, context, null);
    }

    private TypeSymbol? TryResolveCallArgumentExpectedType(string line, CompletionContext context)
    {
        // The innermost paren still unclosed before the cursor marks the call whose argument is
        // being typed.
        var openParen = FindInnermostUnclosedOpenParen(line);
        if (openParen < 0)
        {
            return null;
        }

        // The result is used below as a zero-based index into each signature's non-Extends
        // parameters.
        var argumentIndex = CountTopLevelArguments(line[(openParen + 1)..]);
        var beforeParen = line[..openParen].TrimEnd();
        IReadOnlyList<MemberDescriptor> signatures;
        // Text like "New Point" or "New List(Of T)" before the paren selects that type's
        // constructor signatures instead of a method lookup.
        if (TryExtractConstructorTypeName(beforeParen, out var constructorTypeName))
        {
            signatures = FindConstructorSignatures(constructorTypeName, out _, context);
        }
        else
        {
            // The receiver is split off at a dot just before the method name: "obj.Paint" gives
            // receiver "obj" and method "Paint". Without one, the trailing identifier is the method.
            var dotIndex = beforeParen.Length - ExtractIdentifier(beforeParen).Length - 1;
            while (dotIndex >= 0 && beforeParen[dotIndex] == ' ') dotIndex--;
            // The index lands on the character just before the method name; spaces are skipped,
            // and if what remains is not a dot there is no receiver. Example: "canvas.Paint" has
            // length 12 and "Paint" 5, so the index is 6, the dot, and the receiver is "canvas";
            // for "x = Paint" the index hits a space, then '=', so Paint is looked up with no
            // receiver.
            if (dotIndex >= 0 && beforeParen[dotIndex] != '.') dotIndex = -1;
            string? receiverExpr = null;
            string methodName;
            if (dotIndex >= 0)
            {
                receiverExpr = ExtractExpressionBeforeDot(beforeParen, dotIndex);
                // Trimming allows spaces around the dot, so "canvas . Paint" still gives receiver
                // "canvas" and method "Paint".
                methodName = beforeParen[(dotIndex + 1)..].Trim();
            }
            else
            {
                methodName = ExtractIdentifier(beforeParen);
            }

            if (string.IsNullOrWhiteSpace(methodName))
            {
                return null;
            }

            signatures = FindMethodSignatures(methodName, receiverExpr, context);
        }

        TypeSymbol? expectedType = null;
        foreach (var sig in signatures)
        {
            // Extends parameters are dropped before indexing, so when a signature's first
            // parameter is an Extends parameter, argument 0 maps to its second declared parameter.
            var regularParams = sig.Parameters.Where(parameter => !parameter.IsExtends).ToList();
            TypeSymbol? sigExpectedType = null;
            // Past the last regular parameter only a trailing ParamArray supplies a type;
            // otherwise the signature offers nothing for this argument.
            if (argumentIndex < regularParams.Count)
            {
                sigExpectedType = regularParams[argumentIndex].Type;
            }
            else
            {
                var lastParam = regularParams.LastOrDefault();
                if (lastParam != null && lastParam.IsParamArray)
                {
                    sigExpectedType = lastParam.Type;
                }
            }

            if (sigExpectedType == null || sigExpectedType == TypeSymbol.Unknown)
            {
                continue;
            }

            // Signatures with no type or an unknown type at this position are skipped, but two
            // that disagree make the result null. Example: with Paint(c As Color) and Paint(c As
            // Color, w As Integer), index 0 gives Color from both; at index 1 only the second
            // answers, so Integer is used.
            if (expectedType != null && !expectedType.Equals(sigExpectedType))
            {
                return null;
            }
            expectedType = sigExpectedType;
        }

        return expectedType;
    }

    private TypeSymbol? TryResolveReturnExpectedType(string line, CompletionContext context)
    {
        // Applies only to a line starting with the Return keyword inside a method with a known
        // name.
        if (!StartsWithKeyword(line.TrimStart(), "Return") || string.IsNullOrWhiteSpace(context.CurrentMethodName))
        {
            return null;
        }

        var signatures = Array.Empty<MemberDescriptor>() as IReadOnlyList<MemberDescriptor>;
        if (!string.IsNullOrWhiteSpace(context.ContainingTypeName))
        {
            signatures = GetSignatures(context.ContainingTypeName, context.CurrentMethodName);
        }

        // The containing type's signatures are tried first; global method signatures are used only
        // when those come back empty, including when there is no containing type.
        if (signatures.Count == 0 && (_typeCheckResult?.GlobalMethodSignatures.TryGetValue(context.CurrentMethodName, out var globalSignatures) ?? false))
        {
            signatures = globalSignatures;
        }

        TypeSymbol? expectedType = null;
        // The seed scope is built from the authored line at body offset 0, or the context's source
        // line when there is none, and a signature is kept only if GetSignatureScope finds a scope
        // for it there.
        var authoredLine = AuthoredLineForBodyOffset(context, 0);
        var signatureScope = GetSeedScope(context, authoredLine ?? context.SourceLine, authoredLine);
        foreach (var sig in signatures.Where(candidate => GetSignatureScope(candidate, signatureScope) != null))
        {
            var sigReturnType = sig.Type;
            // Void and unknown returns contribute nothing, and differing return types among the
            // kept signatures yield null, as in the call-argument case.
            if (sigReturnType == TypeSymbol.Unknown || sigReturnType == TypeSymbol.Void)
            {
                continue;
            }

            if (expectedType != null && !expectedType.Equals(sigReturnType))
            {
                return null;
            }
            expectedType = sigReturnType;
        }

        return expectedType;
    }

    private IEnumerable<ContextualDotShorthandMember> EnumerateContextualDotShorthandMembers(TypeSymbol expectedType, CompletionContext context)
    {
        // Enum types list only their declared members, de-duplicated case-insensitively, and stop
        // there. This is a lazy iterator, so lookups run only as the caller enumerates.
        if (TryGetDeclaredEnumMemberNames(expectedType.Name, out var enumMemberNames))
        {
            foreach (var name in enumMemberNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (TryResolveContextualDotShorthandMember(expectedType, name, context, out var resolution))
                {
                    yield return resolution;
                }
            }

            yield break;
        }

        // Other types are searched from the expected type up through each Parent until null or
        // Unknown: first for shared user properties, then in a second walk for shared built-in
        // catalog properties. One seen set spans both walks, so each name is yielded once, a user
        // property hides a built-in one of the same name, and a derived type's property hides a
        // base type's.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = expectedType;
        while (current != null && current != TypeSymbol.Unknown)
        {
            if (TryGetUserPropertyDescriptors(current.Name, out var userPropertyDescriptors))
            {
                foreach (var descriptor in userPropertyDescriptors.Values)
                {
                    // seen.Add runs before resolution, so a name that fails to resolve still
                    // blocks later entries with that name. Each member is resolved against
                    // expectedType, not the type it was found on.
                    if (descriptor.IsShared && seen.Add(descriptor.Name) && TryResolveContextualDotShorthandMember(expectedType, descriptor.Name, context, out var resolution))
                    {
                        yield return resolution;
                    }
                }
            }
            current = current.Parent;
        }

        current = expectedType;
        while (current != null && current != TypeSymbol.Unknown)
        {
            foreach (var descriptor in _builtInApiCatalog.GetMembers(current.Name))
            {
                // Only shared property declarations from the catalog qualify; instance properties
                // and other member kinds are skipped.
                if (descriptor.Kind == MemberDescriptorKind.PropertyDeclaration
                    && descriptor.IsShared
                    && seen.Add(descriptor.Name)
                    && TryResolveContextualDotShorthandMember(expectedType, descriptor.Name, context, out var resolution))
                {
                    yield return resolution;
                }
            }
            current = current.Parent;
        }
    }

    private bool TryResolveContextualDotShorthandMember(TypeSymbol expectedType, string memberName, CompletionContext context, out ContextualDotShorthandMember resolution)
    {
        // resolution is null on every false return, so it may only be read after true.
        resolution = null!;
        if (!CanProvideDotShorthandCompletions(expectedType))
        {
            return false;
        }

        var currentType = expectedType;
        // Enum membership is checked case-insensitively, but the stored name is memberName as
        // passed in; the descriptor comes from GetEnumMemberDescriptor, and the owning type
        // recorded is the expected type.
        if (TryGetDeclaredEnumMemberNames(currentType.Name, out var enumMemberNames))
        {
            if (!enumMemberNames.Contains(memberName, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            resolution = new ContextualDotShorthandMember(memberName, currentType, GetEnumMemberDescriptor(currentType.Name, memberName));
            return true;
        }

        // Non-enum types are handled by TryResolveContextualSharedProperty, which sets resolution
        // and the return value.
        return TryResolveContextualSharedProperty(currentType, memberName, context, out resolution);
    }
}
