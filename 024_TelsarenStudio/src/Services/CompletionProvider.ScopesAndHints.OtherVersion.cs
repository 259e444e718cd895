/*
 * Builds completion items and parameter hints for a Telsaren source editor by combining the
 * type-check result, the built-in API catalog and the scope index. Member completions for imported
 * modules and the conditional-compilation list first gather candidates, then drop names that are
 * ambiguous, already bound nearer the cursor, or not accessible. Scope for a position comes from
 * GetBodyScope, which puts imports declared earlier in the method body ahead of the indexed scope
 * of the enclosing definition. Most lookups quietly return nothing when _typeCheckResult is null.
 * The body import index is cached on the last body string seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

public partial class CompletionProvider
{
    private void AddImportedModuleMemberCompletions(List<CompletionItem> items, CompletionContext context)
    {
        if (_typeCheckResult is null)
            return;

        // Scope is taken at the cursor, so body imports declared after the cursor are not
        // considered.
        var scope = GetBodyScope(context, context.CursorOffset);
        if (scope is null || scope.Imports.Count == 0)
            return;

        // Methods and subs are suppressed by any nearer name, whether a value or a callable.
        var existingNames = new HashSet<string>(items.Select(item => item.Label), StringComparer.OrdinalIgnoreCase);
        AddNearestBindingNames(existingNames, context, scope);
        // Properties are suppressed only by nearer value names, so an existing method or sub item
        // with the same label does not hide an imported property.
        var existingValueNames = new HashSet<string>(
            items.Where(item => item.Kind is not (CompletionItemKind.Method or CompletionItemKind.Sub))
                .Select(item => item.Label),
            StringComparer.OrdinalIgnoreCase);
        AddNearestValueBindingNames(existingValueNames, context, scope);
        // Candidates are grouped by member name across all imports, so ambiguity can be judged
        // after every module has been visited.
        var propertyCandidates = new Dictionary<string, List<ImportedModuleMember>>(StringComparer.OrdinalIgnoreCase);
        var methodCandidates = new Dictionary<string, List<ImportedModuleMethod>>(StringComparer.OrdinalIgnoreCase);

        foreach (var moduleName in scope.Imports)
        {
            // Imports that do not resolve to an owning type contribute nothing.
            var declaringTypeName = ResolveImportedModuleOwner(moduleName);
            if (declaringTypeName is null)
                continue;

            if (_typeCheckResult.ClassPropertyDescriptors.TryGetValue(declaringTypeName, out var properties))
            {
                foreach (var (name, descriptor) in properties)
                {
                    // Only shared properties qualify, because an imported module member is reached
                    // without an instance.
                    if (!MatchesPrefix(name, context.Prefix) ||
                        !descriptor.IsShared ||
                        !IsMemberAccessibleForCompletion(declaringTypeName, descriptor.Access, context))
                        continue;

                    Add(propertyCandidates, name, new ImportedModuleMember(declaringTypeName, descriptor));
                }
            }

            if (_typeCheckResult.ClassMethodSignatures.TryGetValue(declaringTypeName, out var methods))
            {
                foreach (var (name, signatures) in methods)
                {
                    if (!MatchesPrefix(name, context.Prefix))
                        continue;

                    // Overloads are filtered one by one; a method name appears only if at least
                    // one overload is accessible from the cursor's context.
                    var accessibleSignatures = FilterAccessibleOverloads(declaringTypeName, signatures, context);
                    if (accessibleSignatures.Count > 0)
                        Add(methodCandidates, name, new ImportedModuleMethod(declaringTypeName, accessibleSignatures));
                }
            }
        }

        foreach (var (name, matches) in propertyCandidates)
        {
            // Reaching the same declaring type through two imports counts once. Two different
            // declaring types make the name ambiguous, and it is skipped rather than guessed. For
            // example, if "Log" is a shared property in both imported modules A and B, no item is
            // produced.
            var uniqueMatches = matches
                .DistinctBy(candidate => candidate.DeclaringTypeName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (uniqueMatches.Count != 1 || existingValueNames.Contains(name))
                continue;

            var (declaringTypeName, descriptor) = uniqueMatches[0];
            // If the name already resolves to a known type in this scope, the type wins and the
            // property item is left out.
            var typeSymbol = ResolveTypeName(name, context.ContainingTypeName, scope);
            if (typeSymbol is not null && typeSymbol != TypeSymbol.Unknown)
                continue;

            var isConstant = IsConstant(declaringTypeName, name);
            items.Add(new CompletionItem
            {
                Label = name,
                InsertText = name,
                Kind = isConstant ? CompletionItemKind.Constant : CompletionItemKind.Property,
                Detail = FormatPropertyOrConstantDetail(declaringTypeName, name, descriptor.Type),
                Description = GetDescription(declaringTypeName, name),
                IsReadonlyProperty = !isConstant && IsReadonlyProperty(declaringTypeName, name),
                Deprecation = descriptor.Deprecation,
            });
        }

        foreach (var (name, matches) in methodCandidates)
        {
            var uniqueMatches = matches
                .DistinctBy(candidate => candidate.DeclaringTypeName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (uniqueMatches.Count != 1 || existingNames.Contains(name))
                continue;

            var (declaringTypeName, signatures) = uniqueMatches[0];
            // The overload shown in the detail is the one ChooseDisplaySignature picks, or the
            // first one when it picks none. All accessible overloads are still passed along for
            // the item.
            var selected = ChooseDisplaySignature(signatures) ?? signatures[0];
            items.Add(CreateMethodCompletionItem(
                name,
                name,
                selected.Type == TypeSymbol.Void ? CompletionItemKind.Sub : CompletionItemKind.Method,
                FormatMethodDetail(name, signatures, selected.Type),
                GetDescription(declaringTypeName, name, selected),
                signatures));
        }
    }

    /// <summary>
    /// Collects every name bound nearer than an imported module member: parameters, locals declared
    /// before the cursor, members of the containing type and each parent, members of module
    /// contexts, global methods and constants, and registered global functions.
    /// </summary>
    private void AddNearestBindingNames(HashSet<string> names, CompletionContext context, TypeNameScope scope)
    {
        foreach (var (name, _, _) in context.MethodParameters)
            names.Add(name);

        foreach (var local in ScanLocalVariables(context.MethodBodyText, context.CursorOffset))
            names.Add(local.Name);

        if (!string.IsNullOrEmpty(context.ContainingTypeName) && _typeCheckResult is not null)
        {
            // Walks from the containing type up through Parent links and stops at null or Unknown,
            // so inherited members also count as nearer bindings.
            for (var typeSymbol = ResolveTypeName(context.ContainingTypeName); typeSymbol is not null && typeSymbol != TypeSymbol.Unknown; typeSymbol = typeSymbol.Parent)
            {
                if (_typeCheckResult.ClassProperties.TryGetValue(typeSymbol.Name, out var properties))
                    foreach (var name in properties.Keys) names.Add(name);
                if (_typeCheckResult.ClassMethods.TryGetValue(typeSymbol.Name, out var methods))
                    foreach (var name in methods.Keys) names.Add(name);
                // Only instance built-in members are added here; shared ones are not treated as
                // bindings of the containing type.
                foreach (var member in _builtInApiCatalog!.GetAllMembers(typeSymbol))
                    if (!member.IsShared) names.Add(member.Name);
            }
        }

        foreach (var moduleContext in scope.ModuleContexts)
        {
            if (_typeCheckResult?.ClassProperties.TryGetValue(moduleContext, out var properties) == true)
                foreach (var name in properties.Keys) names.Add(name);
            if (_typeCheckResult?.ClassMethods.TryGetValue(moduleContext, out var methods) == true)
                foreach (var name in methods.Keys) names.Add(name);
        }

        if (_typeCheckResult is not null)
        {
            foreach (var name in _typeCheckResult.GlobalMethods.Keys) names.Add(name);
            foreach (var name in _typeCheckResult.GlobalConstantTypes.Keys) names.Add(name);
        }
        foreach (var name in _builtInApiCatalog!.GetRegisteredGlobalFunctionNames()) names.Add(name);
    }

    /// <summary>
    /// Same walk as AddNearestBindingNames, but restricted to names that can hide a value. Built-in
    /// members count only when they are instance properties, and global methods and registered
    /// global functions are left out. User class methods are still included.
    /// </summary>
    private void AddNearestValueBindingNames(HashSet<string> names, CompletionContext context, TypeNameScope scope)
    {
        foreach (var (name, _, _) in context.MethodParameters)
            names.Add(name);
        foreach (var local in ScanLocalVariables(context.MethodBodyText, context.CursorOffset))
            names.Add(local.Name);

        if (!string.IsNullOrEmpty(context.ContainingTypeName) && _typeCheckResult is not null)
        {
            for (var typeSymbol = ResolveTypeName(context.ContainingTypeName); typeSymbol is not null && typeSymbol != TypeSymbol.Unknown; typeSymbol = typeSymbol.Parent)
            {
                if (_typeCheckResult.ClassProperties.TryGetValue(typeSymbol.Name, out var properties))
                    foreach (var name in properties.Keys) names.Add(name);
                if (_typeCheckResult.ClassMethods.TryGetValue(typeSymbol.Name, out var methods))
                    foreach (var name in methods.Keys) names.Add(name);
                foreach (var member in _builtInApiCatalog!.GetAllMembers(typeSymbol))
                    if (!member.IsShared && member.Kind == MemberDescriptorKind.Property) names.Add(member.Name);
            }
        }

        foreach (var moduleContext in scope.ModuleContexts)
        {
            if (_typeCheckResult?.ClassProperties.TryGetValue(moduleContext, out var properties) == true)
                foreach (var name in properties.Keys) names.Add(name);
            if (_typeCheckResult?.ClassMethods.TryGetValue(moduleContext, out var methods) == true)
                foreach (var name in methods.Keys) names.Add(name);
        }

        if (_typeCheckResult is not null)
            foreach (var name in _typeCheckResult.GlobalConstantTypes.Keys) names.Add(name);
    }

    /// <summary>
    /// With no qualifier before the cursor, the list merges keywords, local constants, constants of
    /// the containing type and its parents, global constants, and every accessible container
    /// constant written as Container.Name. addedNames makes an earlier source win over a later one
    /// with the same name. With a qualifier, only constants of the matching containers are offered,
    /// unqualified.
    /// </summary>
    private CompletionResult GetConditionalCompilationCompletions(CompletionContext context, KeywordCasing keywordCasing)
    {
        var items = new List<CompletionItem>();
        var addedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var qualifier = GetConditionalCompilationQualifier(context);

        if (qualifier is null)
        {
            foreach (var keyword in ConditionalCompilationKeywords)
            {
                if (!MatchesPrefix(keyword, context.Prefix) || !addedNames.Add(keyword))
                    continue;

                var isCompilerConstant = CompilerDefinedConditionalSymbols.Contains(keyword);
                // Compiler-defined symbols keep their exact spelling, while other keywords follow
                // the user's keyword casing.
                var label = isCompilerConstant ? keyword : keywordCasing.ApplyToGenerated(keyword);
                items.Add(new CompletionItem
                {
                    Label = label,
                    InsertText = label,
                    Kind = CompletionItemKind.Keyword,
                    Detail = isCompilerConstant
                        ? "Compiler-defined Boolean symbol"
                        : "Conditional-compilation keyword",
                });
            }

            // Only Const locals declared before the cursor can appear in a compile-time condition.
            foreach (var local in ScanLocalVariables(context.MethodBodyText, context.CursorOffset).Where(local => local.IsConst))
            {
                if (!MatchesPrefix(local.Name, context.Prefix) || !addedNames.Add(local.Name))
                    continue;

                items.Add(new CompletionItem
                {
                    Label = local.Name,
                    InsertText = local.Name,
                    Kind = CompletionItemKind.Constant,
                    Detail = FormatConditionalConstantDetail(local.Name, local.TypeName, local.Initializer),
                });
            }

            AddInheritedConditionalConstants(items, addedNames, context);

            if (_typeCheckResult is not null)
            {
                foreach (var (name, typeName) in _typeCheckResult.GlobalConstantTypes)
                {
                    if (!MatchesPrefix(name, context.Prefix) || !addedNames.Add(name))
                        continue;

                    // A missing value leaves value null, and the detail then omits the
                    // initializer.
                    _typeCheckResult.GlobalConstantValues.TryGetValue(name, out var value);
                    items.Add(new CompletionItem
                    {
                        Label = name,
                        InsertText = name,
                        Kind = CompletionItemKind.Constant,
                        Detail = FormatConditionalConstantDetail(name, FormatTypeName(typeName), value),
                    });
                }
            }

            if (_typeCheckResult is not null)
            {
                foreach (var (container, constants) in _typeCheckResult.ConstantNames)
                {
                    foreach (var constant in constants)
                    {
                        // Matched against the prefix in qualified form, so typing "Cfg.D" can
                        // reach constant D of container Cfg.
                        var qualifiedName = $"{container}.{constant}";
                        if (!MatchesPrefix(qualifiedName, context.Prefix) ||
                            !CanAccessConditionalConstant(container, constant, context.ContainingTypeName) ||
                            !addedNames.Add(qualifiedName))
                            continue;

                        items.Add(CreateConditionalConstantCompletion(container, constant, qualifiedName, qualifiedName));
                    }
                }
            }
        }
        else
        {
            if (_typeCheckResult is not null)
            {
                // A container matches when its full name equals the qualifier or ends with "."
                // plus the qualifier. For example, qualifier "Config" matches both "Config" and
                // "App.Config".
                foreach (var container in _typeCheckResult.ConstantNames.Keys.Where(name =>
                             name.Equals(qualifier, StringComparison.OrdinalIgnoreCase) ||
                             name.EndsWith("." + qualifier, StringComparison.OrdinalIgnoreCase)))
                {
                    AddContainerConditionalConstants(items, addedNames, container, context.Prefix, qualifyInsertText: false, context.ContainingTypeName);
                }
            }
        }

        return new CompletionResult { Items = items, Trigger = CompletionTrigger.StatementLevel };
    }

    /// <summary>
    /// Adds unqualified constants visible from the containing type: its own first, then each
    /// parent's. Because seen is keyed on the bare name, a parent constant with the same name as a
    /// child's is hidden.
    /// </summary>
    private void AddInheritedConditionalConstants(
        List<CompletionItem> items,
        HashSet<string> seen,
        CompletionContext context)
    {
        if (_typeCheckResult is null)
            return;

        // A container that is not a registered class, such as a module, contributes only its own
        // constants and has no parent chain.
        if (!_typeCheckResult.ClassRegistry.TryGetValue(context.ContainingTypeName, out var typeSymbol))
        {
            AddContainerConditionalConstants(items, seen, context.ContainingTypeName, context.Prefix, qualifyInsertText: false, context.ContainingTypeName);
            return;
        }

        while (typeSymbol is not null && typeSymbol != TypeSymbol.Unknown)
        {
            AddContainerConditionalConstants(items, seen, typeSymbol.Name, context.Prefix, qualifyInsertText: false, context.ContainingTypeName);
            typeSymbol = typeSymbol.Parent;
        }
    }

    /// <summary>
    /// Adds the constants of one container that match the prefix and are accessible. The label is
    /// always the bare constant name; the inserted text is qualified only when qualifyInsertText is
    /// set.
    /// </summary>
    private void AddContainerConditionalConstants(
        List<CompletionItem> items,
        HashSet<string> seen,
        string containerName,
        string prefix,
        bool qualifyInsertText,
        string accessingContainerName)
    {
        if (_typeCheckResult is null || !_typeCheckResult.ConstantNames.TryGetValue(containerName, out var constants))
            return;

        foreach (var constant in constants)
        {
            if (!MatchesPrefix(constant, prefix) || !CanAccessConditionalConstant(containerName, constant, accessingContainerName) || !seen.Add(constant))
                continue;

            var qualifiedName = $"{containerName}.{constant}";
            var insertText = qualifyInsertText ? qualifiedName : constant;
            items.Add(CreateConditionalConstantCompletion(containerName, constant, constant, insertText));
        }
    }

    /// <summary>
    /// Constants with no recorded modifier, or with the default modifier, are visible everywhere.
    /// Otherwise the order is: no accessing container means denied, the same container means
    /// allowed, Private means denied beyond that, and any other modifier allows nested containers
    /// and derived types.
    /// </summary>
    private bool CanAccessConditionalConstant(string declaringContainerName, string constantName, string accessingContainerName)
    {
        if (_typeCheckResult is null ||
            !_typeCheckResult.ConstantAccessModifiers.TryGetValue(declaringContainerName, out var modifiers) ||
            !modifiers.TryGetValue(constantName, out var access) ||
            access == AccessModifier.Default)
            return true;

        if (string.IsNullOrWhiteSpace(accessingContainerName))
            return false;

        if (ContainerNamesEqual(declaringContainerName, accessingContainerName))
            return true;
        if (access == AccessModifier.Private)
            return false;
        // Nesting test by name: with declaring "App", an accessor named "App.Inner" is allowed.
        if (accessingContainerName.StartsWith(declaringContainerName + ".", StringComparison.OrdinalIgnoreCase))
            return true;

        if (!_typeCheckResult.ClassRegistry.TryGetValue(accessingContainerName, out var accessingType))
            return false;

        // Walks the accessing type's ancestors so that a derived class can see a non-private
        // constant of any base class.
        while (accessingType.Parent is not null && accessingType.Parent != TypeSymbol.Unknown)
        {
            if (ContainerNamesEqual(declaringContainerName, accessingType.Parent.Name))
                return true;
            accessingType = accessingType.Parent;
        }

        return false;
    }

    /// <summary>
    /// Names are equal when they match case-insensitively, or when both are registry keys for the
    /// same symbol or for symbols with the same name.
    /// </summary>
    private bool ContainerNamesEqual(string first, string second)
    {
        if (first.Equals(second, StringComparison.OrdinalIgnoreCase))
            return true;
        if (_typeCheckResult is null ||
            !_typeCheckResult.ClassRegistry.TryGetValue(first, out var firstType) ||
            !_typeCheckResult.ClassRegistry.TryGetValue(second, out var secondType))
            return false;
        return firstType == secondType || firstType.Name.Equals(secondType.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The type comes from the container's property entry and the value from ConstantValues, and
    /// either may be missing. The detail always names the constant in qualified form, even when the
    /// label is bare.
    /// </summary>
    private CompletionItem CreateConditionalConstantCompletion(string containerName, string constantName, string label, string insertText)
    {
        string? typeName = null;
        if (_typeCheckResult?.ClassProperties.TryGetValue(containerName, out var properties) == true &&
            properties.TryGetValue(constantName, out var valueType))
        {
            typeName = FormatTypeName(valueType);
        }

        string? value = null;
        if (_typeCheckResult?.ConstantValues.TryGetValue(containerName, out var values) == true)
            values.TryGetValue(constantName, out value);

        return new CompletionItem
        {
            Label = label,
            InsertText = insertText,
            Kind = CompletionItemKind.Constant,
            Detail = FormatConditionalConstantDetail($"{containerName}.{constantName}", typeName, value),
            Deprecation = GetPropertyDescriptor(containerName, constantName)?.Deprecation,
        };
    }

    /// <summary>
    /// Optional parts are appended only when present. For example, name "App.Debug", type "Boolean"
    /// and initializer "True" give "Compile-time constant App.Debug As Boolean = True".
    /// </summary>
    private static string FormatConditionalConstantDetail(string name, string? typeName, string? initializer)
    {
        var detail = $"Compile-time constant {name}";
        if (!string.IsNullOrWhiteSpace(typeName))
            detail += $" As {typeName}";
        if (!string.IsNullOrWhiteSpace(initializer))
            detail += $" = {initializer}";
        return detail;
    }

    private static string? GetConditionalCompilationQualifier(CompletionContext context)
    {
        if (context.Trigger != CompletionTrigger.StatementLevel)
            return null;

        var lastDot = context.LineTextUpToCursor.LastIndexOf('.');
        if (lastDot < 0 || context.LineTextUpToCursor[(lastDot + 1)..].Any(c => !char.IsLetterOrDigit(c) && c != '_'))
            return null;

        var start = lastDot - 1;
        // Walks left over letters, digits, dots and underscores, so a multi-part qualifier is
        // taken whole until a space or other character stops it.
        while (start >= 0 && (char.IsLetterOrDigit(context.LineTextUpToCursor[start]) ||
                              context.LineTextUpToCursor[start] == '.' ||
                              context.LineTextUpToCursor[start] == '_'))
        {
            start--;
        }

        var qualifier = context.LineTextUpToCursor[(start + 1)..lastDot];
        // A dot with nothing usable before it, as in " .X", gives an empty qualifier and so null.
        return string.IsNullOrWhiteSpace(qualifier) ? null : qualifier;
    }

    private static bool IsConditionalCompilationCondition(string line)
    {
        var trimmed = line.TrimStart();
        if (!trimmed.StartsWith("@If", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("@ElseIf", StringComparison.OrdinalIgnoreCase))
            return false;

        // "@ElseIf" does not start with "@If", so the two prefixes never overlap and the longer
        // one needs its own length.
        var length = trimmed.StartsWith("@ElseIf", StringComparison.OrdinalIgnoreCase)
            ? "@ElseIf".Length
            : "@If".Length;
        return trimmed.Length > length && char.IsWhiteSpace(trimmed[length]);
    }

    private CompletionResult GetTypePositionCompletions(CompletionContext context)
    {
        return new CompletionResult
        {
            Items = GetTypeNameCompletions(context, includeModules: false).ToList(),
            Trigger = CompletionTrigger.TypePosition,
        };
    }

    /// <summary>
    /// Runs lazily as an iterator, so the scope and catalog are read only when the caller
    /// enumerates. With includeModules, only module-kind registry entries, entries with no recorded
    /// kind, catalog modules and well-known modules are offered. Without it, every registered type
    /// is offered, minus static-only types with no constructors, plus types reachable through
    /// imports.
    /// </summary>
    private IEnumerable<CompletionItem> GetTypeNameCompletions(CompletionContext context, bool includeModules)
    {
        // The lookup scope comes from the definition the cursor is in.
        var scope = GetSeedScope(context);
        if (scope is null) yield break;

        var typeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (_typeCheckResult is not null)
        {
            foreach (var name in _typeCheckResult.ClassRegistry.Keys)
            {
                // With includeModules, a registry name is kept only when ClassTypes has no kind
                // for it or records Module.
                if (!includeModules || !_typeCheckResult.ClassTypes.TryGetValue(name, out var type) || type == TelsarenTypeKind.Module)
                    typeNames.Add(name);
            }
        }

        foreach (var name in _builtInApiCatalog!.GetRegisteredTypeNames())
        {
            if (!includeModules || _builtInApiCatalog.HasModule(name))
                typeNames.Add(name);
        }

        if (includeModules)
        {
            // The language ships these modules unimported, and their sources are
            // not part of the scope index — offer them as well-known types.
            foreach (var name in CompilerWellKnownMembers.ModuleNames) typeNames.Add(name);
        }
        else
        {
            // A built-in/user module is never a type-position referent.
            typeNames.RemoveWhere(name => _builtInApiCatalog.GetTypeDescriptor(name) is
                { IsStaticOnly: true, Constructors.Count: 0 });

            if (scope is not null)
            {
                foreach (var importedType in EnumerateImportedTypeNames(scope.Imports))
                    typeNames.Add(importedType);
            }
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var typeName in typeNames)
        {
            if (!MatchesPrefix(typeName, context.Prefix))
                continue;

            var label = typeName;
            var insert = typeName;
            // The label and inserted text may differ from the raw name, depending on how the name
            // is reachable in this scope.
            if (scope is not null)
                (label, insert) = GetScopedCompletionText(typeName, scope);

            // In module mode, two entries with the same label but different inserted text are both
            // kept; for types, the first entry with a given label wins.
            var key = includeModules ? $"{label}|{insert}" : label;
            if (!seen.Add(key))
                continue;

            var deprecation = includeModules
                ? GetModuleDescriptor(typeName)?.Deprecation
                : GetTypeDeprecation(typeName);

            yield return new CompletionItem
            {
                Label = label,
                InsertText = insert,
                Kind = includeModules ? CompletionItemKind.Module : CompletionItemKind.Type,
                Description = typeName,
                Deprecation = deprecation,
            };
        }
    }

    /// <summary>
    /// Hints are items with empty insert text, one per overload. A constructor call is handled
    /// first and returns early; otherwise the call target is split into an optional receiver
    /// expression and a method name.
    /// </summary>
    private CompletionResult GetParameterHints(CompletionContext context)
    {
        var items = new List<CompletionItem>();
        var line = context.LineTextUpToCursor;

        // The hint goes to the innermost open call: the last unclosed '(' on the line, taken
        // before the cursor.
        var parenIdx = FindInnermostUnclosedOpenParen(line);
        if (parenIdx < 0)
            return new CompletionResult { Items = items, Trigger = CompletionTrigger.ParameterHint };

        // Trailing spaces are trimmed so "Foo (" is treated like "Foo(".
        var beforeParen = line[..parenIdx].TrimEnd();

        if (TryExtractConstructorTypeName(beforeParen, out var constructorTypeName))
        {
            foreach (var descriptor in FindConstructorSignatures(constructorTypeName, out var canonicalTypeName, context))
            {
                items.Add(new CompletionItem
                {
                    Label = canonicalTypeName,
                    InsertText = "",
                    Kind = CompletionItemKind.Type,
                    Detail = FormatConstructorDetail(canonicalTypeName, descriptor, isNew: true),
                    Description = descriptor.Description,
                    Deprecation = descriptor.Deprecation ?? GetTypeDeprecation(canonicalTypeName),
                });
            }

            return new CompletionResult { Items = items, Trigger = CompletionTrigger.ParameterHint };
        }

        // Steps back past the trailing identifier and any spaces, then keeps the position only if
        // it lands on a dot. For example, "obj.Run" gives 7 - 3 - 1 = 3, which is '.', so the
        // receiver is "obj"; "Run" alone gives -1, a call without a receiver.
        var lastDot = beforeParen.Length - ExtractIdentifier(beforeParen).Length - 1;
        while (lastDot >= 0 && beforeParen[lastDot] == ' ') lastDot--;
        if (lastDot >= 0 && beforeParen[lastDot] != '.') lastDot = -1;
        string? receiverExpression = null;
        string methodName;

        if (lastDot >= 0)
        {
            receiverExpression = ExtractExpressionBeforeDot(beforeParen, lastDot);
            methodName = beforeParen[(lastDot + 1)..].Trim();
        }
        else
        {
            methodName = ExtractIdentifier(beforeParen);
        }

        // Text such as "(" right after an operator leaves no method name, so an empty hint list is
        // returned.
        if (string.IsNullOrEmpty(methodName))
            return new CompletionResult { Items = items, Trigger = CompletionTrigger.ParameterHint };

        foreach (var descriptor in FindMethodSignatures(methodName, receiverExpression, context))
        {
            items.Add(new CompletionItem
            {
                Label = methodName,
                InsertText = "",
                Kind = descriptor.Type == TypeSymbol.Void ? CompletionItemKind.Sub : CompletionItemKind.Method,
                Detail = FormatMemberDetail(descriptor),
                Description = descriptor.Description,
                Deprecation = descriptor.Deprecation,
            });
        }

        return new CompletionResult { Items = items, Trigger = CompletionTrigger.ParameterHint };
    }

    /// <summary>
    /// The import/class/module scope of the definition at the given source line,
    /// taken from the scope index. Returns null when no index or source position is known.
    /// </summary>
    private TypeNameScope? GetSeedScope(CompletionContext context, int? sourceLine = null, int? excludeRegionsFromLine = null)
    {
        if (_scopeIndex is null || string.IsNullOrEmpty(context.SourceFileName) || context.SourceLine <= 0)
            return null;

        return _scopeIndex.GetScope(context.SourceFileName, sourceLine ?? context.SourceLine, excludeRegionsFromLine);
    }

    /// <summary>
    /// The authored source line for an offset in this body, derived from the
    /// recorded cursor line by counting newlines between the cursor and the offset.
    /// </summary>
    private int? AuthoredLineForBodyOffset(CompletionContext context, int atBodyOffset)
    {
        // Without a known source line or file, no authored line can be derived.
        if (context.SourceLine <= 0 || string.IsNullOrEmpty(context.SourceFileName))
            return null;
        var cursorLine = CountNewlinesBefore(context.MethodBodyText, context.CursorOffset);
        var atLine = CountNewlinesBefore(context.MethodBodyText, atBodyOffset);
        // Offsets the cursor's known source line by the difference in newline counts. For example,
        // SourceLine 40 with 5 newlines before the cursor and 2 before the offset gives 37. The
        // result is clamped to at least 1.
        return Math.Max(1, context.SourceLine - cursorLine + atLine);
    }

    private static int CountNewlinesBefore(string text, int offset)
    {
        // Offsets are clamped to the text, so a negative offset counts nothing and an offset past
        // the end counts the whole body.
        var end = Math.Min(Math.Max(offset, 0), text.Length);
        var lines = 0;
        for (var i = 0; i < end; i++)
            if (text[i] == '\n') lines++;
        return lines;
    }

    /// <summary>
    /// Scope for an offset in the current body: the seed (the indexed scope of the
    /// definition) supplies class, module and import contexts; the body index
    /// supplies the imports declared in the body up to that offset.
    /// </summary>
    private TypeNameScope? GetBodyScope(CompletionContext context, int atBodyOffset)
    {
        // This is the authored line of the body's first character, passed to the scope index as
        // the line from which regions are excluded.
        var cursorLine = AuthoredLineForBodyOffset(context, 0);
        var seed = GetSeedScope(context, AuthoredLineForBodyOffset(context, atBodyOffset), cursorLine);
        var bodyIndex = GetBodyImportIndex(context.MethodBodyText);
        var bodyImports = bodyIndex.GetImportsAt(atBodyOffset);

        // With no indexed scope, body imports alone still yield a scope with no class or module
        // contexts. With neither, the result is null.
        if (seed is null)
            return bodyImports.Count > 0
                ? new TypeNameScope(bodyImports, Array.Empty<string>(), Array.Empty<string>())
                : null;
        if (bodyImports.Count == 0)
            return seed;

        // Nearest import wins: this body's imports take precedence over the seed's.
        var imports = new List<string>();
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var import in bodyImports)
            if (added.Add(import)) imports.Add(import);
        foreach (var import in seed.Imports)
            if (added.Add(import)) imports.Add(import);
        return new TypeNameScope(imports, seed.ClassContexts, seed.ModuleContexts);
    }

    private BodyImportIndex GetBodyImportIndex(string bodyText)
    {
        // Only the most recent body is cached, and the hit test uses reference identity, so an
        // equal string held in a different instance rebuilds the index.
        if (_bodyImportCache is { } cached && ReferenceEquals(cached.Text, bodyText))
            return cached.Index;

        var index = BodyImportIndex.Build(bodyText);
        _bodyImportCache = (bodyText, index);
        return index;
    }

    /// <summary>
    /// Resolves a simple name through the imports. An import counts when its short name equals the
    /// name, or when import + "." + name is a known type; for example, import "Shapes" with name
    /// "Circle" checks "Shapes.Circle". Dotted names are never resolved here.
    /// </summary>
    private ImportedNameLookup ResolveImportedTypeName(string name, TypeNameScope scope, out TypeSymbol type)
    {
        type = TypeSymbol.Unknown;
        if (name.Contains('.'))
            return ImportedNameLookup.NotFound;

        List<TypeSymbol>? matches = null;
        foreach (var import in scope.Imports)
        {
            if (string.Equals(GetShortTypeName(import), name, StringComparison.OrdinalIgnoreCase))
            {
                // For each candidate, a registry entry is preferred over a catalog type with the
                // same name.
                if (_typeCheckResult?.ClassRegistry.TryGetValue(import, out var imported) == true)
                {
                    matches ??= [];
                    matches.Add(imported);
                }
                else if (_builtInApiCatalog!.HasType(import))
                {
                    matches ??= [];
                    matches.Add(ResolveCatalogType(import));
                }
            }

            var alias = import + "." + name;
            if (_typeCheckResult?.ClassRegistry.TryGetValue(alias, out var aliased) == true)
            {
                matches ??= [];
                matches.Add(aliased);
            }
            else if (_builtInApiCatalog!.HasType(alias))
            {
                matches ??= [];
                matches.Add(ResolveCatalogType(alias));
            }
        }

        if (matches is null || matches.Count <= 0)
            return ImportedNameLookup.NotFound;
        // Matches are deduplicated by symbol name, so one type reached through two imports still
        // resolves. Two distinct types make the result Ambiguous, and type stays Unknown.
        var uniqueMatches = matches.DistinctBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase).ToList();
        if (uniqueMatches.Count == 1)
        {
            type = uniqueMatches[0];
            return ImportedNameLookup.Resolved;
        }

        return ImportedNameLookup.Ambiguous;
    }
}
