/*
 * Collects method overloads for signature help and tracks which local names are visible at the
 * cursor. FindMethodSignatures draws overloads from the type-check result (_typeCheckResult) and
 * the built-in catalog (_builtInApiCatalog), either along a receiver's ancestry or through
 * bare-call scopes. Imported module methods are used only when
 * CanResolveImportedModuleMethodAsBareCall finds no parameter, local or module member of the same
 * name. ScanLocalVariables is a static, text-only scanner that keeps a stack of LocalScope
 * entries. Its helpers push and pop those scopes line by line as block keywords open and close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.Studio.Services;

public partial class CompletionProvider
{
    /// <summary>
    /// Look up method signatures for a method name. If receiverExpr is provided,
    /// resolve the receiver's type and collect user-declared and built-in member
    /// overloads from it and its superclass chain.
    ///
    /// When receiverExpr is null (bare call inside a class), the containing type's
    /// inheritance chain is walked until a class declares a matching signature set.
    /// That set is added together with top-level global methods and built-in global
    /// functions of the same name. Imported module methods are only consulted when
    /// none of these matched.
    /// </summary>
    private List<MemberDescriptor> FindMethodSignatures(string methodName, string? receiverExpr, CompletionContext context)
    {
        var signatures = new List<MemberDescriptor>();

        if (receiverExpr != null)
        {
            // Try to resolve the receiver to a type: either a type name (Config.) or an expression (z.)
            var receiverType = ResolveExpressionType(receiverExpr, context);
            // An unresolved or Unknown receiver adds nothing, so the method returns an empty list.
            if (receiverType is not null && receiverType != TypeSymbol.Unknown)
            {
                // These user overloads are specialized against the receiver type through the
                // TypeSymbol overload of GetSignatures.
                IReadOnlyList<MemberDescriptor> userDeclared = GetSignatures(receiverType, methodName);
                var accessible = FilterAccessibleOverloads(receiverType.Name, userDeclared, context);
                signatures.AddRange(AttachMemberDescriptions(receiverType.Name, accessible));
                // Pull built-in member overloads from the API catalog.
                var catalogOverloads = _builtInApiCatalog
                    .GetMemberOverloads(receiverType.Name, methodName)
                    .Where(member => member.Kind == MemberDescriptorKind.Method);
                // Catalog overloads have their member types substituted against the receiver
                // itself, not against the class that declares them.
                signatures.AddRange(catalogOverloads.Select(member => SubstituteMemberType(receiverType, member)));

                // Also check the superclass chain
                var parent = receiverType.Parent;
                while (parent is not null)
                {
                    // Every ancestor contributes here, and nothing is deduplicated. User overloads
                    // are specialized against the ancestor itself (parent), while catalog
                    // overloads below are still substituted against the original receiverType.
                    var parentAccessible = FilterAccessibleOverloads(
                        parent.Name, GetSignatures(parent, methodName), context);
                    signatures.AddRange(AttachMemberDescriptions(parent.Name, parentAccessible));
                    signatures.AddRange(_builtInApiCatalog
                        .GetMemberOverloads(parent.Name, methodName)
                        .Where(member => member.Kind == MemberDescriptorKind.Method)
                        .Select(member => SubstituteMemberType(receiverType, member)));
                    parent = parent.Parent;
                }
            }
        }
        else
        {
            // Bare call: look up in containing type (walking up superclass chain),
            // then add top-level globals.
            bool resolvedFromTypeChain = false;
            if (!string.IsNullOrEmpty(context.ContainingTypeName))
            {
                TypeSymbol? type = ResolveTypeName(context.ContainingTypeName);
                // The walk stops at the root of the chain or at the first name that cannot be
                // resolved.
                while (type is not null && type != TypeSymbol.Unknown)
                {
                    // The string overload returns signatures without receiver specialization.
                    var userDeclared = GetSignatures(type.Name, methodName);
                    if (userDeclared.Count > 0)
                    {
                        resolvedFromTypeChain = true;
                        var accessible = FilterAccessibleOverloads(type.Name, userDeclared, context);
                        signatures.AddRange(AttachMemberDescriptions(type.Name, FilterBareCallOverloads(accessible, context.IsCurrentMethodShared)));
                        // The nearest class that declares the name hides every ancestor's
                        // overloads, unlike the receiver path above, which merges all ancestors.
                        break;
                    }
                    type = type.Parent;
                }
            }

            // Check top-level global methods — including overload sets (a method with
            // multiple parameter signatures appears as one entry with multiple
            // MemberDescriptors in the Overloads list).
            bool resolvedFromGlobals = false;
            // The comparison with true covers a missing type-check result, which is then treated
            // as no match. For example, if class A declares Foo and a global Foo also exists, both
            // sets are added and imported modules are skipped.
            if (_typeCheckResult?.GlobalMethodSignatures.TryGetValue(methodName, out var globalOverloads) == true)
            {
                resolvedFromGlobals = true;
                // Global methods have no declaring type, so an empty type name is passed for their
                // descriptions.
                signatures.AddRange(AttachMemberDescriptions(string.Empty, globalOverloads));
            }

            // Check built-in global functions
            var builtinOverloads = _builtInApiCatalog.GetGlobalFunctionOverloads(methodName);
            if (builtinOverloads.Count > 0)
            {
                resolvedFromGlobals = true;
            }
            // Built-in global overloads are added as they are, without AttachMemberDescriptions.
            // Adding an empty list changes nothing.
            signatures.AddRange(builtinOverloads);

            // Imported modules flatten into the same bare-call scope as the
            // document file. Only consult them if neither the current class
            // chain nor the document's own globals matched — user code shadows
            // imported symbols with the same name.
            if (!resolvedFromTypeChain && !resolvedFromGlobals
                && CanResolveImportedModuleMethodAsBareCall(methodName, context, out var importedMethodResolution))
            {
                // This adds the imported method's overloads under the module type name that the
                // resolution reports.
                signatures.AddRange(AttachMemberDescriptions(importedMethodResolution.DeclaringTypeName, importedMethodResolution.Signatures));
            }
        }

        // Overloads appear in discovery order: receiver, then ancestors; or containing class, then
        // globals, built-ins and imports.
        return signatures;
    }

    /// <summary>
    /// Resolves a bare call to an imported module method, unless a method
    /// parameter, a local variable, or a member of one of the body's module
    /// contexts with the same name shadows it.
    /// </summary>
    private bool CanResolveImportedModuleMethodAsBareCall(
        string methodName,
        CompletionContext context,
        out ImportedModuleMethod resolution)
    {
        // The out value must be assigned on every path, but callers read it only when the method
        // returns true.
        resolution = null!;

        // Parameters and locals are compared case-insensitively. Only locals declared before the
        // cursor and still in scope count.
        if (context.MethodParameters.Any(parameter => string.Equals(parameter.Name, methodName, StringComparison.OrdinalIgnoreCase))
            || ScanLocalVariables(context.MethodBodyText, context.CursorOffset).Any(
                local => string.Equals(local.Name, methodName, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // A module member with the same name (method or property) in any module context of the
        // enclosing body also shadows the import.
        var bodyScope = GetBodyScope(context, context.CursorOffset);
        if (bodyScope != null && _typeCheckResult is not null)
        {
            foreach (var moduleContext in bodyScope.ModuleContexts)
            {
                if (_typeCheckResult.ClassMethodSignatures.TryGetValue(moduleContext, out var methods)
                    && methods.ContainsKey(methodName))
                {
                    return false;
                }
                if (_typeCheckResult.ClassPropertyDescriptors.TryGetValue(moduleContext, out var properties)
                    && properties.ContainsKey(methodName))
                {
                    return false;
                }
            }
        }

        // Any lookup outcome other than Resolved is treated as no match.
        if (ResolveImportedModuleMethod(methodName, bodyScope, context, out var methodResolution)
            != ImportedMemberLookup.Resolved)
        {
            return false;
        }
        resolution = methodResolution;
        return true;
    }

    /// <summary>
    /// Look up signatures for a method in a known type (checks type check result).
    /// Every method symbol surfaces its full overload set rather than just the
    /// first declaration. Only user-declared overloads come from here;
    /// built-in members surface through
    /// <see cref="Telsaren.Compiler.IBuiltInApiCatalog.GetMemberOverloads"/>.
    /// </summary>
    private IReadOnlyList<MemberDescriptor> GetSignatures(string typeName, string methodName)
    {
        // With no type-check result, or no entry for the type or the method, an empty array is
        // returned.
        if (_typeCheckResult?.ClassMethodSignatures.TryGetValue(typeName, out var methods) == true &&
            methods.TryGetValue(methodName, out var signatures))
        {
            return signatures;
        }

        return Array.Empty<MemberDescriptor>();
    }

    /// <summary>
    /// Each overload is specialized to the concrete receiver, and the result is materialized into a
    /// new list.
    /// </summary>
    internal IReadOnlyList<MemberDescriptor> GetSignatures(TypeSymbol receiverType, string methodName)
        => GetSignatures(receiverType.Name, methodName)
            .Select(signature => SpecializeUserDefinedMember(receiverType, signature))
            .ToList();

    /// <summary>
    /// Heuristic scanner for local variable declarations: "Var" and "Const"
    /// (optionally comma-separated names or a no-argument constructor call),
    /// loop variables ("For i As Integer", "For Each item As Type") and catch
    /// variables in the body text. Comment-trimmed per line so declarations
    /// inside comments are ignored. Returns those declared before the cursor
    /// that are still in scope, using simple line-based ordering.
    /// </summary>
    internal static List<ScannedLocal> ScanLocalVariables(string text, int upToOffset, bool includeOutOfScope = false)
    {
        // This list is reused as a scratch buffer for each line's declarations and is cleared
        // before every line. The result is built separately at the end.
        var locals = new List<ScannedLocal>();
        // The outermost Body scope is never popped, because every removal requires an index
        // greater than zero.
        var scopes = new List<LocalScope> { new(LocalBlock.Body) };
        // This dictionary is created only in out-of-scope mode. It keeps the first declaration
        // seen for each name across the whole text.
        var documentLocals = includeOutOfScope
            ? new Dictionary<string, ScannedLocal>(StringComparer.OrdinalIgnoreCase)
            : null;
        // Scanning stops at the cursor. For example, an offset past the end clamps to text.Length,
        // and a negative offset scans nothing.
        int end = Math.Clamp(upToOffset, 0, text.Length);
        var textSpan = text.AsSpan(0, end);
        int lineStart = 0;
        bool inMultilineComment = false;

        while (lineStart < end)
        {
            int currentLineStart = lineStart;

            // The local function records the start offset of the line as the declaration offset.
            // TryAdd keeps the first declaration of a name within a scope.
            void AddLocal(ScannedLocal local)
            {
                local = local with { DeclarationOffset = currentLineStart };
                scopes[^1].Locals.TryAdd(local.Name, local);
                documentLocals?.TryAdd(local.Name, local);
            }

            int i = lineStart;
            while (i < end && text[i] != '\n' && text[i] != '\r')
                i++;
            var lineSpan = textSpan[lineStart..i];
            // A CRLF pair counts as one line break. For "a\r\nb", the first line ends at index 1
            // and the next line starts at index 3.
            lineStart = i >= end
                ? end
                : text[i] == '\r' && i + 1 < end && text[i + 1] == '\n'
                    ? i + 2
                    : i + 1;

            // The multiline-comment state carries over from line to line, so text inside an open
            // block comment is dropped on later lines too.
            var trimmed = TelsarenLexicalHelper.StripComment(lineSpan.ToString(), ref inMultilineComment).AsSpan().Trim();
            // A line is truncated when it reaches the cursor and the text continues past the
            // cursor on the same line. For example, "Var x = fo|o" is truncated.
            bool lineIsTruncated = i == end && end < text.Length && text[end] is not '\n' and not '\r';
            locals.Clear();
            // Any Var or Const line counts as handled, even when nothing is recorded, so such a
            // line never opens or closes a scope.
            if (TryScanLocalDeclarations(trimmed, locals, lineIsTruncated))
            {
                foreach (var local in locals)
                    AddLocal(local);
            }
            else if (StartsWithKeyword(trimmed, "For"))
            {
                // The result is true whenever a loop variable name was read, for plain For loops
                // as well as For Each.
                bool isEachLoop = TryScanLoopVariable(trimmed, scopes, out var loopVariable);
                scopes.Add(new LocalScope(LocalBlock.For));
                if (isEachLoop && !lineIsTruncated)
                    AddLocal(loopVariable);
                // The loop variable lives in the For scope, and a Body scope is nested above it. A
                // later Next pops both scopes together.
                scopes.Add(new LocalScope(LocalBlock.Body));
            }
            else
            {
                // The last scanned line is the cursor line, which changes how a Next on that line
                // is handled.
                UpdateLocalScopes(trimmed, textSpan[currentLineStart..], scopes, currentLineStart, i == end);
            }
        }

        // Catch variables are not passed to AddLocal. Only those whose Catch branch is still open
        // at the cursor are merged here, and they overwrite a same-named entry.
        if (documentLocals is not null)
        {
            for (int i = 0; i < scopes.Count; i++)
            {
                if (scopes[i].CatchVariable is { } catchVariable)
                    documentLocals[catchVariable.Name] = catchVariable;
            }

            return documentLocals.Values.ToList();
        }

        // Scopes run from outer to inner and each name is overwritten, so the innermost
        // declaration of a name wins.
        var visible = new Dictionary<string, ScannedLocal>(StringComparer.OrdinalIgnoreCase);
        foreach (var scope in scopes)
        foreach (var (name, local) in scope.Locals)
            visible[name] = local;
        return visible.Values.ToList();
    }

    private static void UpdateLocalScopes(
        ReadOnlySpan<char> trimmed,
        ReadOnlySpan<char> remainingText,
        List<LocalScope> scopes,
        int lineOffset,
        bool isCursorLine)
    {
        LocalBlock? closer = null;
        // An "End X" line closes the block that X would open. A line such as "End Sub" maps to no
        // block, so it falls through and changes nothing.
        if (StartsWithKeyword(trimmed, "End"))
            closer = GetLocalBlockOpener(trimmed[3..].TrimStart());
        else if (StartsWithKeyword(trimmed, "Next"))
            closer = LocalBlock.For;
        else if (StartsWithKeyword(trimmed, "Wend"))
            closer = LocalBlock.While;
        else if (StartsWithKeyword(trimmed, "Loop"))
            closer = LocalBlock.Do;

        if (closer is { } closingBlock)
        {
            // The innermost open block of that kind is closed. A closer with no matching block
            // (index -1) is ignored.
            int blockIndex = scopes.FindLastIndex(scope => scope.Block == closingBlock);
            if (blockIndex > 0)
            {
                // On the cursor line a "Next" may still be typed; keep the For
                // scope and its loop variable until the user leaves the line.
                if (closingBlock == LocalBlock.For && isCursorLine)
                    blockIndex++;
                // Any blocks still open inside the closed one are discarded with it. For example,
                // with scopes [Body, For, Body] and the cursor on "Next", the index moves from 1
                // to 2, so only the inner Body is removed and the loop variable stays visible.
                scopes.RemoveRange(blockIndex, scopes.Count - blockIndex);
            }
            return;
        }

        // "ElseIf" does not match the "Else" check, because the "I" that follows is an identifier
        // character. "Case Else" is handled as a Case.
        bool isCatch = StartsWithKeyword(trimmed, "Catch");
        LocalBlock? branchOwner = isCatch || StartsWithKeyword(trimmed, "Finally")
            ? LocalBlock.Try
            : StartsWithKeyword(trimmed, "ElseIf") ? LocalBlock.If
            : StartsWithKeyword(trimmed, "Case") ? LocalBlock.Select
            : null;
        // A bare Else can belong to either an If or a Select, whichever is innermost.
        bool isElse = StartsWithKeyword(trimmed, "Else");
        if (branchOwner is not null || isElse)
        {
            int blockIndex = scopes.FindLastIndex(scope => isElse
                ? scope.Block is LocalBlock.If or LocalBlock.Select
                : scope.Block == branchOwner);
            if (blockIndex <= 0)
                return;

            // A new branch replaces the previous branch's scope with a fresh one of the same block
            // kind. For example, a Var declared in a Try body is no longer visible after Catch.
            var branchScope = new LocalScope(scopes[blockIndex].Block);
            scopes.RemoveRange(blockIndex, scopes.Count - blockIndex);
            scopes.Add(branchScope);
            // The catch variable is kept both as an ordinary local and in CatchVariable, which the
            // out-of-scope mode reads. The branch scope is new, so Add cannot find a duplicate
            // key.
            if (isCatch && TryScanCatchVariable(trimmed, out var local))
            {
                local = local with { DeclarationOffset = lineOffset };
                branchScope.CatchVariable = local;
                branchScope.Locals.Add(local.Name, local);
            }
            return;
        }

        if (GetLocalBlockOpener(trimmed) is { } opened)
        {
            // Every non-If opener pushes a scope. An If pushes one only when it starts a multiline
            // block, because a single-line If has no End If to pop it.
            if (opened != LocalBlock.If || OpensMultilineIf(trimmed, remainingText))
                scopes.Add(new LocalScope(opened));
        }
    }

    private static LocalBlock? GetLocalBlockOpener(ReadOnlySpan<char> line)
    {
        // Only the leading keyword is checked, so "Do While" yields Do and "Select Case" yields
        // Select.
        if (StartsWithKeyword(line, "If")) return LocalBlock.If;
        if (StartsWithKeyword(line, "Select")) return LocalBlock.Select;
        if (StartsWithKeyword(line, "Try")) return LocalBlock.Try;
        if (StartsWithKeyword(line, "While")) return LocalBlock.While;
        if (StartsWithKeyword(line, "Do")) return LocalBlock.Do;
        if (StartsWithKeyword(line, "Lock")) return LocalBlock.Lock;
        return null;
    }

    /// <summary>
    /// When neither the line nor the text from the line start to the cursor settles the question,
    /// the If is assumed to be multiline.
    /// </summary>
    private static bool OpensMultilineIf(ReadOnlySpan<char> line, ReadOnlySpan<char> remainingText)
    {
        // Partial source may have an unclosed condition, so classify the local
        // line first and only fall back to the remaining text when needed.
        return ClassifyIf(line) ?? ClassifyIf(remainingText) ?? true;
    }

    private static bool? ClassifyIf(ReadOnlySpan<char> text)
    {
        // The text is tokenized, and the scan decides whether a Then ends its line or is followed
        // by more code on the same line.
        var tokens = new Lexer(text.ToString(), "<source>", null, true, null).Tokenize();
        // The first token (the If itself) and the last token are skipped, so tokens[i + 1] always
        // exists.
        for (int i = 1; i < tokens.Count - 1; i++)
        {
            // Reaching a newline before any Then leaves the question open, and null tells the
            // caller to look further.
            if (tokens[i].Type == TokenType.Newline)
                return null;
            if (tokens[i].Type != TokenType.Then)
                continue;
            // For example, "If a Then" (Then followed by Eof) opens a block, while "If a Then b =
            // 1" is a single-line If.
            return tokens[i + 1].Type is TokenType.Newline or TokenType.Eof
                || tokens[i + 1].Location.Line > tokens[i].Location.Line;
        }

        return null;
    }

    private static bool TryScanCatchVariable(ReadOnlySpan<char> trimmed, out ScannedLocal local)
    {
        local = default;
        if (!StartsWithKeyword(trimmed, "Catch"))
            return false;

        // The index 5 is the length of "Catch". For example, "Catch ex As Exception" yields ex of
        // type Exception, while "Catch" or "Catch ex" alone yields no variable.
        var rest = trimmed[5..].TrimStart();
        int nameEnd = ReadIdentifierEnd(rest, 0);
        if (nameEnd == 0)
            return false;

        var afterName = rest[nameEnd..].TrimStart();
        if (!StartsWithKeyword(afterName, "As"))
            return false;

        string? typeName = ReadTypeName(afterName[2..].TrimStart());
        if (typeName is null)
            return false;

        // The declaration offset is zero here, and the caller replaces it with the line offset.
        local = new ScannedLocal(rest[..nameEnd].ToString(), typeName, null, false, false, 0);
        return true;
    }

    private static bool TryScanLocalDeclarations(ReadOnlySpan<char> trimmed, List<ScannedLocal> locals, bool lineIsTruncated)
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

        // This method returns false only when the line is not a Var or Const line, or when no name
        // follows the keyword.
        var rest = trimmed[declarationKeywordLength..].TrimStart();
        int nameEnd = ReadIdentifierEnd(rest, 0);
        if (nameEnd == 0) return false;

        var firstName = rest[..nameEnd].ToString();
        string? typeName = null;
        string? initializer = null;
        var names = rest[nameEnd..].TrimStart();
        // The comma form applies only to Var. For example, "Var a, b As Integer" records both a
        // and b with type Integer.
        if (!isConst && names.StartsWith(","))
        {
            locals.Add(new ScannedLocal(firstName, null, null, false, false, 0));
            while (names.StartsWith(","))
            {
                names = names[1..].TrimStart();
                // Running out of names stops the scan, and the names read so far are kept with no
                // type.
                if (names.IsEmpty || !char.IsLetter(names[0]) && names[0] != '_')
                    return true;
                nameEnd = ReadIdentifierEnd(names, 0);
                string name = names[..nameEnd].ToString();
                // A keyword here (e.g. "Var x, As") means the name list is incomplete.
                if (name == "_" || Lexer.IsKeyword(name))
                    return true;
                // For example, with "Var x, As" the scan stops at the keyword and records only x.
                locals.Add(new ScannedLocal(name, null, null, false, false, 0));
                names = names[nameEnd..].TrimStart();
            }

            if (StartsWithKeyword(names, "As"))
            {
                var afterType = names[2..].TrimStart();
                int typeEnd = ReadTypeNameEnd(afterType);
                // A shared type is applied only when the line ends right after the type name. "As
                // New T" or a trailing initializer leaves all the names untyped.
                if (!StartsWithKeyword(afterType, "New") && typeEnd > 0 && afterType[typeEnd..].Trim().IsEmpty)
                    typeName = ReadTypeName(afterType);
            }

            for (int i = 0; i < locals.Count; i++)
                locals[i] = locals[i] with { TypeName = typeName };
            return true;
        }

        // The flag is set when the first name is followed directly by "()".
        bool callsNoArgConstructor = names.StartsWith("()");
        if (callsNoArgConstructor) names = names[2..].TrimStart();
        if (StartsWithKeyword(names, "As"))
        {
            var afterType = names[2..].TrimStart();
            bool isNew = StartsWithKeyword(afterType, "New");
            if (isNew) afterType = afterType[3..].TrimStart();

            int typeEnd = ReadTypeNameEnd(afterType);
            var afterTypeName = afterType[typeEnd..].TrimStart();
            // On the cursor line, "As T = ..." or "As New T(..." is still being typed, so nothing
            // is recorded yet.
            if (lineIsTruncated && (afterTypeName.StartsWith("=")
                || isNew && afterTypeName.StartsWith("(")))
            {
                // A truncated initializer or constructor call leaves the
                // declaration incomplete, so it is not recorded yet.
                return true;
            }
            // The type text includes any "(Of ...)" arguments. An initializer that follows an As
            // clause is not captured.
            if (typeEnd > 0)
                typeName = afterType[..typeEnd].ToString().Trim();
        }
        else if (names.Length > 0 && names[0] == '=')
        {
            // For example, "Var x = 5" records the initializer "5", but a truncated "Var x = fo"
            // records nothing.
            if (lineIsTruncated)
                return true;

            var initExpr = names[1..].Trim();
            if (initExpr.Length > 0)
                initializer = initExpr.ToString();
        }

        // This single-name form covers Const and Var. A line like "Var x" alone is recorded with
        // no type and no initializer.
        locals.Add(new ScannedLocal(firstName, typeName, initializer, callsNoArgConstructor, isConst, 0));
        return true;
    }

    private static bool TryScanLoopVariable(
        ReadOnlySpan<char> trimmed,
        IReadOnlyList<LocalScope> scopes,
        out ScannedLocal local)
    {
        local = default;

        // The caller has already matched the "For" keyword, so the scan starts right after it.
        int position = "For".Length;
        position = SkipWhitespace(trimmed, position);
        bool isEachLoop = false;
        if (StartsWithKeyword(trimmed[position..], "Each"))
        {
            isEachLoop = true;
            position += "Each".Length;
            position = SkipWhitespace(trimmed, position);
        }

        // For example, "For i = 1 To 10" yields i with no type, and "For Each s As String In xs"
        // yields s of type String.
        int nameEnd = ReadIdentifierEnd(trimmed, position);
        if (nameEnd == position)
            return false;

        var name = trimmed[position..nameEnd].ToString();
        var rest = trimmed[nameEnd..].TrimStart();
        string? typeName = null;
        if (StartsWithKeyword(rest, "As"))
        {
            var afterType = rest[2..].TrimStart();
            int typeEnd = ReadTypeNameEnd(afterType);
            if (typeEnd > 0)
            {
                // The type text may include generic arguments and any whitespace before "(Of";
                // Trim removes the outer whitespace.
                typeName = afterType[..typeEnd].ToString().Trim();
                // "For Each entry As KeyValuePair In dict" omits the generic
                // arguments; infer them from the dictionary local's declared type.
                if (isEachLoop && IsUnparameterizedTypeName(typeName, "KeyValuePair"))
                    typeName = TryInferKeyValuePairLoopTypeName(afterType[typeEnd..], scopes) ?? typeName;
            }
        }

        local = new ScannedLocal(name, typeName, null, false, false, 0);
        return true;
    }

    private static string? TryInferKeyValuePairLoopTypeName(
        ReadOnlySpan<char> afterTypeName,
        IReadOnlyList<LocalScope> scopes)
    {
        var sequence = afterTypeName.TrimStart();
        if (!StartsWithKeyword(sequence, "In"))
            return null;
        var sequenceName = sequence[2..].TrimStart();
        int nameEnd = ReadIdentifierEnd(sequenceName, 0);
        if (nameEnd == 0)
            return null;

        string name = sequenceName[..nameEnd].ToString();
        // The innermost scope that holds the sequence name decides the result. If that local is
        // not a two-argument Dictionary, outer scopes are not searched.
        for (int i = scopes.Count - 1; i >= 0; i--)
        {
            if (!scopes[i].Locals.TryGetValue(name, out var sequenceLocal))
                continue;
            // For example, "Var d As Dictionary(Of String, Integer)" followed by "For Each e As
            // KeyValuePair In d" produces "KeyValuePair(Of String, Integer)".
            return TryGetDictionaryTypeArguments(sequenceLocal.TypeName, out var keyType, out var valueType)
                ? $"KeyValuePair(Of {keyType}, {valueType})"
                : null;
        }

        return null;
    }

    private static bool IsUnparameterizedTypeName(string typeName, string expectedName)
        => string.Equals(typeName.Trim(), expectedName, StringComparison.OrdinalIgnoreCase);

    private static bool StartsWithKeyword(ReadOnlySpan<char> text, string keyword)
    {
        if (!text.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
            return false;
        // The keyword must end at a non-identifier character, as IsIdentifierChar judges it. For
        // example, "Format" does not match "For".
        return text.Length == keyword.Length || !IsIdentifierChar(text[keyword.Length]);
    }

    private static int SkipWhitespace(ReadOnlySpan<char> text, int index)
    {
        while (index < text.Length && char.IsWhiteSpace(text[index]))
            index++;
        return index;
    }

    private static int ReadIdentifierEnd(ReadOnlySpan<char> text, int start)
    {
        int end = start;
        while (end < text.Length && IsIdentifierChar(text[end]))
            end++;
        return end;
    }

    private static string? ReadTypeName(ReadOnlySpan<char> text)
    {
        int end = ReadTypeNameEnd(text);
        return end == 0 ? null : text[..end].ToString().Trim();
    }

    private static int ReadTypeNameEnd(ReadOnlySpan<char> text)
    {
        int end = ReadIdentifierEnd(text, 0);
        if (end == 0)
            return 0;

        while (end < text.Length && text[end] == '.')
        {
            int nextEnd = ReadIdentifierEnd(text, end + 1);
            // A dot with no identifier after it ends the name before that dot. For example, "A."
            // reads as "A".
            if (nextEnd == end + 1)
                break;
            end = nextEnd;
        }

        // Generic arguments count only when "(Of" follows. Parentheses are then matched by depth,
        // so for "List(Of Dictionary(Of A, B)) x" the end falls after the second closing
        // parenthesis. Unbalanced parentheses fall back to the bare name.
        int cursor = SkipWhitespace(text, end);
        if (cursor >= text.Length || text[cursor] != '(') return end;
        int ofCursor = SkipWhitespace(text, cursor + 1);
        if (!StartsWithKeyword(text[ofCursor..], "Of")) return end;
        int depth = 0;
        for (int j = cursor; j < text.Length; j++)
        {
            char ch = text[j];
            if (ch == '(') depth++;
            else if (ch == ')') { depth--; if (depth == 0) return j + 1; }
        }
        return end;
    }

    private static bool TryGetDictionaryTypeArguments(string typeName, out string keyType, out string valueType)
    {
        keyType = "";
        valueType = "";
        if (string.IsNullOrWhiteSpace(typeName))
            return false;

        string text = typeName.Trim();
        // Only the first "(Of " is used, and the name before it must be exactly "Dictionary".
        // Qualified names and "(Of" without a following space do not match.
        int ofIndex = text.IndexOf("(Of ", StringComparison.OrdinalIgnoreCase);
        if (ofIndex < 0 || !text.EndsWith(')'))
            return false;

        string baseName = text[..ofIndex];
        if (!string.Equals(baseName, "Dictionary", StringComparison.OrdinalIgnoreCase))
            return false;

        // The slice skips the four characters of "(Of " and drops the final closing parenthesis.
        string args = text[(ofIndex + 4)..^1];
        var parts = SplitTopLevelTypeArguments(args);
        if (parts.Count != 2)
            return false;

        keyType = parts[0];
        valueType = parts[1];
        return true;
    }

    private static List<string> SplitTopLevelTypeArguments(string args)
    {
        var parts = new List<string>();
        int start = 0;
        int depth = 0;
        // Commas nested inside parentheses are not split points. For example, "String, List(Of
        // Integer)" gives two parts, and an empty string gives one empty part.
        for (int i = 0; i < args.Length; i++)
        {
            char ch = args[i];
            if (ch == '(') depth++;
            else if (ch == ')') depth--;
            else if (ch == ',' && depth == 0)
            {
                parts.Add(args[start..i].Trim());
                start = i + 1;
            }
        }
        parts.Add(args[start..].Trim());
        return parts;
    }

}
