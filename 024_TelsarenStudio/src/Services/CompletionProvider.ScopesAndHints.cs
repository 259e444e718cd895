/*
 * Builds completion items and parameter hints for the editor, and works out which imports and
 * module contexts are in scope at a point in a method body. Most paths read the shared type-check
 * result and either return early or add nothing when it is null; built-in types and members come
 * from the API catalog. Imported module members are offered only when exactly one imported owner
 * declares the name and no nearer binding or known type already uses it. Conditional-compilation
 * completions either list everything reachable from the containing type or, after a dotted
 * qualifier, only the constants of the matching containers. The scope at a body offset merges the
 * document's seed scope from the scope index with imports written inside the body, and those body
 * imports are cached for one body text at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

public partial class CompletionProvider
{
    /// <summary>
    /// Offers the shared properties and accessible methods of every imported module by name. A
    /// property is skipped when a value binding already uses its name. A method is skipped when any
    /// existing item or nearer binding uses its name. A name declared by two or more owners is
    /// skipped as ambiguous.
    /// </summary>
    private void AddImportedModuleMemberCompletions(List<CompletionItem> items, CompletionContext context)
    {
        if (_typeCheckResult == null)
            return;

        // Imports are taken at the cursor, so imports written further down the body do not count
        // yet.
        var scope = GetBodyScope(context, context.CursorOffset);
        if (scope == null || scope.Imports.Count == 0)
            return;

        // Comparison ignores case, so an existing item "count" also hides an imported method
        // "Count".
        var existingLabels = new HashSet<string>(items.Select(item => item.Label), StringComparer.OrdinalIgnoreCase);
        AddNearestBindingNames(existingLabels, context, scope);
        // Method and Sub items are left out of this set, so a method named like an imported
        // property does not hide that property; properties are checked only against this set.
        var existingValueLabels = new HashSet<string>(
            items.Where(item => item.Kind is not CompletionItemKind.Method and not CompletionItemKind.Sub)
                 .Select(item => item.Label),
            StringComparer.OrdinalIgnoreCase);
        AddNearestValueBindingNames(existingValueLabels, context, scope);
        // Candidates are grouped by name across all imports, so a later step can see whether one
        // name comes from several owners.
        var members = new Dictionary<string, List<ImportedModuleMember>>(StringComparer.OrdinalIgnoreCase);
        var methods = new Dictionary<string, List<ImportedModuleMethod>>(StringComparer.OrdinalIgnoreCase);

        foreach (var import in scope.Imports)
        {
            var ownerName = ResolveImportedModuleOwner(import);
            if (ownerName == null)
                continue;

            if (_typeCheckResult.ClassPropertyDescriptors.TryGetValue(ownerName, out var ownerMembers))
            {
                foreach (var (memberName, descriptor) in ownerMembers)
                {
                    // Only shared properties are offered, because they are used through the module
                    // without an instance.
                    if (!MatchesPrefix(memberName, context.Prefix) ||
                        !descriptor.IsShared ||
                        !IsMemberAccessibleForCompletion(ownerName, descriptor.Access, context))
                        continue;

                    Add(members, memberName, new ImportedModuleMember(ownerName, descriptor));
                }
            }

            if (_typeCheckResult.ClassMethodSignatures.TryGetValue(ownerName, out var ownerMethods))
            {
                foreach (var (methodName, descriptors) in ownerMethods)
                {
                    if (!MatchesPrefix(methodName, context.Prefix))
                        continue;

                    // Inaccessible overloads are removed first; a method with no accessible
                    // overload is not offered at all.
                    var accessible = FilterAccessibleOverloads(ownerName, descriptors, context);
                    if (accessible.Count > 0)
                        Add(methods, methodName, new ImportedModuleMethod(ownerName, accessible));
                }
            }
        }

        foreach (var (memberName, candidates) in members)
        {
            // The same owner reached through two imports collapses to one entry. For example,
            // "Max" from modules A and B gives a count of 2 and is skipped.
            var distinctOwners = candidates.DistinctBy(
                candidate => candidate.DeclaringTypeName,
                StringComparer.OrdinalIgnoreCase).ToList();

            if (distinctOwners.Count != 1 || existingValueLabels.Contains(memberName))
                continue;

            // A name that also resolves to a type in this scope is not offered as a member; a null
            // or Unknown result means no type was found.
            var duplicateType = ResolveTypeName(memberName, context.ContainingTypeName, scope);
            if (duplicateType != null &&
                !ReferenceEquals(duplicateType, TypeSymbol.Unknown))
                continue;

            var candidate = distinctOwners[0];
            // Constants are never marked read-only; only true properties are checked for that.
            var isConstant = IsConstant(candidate.DeclaringTypeName, memberName);
            items.Add(new CompletionItem
            {
                Label = memberName,
                InsertText = memberName,
                Kind = isConstant ? CompletionItemKind.Constant : CompletionItemKind.Property,
                Detail = FormatPropertyOrConstantDetail(candidate.DeclaringTypeName, memberName, candidate.Descriptor.Type),
                Description = GetDescription(candidate.DeclaringTypeName, memberName),
                IsReadonlyProperty = !isConstant && IsReadonlyProperty(candidate.DeclaringTypeName, memberName),
                Deprecation = candidate.Descriptor.Deprecation
            });
        }

        foreach (var (methodName, candidates) in methods)
        {
            var distinctOwners = candidates.DistinctBy(
                candidate => candidate.DeclaringTypeName,
                StringComparer.OrdinalIgnoreCase).ToList();

            if (distinctOwners.Count != 1 || existingLabels.Contains(methodName))
                continue;

            var candidate = distinctOwners[0];
            // Signatures cannot be empty here, because only methods with at least one accessible
            // overload were grouped, so the fallback to the first overload is always valid.
            var signature = ChooseDisplaySignature(candidate.Signatures) ?? candidate.Signatures[0];
            items.Add(CreateMethodCompletionItem(
                methodName,
                methodName,
                signature.Type == TypeSymbol.Void ? CompletionItemKind.Sub : CompletionItemKind.Method,
                FormatMethodDetail(methodName, candidate.Signatures, signature.Type),
                GetDescription(candidate.DeclaringTypeName, methodName, signature),
                candidate.Signatures));
        }

        // Appends to the list for a key, creating the list the first time that key is seen.
        static void Add<T>(Dictionary<string, List<T>> map, string key, T value)
        {
            if (!map.TryGetValue(key, out var list))
            {
                list = new List<T>();
                map[key] = list;
            }
            list.Add(value);
        }
    }

    /// <summary>
    /// Collects every name that binds more closely than an imported member. This covers parameters,
    /// locals found for the cursor offset, members of the containing type and its ancestors,
    /// properties and methods of module contexts, global methods and constants, and registered
    /// global functions.
    /// </summary>
    private void AddNearestBindingNames(HashSet<string> names, CompletionContext context, TypeNameScope scope)
    {
        foreach (var (paramName, _, _) in context.MethodParameters)
            names.Add(paramName);

        foreach (var local in ScanLocalVariables(context.MethodBodyText, context.CursorOffset))
            names.Add(local.Name);

        if (!string.IsNullOrEmpty(context.ContainingTypeName) &&
            _typeCheckResult != null)
        {
            // Walks from the containing type up through Parent until null or Unknown. For class B
            // inheriting A, B's names are added, then A's.
            for (var candidate = ResolveTypeName(context.ContainingTypeName);
                 candidate != null && !ReferenceEquals(candidate, TypeSymbol.Unknown);
                 candidate = candidate.Parent)
            {
                if (_typeCheckResult.ClassProperties.TryGetValue(candidate.Name, out var properties))
                    foreach (var name in properties.Keys)
                        names.Add(name);

                if (_typeCheckResult.ClassMethods.TryGetValue(candidate.Name, out var methods))
                    foreach (var name in methods.Keys)
                        names.Add(name);

                // Shared built-in members are skipped; only instance members of the type chain
                // count as nearer bindings.
                foreach (var member in _builtInApiCatalog.GetAllMembers(candidate))
                {
                    if (!member.IsShared)
                        names.Add(member.Name);
                }
            }
        }

        foreach (var moduleName in scope.ModuleContexts)
        {
            // Comparing the null-conditional result with true treats a missing type-check result
            // the same as a missing module entry.
            if (_typeCheckResult?.ClassProperties.TryGetValue(moduleName, out var properties) == true)
                foreach (var name in properties.Keys)
                    names.Add(name);

            if (_typeCheckResult?.ClassMethods.TryGetValue(moduleName, out var methods) == true)
                foreach (var name in methods.Keys)
                    names.Add(name);
        }

        if (_typeCheckResult != null)
        {
            foreach (var name in _typeCheckResult.GlobalMethods.Keys)
                names.Add(name);

            foreach (var name in _typeCheckResult.GlobalConstantTypes.Keys)
                names.Add(name);
        }

        foreach (var name in _builtInApiCatalog.GetRegisteredGlobalFunctionNames())
            names.Add(name);
    }

    /// <summary>
    /// Same sources as the binding list, used only to hide imported properties. It omits global
    /// methods and registered global functions, and of built-in members it keeps only non-shared
    /// fields. Class and module methods are still included.
    /// </summary>
    private void AddNearestValueBindingNames(HashSet<string> names, CompletionContext context, TypeNameScope scope)
    {
        foreach (var (paramName, _, _) in context.MethodParameters)
            names.Add(paramName);

        foreach (var local in ScanLocalVariables(context.MethodBodyText, context.CursorOffset))
            names.Add(local.Name);

        if (!string.IsNullOrEmpty(context.ContainingTypeName) &&
            _typeCheckResult != null)
        {
            for (var candidate = ResolveTypeName(context.ContainingTypeName);
                 candidate != null && !ReferenceEquals(candidate, TypeSymbol.Unknown);
                 candidate = candidate.Parent)
            {
                if (_typeCheckResult.ClassProperties.TryGetValue(candidate.Name, out var properties))
                    foreach (var name in properties.Keys)
                        names.Add(name);

                if (_typeCheckResult.ClassMethods.TryGetValue(candidate.Name, out var methods))
                    foreach (var name in methods.Keys)
                        names.Add(name);

                foreach (var member in _builtInApiCatalog.GetAllMembers(candidate))
                {
                    if (!member.IsShared && member.Kind == MemberDescriptorKind.Field)
                        names.Add(member.Name);
                }
            }
        }

        foreach (var moduleName in scope.ModuleContexts)
        {
            if (_typeCheckResult?.ClassProperties.TryGetValue(moduleName, out var properties) == true)
                foreach (var name in properties.Keys)
                    names.Add(name);

            if (_typeCheckResult?.ClassMethods.TryGetValue(moduleName, out var methods) == true)
                foreach (var name in methods.Keys)
                    names.Add(name);
        }

        if (_typeCheckResult != null)
        {
            foreach (var name in _typeCheckResult.GlobalConstantTypes.Keys)
                names.Add(name);
        }
    }

    /// <summary>
    /// Without a qualifier, it lists keywords, const locals, constants of the containing type
    /// chain, global constants, then "Container.Constant" labels. With a qualifier, it lists only
    /// constants of matching containers. The case-insensitive seen set means the first source to
    /// add a name wins over later ones.
    /// </summary>
    private CompletionResult GetConditionalCompilationCompletions(
        CompletionContext context,
        Telsaren.Studio.Models.KeywordCasing keywordCasing)
    {
        var items = new List<CompletionItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var qualifier = GetConditionalCompilationQualifier(context);

        if (qualifier == null)
        {
            foreach (var keyword in ConditionalCompilationKeywords)
            {
                if (!MatchesPrefix(keyword, context.Prefix) || !seen.Add(keyword))
                    continue;

                // Compiler-defined symbols keep their fixed spelling; other keywords follow the
                // user's chosen keyword casing.
                var isCompilerSymbol = CompilerDefinedConditionalSymbols.Contains(keyword);
                var displayText = isCompilerSymbol
                    ? keyword
                    : keywordCasing.ApplyToGenerated(keyword);

                items.Add(new CompletionItem
                {
                    Label = displayText,
                    InsertText = displayText,
                    Kind = CompletionItemKind.Keyword,
                    Detail = isCompilerSymbol
                        ? "Compiler-defined Boolean symbol"
                        : "Conditional-compilation keyword"
                });
            }

            // Only locals declared as constants can be used in a compile-time condition.
            foreach (var local in ScanLocalVariables(context.MethodBodyText, context.CursorOffset)
                                  .Where(local => local.IsConst))
            {
                if (!MatchesPrefix(local.Name, context.Prefix) || !seen.Add(local.Name))
                    continue;

                items.Add(new CompletionItem
                {
                    Label = local.Name,
                    InsertText = local.Name,
                    Kind = CompletionItemKind.Constant,
                    Detail = FormatConditionalConstantDetail(
                        local.Name,
                        local.TypeName,
                        local.Initializer)
                });
            }

            AddInheritedConditionalConstants(items, seen, context);

            if (_typeCheckResult != null)
            {
                foreach (var (name, type) in _typeCheckResult.GlobalConstantTypes)
                {
                    if (!MatchesPrefix(name, context.Prefix) || !seen.Add(name))
                        continue;

                    // When no value is recorded, value stays null and the detail leaves out the "=
                    // ..." part.
                    _typeCheckResult.GlobalConstantValues.TryGetValue(name, out var value);
                    items.Add(new CompletionItem
                    {
                        Label = name,
                        InsertText = name,
                        Kind = CompletionItemKind.Constant,
                        Detail = FormatConditionalConstantDetail(name, FormatTypeName(type), value)
                    });
                }
            }

            if (_typeCheckResult != null)
            {
                // Container "Config" with constant "Debug" gives label "Config.Debug"; the whole
                // label is matched against the prefix and access is checked from the containing
                // type.
                foreach (var (containerName, constants) in _typeCheckResult.ConstantNames)
                {
                    foreach (var constantName in constants)
                    {
                        var label = containerName + "." + constantName;
                        if (!MatchesPrefix(label, context.Prefix) ||
                            !CanAccessConditionalConstant(
                                containerName,
                                constantName,
                                context.ContainingTypeName) ||
                            !seen.Add(label))
                            continue;

                        items.Add(CreateConditionalConstantCompletion(
                            containerName,
                            constantName,
                            label,
                            label));
                    }
                }
            }
        }
        else if (_typeCheckResult != null)
        {
            // Qualifier "Config" matches containers "Config" and "App.Config", but not "MyConfig",
            // because a longer name must end with a dot plus the qualifier.
            foreach (var containerName in _typeCheckResult.ConstantNames.Keys
                                                          .Where(name =>
                                                              name.Equals(qualifier, StringComparison.OrdinalIgnoreCase) ||
                                                              name.EndsWith("." + qualifier, StringComparison.OrdinalIgnoreCase)))
            {
                // Insert text stays unqualified because the user has already typed the qualifier.
                AddContainerConditionalConstants(
                    items,
                    seen,
                    containerName,
                    context.Prefix,
                    qualifyInsertText: false,
                    context.ContainingTypeName);
            }
        }

        return new CompletionResult { Items = items, Trigger = CompletionTrigger.StatementLevel };
    }

    /// <summary>
    /// When the containing type is not registered, only the container with that exact name is
    /// searched. Otherwise the type and each ancestor are searched until null or Unknown. Because
    /// the seen set is shared, a constant nearer the containing type hides an ancestor's constant
    /// with the same name.
    /// </summary>
    private void AddInheritedConditionalConstants(
        List<CompletionItem> items,
        HashSet<string> seen,
        CompletionContext context)
    {
        if (_typeCheckResult == null)
            return;

        TypeSymbol? depth = _typeCheckResult.ClassRegistry.TryGetValue(
                                context.ContainingTypeName,
                                out var type)
            ? type
            : null;

        if (depth == null)
        {
            AddContainerConditionalConstants(
                items,
                seen,
                context.ContainingTypeName,
                context.Prefix,
                qualifyInsertText: false,
                context.ContainingTypeName);
            return;
        }

        while (depth != null && !ReferenceEquals(depth, TypeSymbol.Unknown))
        {
            AddContainerConditionalConstants(
                items,
                seen,
                depth.Name,
                context.Prefix,
                qualifyInsertText: false,
                context.ContainingTypeName);
            depth = depth.Parent;
        }
    }

    /// <summary>
    /// Adds each constant of one container that matches the prefix, is accessible and is not yet in
    /// the seen set. The label is always the bare constant name. The seen set is keyed by that bare
    /// name, so a second container with the same constant name adds nothing.
    /// </summary>
    private void AddContainerConditionalConstants(
        List<CompletionItem> items,
        HashSet<string> seen,
        string containerName,
        string prefix,
        bool qualifyInsertText,
        string? accessingContainerName)
    {
        if (_typeCheckResult == null ||
            !_typeCheckResult.ConstantNames.TryGetValue(containerName, out var constants))
            return;

        foreach (var constantName in constants)
        {
            if (!MatchesPrefix(constantName, prefix) ||
                !CanAccessConditionalConstant(
                    containerName,
                    constantName,
                    accessingContainerName) ||
                !seen.Add(constantName))
                continue;

            var insertText = qualifyInsertText
                ? containerName + "." + constantName
                : constantName;
            items.Add(CreateConditionalConstantCompletion(
                containerName,
                constantName,
                constantName,
                insertText));
        }
    }

    /// <summary>
    /// Checks run in order. A constant with no recorded modifier, or a Public one, is always
    /// accessible. Without an accessing container the answer is false, and from the declaring
    /// container itself it is true. Private stops there. Any other modifier also allows nested
    /// containers and subclasses. For example, a Protected constant in "Base" is accessible from
    /// "Derived" whose Parent is Base; a Private one is not.
    /// </summary>
    private bool CanAccessConditionalConstant(
        string declaringContainerName,
        string constantName,
        string? accessingContainerName)
    {
        if (_typeCheckResult == null ||
            !_typeCheckResult.ConstantAccessModifiers.TryGetValue(
                declaringContainerName,
                out var accessModifiers) ||
            !accessModifiers.TryGetValue(constantName, out var access) ||
            access == AccessModifier.Public)
            return true;

        if (string.IsNullOrWhiteSpace(accessingContainerName))
            return false;
        if (ContainerNamesEqual(declaringContainerName, accessingContainerName))
            return true;
        if (access == AccessModifier.Private)
            return false;
        // "Outer.Inner" counts as inside "Outer", so nested containers see non-private constants.
        if (accessingContainerName.StartsWith(
                declaringContainerName + ".",
                StringComparison.OrdinalIgnoreCase))
            return true;

        TypeSymbol? depth = _typeCheckResult.ClassRegistry.TryGetValue(
                                accessingContainerName,
                                out var accessingType)
            ? accessingType
            : null;
        // The loop starts at the parent because the accessing container itself was already
        // compared above.
        while (depth?.Parent != null && !ReferenceEquals(depth.Parent, TypeSymbol.Unknown))
        {
            depth = depth.Parent;
            if (ContainerNamesEqual(declaringContainerName, depth.Name))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Names equal ignoring case always match. Otherwise both names must be registered and map
    /// either to the same symbol or to symbols with the same name, as when two registry keys lead
    /// to one type.
    /// </summary>
    private bool ContainerNamesEqual(string? first, string? second)
    {
        if (StringComparer.OrdinalIgnoreCase.Equals(first, second))
            return true;
        return _typeCheckResult != null &&
               first != null &&
               second != null &&
               _typeCheckResult.ClassRegistry.TryGetValue(first, out var firstType) &&
               _typeCheckResult.ClassRegistry.TryGetValue(second, out var secondType) &&
               (ReferenceEquals(firstType, secondType) ||
                StringComparer.OrdinalIgnoreCase.Equals(firstType.Name, secondType.Name));
    }

    /// <summary>
    /// The type comes from the container's properties and the value from recorded constant values.
    /// Either may be missing and is then left out of the detail. The detail always shows the
    /// qualified name, whatever the label.
    /// </summary>
    private CompletionItem CreateConditionalConstantCompletion(
        string containerName,
        string constantName,
        string label,
        string insertText)
    {
        string? typeName = null;
        if (_typeCheckResult?.ClassProperties.TryGetValue(
                containerName,
                out var properties) == true &&
            properties.TryGetValue(constantName, out var type))
            typeName = FormatTypeName(type);

        string? value = null;
        if (_typeCheckResult?.ConstantValues.TryGetValue(
                containerName,
                out var values) == true)
            values.TryGetValue(constantName, out value);

        return new CompletionItem
        {
            Label = label,
            InsertText = insertText,
            Kind = CompletionItemKind.Constant,
            Detail = FormatConditionalConstantDetail(
                containerName + "." + constantName,
                typeName,
                value),
            Deprecation = GetPropertyDescriptor(containerName, constantName)?.Deprecation
        };
    }

    /// <summary>
    /// ("Config.Debug", "Boolean", "True") gives "Compile-time constant Config.Debug As Boolean =
    /// True"; null or whitespace parts are omitted.
    /// </summary>
    private static string FormatConditionalConstantDetail(
        string name,
        string? typeName,
        string? initializer)
    {
        var detail = "Compile-time constant " + name;
        if (!string.IsNullOrWhiteSpace(typeName))
            detail += " As " + typeName;
        if (!string.IsNullOrWhiteSpace(initializer))
            detail += " = " + initializer;
        return detail;
    }

    private static string? GetConditionalCompilationQualifier(CompletionContext context)
    {
        if (context.Trigger != CompletionTrigger.StatementLevel)
            return null;

        var line = context.LineTextUpToCursor;
        var dot = line.LastIndexOf('.');
        if (dot < 0 || line[(dot + 1)..].Any(c => !char.IsLetterOrDigit(c) && c != '_'))
            return null;

        var start = dot - 1;
        // The backward scan crosses dots too, so multi-segment qualifiers stay whole.
        while (start >= 0 &&
               (char.IsLetterOrDigit(line[start]) ||
                line[start] == '.' ||
                line[start] == '_'))
            start--;

        var qualifier = line[(start + 1)..dot];
        return string.IsNullOrWhiteSpace(qualifier) ? null : qualifier;
    }

    private static bool IsConditionalCompilationCondition(string line)
    {
        var trimmed = line.TrimStart();
        if (!trimmed.StartsWith("@If", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("@ElseIf", StringComparison.OrdinalIgnoreCase))
            return false;

        var offset = trimmed.StartsWith("@ElseIf", StringComparison.OrdinalIgnoreCase)
            ? "@ElseIf".Length
            : "@If".Length;
        return trimmed.Length > offset && char.IsWhiteSpace(trimmed[offset]);
    }

    private CompletionResult GetTypePositionCompletions(CompletionContext context)
    {
        // Modules are excluded here.
        var items = GetTypeCompletionItems(context, includeModules: false).ToList();
        return new CompletionResult { Items = items, Trigger = CompletionTrigger.TypePosition };
    }

    /// <summary>
    /// Finds the innermost unclosed parenthesis in the line up to the cursor and lists one item per
    /// matching signature. Constructor calls give constructor signatures; other calls give method
    /// signatures. Insert text is empty because these items only show hints.
    /// </summary>
    private CompletionResult GetParameterHints(CompletionContext context)
    {
        var items = new List<CompletionItem>();
        var text = context.LineTextUpToCursor;
        var parenIndex = FindInnermostUnclosedOpenParen(text);
        if (parenIndex < 0)
            return new CompletionResult { Items = items, Trigger = CompletionTrigger.ParameterHint };

        var beforeParen = text[..parenIndex].TrimEnd();

        // Constructor forms are checked first and return on their own, so they never fall through
        // to method lookup.
        if (TryExtractConstructorTypeName(beforeParen, out var typeName))
        {
            foreach (var signature in FindConstructorSignatures(typeName, out var resolvedTypeName, context))
            {
                items.Add(new CompletionItem
                {
                    Label = resolvedTypeName,
                    InsertText = "",
                    Kind = CompletionItemKind.Type,
                    Detail = FormatConstructorDetail(resolvedTypeName, signature, includeNewKeyword: true),
                    Description = signature.Description,
                    Deprecation = signature.Deprecation
                        ?? GetTypeDeprecation(resolvedTypeName)
                });
            }
            return new CompletionResult { Items = items, Trigger = CompletionTrigger.ParameterHint };
        }

        // Splits at a dot just before the method name: the text before it is the receiver. Without
        // such a dot, the identifier before the parenthesis is used.
        var lastDot = beforeParen.Length - ExtractIdentifier(beforeParen).Length - 1;
        while (lastDot >= 0 && beforeParen[lastDot] == ' ') lastDot--;
        // For "x = obj.Run" with "Run" as the extracted identifier, 11 - 3 - 1 = 7 points at the
        // dot, so "obj" is the receiver. For "x = Run", the scan skips spaces and stops at "=", so
        // lastDot becomes -1 and no receiver is used.
        if (lastDot >= 0 && beforeParen[lastDot] != '.') lastDot = -1;
        string? receiverExpr = null;
        string methodName;

        if (lastDot >= 0)
        {
            receiverExpr = ExtractExpressionBeforeDot(beforeParen, lastDot);
            // Trimming lets spaces between the dot and the method name pass.
            methodName = beforeParen[(lastDot + 1)..].Trim();
        }
        else
        {
            methodName = ExtractIdentifier(beforeParen);
        }

        if (string.IsNullOrEmpty(methodName))
            return new CompletionResult { Items = items, Trigger = CompletionTrigger.ParameterHint };

        // A null receiver means the method name is looked up without a qualifying expression.
        var signatures = FindMethodSignatures(methodName, receiverExpr, context);

        foreach (var sig in signatures)
        {
            items.Add(new CompletionItem
            {
                Label = methodName,
                InsertText = "",
                Kind = sig.Type == TypeSymbol.Void ? CompletionItemKind.Sub : CompletionItemKind.Method,
                Detail = FormatMemberDetail(sig),
                Description = sig.Description,
                Deprecation = sig.Deprecation
            });
        }

        return new CompletionResult { Items = items, Trigger = CompletionTrigger.ParameterHint };
    }

    // ------------------------------------------------------------------
    // Scope Index
    // ------------------------------------------------------------------

    /// <summary>
    /// The active document's scope on its own. Returns null when no index is configured or the
    /// context has no source file or line.
    /// </summary>
    private TypeNameScope? GetSeedScope(
        CompletionContext context,
        int? sourceLine = null,
        int? excludeRegionsFromLine = null)
    {
        if (_scopeIndex == null || string.IsNullOrEmpty(context.SourceFileName) || context.SourceLine <= 0)
            return null;
        // An explicit line overrides the context's line; the region-exclusion line is passed
        // through unchanged.
        return _scopeIndex.GetScope(
            context.SourceFileName!,
            sourceLine ?? context.SourceLine,
            excludeRegionsFromLine);
    }

    /// <summary>
    /// Maps a body offset to a document line. It takes the cursor's line, subtracts the newlines
    /// before the cursor and adds the newlines before the target. For SourceLine 20 with 3 newlines
    /// before the cursor, offset 0 maps to 17. The result is clamped to at least 1.
    /// </summary>
    private int? AuthoredLineForBodyOffset(CompletionContext context, int atBodyOffset)
    {
        if (context.SourceLine <= 0 ||
            string.IsNullOrEmpty(context.SourceFileName))
            return null;

        var cursorNewlines = CountNewlinesBefore(
            context.MethodBodyText,
            context.CursorOffset);
        var targetNewlines = CountNewlinesBefore(
            context.MethodBodyText,
            atBodyOffset);
        return Math.Max(1, context.SourceLine - cursorNewlines + targetNewlines);
    }

    private static int CountNewlinesBefore(string text, int offset)
    {
        var lines = 0;
        // Offsets outside the text are clamped, and only '\n' is counted, so "\r\n" counts as one
        // line.
        var end = Math.Min(Math.Max(offset, 0), text.Length);
        for (var i = 0; i < end; i++)
        {
            if (text[i] == '\n')
                lines++;
        }

        return lines;
    }

    /// <summary>
    /// The effective scope at one body offset: the document's seed scope, plus the body imports
    /// active at that offset. Body-only hosts use body imports alone.
    /// </summary>
    private TypeNameScope? GetBodyScope(CompletionContext context, int atBodyOffset)
    {
        // The line of body offset 0 is passed as the region-exclusion line for the seed scope.
        var bodyBaseLine = AuthoredLineForBodyOffset(context, 0);
        var seed = GetSeedScope(context, AuthoredLineForBodyOffset(context, atBodyOffset), bodyBaseLine);
        var bodyImports = GetBodyImportIndex(context.MethodBodyText).GetImportsAt(atBodyOffset);
        // With no seed scope, body imports alone form the scope, with no class or module contexts;
        // with no body imports either, the result is null.
        if (seed == null)
            return bodyImports.Count > 0
                ? new TypeNameScope(bodyImports, Array.Empty<string>(), Array.Empty<string>())
                : null;
        if (bodyImports.Count == 0)
            return seed;

        var combined = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Body imports come first, and duplicates are dropped ignoring case, so the merged order
        // lists body imports before seed imports.
        foreach (var import in bodyImports.Concat(seed.Imports))
        {
            if (seen.Add(import))
                combined.Add(import);
        }
        return new TypeNameScope(combined, seed.ClassContexts, seed.ModuleContexts);
    }

    private BodyImportIndex GetBodyImportIndex(string bodyText)
    {
        // Single-entry cache keyed by reference identity: a different string instance with equal
        // text rebuilds the index.
        if (_bodyImportCache is { } cached && ReferenceEquals(cached.Body, bodyText))
            return cached.Index;
        var index = BodyImportIndex.Build(bodyText);
        _bodyImportCache = (bodyText, index);
        return index;
    }

    /// <summary>
    /// Resolves an unqualified name through the scope's imports: an import whose last dot-segment
    /// matches the name, and a type named import + "." + name.
    /// </summary>
    private ImportedNameLookup ResolveImportedTypeName(
        string name,
        TypeNameScope scope,
        out TypeSymbol? type)
    {
        // The type is Unknown on both NotFound and Ambiguous results.
        type = TypeSymbol.Unknown;
        if (name.Contains('.'))
            return ImportedNameLookup.NotFound;

        List<TypeSymbol>? candidates = null;
        foreach (var import in scope.Imports)
        {
            // For name "Builder", import "Sys.Text.Builder" matches by its last segment, and
            // import "Sys.Text" is tried as "Sys.Text.Builder". In both checks a registered class
            // is preferred over a catalog type.
            if (string.Equals(GetShortTypeName(import), name, StringComparison.OrdinalIgnoreCase))
            {
                if (_typeCheckResult?.ClassRegistry.TryGetValue(import, out var declared) == true)
                    (candidates ??= new()).Add(declared);
                else if (_builtInApiCatalog.HasType(import))
                    (candidates ??= new()).Add(ResolveCatalogType(import));
            }

            var fqn = import + "." + name;
            if (_typeCheckResult?.ClassRegistry.TryGetValue(fqn, out var nested) == true)
                (candidates ??= new()).Add(nested);
            else if (_builtInApiCatalog.HasType(fqn))
                (candidates ??= new()).Add(ResolveCatalogType(fqn));
        }

        if (candidates == null || candidates.Count <= 0)
            return ImportedNameLookup.NotFound;

        // Candidates with the same name found through different imports count once; two
        // differently named candidates make the name ambiguous.
        var distinct = candidates.DistinctBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase).ToList();
        if (distinct.Count == 1)
        {
            type = distinct[0];
            return ImportedNameLookup.Resolved;
        }

        return ImportedNameLookup.Ambiguous;
    }
}
