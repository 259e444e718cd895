/*
 * Provides leading-dot completion: when a dot has no receiver in front of it, or follows a keyword
 * such as Return, it infers the expected type from the surrounding line and offers that type's
 * enum members or shared properties. IsLeadingDotPrefix recognises the situation.
 * GetLeadingDotCompletions asks ResolveLeadingDotExpectedType for a type, trying in turn a call
 * argument, a typed Var/Const declaration, an assignment or comparison, a Return and an enclosing
 * Select Case. It then lists candidates through EnumerateContextualDotShorthandMembers, which
 * filters each one through TryResolveContextualDotShorthandMember. The raw-text helpers walk lines
 * over parentheses, brackets and string literals, and the member queries read _typeCheckResult
 * (possibly null, which yields false or null) and _builtInApiCatalog.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.Studio.Services
{
    /// <summary>AST-driven completion provider that queries MutableSymbolTable + TypeCheckResult.</summary>
    public partial class CompletionProvider
    {
        // ── AST-driven: deprecation and constant/property queries ──

        /// <summary>Query type-level deprecation from TypeCheckResult or native API catalog.
        /// Tries both qualified and stripped names (e.g. "FileName" and "IO.FileName").</summary>
        internal DeprecationInfo? GetTypeDeprecation(string typeName)
        {
            // Lookup order is type-check result, then the native catalog, each first under the
            // full name. A null _typeCheckResult makes the comparison false rather than throwing,
            // so the catalog is still consulted.
            if (_typeCheckResult?.TypeDeprecations.TryGetValue(typeName, out var dep) == true)
                return dep;
            var nativeDep = _builtInApiCatalog.GetTypeDeprecation(typeName);
            if (nativeDep is not null) return nativeDep;
            // Try stripped name if qualified
            var dotIdx = typeName.LastIndexOf('.');
            // The upper bound rejects a trailing dot: for "IO." there is no stripped name, so the
            // method returns null. For "IO.FileName" the stripped name is "FileName".
            if (dotIdx >= 0 && dotIdx < typeName.Length - 1)
            {
                var stripped = typeName[(dotIdx + 1)..];
                if (_typeCheckResult?.TypeDeprecations.TryGetValue(stripped, out dep) == true)
                    return dep;
                // The catalog answer is returned directly for the stripped name, so a miss here
                // yields null.
                return _builtInApiCatalog.GetTypeDeprecation(stripped);
            }
            return null;
        }

        /// <summary>Query whether a member is declared as a Const.</summary>
        private bool IsConstant(string typeName, string memberName)
        {
            // Unknown type names and a missing type-check result both count as not constant.
            if (_typeCheckResult?.ConstantNames.TryGetValue(typeName, out var names) == true)
                return names.Contains(memberName);
            return false;
        }

        /// <summary>Query whether a member is a Shared property.</summary>
        private bool IsSharedProperty(string typeName, string memberName)
        {
            // Same pattern as IsConstant: a member is shared only if the type-check result lists
            // it under this exact type name.
            if (_typeCheckResult?.SharedPropertyNames.TryGetValue(typeName, out var names) == true)
                return names.Contains(memberName);
            return false;
        }

        /// <summary>Query whether a member is a Readonly property.</summary>
        private bool IsReadonlyProperty(string typeName, string memberName)
        {
            // Properties on Enums are always Const — don't mark them as Readonly
            if (_typeCheckResult?.EnumNames.Contains(typeName) == true) return false;

            // Reached only for non-enum types, because enum members are reported as constants
            // instead.
            if (_typeCheckResult?.ReadonlyPropertyNames.TryGetValue(typeName, out var names) == true)
                return names.Contains(memberName);
            return false;
        }

        /// <summary>
        /// Builds the detail text for a method completion. When ChooseDisplaySignature yields a
        /// signature, that signature is formatted and an overload count is appended. Otherwise a
        /// parameterless Sub or Function header is synthesised from the return type alone.
        /// </summary>
        private string FormatMethodDetail(string methodName, IReadOnlyList<MemberDescriptor> sigs, TypeSymbol returnType)
        {
            var displaySig = ChooseDisplaySignature(sigs);
            if (displaySig is not null)
                return FormatMemberDetail(displaySig) + OverloadSuffix(sigs.Count);
            if (returnType == TypeSymbol.Void)
                return $"Sub {methodName}()";
            return $"Function {methodName}() As {FormatTypeName(returnType)}";
        }

        /// <summary>
        /// Counts the overloads other than the one shown: 1 or fewer gives "", 2 gives " (+1
        /// overload)", 3 gives " (+2 overloads)".
        /// </summary>
        private static string OverloadSuffix(int totalOverloads)
        {
            if (totalOverloads <= 1) return "";
            var count = totalOverloads - 1;
            return $" (+{count} overload{(count > 1 ? "s" : "")})";
        }

        // ── Expression helpers ──

        /// <summary>Extract the expression before a dot, handling balanced quotes, parens, and brackets.</summary>
        internal static string ExtractExpressionBeforeDot(string line, int dotIndex)
        {
            // Walks backward from the character before the dot. Identifier characters and dots
            // extend the expression, and whole () and [] groups are jumped over with string
            // literals inside them skipped. For "x = a.b(1)[2]." with the dot at 13, the result is
            // "a.b(1)[2]".
            int start = dotIndex - 1;

            // Skip trailing whitespace
            while (start >= 0 && line[start] == ' ') start--;
            // Only spaces are skipped here, so a tab directly before the dot ends the scan with an
            // empty result.
            if (start < 0) return "";

            while (start >= 0)
            {
                var ch = line[start];

                if (ch == ')')
                {
                    // Find matching open paren
                    int depth = 1;
                    start--;
                    while (start >= 0 && depth > 0)
                    {
                        // A quote inside a group is treated as the end of a literal and jumped to
                        // its start, so parentheses inside the literal are not counted toward the
                        // depth.
                        if (line[start] == '"')
                        {
                            start = SkipStringBackward(line, start);
                            if (start < 0) break;
                            // start now points at opening quote; skip it
                        }
                        else if (line[start] == ')') depth++;
                        else if (line[start] == '(') depth--;
                        // The cursor stays on the matching '(' when depth reaches 0, so the
                        // decrement after the loop moves past it. After a skipped literal, the
                        // decrement moves past the literal's first character.
                        if (depth > 0) start--;
                    }
                    // An unmatched ')' exhausts the line; start+1 then clamps to 0, so everything
                    // from the line start up to the dot is returned.
                    if (start < 0) break;
                    start--; // skip the '('
                    // Continue walking — more segments may follow (e.g. ().foo or ().$"str".bar)
                }
                else if (ch == ']')
                {
                    // Find matching open bracket
                    int depth = 1;
                    // Mirrors the parenthesis case for square brackets, again jumping over string
                    // literals so brackets inside them are not counted.
                    start--;
                    while (start >= 0 && depth > 0)
                    {
                        if (line[start] == '"')
                        {
                            start = SkipStringBackward(line, start);
                            if (start < 0) break;
                            // start now points at opening quote; skip it
                        }
                        else if (line[start] == ']') depth++;
                        else if (line[start] == '[') depth--;
                        if (depth > 0) start--;
                    }
                    // An unmatched ']' likewise returns everything from the start of the line up
                    // to the dot.
                    if (start < 0) break;
                    start--; // skip the '['
                    // Continue walking — more segments may follow (e.g. []["a", "b"])
                }
                else if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '.')
                {
                    // Dots are accepted here, so chained access such as a.b.c is collected as one
                    // expression.
                    start--;
                }
                else if (ch == '"')
                {
                    // String literal ending — skip backward to opening quote
                    start = SkipStringBackward(line, start);
                    // An unclosed or unrecognised literal breaks with start negative, which makes
                    // the expression begin at column 0.
                    if (start < 0) break;
                    // SkipStringBackward returns the index of the $ or % prefix when there is one,
                    // so stepping back one leaves the prefix inside the expression.
                    start--; // skip the opening '"'
                    // A string literal is the first segment of the expression
                    break;
                }
                else
                {
                    // Any other character, including a space between segments, an operator or a
                    // comma, marks the start of the expression.
                    break;
                }
            }

            int exprStart = Math.Max(0, start + 1);
            // Happens when the character right before the dot (after spaces) already ended the
            // walk, e.g. "(." or "= .", giving an empty expression.
            if (exprStart >= dotIndex) return "";
            // Trim removes the spaces that were skipped between the expression and the dot.
            return line[exprStart..dotIndex].Trim();
        }

        /// <summary>Skip backward through a string literal. Pos is at the closing quote.
        /// Returns the position of the opening quote, or -1 if unclosed.</summary>
        private static int SkipStringBackward(string line, int pos)
        {
            // Scan forward from the start to find which opening-quote character owns this closing quote.
            int i = 0;
            // Scanning forward from the line start is the only way to know whether a quote opens
            // or closes a literal, or is escaped. Every literal found is consumed whole, and the
            // first one whose closing quote lands exactly on pos supplies the answer.
            while (i <= pos)
            {
                if (TryReadStringSpan(line, i, out var start, out var closingQuote))
                {
                    if (closingQuote == pos)
                        return start;
                    // A literal that is unclosed or runs past pos means pos is inside a literal or
                    // is its opening quote, not a closing quote.
                    if (closingQuote < 0 || closingQuote > pos)
                        return -1;
                    i = closingQuote + 1;
                    continue;
                }

                // Characters outside literals advance one at a time, so each call costs time
                // proportional to pos.
                i++;
            }
            return -1;
        }

        private static bool MatchesPrefix(string name, string prefix)
        {
            // An empty or null prefix matches every name, which is how a bare "." lists all
            // candidates.
            if (string.IsNullOrEmpty(prefix))
                return true;

            return name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static string ExtractIdentifier(string text)
        {
            // Takes the trailing run of letters, digits and underscores after trailing whitespace
            // is trimmed. "Foo.Bar " gives "Bar", and text ending in any other character gives "".
            var trimmedEnd = text.TrimEnd();
            var end = trimmedEnd.Length;
            var start = end;

            while (start > 0 && (char.IsLetterOrDigit(trimmedEnd[start - 1]) || trimmedEnd[start - 1] == '_'))
                start--;

            return trimmedEnd[start..];
        }

        private static bool TryExtractConstructorTypeName(string beforeParen, out string typeName)
        {
            typeName = "";

            // Removes a trailing "(Of …)" first, so "New List(Of Integer)" is inspected as "New
            // List".
            var trimmedEnd = StripTrailingGenericTypeArguments(beforeParen.TrimEnd());
            var end = trimmedEnd.Length;
            var start = end;

            // Dots are included so qualified names such as "New IO.Stream" yield "IO.Stream".
            while (start > 0 && (IsIdentifierChar(trimmedEnd[start - 1]) || trimmedEnd[start - 1] == '.'))
                start--;

            if (start == end)
                return false;

            // Trimming dots discards stray leading or trailing separators, e.g. ".Stream" becomes
            // "Stream".
            var candidate = trimmedEnd[start..end].Trim('.');
            if (string.IsNullOrWhiteSpace(candidate))
                return false;

            // Require a preceding New keyword so we don't misclassify ordinary function calls.
            if (!EndsWithKeyword(trimmedEnd[..start].TrimEnd(), "New"))
                return false;

            // Example: "x = New List(Of Integer)" becomes "x = New List", the candidate is "List",
            // and the remaining "x = New" ends with New, so "List" is returned.
            typeName = candidate;
            return true;
        }

        private static string StripTrailingGenericTypeArguments(string text)
        {
            // Only a final parenthesised group whose contents begin with the Of keyword is
            // removed. "Dictionary(Of String, Integer)" becomes "Dictionary", while "Foo(1)" is
            // returned unchanged apart from trailing whitespace.
            var trimmedEnd = text.TrimEnd();
            if (!trimmedEnd.EndsWith(')'))
                return trimmedEnd;

            var closeIndex = trimmedEnd.Length - 1;
            // Locating the match by a forward scan keeps parentheses inside string literals from
            // pairing up wrongly.
            var openIndex = FindMatchingOpenParen(trimmedEnd, closeIndex);
            if (openIndex < 0)
                return trimmedEnd;

            var inside = trimmedEnd[(openIndex + 1)..closeIndex].TrimStart();
            if (!StartsWithKeyword(inside, "Of"))
                return trimmedEnd;

            return trimmedEnd[..openIndex].TrimEnd();
        }

        private static bool EndsWithKeyword(string text, string keyword)
        {
            // The comparison ignores case. The character just before the match must not satisfy
            // IsIdentifierChar, so a keyword counts only as a separate word; at the start of the
            // text the match alone is enough.
            var trimmedEnd = text.TrimEnd();
            if (trimmedEnd.Length < keyword.Length)
                return false;

            var start = trimmedEnd.Length - keyword.Length;
            if (!string.Equals(trimmedEnd[start..], keyword, StringComparison.OrdinalIgnoreCase))
                return false;

            return start == 0 || !IsIdentifierChar(trimmedEnd[start - 1]);
        }

        private static int FindMatchingOpenParen(string text, int closeIndex)
        {
            // Scans forward from index 0 with a stack of open positions and skips string literals
            // whole. It returns the '(' paired with closeIndex, or -1 when the input is not
            // balanced up to that point.
            if (closeIndex < 0 || closeIndex >= text.Length || text[closeIndex] != ')')
                return -1;

            var stack = new Stack<int>();
            for (var i = 0; i <= closeIndex; i++)
            {
                if (TryReadStringSpan(text, i, out _, out var closingQuote))
                {
                    // A literal that is unclosed or extends past closeIndex means closeIndex lies
                    // inside a string, so no match is reported.
                    if (closingQuote < 0 || closingQuote > closeIndex)
                        return -1;
                    // Setting i to the closing quote lets the loop increment step just past the
                    // literal.
                    i = closingQuote;
                    continue;
                }

                if (text[i] == '(')
                {
                    stack.Push(i);
                    continue;
                }

                if (text[i] == ')')
                {
                    // A stray ')' anywhere before closeIndex fails the whole search, even if the
                    // group ending at closeIndex is itself balanced.
                    if (stack.Count == 0)
                        return -1;

                    var openIndex = stack.Pop();
                    // Example: for "f(a)(b)" with closeIndex 6, position 1 is pushed and popped at
                    // 3, then 4 is pushed and popped at 6, giving 4.
                    if (i == closeIndex)
                        return openIndex;
                }
            }

            return -1;
        }

        private static int FindMatchingOpenBracket(string text, int closeIndex)
        {
            // Same forward stack scan as FindMatchingOpenParen, applied to square brackets, with
            // string literals skipped the same way.
            if (closeIndex < 0 || closeIndex >= text.Length || text[closeIndex] != ']')
                return -1;

            var stack = new Stack<int>();
            for (var i = 0; i <= closeIndex; i++)
            {
                if (TryReadStringSpan(text, i, out _, out var closingQuote))
                {
                    if (closingQuote < 0 || closingQuote > closeIndex)
                        return -1;
                    i = closingQuote;
                    continue;
                }

                if (text[i] == '[')
                {
                    stack.Push(i);
                    continue;
                }

                if (text[i] == ']')
                {
                    if (stack.Count == 0)
                        return -1;

                    var openIndex = stack.Pop();
                    if (i == closeIndex)
                        return openIndex;
                }
            }

            return -1;
        }

        private static bool TryReadStringSpan(string text, int index, out int start, out int closingQuote)
        {
            // Returns true whenever a literal starts at index, even if it never closes; callers
            // must then treat closingQuote -1 as unclosed. start is the index of the prefix
            // character or the quote, whichever comes first.
            start = -1;
            closingQuote = -1;
            var interpolated = false;
            var searchIndex = index;

            // A $ or % counts as a prefix only when a quote follows immediately; otherwise it is
            // not a literal start.
            if ((text[index] == '$' || text[index] == '%') && index + 1 < text.Length && text[index + 1] == '"')
            {
                start = index;
                // For the % form, a doubled quote "" is the escape and backslash has no special
                // meaning. For plain and $ literals, a backslash escapes the next character.
                interpolated = text[index] == '%';
                searchIndex = index + 1;
            }
            else if (text[index] == '"')
            {
                start = index;
            }
            else
            {
                return false;
            }

            // The search begins after the opening quote, so the opening quote is never taken as
            // the closing one.
            for (var i = searchIndex + 1; i < text.Length; i++)
            {
                if (interpolated)
                {
                    if (text[i] == '"')
                    {
                        // Example: in %"a""b" the pair "" is stepped over and the final quote
                        // closes the literal.
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            i++;
                            continue;
                        }

                        closingQuote = i;
                        break;
                    }

                    continue;
                }

                // Example: in "a\"b" the backslash skips the escaped quote, and the last quote
                // closes the literal.
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    i++;
                    continue;
                }

                if (text[i] == '"')
                {
                    closingQuote = i;
                    break;
                }
            }

            return true;
        }

        // ── Leading-dot context completions ──

        private bool IsLeadingDotPrefix(CompletionContext context)
        {
            // dotPos is the character just before the partially typed prefix. For "Return .Bl"
            // with prefix "Bl", dotPos = 10 - 2 - 1 = 7, which is the dot.
            var line = context.LineTextUpToCursor;
            var prefix = context.Prefix;
            var dotPos = line.Length - prefix.Length - 1;
            if (dotPos < 0 || line[dotPos] != '.')
                return false;

            var exprEnd = dotPos - 1;
            while (exprEnd >= 0 && line[exprEnd] == ' ') exprEnd--;
            // Spaces before the dot are skipped first, so "x = ." is judged by '='.
            if (exprEnd < 0) return true; // . at start of line → always leading-dot

            var lastChar = line[exprEnd];
            // A word before the dot is normally a receiver ("x.Bl" is plain member access), unless
            // that word is a keyword or global function that may be followed by a dot.
            if (char.IsLetterOrDigit(lastChar) || lastChar == '_')
            {
                // Need to check if the preceding token is a language keyword (e.g. Return)
                var identEnd = exprEnd + 1;
                var identStart = exprEnd;
                while (identStart > 0 && (char.IsLetterOrDigit(line[identStart - 1]) || line[identStart - 1] == '_'))
                    identStart--;
                // For "Return .Bl" the word is "Return", which is then checked against the keyword
                // list.
                var preceding = line[identStart..identEnd];
                return IsLeadingDotKeyword(preceding);
            }

            // A closing parenthesis or quote ends a receiver expression, as in "f().x" or
            // "\"s\".x". Any other character, such as '(', ',' or '=', starts a fresh value, so a
            // dot after it is a leading dot.
            return lastChar != ')' && lastChar != '"';
        }

        /// <summary>Returns true if the given word is a language keyword that can be followed by . (e.g. Return, Assert).</summary>
        private bool IsLeadingDotKeyword(string word)
        {
            // Names of built-in global functions count as well, so a dot right after such a name
            // is treated as leading.
            return LeadingDotLanguageKeywords.Contains(word) || _builtInApiCatalog.ContainsGlobalFunction(word); // builtin global functions
        }

        /// <summary>Provide completions for a leading-dot context (e.g. in Return .).</summary>
        private CompletionResult GetLeadingDotCompletions(CompletionContext context)
        {
            // When no usable expected type is found, an empty list is still returned with the Dot
            // trigger.
            var items = new List<CompletionItem>();
            var expectedType = ResolveLeadingDotExpectedType(context);
            if (!CanProvideDotShorthandCompletions(expectedType))
                return new CompletionResult { Items = items, Trigger = CompletionTrigger.Dot };

            // The null-forgiving operator only silences the compiler; a null reaching this line
            // would throw at resolvedExpectedType.Name.
            var resolvedExpectedType = expectedType!;

            foreach (var member in EnumerateContextualDotShorthandMembers(resolvedExpectedType, context))
            {
                if (!MatchesPrefix(member.Name, context.Prefix))
                    continue;

                // Enum members and shared properties alike are given the Property kind. The detail
                // reads as a qualified name such as "Color.Red".
                items.Add(new CompletionItem
                {
                    Label = member.Name,
                    InsertText = member.Name,
                    Kind = CompletionItemKind.Property,
                    Detail = resolvedExpectedType.Name + "." + member.Name,
                    Description = member.Descriptor?.Description,
                    Deprecation = member.Descriptor?.Deprecation,
                });
            }

            // Sorting ignores case so the order matches the case-insensitive prefix matching.
            items.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Label, right.Label));

            return new CompletionResult { Items = items, Trigger = CompletionTrigger.Dot };
        }

        private TypeSymbol? ResolveLeadingDotExpectedType(CompletionContext context)
        {
            return ResolveLeadingDotExpectedType(context, context.LineTextUpToCursor);
        }

        /// <summary>
        /// The first source that yields a usable type wins. Checking the call argument first means
        /// "x = Paint(." uses Paint's parameter type rather than the type of x.
        /// </summary>
        private TypeSymbol? ResolveLeadingDotExpectedType(CompletionContext context, string line)
        {
            // 1. Call argument position: Target([.])
            var callArgType = TryResolveCallArgumentExpectedType(line, context);
            if (CanProvideDotShorthandCompletions(callArgType))
                return callArgType;

            // 2. Typed declaration: Var/Const x As Type = [.]
            var varDeclType = TryExtractVarDeclExpectedType(line);
            if (varDeclType is not null)
            {
                // The declared type name is resolved relative to the containing type and the body
                // scope at the cursor, so short or nested names resolve as they would in code.
                var resolvedVarDeclType = ResolveTypeName(
                    varDeclType,
                    context.ContainingTypeName,
                    GetBodyScope(context, context.CursorOffset));
                if (CanProvideDotShorthandCompletions(resolvedVarDeclType))
                    return resolvedVarDeclType;
            }

            // 3. Assignment statement: target = [.]
            var assignExpectedType = TryResolveAssignmentExpectedType(line, context);
            if (CanProvideDotShorthandCompletions(assignExpectedType))
                return assignExpectedType;

            // 4. Return statement: Return [.]
            var returnExpectedType = TryResolveReturnExpectedType(line, context);
            if (CanProvideDotShorthandCompletions(returnExpectedType))
                return returnExpectedType;

            // 5. Inside Select Case block: Case [.]
            var caseType = FindEnclosingSelectCaseType(context);
            if (CanProvideDotShorthandCompletions(caseType))
                return caseType;

            // 6. Otherwise no contextual expected type
            return null;
        }

        /// <summary>Extract declared type from a Var/Const declaration line, or return null.</summary>
        private static string? TryExtractVarDeclExpectedType(string line)
        {
            // Accepts only lines beginning with "Var " or "Const " that have a first " As "
            // followed by a type name and then '='. "Var c As Color = ." gives "Color", and "Var c
            // As Color" without '=' gives null.
            var trimmed = line.TrimStart();
            if (!trimmed.StartsWith("Var ", StringComparison.OrdinalIgnoreCase) &&
                !trimmed.StartsWith("Const ", StringComparison.OrdinalIgnoreCase))
                return null;

            var asIndex = trimmed.IndexOf(" As ", StringComparison.OrdinalIgnoreCase);
            if (asIndex < 0)
                return null;

            var remainder = trimmed[(asIndex + 4)..].TrimStart();
            var end = 0;
            // Dots are allowed so qualified type names like "IO.FileMode" are kept whole.
            while (end < remainder.Length && (char.IsLetterOrDigit(remainder[end]) || remainder[end] == '.' || remainder[end] == '_'))
                end++;

            if (end == 0)
                return null;

            var candidate = remainder[..end];
            if (!remainder[end..].TrimStart().StartsWith("="))
                return null;

            return candidate;
        }

        /// <summary>Resolve the RHS type of an assignment statement for contextual dot shorthand.</summary>
        private TypeSymbol? TryResolveAssignmentExpectedType(string line, CompletionContext context)
        {
            var assignTrimmed = line.TrimStart();
            // The last '=', '<' or '>' on the line is taken as the operator, so comparisons in
            // conditions are handled like assignments.
            var assignOp = assignTrimmed.LastIndexOfAny(new[] { '=', '<', '>' });
            // No operator, or an operator at the very start with nothing to its left, gives no
            // target.
            if (assignOp <= 0)
                return null;

            // Walk back past relational operator prefix
            var lhsEnd = assignOp;
            // Stepping back over adjacent operator characters removes compound operators. For "If
            // mode <> .", the last '>' is found, the walk backs up to '<', and the left side
            // becomes "If mode".
            while (lhsEnd > 0 && assignTrimmed[lhsEnd - 1] is '<' or '=' or '>')
                lhsEnd--;

            var assignLhs = assignTrimmed[..lhsEnd].TrimEnd();

            // Strip leading control keywords (If, While, Until) so the keyword isn't
            // mistaken for part of the assignment target expression.
            foreach (var keyword in new[] { "If", "While", "Until", "ElseIf" })
            {
                if (StartsWithKeyword(assignLhs, keyword))
                {
                    // Only one leading keyword is removed, so "If mode" becomes "mode".
                    assignLhs = assignLhs[keyword.Length..].TrimStart();
                    break;
                }
            }

            // Declarations are not read as assignments; a declaration without an "As" clause
            // therefore yields no expected type at all.
            if (string.IsNullOrWhiteSpace(assignLhs) ||
                StartsWithKeyword(assignLhs, "Var") ||
                StartsWithKeyword(assignLhs, "Const"))
                return null;

            // A synthetic dot is appended so the backward expression walker can be reused. For
            // "mode" it runs on "mode." with the dot at 4 and returns "mode".
            var assignExpr = ExtractExpressionBeforeDot(assignLhs + ".", assignLhs.Length);
            if (string.IsNullOrWhiteSpace(assignExpr))
                return null;

            return ResolveExpressionType(assignExpr, context);
        }

        /// <summary>Walk backwards through an argument list to find the expected type of the inner-most
        /// unclosed '(' on the line, filtering overloads that *definitely* can't accept it.
        ///
        /// Returns null if no argument position or no signatures could be resolved,
        /// or if the overloads disagree on the expected type at that position
        /// (e.g. Echo([.]) where ambiguous overloads could be AppStatus or Boolean).</summary>
        private TypeSymbol? TryResolveCallArgumentExpectedType(string line, CompletionContext context)
        {
            var openParen = FindInnermostUnclosedOpenParen(line);
            if (openParen < 0)
                return null;

            var argsBeforeCursor = line[(openParen + 1)..];
            // argIndex is used below as a zero-based index into each overload's parameter list.
            var argIndex = CountTopLevelArguments(argsBeforeCursor);
            var beforeParen = line[..openParen].TrimEnd();

            IReadOnlyList<MemberDescriptor> sigs;
            // A constructor call is recognised only when New precedes the name; everything else is
            // treated as a method call.
            if (TryExtractConstructorTypeName(beforeParen, out var ctorTypeName))
            {
                sigs = FindConstructorSignatures(ctorTypeName, out _, context);
            }
            else
            {
                var methodIdent = ExtractIdentifier(beforeParen);
                // Looks for a dot before the method name, skipping spaces. For "obj.Paint",
                // methodIdent is "Paint" and the index lands on 9 - 5 - 1 = 3, the dot, so the
                // receiver is "obj".
                var dotBeforeParen = beforeParen.Length - methodIdent.Length - 1;
                while (dotBeforeParen >= 0 && beforeParen[dotBeforeParen] == ' ') dotBeforeParen--;
                // Any other character before the name means there is no receiver, so the call is
                // resolved as unqualified.
                if (dotBeforeParen >= 0 && beforeParen[dotBeforeParen] != '.') dotBeforeParen = -1;
                string? receiverExpr = null;
                string methodName;

                if (dotBeforeParen >= 0)
                {
                    receiverExpr = ExtractExpressionBeforeDot(beforeParen, dotBeforeParen);
                    methodName = beforeParen[(dotBeforeParen + 1)..].Trim();
                }
                else
                {
                    methodName = ExtractIdentifier(beforeParen);
                }

                if (string.IsNullOrWhiteSpace(methodName))
                    return null;

                sigs = FindMethodSignatures(methodName, receiverExpr, context);
            }

            // Multiple overloads — filter by the argument at the cursor position.
            TypeSymbol? commonExpected = null;
            foreach (var sig in sigs)
            {
                // Parameters marked IsExtends are left out, so argument positions count only the
                // remaining parameters.
                var paramsAtIndex = sig.Parameters.Where(p => !p.IsExtends).ToList();
                TypeSymbol? paramType = null;

                if (argIndex < paramsAtIndex.Count)
                {
                    paramType = paramsAtIndex[argIndex].Type;
                }
                else
                {
                    // Past the last parameter, only a ParamArray can still accept arguments, and
                    // its type is used. An overload with too few parameters and no ParamArray
                    // contributes nothing.
                    var last = paramsAtIndex.LastOrDefault();
                    if (last is not null && last.IsParamArray)
                        paramType = last.Type;
                }

                // Unknown parameter types are ignored rather than treated as a conflict.
                if (paramType is not null && paramType != TypeSymbol.Unknown)
                {
                    // Overloads that disagree cancel the result. For example, Echo(AppStatus) and
                    // Echo(Boolean) at index 0 give null. With no signatures at all, null is
                    // returned as well.
                    if (commonExpected is not null && !commonExpected.Equals(paramType))
                        return null;
                    commonExpected = paramType;
                }
            }

            return commonExpected;
        }

        /// <summary>Resolve the return type of the enclosing method for Return expressions.
        /// Returns null if not a Return line or return type not known.
        /// For overloaded return types (Void|T), unwraps to the T part.</summary>
        private TypeSymbol? TryResolveReturnExpectedType(string line, CompletionContext context)
        {
            var trimmed = line.TrimStart();
            // Applies only to lines that begin with Return inside a known method.
            if (!StartsWithKeyword(trimmed, "Return") ||
                string.IsNullOrWhiteSpace(context.CurrentMethodName))
                return null;

            IReadOnlyList<MemberDescriptor> candidateSigs = Array.Empty<MemberDescriptor>();

            if (!string.IsNullOrWhiteSpace(context.ContainingTypeName))
                candidateSigs = GetSignatures(context.ContainingTypeName, context.CurrentMethodName);

            if (candidateSigs.Count == 0)
            {
                // Global method signatures are consulted only when the containing type supplies
                // none for this name.
                if (_typeCheckResult?.GlobalMethodSignatures.TryGetValue(context.CurrentMethodName, out var globalSigs) == true)
                    candidateSigs = globalSigs;
            }

            TypeSymbol? commonType = null;
            var anchorLine = AuthoredLineForBodyOffset(context, 0);
            var signatureScope = GetSeedScope(
                context,
                anchorLine ?? context.SourceLine,
                anchorLine);
            foreach (var sig in candidateSigs.Where(s => s.Kind == MemberDescriptorKind.Method))
            {
                var sigReturnType = sig.Type;
                // Skipping Void and Unknown lets a Sub/Function overload pair with one concrete
                // return type resolve to that type.
                if (sigReturnType == TypeSymbol.Unknown || sigReturnType == TypeSymbol.Void)
                    continue;
                // Two overloads with different concrete return types leave the expected type
                // undecided.
                if (commonType is not null && !commonType.Equals(sigReturnType))
                    return null;
                commonType = sigReturnType;
            }

            return commonType;
        }

        private IEnumerable<ContextualDotShorthandMember> EnumerateContextualDotShorthandMembers(
            TypeSymbol expectedType,
            CompletionContext context)
        {
            // Enums list only their declared member names, deduplicated case-insensitively. The
            // yield break keeps shared properties out of enum completions.
            if (TryGetDeclaredEnumMemberNames(expectedType.Name, out var declaredEnumMembers))
            {
                foreach (var memberName in declaredEnumMembers.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (TryResolveContextualDotShorthandMember(expectedType, memberName, context, out var resolution))
                        yield return resolution;
                }

                yield break;
            }

            // One case-insensitive set spans both passes. The first hit for a name wins, with
            // user-declared types taking priority over the catalog and nearer types over
            // ancestors; the name is recorded before resolution, so a rejected name is not retried
            // further up.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var current = expectedType;
            while (current != null && current != TypeSymbol.Unknown)
            {
                if (TryGetUserPropertyDescriptors(current.Name, out var properties))
                {
                    foreach (var property in properties.Values)
                    {
                        if (!property.IsShared || !seen.Add(property.Name))
                            continue;

                        // Every candidate is resolved against the original expected type, so
                        // inherited shared properties are still checked for compatibility and
                        // accessibility.
                        if (TryResolveContextualDotShorthandMember(expectedType, property.Name, context, out var resolution))
                            yield return resolution;
                    }
                }

                current = current.Parent;
            }

            // The second pass repeats the Parent walk over catalog members, keeping shared
            // properties whose names the first pass did not already take.
            current = expectedType;
            while (current != null && current != TypeSymbol.Unknown)
            {
                foreach (var member in _builtInApiCatalog.GetMembers(current.Name))
                {
                    if (member.Kind != MemberDescriptorKind.Property || !member.IsShared || !seen.Add(member.Name))
                        continue;

                    if (TryResolveContextualDotShorthandMember(expectedType, member.Name, context, out var resolution))
                        yield return resolution;
                }

                current = current.Parent;
            }
        }

        private bool TryResolveContextualDotShorthandMember(
            TypeSymbol expectedType,
            string memberName,
            CompletionContext context,
            out ContextualDotShorthandMember resolution)
        {
            // The enumerator path is lazy, so this check runs per member only as the caller
            // iterates.
            resolution = default!;
            if (!CanProvideDotShorthandCompletions(expectedType))
                return false;

            var resolvedExpectedType = expectedType!;

            if (TryGetDeclaredEnumMemberNames(resolvedExpectedType.Name, out var declaredEnumMembers))
            {
                // Enum membership ignores case, but the resolution keeps the requested spelling.
                if (!declaredEnumMembers.Contains(memberName, StringComparer.OrdinalIgnoreCase))
                    return false;

                // The enum type itself is the member's type, and the descriptor may be null when
                // neither source describes the member.
                resolution = new ContextualDotShorthandMember(
                    memberName,
                    resolvedExpectedType,
                    GetEnumMemberDescriptor(resolvedExpectedType.Name, memberName));
                return true;
            }

            return TryResolveContextualSharedProperty(resolvedExpectedType, memberName, context, out resolution);
        }

        private bool TryResolveContextualSharedProperty(
            TypeSymbol expectedType,
            string memberName,
            CompletionContext context,
            out ContextualDotShorthandMember resolution)
        {
            resolution = default!;

            var current = expectedType;
            while (current != null && current != TypeSymbol.Unknown)
            {
                // The first shared user declaration found up the Parent chain decides the outcome.
                // If it is incompatible or inaccessible the method returns false without trying
                // the catalog.
                if (TryGetUserPropertyDescriptors(current.Name, out var properties, out var declaringTypeName) &&
                    properties.TryGetValue(memberName, out var descriptor) &&
                    descriptor.IsShared)
                {
                    var specialized = SpecializeUserDefinedMember(expectedType, descriptor);
                    if (!IsCompatibleSharedProperty(specialized, expectedType) ||
                        !IsMemberAccessibleForCompletion(declaringTypeName, specialized.Access, context))
                    {
                        return false;
                    }

                    resolution = new ContextualDotShorthandMember(specialized.Name, specialized.Type, specialized);
                    return true;
                }

                current = current.Parent;
            }

            current = expectedType;
            while (current != null && current != TypeSymbol.Unknown)
            {
                // Among catalog overloads, only the first shared one is considered.
                var descriptor = _builtInApiCatalog.GetMemberOverloads(current.Name, memberName)
                    .FirstOrDefault(candidate => candidate.IsShared);

                if (descriptor is not null)
                {
                    // A shared catalog member of another kind, such as a method with the same
                    // name, stops the search with false.
                    if (descriptor.Kind != MemberDescriptorKind.Property)
                        return false;

                    // Catalog members go through SubstituteMemberType and the compatibility check,
                    // but not the accessibility check applied to user declarations.
                    var specialized = SubstituteMemberType(expectedType, descriptor);
                    if (!IsCompatibleSharedProperty(specialized, expectedType))
                        return false;

                    resolution = new ContextualDotShorthandMember(specialized.Name, specialized.Type, specialized);
                    return true;
                }

                current = current.Parent;
            }

            return false;
        }

        private bool TryGetDeclaredEnumMemberNames(string typeName, out IReadOnlyList<string> memberNames)
        {
            // A built-in enum needs both a catalog type and an entry in BuiltInEnumRegistry. User
            // enums take their member names from the keys of ClassProperties.
            if (_builtInApiCatalog.ContainsType(typeName) && BuiltInEnumRegistry.TryGetMembers(typeName, out var builtInEnumMembers))
            {
                memberNames = builtInEnumMembers.Select(member => member.Name).ToList();
                return true;
            }

            if (_typeCheckResult?.EnumNames.Contains(typeName) == true &&
                _typeCheckResult.ClassProperties.TryGetValue(typeName, out var userProperties))
            {
                memberNames = userProperties.Keys.ToList();
                return true;
            }

            // On failure an empty list is returned instead of null, so callers may still enumerate
            // it.
            memberNames = Array.Empty<string>();
            return false;
        }

        private MemberDescriptor? GetEnumMemberDescriptor(string typeName, string memberName)
        {
            // The user or property lookup comes first, then a shared catalog property with the
            // same name.
            var members = GetPropertyDescriptor(typeName, memberName);
            if (members is not null)
                return members;

            return _builtInApiCatalog.GetMemberOverloads(typeName, memberName)
                .FirstOrDefault(member => member.Kind == MemberDescriptorKind.Property && member.IsShared);
        }

        private bool TryGetUserPropertyDescriptors(string typeName, out IReadOnlyDictionary<string, MemberDescriptor> properties)
            => TryGetUserPropertyDescriptors(typeName, out properties, out _);

        private bool TryGetUserPropertyDescriptors(
            string typeName,
            out IReadOnlyDictionary<string, MemberDescriptor> properties,
            out string declaringTypeName)
        {
            // Tries the exact name, then the part after the last dot. declaringTypeName reports
            // which key matched and is later used for the accessibility check; for "Shapes.Circle"
            // falling back to "Circle" it reports "Circle".
            if (_typeCheckResult?.ClassPropertyDescriptors.TryGetValue(typeName, out properties) == true)
            {
                declaringTypeName = typeName;
                return true;
            }

            var dotIdx = typeName.LastIndexOf('.');
            if (dotIdx >= 0)
            {
                var stripped = typeName[(dotIdx + 1)..];
                if (_typeCheckResult?.ClassPropertyDescriptors.TryGetValue(stripped, out properties) == true)
                {
                    declaringTypeName = stripped;
                    return true;
                }
            }

            // properties is null on failure, so callers must test the return value before using
            // it.
            properties = null!;
            declaringTypeName = typeName;
            return false;
        }

        private bool IsMemberAccessibleForCompletion(string declaringTypeName, AccessModifier access, CompletionContext context)
        {
            // Public members are always visible. Any other level requires a known containing type.
            if (access == AccessModifier.Public)
                return true;

            var normalizedContainingType = NormalizeContainingTypeName(context.ContainingTypeName);
            if (string.IsNullOrWhiteSpace(normalizedContainingType))
                return false;

            // Inside the declaring type itself, every access level is allowed.
            if (TypeNamesReferToSameType(normalizedContainingType!, declaringTypeName))
                return true;

            // For module types, only Protected members are shown, and only within the module as
            // IsWithinModuleForCompletion decides.
            if (IsModuleTypeNameForCompletion(declaringTypeName))
                return access == AccessModifier.Protected && IsWithinModuleForCompletion(declaringTypeName, normalizedContainingType!);

            // Levels other than Public and Protected are therefore visible only within the
            // declaring type.
            if (access != AccessModifier.Protected)
                return false;

            var declaringType = ResolveTypeName(declaringTypeName);
            if (declaringType is null || declaringType == TypeSymbol.Unknown)
                return false;

            var containingType = ResolveTypeName(normalizedContainingType!);
            // A Protected member is visible from a type assignable to the declaring type; both
            // names must resolve to known types.
            return containingType is not null
                && containingType != TypeSymbol.Unknown
                && containingType.IsAssignableTo(declaringType);
        }

        private List<MemberDescriptor> FilterAccessibleOverloads(
            string declaringTypeName,
            IReadOnlyList<MemberDescriptor> signatures,
            CompletionContext context)
        {
            // Keeps the overloads in their original order in a new list, which may be empty when
            // none are accessible.
            var accessibleOverloads = new List<MemberDescriptor>();

            foreach (var signature in signatures)
            {
                if (IsMemberAccessibleForCompletion(declaringTypeName, signature.Access, context))
                    accessibleOverloads.Add(signature);
            }

            return accessibleOverloads;
        }

    }
}
