using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Telsaren.Compiler;

namespace Telsaren.Studio.Services;

public partial class CompletionProvider
{
    /// <summary>
    /// Collects every candidate overload for a call, in display order. With a receiver, it takes
    /// the receiver type's own source and built-in methods, then each ancestor's. Built-in members,
    /// including inherited ones, are specialized against the receiver type. It returns an empty
    /// list when the receiver type cannot be resolved.
    /// </summary>
    List<MemberDescriptor> FindMethodSignatures(string methodName, string? receiverExpr,
        CompletionContext context)
    {
        var results = new List<MemberDescriptor>();

        if (receiverExpr != null)
        {
            // Resolve the receiver's type
            var receiverType = ResolveExpressionType(receiverExpr, context);
            if (receiverType != null && receiverType != TypeSymbol.Unknown)
            {
                // Find matching method signatures for this type
                var filteredTypeSignatures = FilterAccessibleOverloads(
                    receiverType.Name, GetSignatures(receiverType, methodName), context);
                results.AddRange(AttachMemberDescriptions(receiverType.Name,
                    filteredTypeSignatures));
                results.AddRange(_builtInApiCatalog!.GetMemberOverloads(receiverType.Name, methodName)
                    .Where(member => member.Kind == MemberDescriptorKind.Method)
                    .Select(member => SubstituteMemberType(receiverType, member)));

                // Also check parent classes
                var parent = receiverType.Parent;
                while (parent != null)
                {
                    var filteredParentSignatures = FilterAccessibleOverloads(
                        parent.Name, GetSignatures(parent, methodName), context);
                    results.AddRange(AttachMemberDescriptions(parent.Name,
                        filteredParentSignatures));
                    results.AddRange(_builtInApiCatalog!.GetMemberOverloads(parent.Name, methodName)
                        .Where(member => member.Kind == MemberDescriptorKind.Method)
                        .Select(member => SubstituteMemberType(receiverType, member)));
                    parent = parent.Parent;
                }
            }
        }
        else
        {
            // Imported module methods are used only when no class, global or built-in function of
            // that name was found, so those always take precedence.
            var resolvedUserMethod = false;

            // Bare call: check class methods, then base classes.
            if (!string.IsNullOrEmpty(context.ContainingTypeName))
            {
                for (var owner = ResolveTypeName(context.ContainingTypeName); owner != null && owner != TypeSymbol.Unknown; owner = owner.Parent)
                {
                    var typeSignatures = GetSignatures(owner.Name, methodName);
                    if (typeSignatures.Count <= 0)
                    {
                        continue;
                    }

                    resolvedUserMethod = true;
                    var filteredTypeSignatures = FilterAccessibleOverloads(
                        owner.Name, typeSignatures, context);
                    results.AddRange(AttachMemberDescriptions(
                        owner.Name,
                        FilterBareCallOverloads(filteredTypeSignatures, context.IsCurrentMethodShared)));
                    // The nearest type in the chain that declares the name hides the overloads of
                    // all its base types.
                    break;
                }
            }

            // Bare call: check global functions.
            if (_typeCheckResult?.GlobalMethodSignatures.TryGetValue(methodName, out var globalSigs) == true)
            {
                resolvedUserMethod = true;
                results.AddRange(AttachMemberDescriptions("", globalSigs));
            }

            var builtInGlobals = _builtInApiCatalog!.GetGlobalFunctionOverloads(methodName);
            if (builtInGlobals.Count > 0)
            {
                resolvedUserMethod = true;
            }

            // Adding an empty list is harmless, so built-ins are appended without a check.
            results.AddRange(builtInGlobals);

            if (!resolvedUserMethod &&
                CanResolveImportedModuleMethodAsBareCall(
                    methodName, context, out var importedResolution))
            {
                results.AddRange(AttachMemberDescriptions(
                    importedResolution.DeclaringTypeName,
                    importedResolution.Overloads));
            }
        }

        return results;
    }

    /// <summary>
    /// Fails when a parameter or a local visible before the cursor has the same name. It also fails
    /// when a module context of the body scope already declares a method or property by that name.
    /// Only a Resolved lookup result succeeds; resolution is null in every failure case.
    /// </summary>
    bool CanResolveImportedModuleMethodAsBareCall(
        string methodName,
        CompletionProvider.CompletionContext context,
        out CompletionProvider.ImportedModuleMethod resolution)
    {
        resolution = null!;

        // Parameters and locals in scope shadow inherited and imported names.
        if (context.MethodParameters.Any(parameter =>
                string.Equals(parameter.Name, methodName, StringComparison.OrdinalIgnoreCase)) ||
            ScanLocalVariables(context.MethodBodyText, context.CursorOffset)
                .Any(local => string.Equals(local.Name, methodName, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        var bodyScope = GetBodyScope(context, context.CursorOffset);

        // Keep inherited source members ahead of imported modules.
        if (bodyScope != null)
        {
            foreach (var moduleContext in bodyScope.ModuleContexts)
            {
                if (_typeCheckResult != null &&
                    _typeCheckResult.ClassMethodSignatures.TryGetValue(moduleContext, out var methods) &&
                    methods.ContainsKey(methodName))
                {
                    return false;
                }

                if (_typeCheckResult != null &&
                    _typeCheckResult.ClassPropertyDescriptors.TryGetValue(moduleContext, out var properties) &&
                    properties.ContainsKey(methodName))
                {
                    return false;
                }
            }
        }

        if (ResolveImportedModuleMethod(methodName, bodyScope, context, out var importedResolution) != ImportedMemberLookup.Resolved)
        {
            return false;
        }

        resolution = importedResolution;
        return true;
    }


    /// <summary>
    /// Returns an empty array, never null, when the type or method is unknown or the type check has
    /// not run.
    /// </summary>
    IReadOnlyList<MemberDescriptor> GetSignatures(string typeName, string methodName)
    {
        if (_typeCheckResult?.ClassMethodSignatures.TryGetValue(typeName, out var classSigs) == true &&
            classSigs.TryGetValue(methodName, out var sigs))
        {
            return sigs;
        }

        return Array.Empty<MemberDescriptor>();
    }

    /// <summary>
    /// Returns the receiver type's overloads of a method, specialized for the receiver.
    /// </summary>
    internal IReadOnlyList<MemberDescriptor> GetSignatures(TypeSymbol receiverType, string methodName)
    {
        return GetSignatures(receiverType.Name, methodName)
            .Select(signature => SpecializeUserDefinedMember(receiverType, signature))
            .ToList();
    }

    /// <summary>
    /// Scans only text before the cursor, so a variable declared after the caret is never offered.
    /// The first declaration of a name wins (case-insensitive); later redeclarations are ignored.
    /// Catch variables of still-open Try blocks come first in the result, innermost first, so they
    /// shadow earlier locals with the same name.
    /// </summary>
    internal static List<ScannedLocal> ScanLocalVariables(string text, int upToOffset)
    {
        var locals = new List<ScannedLocal>();
        var blockLocals = new List<ScannedLocal>();
        var declaredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var catchScopes = new List<ScannedLocal?>();
        var limit = Math.Min(upToOffset, text.Length);
        var span = text.AsSpan(0, limit);
        var index = 0;
        var inBlockComment = false;

        while (index < limit)
        {
            var lineStart = index;
            var lineEnd = index;
            while (lineEnd < limit && span[lineEnd] is not ('\n' or '\r'))
            {
                lineEnd++;
            }

            var lineSpan = span[lineStart..lineEnd];
            if (lineEnd >= limit)
            {
                index = limit;
            }
            else if (span[lineEnd] == '\r' && lineEnd + 1 < limit && span[lineEnd + 1] == '\n')
            {
                index = lineEnd + 2;
            }
            else
            {
                index = lineEnd + 1;
            }

            // Comment state carries across lines through inBlockComment, so a block comment
            // spanning several lines hides every declaration inside it.
            var trimmed = TelsarenLexicalHelper.StripComment(lineSpan.ToString(), ref inBlockComment).AsSpan().Trim();
            UpdateCatchScopes(trimmed, catchScopes, lineStart);
            // blockLocals is reused per line; clearing it keeps one line's declarations from being
            // added again on the next.
            blockLocals.Clear();

            // A For line is only tried when the line is not a Var or Const declaration. The loop
            // scan gets the locals found so far, so a For Each over an earlier Dictionary local
            // can infer its KeyValuePair type.
            if (!TryScanLocalDeclarations(trimmed, blockLocals) &&
                TryScanLoopVariable(trimmed, locals, out var loopLocal))
            {
                blockLocals.Add(loopLocal);
            }

            foreach (var local in blockLocals)
            {
                if (declaredNames.Add(local.Name))
                {
                    locals.Add(local with { DeclarationOffset = lineStart });
                }
            }
        }

        var active = new List<ScannedLocal>();
        var activeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Walk from the innermost open Try outward so the nearest Catch variable claims a
        // duplicated name before outer ones or plain locals.
        for (var i = catchScopes.Count - 1; i >= 0; i--)
        {
            if (catchScopes[i] is not ScannedLocal local)
            {
                continue;
            }

            if (activeNames.Add(local.Name))
            {
                active.Add(local);
            }
        }

        foreach (var local in locals)
        {
            if (activeNames.Add(local.Name))
            {
                active.Add(local);
            }
        }

        return active;
    }

    /// <summary>
    /// Keeps one slot per open Try: null until a Catch with a typed variable fills it. Finally
    /// clears the slot because the catch variable is out of scope there. End Try is tested before
    /// Try, since "End Try" would otherwise not match but must pop rather than push.
    /// </summary>
    static void UpdateCatchScopes(ReadOnlySpan<char> trimmed, List<ScannedLocal?> catchScopes, int lineOffset)
    {
        if (StartsWithTwoWordKeyword(trimmed, "End", "Try"))
        {
            if (catchScopes.Count > 0) catchScopes.RemoveAt(catchScopes.Count - 1);
            return;
        }

        if (StartsWithKeyword(trimmed, "Catch"))
        {
            // A Catch with no open Try, or without a "name As Type" form, leaves the stack
            // unchanged.
            if (catchScopes.Count > 0 && TryScanCatchVariable(trimmed, out var local))
            {
                catchScopes[^1] = local with { DeclarationOffset = lineOffset };
            }
            return;
        }

        if (StartsWithKeyword(trimmed, "Finally"))
        {
            if (catchScopes.Count > 0) catchScopes[^1] = null;
            return;
        }

        if (StartsWithKeyword(trimmed, "Try"))
        {
            catchScopes.Add(null);
        }
    }

    static bool TryScanCatchVariable(ReadOnlySpan<char> trimmed, out ScannedLocal local)
    {
        local = default;
        if (!StartsWithKeyword(trimmed, "Catch"))
        {
            return false;
        }

        // 5 is the length of "Catch"; StartsWithKeyword has already confirmed that prefix.
        var after = trimmed[5..].TrimStart();
        var nameEnd = ReadIdentifierEnd(after, 0);
        if (nameEnd == 0)
        {
            return false;
        }

        var afterName = after[nameEnd..].TrimStart();
        if (!StartsWithKeyword(afterName, "As"))
        {
            return false;
        }

        var typeName = ReadTypeName(afterName[2..].TrimStart());
        if (typeName == null)
        {
            return false;
        }

        local = new ScannedLocal(after[..nameEnd].ToString(), typeName, null, false);
        return true;
    }

    static bool TryScanLocalDeclarations(
        ReadOnlySpan<char> trimmed,
        List<ScannedLocal> locals)
    {
        int declarationKeywordLength;
        bool isConst;
        if (StartsWithKeyword(trimmed, "Var"))
        {
            declarationKeywordLength = 3;
            isConst = false;
        }
        else if (StartsWithKeyword(trimmed, "Const"))
        {
            declarationKeywordLength = 5;
            isConst = true;
        }
        else
        {
            return false;
        }

        var after = trimmed[declarationKeywordLength..].TrimStart();
        var nameEnd = ReadIdentifierEnd(after, 0);
        if (nameEnd == 0)
        {
            return false;
        }

        var name = after[..nameEnd].ToString();
        string? typeName = null;
        string? initText = null;
        var returnsArray = false;
        var afterName = after[nameEnd..].TrimStart();

        // A multi-name Var such as "Var a, b, c As Integer" gives every name the same type. The
        // type is kept only when nothing follows it and it is not an "As New" form; otherwise all
        // names stay untyped. Const lines never take this path.
        if (!isConst && afterName.StartsWith(",".AsSpan()))
        {
            locals.Add(new ScannedLocal(name, null, null, false));
            while (afterName.StartsWith(",".AsSpan()))
            {
                afterName = afterName[1..].TrimStart();
                // A trailing comma or a non-identifier stops the list, keeping the names read so
                // far.
                if (afterName.IsEmpty || (!char.IsLetter(afterName[0]) && afterName[0] != '_'))
                {
                    return true;
                }

                nameEnd = ReadIdentifierEnd(afterName, 0);
                var additionalName = afterName[..nameEnd].ToString();
                // A lone underscore or a keyword ends the list rather than being taken as a
                // variable name.
                if (additionalName == "_" || Lexer.IsKeyword(additionalName))
                {
                    return true;
                }

                locals.Add(new ScannedLocal(additionalName, null, null, false));
                afterName = afterName[nameEnd..].TrimStart();
            }

            if (StartsWithKeyword(afterName, "As"))
            {
                var typeSpan = afterName[2..].TrimStart();
                var typeNameEnd = ReadTypeNameEnd(typeSpan);
                if (!StartsWithKeyword(typeSpan, "New") && typeNameEnd > 0 && typeSpan[typeNameEnd..].Trim().IsEmpty)
                {
                    typeName = ReadTypeName(typeSpan);
                }
            }

            // This overwrites every entry in the list, not only the ones added here, so the caller
            // must pass an empty list; ScanLocalVariables clears blockLocals before each line.
            for (var i = 0; i < locals.Count; i++)
            {
                locals[i] = locals[i] with { TypeName = typeName };
            }

            return true;
        }

        // "Var x() As T" marks an array; the parentheses are consumed before looking for As.
        if (afterName.StartsWith("()".AsSpan()))
        {
            returnsArray = true;
            afterName = afterName[2..].TrimStart();
        }

        if (StartsWithKeyword(afterName, "As"))
        {
            var typeSpan = afterName[2..].TrimStart();
            // For "As New T(...)" the declared type is the constructed type, so New is skipped.
            if (StartsWithKeyword(typeSpan, "New"))
            {
                typeSpan = typeSpan[3..].TrimStart();
            }

            typeName = ReadTypeName(typeSpan);
        }
        else if (afterName.Length > 0 && afterName[0] == '=')
        {
            var initSpan = afterName[1..].Trim();
            if (initSpan.Length > 0)
            {
                initText = initSpan.ToString();
            }
        }

        locals.Add(new ScannedLocal(name, typeName, initText, returnsArray, isConst));
        return true;
    }

    /// <summary>
    /// Scans the loop variable declared by a For or For Each statement.
    /// </summary>
    static bool TryScanLoopVariable(ReadOnlySpan<char> trimmed, IReadOnlyList<ScannedLocal> existingLocals, out ScannedLocal local)
    {
        local = default!;
        if (!StartsWithKeyword(trimmed, "For"))
        {
            return false;
        }

        var index = "For".Length;
        index = SkipWhitespace(trimmed, index);
        var isEach = false;
        if (StartsWithKeyword(trimmed[index..], "Each"))
        {
            isEach = true;
            index += "Each".Length;
            index = SkipWhitespace(trimmed, index);
        }

        var identifierEnd = ReadIdentifierEnd(trimmed, index);
        if (identifierEnd == index)
        {
            return false;
        }

        var name = trimmed[index..identifierEnd].ToString();

        var afterName = trimmed[identifierEnd..].TrimStart();
        string? typeName = null;
        if (StartsWithKeyword(afterName, "As"))
        {
            var typeSpan = afterName[2..].TrimStart();
            var typeNameEnd = ReadTypeNameEnd(typeSpan);
            if (typeNameEnd > 0)
            {
                typeName = typeSpan[..typeNameEnd].ToString().Trim();
                // A For Each variable typed as bare KeyValuePair is refined from the source
                // collection. For example, "For Each kv As KeyValuePair In d", where d is
                // Dictionary(Of String, Integer), yields "KeyValuePair(Of String, Integer)". If no
                // match is found, the plain name is kept.
                if (isEach && IsUnparameterizedTypeName(typeName, "KeyValuePair"))
                {
                    typeName = TryInferKeyValuePairLoopTypeName(typeSpan[typeNameEnd..], existingLocals) ?? typeName;
                }
            }
        }

        local = new ScannedLocal(name, typeName, null, false);
        return true;
    }

    static string? TryInferKeyValuePairLoopTypeName(
        ReadOnlySpan<char> afterTypeName,
        IReadOnlyList<ScannedLocal> existingLocals)
    {
        var afterLoopName = afterTypeName.TrimStart();
        if (!StartsWithKeyword(afterLoopName, "In"))
        {
            return null;
        }

        var source = afterLoopName[2..].TrimStart();
        var sourceNameEnd = ReadIdentifierEnd(source, 0);
        if (sourceNameEnd == 0)
        {
            return null;
        }

        var sourceName = source[..sourceNameEnd].ToString();
        // Only a local whose declared type text is a Dictionary with exactly two top-level
        // arguments can supply the types; the first such match by name wins.
        foreach (var sourceLocal in existingLocals)
        {
            if (!string.Equals(sourceLocal.Name, sourceName, StringComparison.OrdinalIgnoreCase) ||
                !TryGetDictionaryTypeArguments(sourceLocal.TypeName, out var keyType, out var valueType))
            {
                continue;
            }

            return $"KeyValuePair(Of {keyType}, {valueType})";
        }

        return null;
    }

    static bool IsUnparameterizedTypeName(string? typeName, string expectedName)
    {
        return string.Equals(typeName?.Trim(), expectedName, StringComparison.OrdinalIgnoreCase);
    }

    static bool StartsWithKeyword(ReadOnlySpan<char> text, string keyword)
    {
        if (!text.StartsWith(keyword.AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A keyword matches only as a whole word, so "Variable" does not count as "Var". Matching
        // ignores case.
        return text.Length == keyword.Length || !IsIdentifierChar(text[keyword.Length]);
    }

    static bool StartsWithTwoWordKeyword(ReadOnlySpan<char> text, string first, string second)
    {
        if (!StartsWithKeyword(text, first))
        {
            return false;
        }

        return StartsWithKeyword(text[first.Length..].TrimStart(), second);
    }

    static int SkipWhitespace(ReadOnlySpan<char> text, int index)
    {
        while (index < text.Length && char.IsWhiteSpace(text[index]))
        {
            index++;
        }
        return index;
    }

    static int ReadIdentifierEnd(ReadOnlySpan<char> text, int start)
    {
        var end = start;
        while (end < text.Length && IsIdentifierChar(text[end]))
        {
            end++;
        }
        return end;
    }

    static string? ReadTypeName(ReadOnlySpan<char> text)
    {
        var end = ReadTypeNameEnd(text);
        if (end == 0)
        {
            return null;
        }

        return text[..end].ToString().Trim();
    }

    /// <summary>
    /// Returns the length of a dotted name plus an optional "(Of ...)" list with nested
    /// parentheses. For example, "Dictionary(Of String, List(Of Integer)) x" gives 39. Parentheses
    /// that are not an Of list, or an unclosed list, end the name before the "(".
    /// </summary>
    static int ReadTypeNameEnd(ReadOnlySpan<char> text)
    {
        var end = ReadIdentifierEnd(text, 0);
        if (end == 0)
        {
            return 0;
        }

        while (end < text.Length && text[end] == '.')
        {
            var segmentEnd = ReadIdentifierEnd(text, end + 1);
            // A trailing dot with no identifier after it is left outside the name.
            if (segmentEnd == end + 1)
            {
                break;
            }

            end = segmentEnd;
        }

        var afterName = SkipWhitespace(text, end);
        if (afterName >= text.Length || text[afterName] != '(')
        {
            return end;
        }

        var afterParen = SkipWhitespace(text, afterName + 1);
        if (!StartsWithKeyword(text[afterParen..], "Of"))
        {
            return end;
        }

        var depth = 0;
        for (var i = afterName; i < text.Length; i++)
        {
            if (text[i] == '(')
            {
                depth++;
                continue;
            }

            if (text[i] == ')')
            {
                depth--;
                if (depth == 0)
                {
                    return i + 1;
                }
            }
        }

        return end;
    }

    static bool TryGetDictionaryTypeArguments(string? typeName, out string keyType, out string valueType)
    {
        keyType = "";
        valueType = "";
        if (string.IsNullOrWhiteSpace(typeName))
        {
            return false;
        }

        var normalized = typeName.Trim();
        // Only the exact text "(Of " with a single space is recognised, and the whole name must
        // end with ")".
        var dictionaryIndex = normalized.IndexOf("(Of ", StringComparison.OrdinalIgnoreCase);
        if (dictionaryIndex < 0 || !normalized.EndsWith(')'))
        {
            return false;
        }

        var rawName = normalized[..dictionaryIndex];
        if (!string.Equals(rawName, "Dictionary", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var argsStart = dictionaryIndex + "(Of ".Length;
        // The slice drops "(Of " and the final ")"; splitting only at depth zero keeps nested
        // generic arguments such as "List(Of Integer)" whole.
        var args = SplitTopLevelTypeArguments(normalized[argsStart..^1]);
        if (args.Count != 2)
        {
            return false;
        }

        keyType = args[0];
        valueType = args[1];
        return true;
    }

    static List<string> SplitTopLevelTypeArguments(string args)
    {
        var result = new List<string>();
        var start = 0;
        var depth = 0;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case '(':
                    depth++;
                    break;
                case ')':
                    depth--;
                    break;
                case ',':
                    if (depth == 0)
                    {
                        result.Add(args[start..i].Trim());
                        start = i + 1;
                    }
                    break;
            }
        }

        result.Add(args[start..].Trim());
        return result;
    }

    /// <summary>
    /// Returns null for empty text, an unterminated string, or unbalanced brackets, so callers can
    /// tell "unknown" apart from a real count. For example, "a, f(b, c), [d, e]" counts 3. Commas
    /// inside strings, parentheses or brackets do not count.
    /// </summary>
    static int? TryCountTopLevelArguments(string argumentText)
    {
        var trimmed = argumentText.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        var count = 1;
        var parenDepth = 0;
        var bracketDepth = 0;
        for (var i = 0; i < trimmed.Length; i++)
        {
            if (TryReadStringSpan(trimmed, i, out _, out var stringEnd))
            {
                if (stringEnd < 0)
                {
                    return null;
                }

                i = stringEnd;
                continue;
            }

            switch (trimmed[i])
            {
                case '(':
                    parenDepth++;
                    break;
                case ')':
                    parenDepth--;
                    break;
                case '[':
                    bracketDepth++;
                    break;
                case ']':
                    bracketDepth--;
                    break;
                case ',' when parenDepth == 0 && bracketDepth == 0:
                    count++;
                    break;
            }

            // A closing bracket that comes before its opener makes the text invalid at once.
            if (parenDepth < 0 || bracketDepth < 0)
            {
                return null;
            }
        }

        return parenDepth == 0 && bracketDepth == 0 ? count : null;
    }

    static bool IsIdentifierChar(char ch) => char.IsLetterOrDigit(ch) || ch == '_';


    /// <summary>
    /// Accepts only a leading dot followed by one identifier, such as ".Name"; anything with
    /// further dots or calls is refused.
    /// </summary>
    static bool TryExtractSimpleDotShorthandMember(string expression, out string memberName)
    {
        memberName = "";
        if (expression.Length < 2 || expression[0] != '.' || (!char.IsLetter(expression[1]) && expression[1] != '_'))
        {
            return false;
        }

        for (var i = 2; i < expression.Length; i++)
        {
            if (!IsIdentifierChar(expression[i]))
            {
                return false;
            }
        }

        memberName = expression[1..];
        return true;
    }

    /// <summary>
    /// Cuts the line just after the last whole-word, case-insensitive occurrence of the expression.
    /// For example, for line "x.Foo.FooBar" and expression "Foo", the match at 6 is rejected
    /// because 'B' follows, and "x.Foo" is returned. If there is no match, the line is returned
    /// whole.
    /// </summary>
    static string GetLineTextThroughExpression(string line, string expression)
    {
        if (string.IsNullOrEmpty(line) || string.IsNullOrEmpty(expression) || expression.Length > line.Length)
        {
            return line;
        }

        var searchStart = line.Length - expression.Length;
        while (searchStart >= 0)
        {
            var matchIdx = line.LastIndexOf(expression, searchStart, StringComparison.OrdinalIgnoreCase);
            if (matchIdx < 0)
            {
                break;
            }

            var matchEnd = matchIdx + expression.Length;
            if (matchEnd == line.Length || !IsIdentifierChar(line[matchEnd]))
            {
                return line[..matchEnd];
            }

            // Steps left past the rejected match. When the match is at 0, searchStart becomes -1
            // and the loop ends.
            searchStart = matchIdx - 1;
        }

        return line;
    }
    internal static string FormatMemberDetail(MemberDescriptor member)
    {
        if (member.ConstantValue != null)
        {
            // String constants are JSON-escaped so quotes and control characters appear as a
            // quoted literal. Other values use invariant culture, so decimals always show a '.'
            // separator.
            var valueText = member.ConstantValue is string s
                ? JsonSerializer.Serialize(s)
                : Convert.ToString(member.ConstantValue, CultureInfo.InvariantCulture);
            return "Constant " + member.Name + " As " + FormatTypeName(member.Type) + " = " + valueText;
        }

        string prefix = member.IsShared ? "Shared " : "";

        if (member.Kind == MemberDescriptorKind.Property)
        {
            var readonlyPrefix = member.IsReadonly ? "Readonly " : "";
            return prefix + readonlyPrefix + "Property " + member.Name + " As " + FormatTypeName(member.Type);
        }

        var paramList = string.Join(", ", member.Parameters.Select(FormatParameter));
        // Sub versus Function depends on reference identity with TypeSymbol.Void, not on a
        // comparison by name.
        if (ReferenceEquals(member.Type, TypeSymbol.Void))
        {
            return prefix + "Sub " + member.Name + "(" + paramList + ")";
        }

        var arraySuffix = member.IsArrayReturn ? "()" : "";
        return prefix + "Function " + member.Name + "(" + paramList + ") As " +
               FormatTypeName(member.Type) + arraySuffix;
    }

    internal static string FormatConstructorDetail(string typeName, MemberDescriptor member, bool includeNewKeyword = true)
    {
        var paramList = string.Join(", ", member.Parameters.Select(FormatParameter));
        var head = includeNewKeyword ? "New " + typeName : "Constructor";
        return head + "(" + paramList + ")";
    }

    internal static string FormatParameter(ParameterDescriptor p)
    {
        var byRef = p.IsByRef ? "ByRef " : "";
        var optional = p.IsOptional ? "Optional " : "";
        var paramArray = p.IsParamArray ? "ParamArray " : "";
        var extends = p.IsExtends ? "Extends " : "";
        var assigns = p.IsAssigns ? "Assigns " : "";
        // The modifier order is fixed for display: Optional, ParamArray, Extends, ByRef, Assigns.
        return optional + paramArray + extends + byRef + assigns + p.Name + " As " + FormatTypeName(p.Type);
    }

    /// <summary>
    /// A name is hidden from type positions when it is a nested type's short name or a module name.
    /// </summary>
    bool IsUserTypeNameAvailableInTypePositions(string name)
    {
        if (_nestedShortNames.Contains(name))
        {
            return false;
        }

        return _typeCheckResult?.ModuleNames.Contains(name) != true;
    }


    static string FormatTypeName(TypeSymbol type)
    {
        if (type.TypeArguments is { Count: > 0 } typeArguments)
        {
            return type.Name + "(Of " + string.Join(", ", type.TypeArguments.Select(FormatTypeName)) + ")";
        }

        return type.Name;
    }

    internal string FormatPropertyOrConstantDetail(string typeName, string memberName, TypeSymbol memberType)
    {
        var isConstant = IsConstant(typeName, memberName);
        // Constants never get the Shared prefix, even when the property lookup reports them as
        // shared.
        var prefix = !isConstant && IsSharedProperty(typeName, memberName) ? "Shared " : "";
        var kind = isConstant ? "Constant" : (IsReadonlyProperty(typeName, memberName) ? "Readonly Property" : "Property");
        var detail = prefix + kind + " " + memberName + " As " + FormatTypeName(memberType);

        if (isConstant &&
            _typeCheckResult?.ConstantValues.TryGetValue(typeName, out var typeConstants) == true &&
            typeConstants.TryGetValue(memberName, out var valueText) &&
            !string.IsNullOrWhiteSpace(valueText))
        {
            detail += " = " + valueText;
        }

        return detail;
    }

    internal MemberDescriptor? GetPropertyDescriptor(string typeName, string memberName)
    {
        if (_typeCheckResult?.ClassPropertyDescriptors.TryGetValue(typeName, out var typeProps) == true &&
            typeProps.TryGetValue(memberName, out var member))
        {
            return member;
        }

        return null;
    }

    internal MemberDescriptor? GetEventDescriptor(string typeName, string eventName)
    {
        if (_typeCheckResult?.ClassEvents.TryGetValue(typeName, out var typeEvents) == true &&
            typeEvents.TryGetValue(eventName, out var member))
        {
            return member;
        }

        return null;
    }
}
