/*
 * Works out where the identifier under the cursor is defined. It returns a source location (file
 * name, member name, member kind, opener line and compilation key), a marker for a built-in API
 * entry, or null when nothing matches. Resolve tries a fixed chain of strategies and returns the
 * first non-null hit: the overload the completion provider already bound, member access after a
 * dot, a type after New, a type after Inherits or Implements, any type name, a member of the
 * enclosing type, then imported module members and global functions. Type-check data and the
 * built-in catalog come from the completion provider, while source lookups parse files on demand
 * and follow inheritance through the Inherits clause text. The class holds no fields, so every
 * lookup rescans the shared code plus the active project's sources, or every project's sources
 * when no project is active.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

public class GoToDefinitionProvider
{
    /// <summary>
    /// The order of the attempts decides which meaning wins when a word could be several things.
    /// For example, a word after a dot is resolved as a member of the receiver and is only tried as
    /// a bare type name when dot access returns null. A type name also beats a same-named member of
    /// the enclosing class, because TryResolveTypeName runs before TryResolveImplicitSelfMember.
    /// The context is dereferenced directly for ContainingTypeName, so it must not be null.
    /// </summary>
    public DefinitionTarget Resolve(
        CompletionProvider completionProvider,
        CompletionContext context,
        string wordAtCursor,
        string fullLineText,
        int wordStartColumn,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        // A null or empty word yields null before the completion provider is touched.
        if (string.IsNullOrEmpty(wordAtCursor))
            return null;

        // The latest type-check result may be null, which is why helpers read it with ?. and
        // compare to true. The built-in catalog is used without a null check throughout.
        var typeCheckResult = completionProvider.LatestTypeCheckResult;
        var builtInApiCatalog = completionProvider.BuiltInApiCatalog;

        // An overload that the completion provider has already bound for this call site is the
        // most specific answer, so it is checked before any text-based guessing.
        DefinitionTarget selectedOverloadTarget = TryResolveSelectedOverload(
            completionProvider,
            context,
            wordAtCursor,
            solution,
            activeProject);
        if (selectedOverloadTarget != null)
            return selectedOverloadTarget;

        // This runs before the type-name strategies so that in `pet.Name` the word Name is looked
        // up on pet's type rather than as a standalone type called Name.
        DefinitionTarget dotAccessTarget = TryResolveDotAccess(
            completionProvider,
            context,
            wordAtCursor,
            fullLineText,
            wordStartColumn,
            typeCheckResult,
            builtInApiCatalog,
            solution,
            activeProject);
        if (dotAccessTarget != null)
            return dotAccessTarget;

        DefinitionTarget newExpressionTarget = TryResolveNewExpression(
            wordAtCursor,
            fullLineText,
            wordStartColumn,
            typeCheckResult,
            builtInApiCatalog,
            solution,
            activeProject);
        if (newExpressionTarget != null)
            return newExpressionTarget;

        DefinitionTarget typeKeywordTarget = TryResolveTypeKeyword(
            wordAtCursor,
            fullLineText,
            wordStartColumn,
            typeCheckResult,
            builtInApiCatalog,
            solution,
            activeProject);
        if (typeKeywordTarget != null)
            return typeKeywordTarget;

        DefinitionTarget typeNameTarget = TryResolveTypeName(
            wordAtCursor,
            fullLineText,
            wordStartColumn,
            typeCheckResult,
            builtInApiCatalog,
            solution,
            activeProject);
        if (typeNameTarget != null)
            return typeNameTarget;

        // This is reached only when no type matched, and it treats an unqualified word inside a
        // class body as a member of that class or one of its ancestors.
        DefinitionTarget selfTarget = TryResolveImplicitSelfMember(
            wordAtCursor,
            context.ContainingTypeName,
            typeCheckResult,
            builtInApiCatalog,
            solution,
            activeProject);
        if (selfTarget != null)
            return selfTarget;

        // A '(' after the word flips the preference between value-like imported members and
        // callable ones in the steps below.
        bool followedByParen = IsFollowedByCallParenthesis(fullLineText, wordStartColumn, wordAtCursor);

        // Without a call parenthesis, imported module members are tried first. Global functions
        // are then the final fallback, which may return null.
        if (!followedByParen)
        {
            var importedMemberTarget = TryResolveImportedMember(
                completionProvider, context, wordAtCursor,
                preferCall: false, solution, activeProject);
            if (importedMemberTarget.Resolved)
                return importedMemberTarget.Target;

            return TryResolveGlobalFunction(
                wordAtCursor,
                typeCheckResult,
                builtInApiCatalog,
                solution,
                activeProject);
        }

        // With a call parenthesis, a global callable known to the catalog or the type checker wins
        // over an imported method of the same name. If such a callable is declared but no target
        // comes back, the code continues to the imported lookup.
        if (HasDeclaredGlobalCallable(wordAtCursor, typeCheckResult, builtInApiCatalog))
        {
            DefinitionTarget globalFunctionTarget = TryResolveGlobalFunction(
                wordAtCursor,
                typeCheckResult,
                builtInApiCatalog,
                solution,
                activeProject);
            if (globalFunctionTarget != null)
                return globalFunctionTarget;
        }

        // Resolved can be true with a null Target when the provider reports that the name needs a
        // module qualifier. Resolve then stops and returns null instead of falling back to global
        // functions.
        var importedMethodTarget = TryResolveImportedMember(
            completionProvider, context, wordAtCursor,
            preferCall: true, solution, activeProject);
        if (importedMethodTarget.Resolved)
            return importedMethodTarget.Target;

        // This is the last attempt and returns null when no built-in or source function carries
        // the name.
        return TryResolveGlobalFunction(
            wordAtCursor,
            typeCheckResult,
            builtInApiCatalog,
            solution,
            activeProject);
    }

    /// <summary>
    /// Reports whether the name is a built-in global function or a global method recorded by the
    /// type checker. A null type-check result counts as not declared.
    /// </summary>
    private static bool HasDeclaredGlobalCallable(
        string name,
        TypeCheckResult typeCheckResult,
        IBuiltInApiCatalog builtInApiCatalog)
    {
        return builtInApiCatalog.ContainsGlobalFunction(name)
               || typeCheckResult?.GlobalMethods.ContainsKey(name) == true;
    }

    /// <summary>
    /// Skips any whitespace after the word and tests for '('. For example, with line "Foo (1)",
    /// start 0 and word "Foo", i goes to 3 (a space), then 4, where '(' gives true. If the word
    /// runs to the end of the line, the bounds check returns false.
    /// </summary>
    private static bool IsFollowedByCallParenthesis(
        string fullLineText,
        int wordStartColumn,
        string wordAtCursor)
    {
        int i = wordStartColumn + wordAtCursor.Length;
        while (i < fullLineText.Length && char.IsWhiteSpace(fullLineText[i]))
            i++;

        return i < fullLineText.Length && fullLineText[i] == '(';
    }

    /// <summary>
    /// Returns a pair rather than a bare target so the caller can tell "not an imported name"
    /// (false, null) apart from "an imported name with no source target" (true, possibly null). The
    /// second case ends the search in Resolve. With preferCall, methods are checked before other
    /// members, and without it, after them.
    /// </summary>
    private static (bool Resolved, DefinitionTarget Target) TryResolveImportedMember(
        CompletionProvider completionProvider,
        CompletionContext context,
        string wordAtCursor,
        bool preferCall,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        if (preferCall)
        {
            // In call mode an imported method takes priority. Its source location is searched
            // through the declaring type and its Inherits chain.
            if (completionProvider.TryGetImportedModuleMethod(
                    wordAtCursor,
                    context,
                    out string importedMethodTypeName,
                    out var importedMethodOverloads,
                    out bool importedMethodRequiresQualifier))
            {
                return (true, TryResolveSourceMemberInTypeChain(
                    importedMethodTypeName,
                    wordAtCursor,
                    solution,
                    activeProject));
            }

            // A method that exists but must be qualified ends the lookup with no target, instead
            // of trying members.
            if (importedMethodRequiresQualifier)
                return (true, null);
        }

        // Both modes check non-method imported members. In call mode this runs only after the
        // method lookup found nothing usable.
        if (completionProvider.TryGetImportedModuleMember(
                wordAtCursor,
                context,
                out string importedTypeName,
                out var importedMember,
                out bool requiresQualifier))
        {
            return (true, TryResolveSourceMemberInTypeChain(
                importedTypeName,
                wordAtCursor,
                solution,
                activeProject));
        }

        // The same qualifier rule applies to members: the name is claimed as resolved but gets no
        // target.
        if (requiresQualifier)
            return (true, null);

        // The flag starts false so that, in call mode, where this method lookup is skipped, the
        // qualifier test below cannot fire.
        bool requiresMethodQualifier = false;
        if (!preferCall
            && completionProvider.TryGetImportedModuleMethod(
                wordAtCursor,
                context,
                out string importedTypeNameForCall,
                out var importedOverloadsForCall,
                out requiresMethodQualifier))
        {
            return (true, TryResolveSourceMemberInTypeChain(
                importedTypeNameForCall,
                wordAtCursor,
                solution,
                activeProject));
        }

        if (requiresMethodQualifier && !preferCall)
            return (true, null);

        // (false, null) tells Resolve that the name is not imported, so it should move on to
        // global functions.
        return (false, null);
    }

    /// <summary>
    /// Uses the overload the completion provider bound at this call site, so that the exact
    /// overload's declaration line is chosen. Built-in overloads return the built-in marker.
    /// Non-extension methods with a declaring type are searched through that type's Inherits chain
    /// using a signature filter. Global functions are looked up in the first file that declares a
    /// Function or Sub with the name. If no overload in that file matches the signature, the result
    /// is null.
    /// </summary>
    private static DefinitionTarget TryResolveSelectedOverload(
        CompletionProvider completionProvider,
        CompletionContext context,
        string wordAtCursor,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        if (!completionProvider.TryGetResolvedOverload(context, wordAtCursor, out var resolved))
            return null;

        if (resolved.IsBuiltIn)
            return BuiltInMemberTarget(wordAtCursor);

        // Extension methods and overloads without a declaring type skip the type-chain search and
        // can only resolve through the global-function branch below.
        if (!resolved.IsExtensionMethod && !string.IsNullOrWhiteSpace(resolved.DeclaringTypeName))
        {
            var target = TryResolveSourceMemberInTypeChain(
                resolved.DeclaringTypeName,
                resolved.CallableName,
                solution,
                activeProject,
                resolved.SelectedOverload);
            if (target != null)
                return target;
        }

        if (resolved.TargetKind == ResolvedCallTargetKind.GlobalFunction)
        {
            var source = FindGlobalFunctionSource(resolved.CallableName, solution, activeProject);
            if (source != null)
            {
                // The matching file is parsed again here so that the candidate with the same name
                // and a matching signature key provides the opener line.
                var parsed = new SourceMemberParser().Parse(source.File.Code);
                var method = parsed?.Members
                    .OfType<MethodMemberInfo>()
                    .FirstOrDefault(candidate =>
                        candidate.Name.Equals(resolved.CallableName, StringComparison.OrdinalIgnoreCase) &&
                        MemberSignatureKey.Matches(resolved.SelectedOverload, candidate));
                if (method != null)
                    return CreateTarget(source, method.Name, method.Kind, method.OpenerLine);
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a marker with no file, source key or line. The fourth argument, true, flags the
    /// built-in case, which CreateTarget always sets to false for source files.
    /// </summary>
    private static DefinitionTarget BuiltInMemberTarget(string memberName)
    {
        return new DefinitionTarget(null, memberName, null, true, null, null);
    }

    /// <summary>
    /// This is the same built-in marker, but with no member name, for built-in types.
    /// </summary>
    private static DefinitionTarget BuiltInTypeTarget()
    {
        return new DefinitionTarget(null, null, null, true, null, null);
    }

    /// <summary>
    /// Widens the word to the whole dotted name around it and reports where that name starts. For
    /// example, on line "x = New Shapes.Circle(1)" with the cursor word Circle at column 15, the
    /// backward scan passes the dot at 14 and the identifier Shapes down to column 8. The forward
    /// scan stops at '(' at 21. The result is "Shapes.Circle" with start column 8.
    /// </summary>
    private static string GetQualifiedNameAtWord(
        string wordAtCursor,
        string fullLineText,
        int wordStartColumn,
        out int qualifiedStartColumn)
    {
        qualifiedStartColumn = wordStartColumn;
        // For a blank word or a column outside the line, the word comes back unchanged and the out
        // value stays at wordStartColumn.
        if (string.IsNullOrWhiteSpace(wordAtCursor) || wordStartColumn < 0 || wordStartColumn >= fullLineText.Length)
            return wordAtCursor;

        int start = wordStartColumn;
        int end = Math.Min(fullLineText.Length, wordStartColumn + wordAtCursor.Length);

        while (start > 0 && fullLineText[start - 1] == '.')
        {
            int segmentStart = start - 1;
            while (segmentStart > 0 && IsIdentifierChar(fullLineText[segmentStart - 1]))
                segmentStart--;

            // A dot with no identifier before it, such as a leading ".Foo" or "..", stops the
            // expansion without taking in that dot.
            if (segmentStart == start - 1)
                break;

            start = segmentStart;
        }

        while (end < fullLineText.Length && fullLineText[end] == '.')
        {
            int segmentEnd = end + 1;
            while (segmentEnd < fullLineText.Length && IsIdentifierChar(fullLineText[segmentEnd]))
                segmentEnd++;

            // A trailing dot with no identifier after it, as in "Foo." while typing, is likewise
            // left out.
            if (segmentEnd == end + 1)
                break;

            end = segmentEnd;
        }

        qualifiedStartColumn = start;
        return fullLineText.Substring(start, end - start);
    }

    /// <summary>
    /// Identifiers are letters, digits or underscore. char.IsLetterOrDigit also accepts non-ASCII
    /// letters.
    /// </summary>
    private static bool IsIdentifierChar(char ch)
    {
        return char.IsLetterOrDigit(ch) || ch == '_';
    }

    /// <summary>
    /// Handles the word to the right of a dot. First it finds the receiver expression; only plain
    /// spaces, not tabs, may sit between the dot and the word. The typed receiver from the
    /// completion provider is preferred and its TypeSymbol parent chain is walked. When that type
    /// is unknown, a text-based guess from TryResolveReceiverTypeName is used instead, unless the
    /// provider calls the receiver ambiguous.
    /// </summary>
    private static DefinitionTarget TryResolveDotAccess(
        CompletionProvider completionProvider,
        CompletionContext context,
        string wordAtCursor,
        string fullLineText,
        int wordStartColumn,
        TypeCheckResult typeCheckResult,
        IBuiltInApiCatalog builtInApiCatalog,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        int scan = wordStartColumn - 1;
        while (scan >= 0 && fullLineText[scan] == ' ')
            scan--;

        if (scan < 0 || fullLineText[scan] != '.')
            return null;

        string exprText = CompletionProvider.ExtractExpressionBeforeDot(fullLineText, scan);
        if (string.IsNullOrEmpty(exprText))
            return null;

        TypeSymbol rt = completionProvider.ResolveExpressionType(exprText, context);
        // An unknown type falls back to text inference. An ambiguous receiver yields null, so
        // Resolve goes on to its next strategy rather than guessing.
        if (rt == null || rt == TypeSymbol.Unknown)
        {
            if (completionProvider.IsReceiverTypeAmbiguous(exprText, context))
                return null;

            string receiverTypeName = TryResolveReceiverTypeName(
                exprText,
                context,
                builtInApiCatalog,
                solution,
                activeProject);
            if (receiverTypeName == null)
                return null;

            // A built-in member on the inferred receiver type wins over any source declaration
            // with the same name.
            if (builtInApiCatalog.GetMember(receiverTypeName, wordAtCursor) != null)
                return BuiltInMemberTarget(wordAtCursor);

            return TryResolveSourceMemberInTypeChain(
                receiverTypeName,
                wordAtCursor,
                solution,
                activeProject);
        }

        if (builtInApiCatalog.GetMember(rt.Name, wordAtCursor) != null)
            return BuiltInMemberTarget(wordAtCursor);

        // At each ancestor level, type-checked properties come before methods, which come before
        // built-in members. When the type checker lists the member but the parser cannot place it,
        // the target is the type's file with the member name and no line. A level whose file
        // cannot be found is skipped, and the walk moves on to the parent.
        for (var t = rt; t != null && t != TypeSymbol.Unknown; t = t.Parent)
        {
            if (typeCheckResult?.ClassProperties.TryGetValue(t.Name, out var props) == true
                && props.ContainsKey(wordAtCursor))
            {
                var source = FindTypeSource(t.Name, solution, activeProject);
                if (source != null)
                    return TryResolveSourceMemberInTypeChain(t.Name, wordAtCursor, solution, activeProject)
                           ?? CreateTarget(source, wordAtCursor);
            }

            if (typeCheckResult?.ClassMethods.TryGetValue(t.Name, out var methods) == true
                && methods.ContainsKey(wordAtCursor))
            {
                var source = FindTypeSource(t.Name, solution, activeProject);
                if (source != null)
                    return TryResolveSourceMemberInTypeChain(t.Name, wordAtCursor, solution, activeProject)
                           ?? CreateTarget(source, wordAtCursor);
            }

            if (builtInApiCatalog.GetMember(t.Name, wordAtCursor) != null)
                return BuiltInMemberTarget(wordAtCursor);
        }

        // Reached when the type-check data lists the member on no ancestor. The source parser's
        // own Inherits walk gets the last word.
        return TryResolveSourceMemberInTypeChain(rt.Name, wordAtCursor, solution, activeProject);
    }

    /// <summary>
    /// Recognizes a type name written after the New keyword, which may be qualified. For example,
    /// on "x = New Shapes.Circle(1)" the qualified name starts at 8, the scan skips the space at 7
    /// to land on 'w' at 6, and the three characters from 4 read "New". Column 3 is a space, so the
    /// keyword stands alone and the type is resolved.
    /// </summary>
    private static DefinitionTarget TryResolveNewExpression(
        string wordAtCursor,
        string fullLineText,
        int wordStartColumn,
        TypeCheckResult typeCheckResult,
        IBuiltInApiCatalog builtInApiCatalog,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        string qualifiedWord = GetQualifiedNameAtWord(wordAtCursor, fullLineText, wordStartColumn, out int qualifiedStartColumn);

        int scan = qualifiedStartColumn - 1;
        while (scan >= 0 && fullLineText[scan] == ' ')
            scan--;

        // Fewer than three characters before the name leave no room for the keyword.
        if (scan < 2)
            return null;

        if (!string.Equals(
                fullLineText.Substring(scan - 2, 3),
                "New",
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        int kwStart = scan - 2;
        // A letter, digit or underscore just before the keyword means it is the tail of a longer
        // word, such as "Renew Foo", so the case is rejected.
        if (kwStart > 0 && (char.IsLetterOrDigit(fullLineText[kwStart - 1]) || fullLineText[kwStart - 1] == '_'))
            return null;

        // Built-in types are checked by both catalog queries and return the bare built-in marker
        // before any source search.
        if (builtInApiCatalog.ContainsType(qualifiedWord) || builtInApiCatalog.HasType(qualifiedWord))
            return BuiltInTypeTarget();

        if (typeCheckResult?.ClassRegistry.ContainsKey(qualifiedWord) == true)
        {
            var source = FindTypeSource(qualifiedWord, solution, activeProject);
            if (source != null)
                return CreateTarget(source);
        }

        // Names that the type checker did not register can still be matched by file name, key or
        // declared type.
        var fallbackSource = FindTypeSource(qualifiedWord, solution, activeProject);
        return fallbackSource == null ? null : CreateTarget(fallbackSource);
    }

    /// <summary>
    /// Recognizes a type named after Inherits or Implements. It reads the run of letters
    /// immediately before the spaces ahead of the qualified name. For example, in "Class Dog
    /// Inherits Animal" with the cursor on Animal, the scan lands on the final 's' and the letters
    /// read back give "Inherits". Only plain spaces are skipped, and the keyword comparison ignores
    /// case.
    /// </summary>
    private static DefinitionTarget TryResolveTypeKeyword(
        string wordAtCursor,
        string fullLineText,
        int wordStartColumn,
        TypeCheckResult typeCheckResult,
        IBuiltInApiCatalog builtInApiCatalog,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        string qualifiedWord = GetQualifiedNameAtWord(wordAtCursor, fullLineText, wordStartColumn, out int qualifiedStartColumn);

        int scan = qualifiedStartColumn - 1;
        while (scan >= 0 && fullLineText[scan] == ' ')
            scan--;

        // A name at the very start of the line has no keyword in front of it.
        if (scan < 0)
            return null;

        int kwEnd = scan + 1;
        int kwStart = kwEnd;
        while (kwStart > 0 && char.IsLetter(fullLineText[kwStart - 1]))
            kwStart--;

        string keyword = fullLineText.Substring(kwStart, kwEnd - kwStart);
        if (!string.Equals(keyword, "Inherits", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(keyword, "Implements", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return ResolveAsType(qualifiedWord, typeCheckResult, builtInApiCatalog, solution, activeProject);
    }

    /// <summary>
    /// This applies no context check, so any word that names a built-in or source type resolves as
    /// that type. That is why it runs after the context-specific strategies in Resolve.
    /// </summary>
    private static DefinitionTarget TryResolveTypeName(
        string wordAtCursor,
        string fullLineText,
        int wordStartColumn,
        TypeCheckResult typeCheckResult,
        IBuiltInApiCatalog builtInApiCatalog,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        string qualifiedWord = GetQualifiedNameAtWord(wordAtCursor, fullLineText, wordStartColumn, out _);
        return ResolveAsType(qualifiedWord, typeCheckResult, builtInApiCatalog, solution, activeProject);
    }

    /// <summary>
    /// Treats an unqualified word as a member of the enclosing type. The TypeSymbol from the class
    /// registry is walked through its parents, checking properties, then methods, then built-in
    /// members at each level. If the type is not registered, or no level claims the word, the
    /// source parser's Inherits walk from the containing type decides.
    /// </summary>
    private static DefinitionTarget TryResolveImplicitSelfMember(
        string wordAtCursor,
        string containingTypeName,
        TypeCheckResult typeCheckResult,
        IBuiltInApiCatalog builtInApiCatalog,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        if (string.IsNullOrEmpty(containingTypeName))
            return null;

        if (typeCheckResult != null)
        {
            TypeSymbol containingType = null;
            typeCheckResult.ClassRegistry.TryGetValue(containingTypeName, out containingType);
            for (var current = containingType; current != null && current != TypeSymbol.Unknown; current = current.Parent)
            {
                if (typeCheckResult.ClassProperties.TryGetValue(current.Name, out var props) && props.ContainsKey(wordAtCursor))
                {
                    var source = FindTypeSource(current.Name, solution, activeProject);
                    if (source != null)
                        return TryResolveSourceMemberInTypeChain(current.Name, wordAtCursor, solution, activeProject)
                               ?? CreateTarget(source, wordAtCursor);
                }

                if (typeCheckResult.ClassMethods.TryGetValue(current.Name, out var methods) && methods.ContainsKey(wordAtCursor))
                {
                    var source = FindTypeSource(current.Name, solution, activeProject);
                    if (source != null)
                        return TryResolveSourceMemberInTypeChain(current.Name, wordAtCursor, solution, activeProject)
                               ?? CreateTarget(source, wordAtCursor);
                }

                if (builtInApiCatalog.GetMember(current.Name, wordAtCursor) != null)
                    return BuiltInMemberTarget(wordAtCursor);
            }
        }

        return TryResolveSourceMemberInTypeChain(
            containingTypeName,
            wordAtCursor,
            solution,
            activeProject);
    }

    /// <summary>
    /// Built-in global functions win. Otherwise the target is the first source file that declares a
    /// Function or Sub with this name, with no line number attached.
    /// </summary>
    private static DefinitionTarget TryResolveGlobalFunction(
        string wordAtCursor,
        TypeCheckResult typeCheckResult,
        IBuiltInApiCatalog builtInApiCatalog,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        if (builtInApiCatalog.ContainsGlobalFunction(wordAtCursor))
            return BuiltInMemberTarget(wordAtCursor);

        if (typeCheckResult?.GlobalMethods.ContainsKey(wordAtCursor) == true)
        {
            var localFunction = FindGlobalFunctionSource(wordAtCursor, solution, activeProject);
            if (localFunction != null)
                return CreateTarget(localFunction, wordAtCursor);
        }

        var function = FindGlobalFunctionSource(wordAtCursor, solution, activeProject);
        return function == null ? null : CreateTarget(function, wordAtCursor);
    }

    /// <summary>
    /// Shared by the keyword and plain type-name strategies. A built-in type gives the built-in
    /// marker; otherwise the first source file matched by FindTypeSource gives a target with no
    /// member or line.
    /// </summary>
    private static DefinitionTarget ResolveAsType(
        string name,
        TypeCheckResult typeCheckResult,
        IBuiltInApiCatalog builtInApiCatalog,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        if (builtInApiCatalog.ContainsType(name) || builtInApiCatalog.HasType(name))
            return BuiltInTypeTarget();

        if (typeCheckResult?.ClassRegistry.ContainsKey(name) == true)
        {
            var source = FindTypeSource(name, solution, activeProject);
            if (source != null)
                return CreateTarget(source);
        }

        var fallbackSource = FindTypeSource(name, solution, activeProject);
        return fallbackSource == null ? null : CreateTarget(fallbackSource);
    }

    /// <summary>
    /// Starts the recursive text inference with a fresh case-insensitive set of expressions already
    /// being resolved. The set stops self-referential inputs from recursing without end.
    /// </summary>
    private static string TryResolveReceiverTypeName(
        string exprText,
        CompletionContext context,
        IBuiltInApiCatalog builtInApiCatalog,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        return TryResolveExpressionTypeName(
            exprText,
            context,
            builtInApiCatalog,
            solution,
            activeProject,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Guesses a receiver's type name from its text alone when the type checker has none. The cases
    /// are tried in order: a New expression, a call, a dotted access, Me, Self, Super, a type name,
    /// a method parameter, a local variable, and finally a member of the enclosing type. For
    /// example, "Me.Owner.GetPet()" splits at its call into "Me.Owner" and GetPet. "Me.Owner" then
    /// splits into "Me", which gives the containing type, and Owner, whose declared type is
    /// searched for GetPet's return type.
    /// </summary>
    private static string TryResolveExpressionTypeName(
        string exprText,
        CompletionContext context,
        IBuiltInApiCatalog builtInApiCatalog,
        TelsarenSolution solution,
        TelsarenProject activeProject,
        HashSet<string> resolving)
    {
        string expression = exprText.Trim();
        // Add fails when the same trimmed text is already in the set for this lookup, which
        // returns null and ends that branch.
        if (expression.Length == 0 || !resolving.Add(expression))
            return null;

        if (expression.StartsWith("New ", StringComparison.OrdinalIgnoreCase))
            return TryExtractNewTypeName(expression);

        // A call needs something before its '(' (openParen > 0). Arguments are ignored, so the
        // return type comes from the first member with the callable's name in the type chain.
        if (expression.Length > 2 && expression[^1] == ')')
        {
            int openParen = FindMatchingOpenParen(expression, expression.Length - 1);
            if (openParen > 0)
            {
                string callPart = expression[..openParen].TrimEnd();
                int callDot = callPart.LastIndexOf('.');
                if (callDot > 0)
                {
                    var receiverType = TryResolveExpressionTypeName(
                        callPart[..callDot],
                        context,
                        builtInApiCatalog,
                        solution,
                        activeProject,
                        resolving);
                    return receiverType == null
                        ? null
                        : TryResolveSourceMemberTypeInTypeChain(
                            receiverType,
                            callPart[(callDot + 1)..],
                            solution,
                            activeProject);
                }

                // An unqualified call is tried as a method of the enclosing type, then as a
                // built-in global function's type name, then as a source global function's
                // declared return type.
                return TryResolveSourceMemberTypeInTypeChain(context.ContainingTypeName, callPart, solution, activeProject)
                    ?? builtInApiCatalog.GetGlobalFunction(callPart)?.Type.Name
                    ?? TryResolveGlobalFunctionReturnType(callPart, solution, activeProject);
            }
        }

        // The last dot splits receiver from member. "a(1).b", for example, resolves "a(1)"
        // recursively and then looks up b on that type.
        int dot = expression.LastIndexOf('.');
        if (dot > 0)
        {
            var receiverType = TryResolveExpressionTypeName(
                expression[..dot],
                context,
                builtInApiCatalog,
                solution,
                activeProject,
                resolving);
            return receiverType == null
                ? null
                : TryResolveSourceMemberTypeInTypeChain(
                    receiverType,
                    expression[(dot + 1)..],
                    solution,
                    activeProject);
        }

        if (string.Equals(expression, "Me", StringComparison.OrdinalIgnoreCase)
            || string.Equals(expression, "Self", StringComparison.OrdinalIgnoreCase))
        {
            return context.ContainingTypeName;
        }

        if (string.Equals(expression, "Super", StringComparison.OrdinalIgnoreCase))
            return context.SuperclassName;

        // A bare type name, as used for shared access, is its own receiver type.
        if (builtInApiCatalog.ContainsType(expression)
            || builtInApiCatalog.HasType(expression)
            || FindTypeSource(expression, solution, activeProject) != null)
        {
            return expression;
        }

        // Parameters flagged as collections map to the array type name rather than their element
        // type.
        foreach (var (name, typeName, collection) in context.MethodParameters)
        {
            if (string.Equals(expression, name, StringComparison.OrdinalIgnoreCase))
                return collection ? TypeSymbol.Array.Name : typeName;
        }

        // Locals declared before the cursor are scanned. A matching local decides the result only
        // when it is a collection, has a declared type, or is initialized with New. Otherwise the
        // scan goes on to later matches.
        foreach (var (name, declaredType, initializerExpr, collection, _) in
                 CompletionProvider.ScanLocalVariables(context.MethodBodyText, context.CursorOffset))
        {
            if (!string.Equals(expression, name, StringComparison.OrdinalIgnoreCase))
                continue;

            if (collection)
                return TypeSymbol.Array.Name;
            if (!string.IsNullOrWhiteSpace(declaredType))
                return declaredType;

            string inferredFromNew = TryExtractNewTypeName(initializerExpr);
            if (inferredFromNew != null)
                return inferredFromNew;
        }

        // The last fallback treats the text as a field or property of the enclosing type and
        // returns its declared type, or null.
        return TryResolveSourceMemberTypeInTypeChain(context.ContainingTypeName, expression, solution, activeProject);
    }

    /// <summary>
    /// Returns the declared return type of the first method with this name in the first file that
    /// declares a Function or Sub with it. The result is null if that file has no such method.
    /// </summary>
    private static string TryResolveGlobalFunctionReturnType(
        string functionName,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        var source = FindGlobalFunctionSource(functionName, solution, activeProject);
        if (source == null)
            return null;

        var parsed = new SourceMemberParser().Parse(source.File.Code);
        var member = parsed?.Members
            .OfType<MethodMemberInfo>()
            .FirstOrDefault(member => member.Name.Equals(functionName, StringComparison.OrdinalIgnoreCase));
        return member?.ReturnType;
    }

    /// <summary>
    /// Walks the type and its ancestors, taken from each Inherits clause, for the first member with
    /// the given name, and returns that member's type name. Properties and computed properties
    /// flagged as arrays map to the array type name, and methods map to their return type. A
    /// same-named member of any other kind yields null without checking the parent. The visited set
    /// stops cycles such as A inheriting B while B inherits A.
    /// </summary>
    private static string TryResolveSourceMemberTypeInTypeChain(
        string containingTypeName,
        string memberName,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        if (string.IsNullOrWhiteSpace(containingTypeName))
            return null;

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string currentTypeName = containingTypeName;
        while (!string.IsNullOrWhiteSpace(currentTypeName) && visited.Add(currentTypeName))
        {
            var parsed = TryParseType(
                currentTypeName,
                solution,
                activeProject,
                out var source);
            // A type that cannot be found or parsed ends the walk with null.
            if (parsed == null)
                return null;

            foreach (var member in parsed.Members)
            {
                if (!member.Name.Equals(memberName, StringComparison.OrdinalIgnoreCase))
                    continue;

                return member switch
                {
                    PropertyMemberInfo property => property.IsArray ? TypeSymbol.Array.Name : property.TypeName,
                    ComputedPropertyMemberInfo computedProperty => computedProperty.IsArray
                        ? TypeSymbol.Array.Name
                        : computedProperty.TypeName,
                    ConstantMemberInfo constant => constant.TypeName,
                    MethodMemberInfo method => method.ReturnType,
                    _ => null
                };
            }

            currentTypeName = ExtractInheritedTypeName(parsed.InheritsClause);
        }

        return null;
    }

    /// <summary>
    /// Walks the same Inherits chain as above, but returns the first same-named member's location.
    /// With a selected overload, only methods whose signature key matches count. Without one, the
    /// first declared member of any kind with the name wins, so among overloads the earliest one is
    /// chosen.
    /// </summary>
    private static DefinitionTarget TryResolveSourceMemberInTypeChain(
        string typeName,
        string memberName,
        TelsarenSolution solution,
        TelsarenProject activeProject,
        MemberDescriptor selectedOverload = null)
    {
        if (string.IsNullOrWhiteSpace(typeName))
            return null;

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string currentTypeName = typeName;
        while (!string.IsNullOrWhiteSpace(currentTypeName) && visited.Add(currentTypeName))
        {
            var parsed = TryParseType(
                currentTypeName,
                solution,
                activeProject,
                out var source);
            if (parsed == null || source == null)
                return null;

            foreach (var member in parsed.Members)
            {
                if (!member.Name.Equals(memberName, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (selectedOverload != null
                    && (member is not MethodMemberInfo methodMember
                        || !MemberSignatureKey.Matches(selectedOverload, methodMember)))
                {
                    continue;
                }

                return CreateTarget(source, member.Name, member.Kind, member.OpenerLine);
            }

            currentTypeName = ExtractInheritedTypeName(parsed.InheritsClause);
        }

        return null;
    }

    /// <summary>
    /// Finds the file for a type and parses it. It then re-checks the match against the parsed type
    /// name, or the file's name, key, namespace and module, before returning it. When no file is
    /// found, the out source is null.
    /// </summary>
    private static ParsedSourceFile TryParseType(
        string typeName,
        TelsarenSolution solution,
        TelsarenProject activeProject,
        out SourceDefinition source)
    {
        source = FindTypeSource(typeName, solution, activeProject);
        if (source == null)
            return null;

        var parsed = new SourceMemberParser().Parse(source.File.Code);
        if (parsed == null
            || !SourceFileMatchesTypeName(source.File, parsed, typeName, source.SourceKey))
        {
            return null;
        }

        return parsed;
    }

    /// <summary>
    /// Takes the last space-separated token of the clause when there are at least two. "Inherits
    /// Animal" gives Animal, while a one-token clause gives null.
    /// </summary>
    private static string ExtractInheritedTypeName(string inheritsClause)
    {
        if (string.IsNullOrWhiteSpace(inheritsClause))
            return null;

        string[] parts = inheritsClause.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? parts[^1] : null;
    }

    /// <summary>
    /// Reads the dotted type name after "New ". For example, "New Shapes.Circle(1, 2)" leaves
    /// "Shapes.Circle(1, 2)", and the scan stops at '(' to give "Shapes.Circle". Text without "New"
    /// followed by a space, such as "New(", gives null.
    /// </summary>
    private static string TryExtractNewTypeName(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
            return null;

        string trimmed = expression.Trim();
        if (!trimmed.StartsWith("New ", StringComparison.OrdinalIgnoreCase))
            return null;

        string remainder = trimmed[4..].TrimStart();
        int end = 0;
        while (end < remainder.Length && (IsIdentifierChar(remainder[end]) || remainder[end] == '.'))
            end++;

        return end > 0 ? remainder[..end] : null;
    }

    /// <summary>
    /// Scans backwards, counting closing parentheses as depth, and returns the '(' that brings the
    /// depth back to zero. For "f(g(1))" with the close at 6, the depth goes 1 at 6, 2 at 5, 1 at 3
    /// and 0 at 1, so the result is 1. It returns -1 when no opener balances the close.
    /// </summary>
    private static int FindMatchingOpenParen(string text, int closeParenIndex)
    {
        int depth = 0;
        for (int i = closeParenIndex; i >= 0; i--)
        {
            if (text[i] == ')')
                depth++;
            else if (text[i] == '(')
            {
                depth--;
                if (depth == 0)
                    return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Runs two passes and returns the first match in enumeration order: shared code first, then
    /// the active project, or every project when none is active. The first pass is cheap and
    /// matches by file base name, compilation key and namespace or module qualification. The second
    /// pass parses every file and compares its declared type name. The base name drops the text
    /// from the last dot onward; a name whose only dot is its first character is kept whole.
    /// </summary>
    private static SourceDefinition FindTypeSource(
        string typeName,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        foreach (var file in EnumerateAllSourceFiles(solution, activeProject))
        {
            string sourceKey = GetSourceKey(solution, file, activeProject);
            string sourceBaseName = file.Name;
            int extensionIndex = sourceBaseName.LastIndexOf('.');
            if (extensionIndex > 0)
                sourceBaseName = sourceBaseName.Substring(0, extensionIndex);

            if (SourceNameMatchesTypeName(file, sourceBaseName, typeName, sourceKey))
                return new SourceDefinition(file, sourceKey);
        }

        foreach (var file in EnumerateAllSourceFiles(solution, activeProject))
        {
            string sourceKey = GetSourceKey(solution, file, activeProject);
            var parsed = new SourceMemberParser().Parse(file.Code);
            if (parsed != null && SourceFileMatchesTypeName(file, parsed, typeName, sourceKey))
                return new SourceDefinition(file, sourceKey);
        }

        return null;
    }

    /// <summary>
    /// The parsed type name matches directly. Otherwise the name rules below are applied to the
    /// parsed name, or to the full file name when the parser gave none.
    /// </summary>
    private static bool SourceFileMatchesTypeName(
        SourceFile file,
        ParsedSourceFile parsed,
        string typeName,
        string sourceKey)
    {
        return string.Equals(parsed.TypeName, typeName, StringComparison.OrdinalIgnoreCase)
               || SourceNameMatchesTypeName(file, parsed.TypeName ?? file.Name, typeName, sourceKey);
    }

    /// <summary>
    /// Example for a file declaring Dog in module Animals: "Dog" and "Animals.Dog" match.
    /// "Plants.Dog" does not, unless the file's namespace is Plants or its compilation key equals
    /// that text. An unqualified request matches a file in any module.
    /// </summary>
    private static bool SourceNameMatchesTypeName(
        SourceFile file,
        string sourceTypeName,
        string typeName,
        string sourceKey)
    {
        if (string.Equals(sourceTypeName, typeName, StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(sourceKey, typeName, StringComparison.OrdinalIgnoreCase))
            return true;

        string qualifiedName = string.IsNullOrWhiteSpace(file.Namespace)
            ? sourceTypeName
            : $"{file.Namespace}.{sourceTypeName}";
        if (string.Equals(qualifiedName, typeName, StringComparison.OrdinalIgnoreCase))
            return true;

        string moduleQualifiedName = string.IsNullOrWhiteSpace(file.ParentModule)
            ? sourceTypeName
            : $"{file.ParentModule}.{sourceTypeName}";
        if (string.Equals(moduleQualifiedName, typeName, StringComparison.OrdinalIgnoreCase))
            return true;

        string requestedQualifier = GetQualifier(typeName);
        if (!string.IsNullOrWhiteSpace(requestedQualifier)
            && requestedQualifier.Equals(file.ParentModule, StringComparison.OrdinalIgnoreCase)
            && GetUnqualifiedTypeName(typeName).Equals(sourceTypeName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.IsNullOrWhiteSpace(requestedQualifier)
               && GetUnqualifiedTypeName(typeName).Equals(sourceTypeName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For "A.B.C" this returns "C", and a name without dots comes back unchanged.
    /// </summary>
    private static string GetUnqualifiedTypeName(string typeName)
    {
        int dot = typeName.LastIndexOf('.');
        return dot < 0 ? typeName : typeName.Substring(dot + 1);
    }

    /// <summary>
    /// For "A.B.C" this returns "A.B". Without dots it returns an empty string, which the callers
    /// treat as unqualified.
    /// </summary>
    private static string GetQualifier(string typeName)
    {
        int dot = typeName.LastIndexOf('.');
        return dot < 0 ? "" : typeName.Substring(0, dot);
    }

    /// <summary>
    /// Parses each file in enumeration order until one has a Function or Sub member with the name,
    /// compared without case. Only that file is returned, even if other files declare the same
    /// name.
    /// </summary>
    private static SourceDefinition FindGlobalFunctionSource(
        string functionName,
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        foreach (var file in EnumerateAllSourceFiles(solution, activeProject))
        {
            var parsed = new SourceMemberParser().Parse(file.Code);
            if (parsed == null)
                continue;

            foreach (var member in parsed.Members)
            {
                if ((member.Kind == MemberKind.Function || member.Kind == MemberKind.Sub)
                    && string.Equals(member.Name, functionName, StringComparison.OrdinalIgnoreCase))
                {
                    return new SourceDefinition(file, GetSourceKey(solution, file, activeProject));
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The fourth argument, false, marks a source target. The key comes from the SourceDefinition,
    /// so the editor gets both the file name and its compilation key.
    /// </summary>
    private static DefinitionTarget CreateTarget(
        SourceDefinition source,
        string memberName = null,
        MemberKind? memberKind = null,
        int? sourceLine = null)
    {
        return new DefinitionTarget(
            source.File.Name,
            memberName,
            memberKind,
            false,
            source.SourceKey,
            sourceLine);
    }

    private static string GetSourceKey(
        TelsarenSolution solution,
        SourceFile file,
        TelsarenProject activeProject)
    {
        // Falls back to the plain file name when the solution reports no compilation key for the
        // file.
        return solution.GetCompilationKeyForSourceFile(file, activeProject) ?? file.Name;
    }

    /// <summary>
    /// Yields lazily, so a search that stops early does not visit the remaining files. When a
    /// project is active, yield break keeps every other project's sources out of the search.
    /// </summary>
    private static IEnumerable<SourceFile> EnumerateAllSourceFiles(
        TelsarenSolution solution,
        TelsarenProject activeProject)
    {
        foreach (var file in solution.SharedCode)
            yield return file;

        if (activeProject != null)
        {
            foreach (var file in activeProject.Sources)
                yield return file;
            yield break;
        }

        foreach (var project in solution.Projects)
        {
            foreach (var file in project.Sources)
                yield return file;
        }
    }

    /// <summary>
    /// Pairs a located file with the compilation key that CreateTarget copies into the result.
    /// </summary>
    private sealed record SourceDefinition(SourceFile File, string SourceKey);
}
