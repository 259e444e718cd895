/*
 * Works out the hover text for the word under the editor cursor by trying a fixed chain of
 * resolvers and returning the first result that is not null. The chain runs from a resolved
 * overload, through a member after a dot, a type after New, keywords, locals, parameters, type
 * names and members of the enclosing class, to imported module members and global functions. Each
 * resolver asks the CompletionProvider and its latest type-check result, and shared formatting
 * helpers turn member descriptors into HoverInfoContent blocks. The class holds no fields, so each
 * call reads everything it needs from its arguments.
 */
using Telsaren.Compiler;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Resolves detailed hover information for identifiers at a given editor position,
/// leveraging the compiler's type resolution, symbol tables, and API catalog.
/// </summary>
public class HoverInfoProvider
{
    /// <summary>
    /// Flattens the structured result of ResolveContent with ToPlainText, and gives null when
    /// nothing along the chain resolves.
    /// </summary>
    public string? Resolve(
        CompletionProvider completionProvider,
        CompletionContext context,
        string wordAtCursor,
        string fullLineText,
        int wordStartColumn,
        bool includeDescriptions = true,
        bool expandOverloads = false) =>
        ResolveContent(
            completionProvider,
            context,
            wordAtCursor,
            fullLineText,
            wordStartColumn,
            includeDescriptions,
            expandOverloads)?.ToPlainText();

    /// <summary>
    /// The order of the checks below is the lookup precedence. An earlier match hides every later
    /// one, so a local with the same name as a parameter or a global function shows as the local.
    /// </summary>
    public HoverInfoContent? ResolveContent(
        CompletionProvider completionProvider,
        CompletionContext context,
        string wordAtCursor,
        string fullLineText,
        int wordStartColumn,
        bool includeDescriptions = true,
        bool expandOverloads = false)
    {
        // A null or empty word stops here, before any provider or catalog lookup runs.
        if (string.IsNullOrEmpty(wordAtCursor))
            return null;

        // This can be null. The resolvers that take it then skip the user-defined tables and use
        // only the built-in catalog and the context.
        var typeCheckResult = completionProvider.LatestTypeCheckResult;

        // 0. Check if hovering over an already-selected overload (e.g., from a concatenated string)
        var resolvedOverload = TryResolveSelectedOverload(completionProvider, context, wordAtCursor, includeDescriptions, expandOverloads);
        if (resolvedOverload != null) return resolvedOverload;

        // 1. Check if word is preceded by a dot → qualified member access
        var dotAccess = TryResolveDotAccess(
            completionProvider, context, wordAtCursor, fullLineText, wordStartColumn,
            typeCheckResult, includeDescriptions, expandOverloads);
        if (dotAccess != null) return dotAccess;

        var constructorCall = TryResolveConstructorCall(
            completionProvider, context, wordAtCursor, fullLineText, wordStartColumn,
            typeCheckResult, includeDescriptions, expandOverloads);
        if (constructorCall != null) return constructorCall;

        // 2. Check keywords (Me, Self, Super, True, False, Nothing)
        var keyword = TryResolveKeyword(wordAtCursor, context, completionProvider);
        if (keyword != null) return keyword;

        // 3. Check locals
        var local = TryResolveLocal(wordAtCursor, context);
        if (local != null) return local;

        // 4. Check parameters
        var param = TryResolveParameter(wordAtCursor, context);
        if (param != null) return param;

        // 5. Check type names
        var typeName = TryResolveTypeName(wordAtCursor, typeCheckResult, completionProvider.BuiltInApiCatalog);
        if (typeName != null) return typeName;

        // 6. Check member of current type (unqualified)
        var implicitMember = TryResolveImplicitSelfMember(wordAtCursor, context.ContainingTypeName, completionProvider, typeCheckResult, includeDescriptions, expandOverloads);
        if (implicitMember != null) return implicitMember;

        // The call-site check decides where imported module members rank against global functions.
        // For a bare name, imported members are tried before globals. At a call site, globals are
        // tried first and imported members only afterwards.
        var isCallSite = IsFollowedByCallParenthesis(fullLineText, wordStartColumn, wordAtCursor);

        if (!isCallSite)
        {
            var (importHandled, importMember) = TryResolveImportedMember(
                completionProvider, context, wordAtCursor, preferCall: false, includeDescriptions, expandOverloads);
            // A handled result with null content means the import lookup marked the name as
            // suppressed. The search stops with no hover instead of falling through to the global
            // functions.
            if (importHandled)
                return importMember;
        }

        // 7. Check global functions
        var globalFunc = ResolveGlobalFunctionContent(
            wordAtCursor,
            typeCheckResult,
            includeDescriptions,
            expandOverloads,
            completionProvider.BuiltInApiCatalog);
        if (globalFunc != null) return globalFunc;

        // Reached only when no global function matched the called name. The import lookup then
        // tries methods first, because the name is being called.
        if (isCallSite)
        {
            var (importHandled, importMember) = TryResolveImportedMember(
                completionProvider, context, wordAtCursor, preferCall: true, includeDescriptions, expandOverloads);
            if (importHandled)
                return importMember;
        }

        return null;
    }

    /// <summary>
    /// Skips any whitespace after the word and checks that the next character is '('. For "Foo (x)"
    /// with the word at column 0 the scan starts at 3, skips the space and finds '(' at 4, so the
    /// result is true. If the word runs to the end of the line the result is false.
    /// </summary>
    private static bool IsFollowedByCallParenthesis(string fullLineText, int wordStartColumn, string wordAtCursor)
    {
        var cursor = wordStartColumn + wordAtCursor.Length;
        while (cursor < fullLineText.Length && char.IsWhiteSpace(fullLineText[cursor]))
            cursor++;

        return cursor < fullLineText.Length && fullLineText[cursor] == '(';
    }

    /// <summary>
    /// Returns a pair: handled says whether the caller should stop, and content is the hover to
    /// show. With preferCall the method lookup runs before the property or constant lookup, and
    /// otherwise after it. A lookup that reports the name as suppressed yields (true, null), which
    /// hides the hover.
    /// </summary>
    private static (bool handled, HoverInfoContent? content) TryResolveImportedMember(
        CompletionProvider completionProvider,
        CompletionContext context,
        string wordAtCursor,
        bool preferCall,
        bool includeDescriptions,
        bool expandOverloads)
    {
        if (preferCall)
        {
            if (completionProvider.TryGetImportedModuleMethod(
                    wordAtCursor, context, out var methodOwner, out var methodDescriptors, out var methodSuppressed))
            {
                // Each overload's own description is joined with the provider's description for
                // it, looked up by the owning module and the member name.
                return (
                    true,
                    FormatMemberInfo(
                        methodDescriptors,
                        includeDescriptions,
                        expandOverloads,
                        descriptor => completionProvider.GetDescription(methodOwner!, descriptor.Name, descriptor)));
            }

            if (methodSuppressed)
                return (true, null);
        }

        if (completionProvider.TryGetImportedModuleMember(wordAtCursor, context, out var propertyOwner, out var propertyDescriptor, out var propertySuppressed))
        {
            return (
                true,
                new HoverInfoContent([new HoverInfoBlock(
                    completionProvider.FormatPropertyOrConstantDetail(propertyOwner!, propertyDescriptor.Name, propertyDescriptor.Type),
                    includeDescriptions ? completionProvider.GetDescription(propertyOwner!, propertyDescriptor.Name) : null,
                    false,
                    propertyDescriptor.Deprecation)]));
        }

        if (propertySuppressed)
            return (true, null);

        // This is set to false first because the out argument is assigned only when the call
        // actually runs. When preferCall is true, the && short-circuits and the call is skipped.
        var methodsSuppressed = false;
        if (!preferCall && completionProvider.TryGetImportedModuleMethod(
                wordAtCursor, context, out var importedMethodOwner, out var importedMethods, out methodsSuppressed))
        {
            return (
                true,
                FormatMemberInfo(
                    importedMethods,
                    includeDescriptions,
                    expandOverloads,
                    descriptor => completionProvider.GetDescription(importedMethodOwner!, descriptor.Name, descriptor)));
        }

        // On the call path, method suppression was already handled at the top of this method, so
        // only the non-call path checks it here.
        if (methodsSuppressed && !preferCall)
            return (true, null);

        return (false, null);
    }

    /// <summary>
    /// The selected overload goes first, so FormatMemberInfo uses it as the headline block, and the
    /// other overloads follow it in their original order.
    /// </summary>
    private static HoverInfoContent? TryResolveSelectedOverload(
        CompletionProvider completionProvider, CompletionContext context, string wordAtCursor, bool includeDescriptions, bool expandOverloads)
    {
        if (!completionProvider.TryGetResolvedOverload(context, wordAtCursor, out var resolved))
            return null;

        var orderedOverloads = new List<MemberDescriptor>(resolved.Overloads.Count) { resolved.SelectedOverload };
        // Only the same instance as the selected overload is left out, since the filter compares
        // by reference.
        orderedOverloads.AddRange(resolved.Overloads.Where(candidate => !ReferenceEquals(candidate, resolved.SelectedOverload)));

        // Descriptions are looked up on the declaring type, or on the enclosing type when the
        // overload gives none. If both are blank, no fallback callback is passed and each overload
        // shows only its own description.
        var descriptionTypeName = resolved.DeclaringTypeName ?? context.ContainingTypeName;
        return FormatMemberInfo(
            orderedOverloads,
            includeDescriptions,
            expandOverloads,
            string.IsNullOrWhiteSpace(descriptionTypeName)
                ? null
                : descriptor => completionProvider.GetDescription(descriptionTypeName, descriptor.Name, descriptor));
    }

    /// <summary>
    /// Handles a member after a dot, as in "obj.Name". The receiver expression before the dot is
    /// typed, and the word is then looked up as a member of that type.
    /// </summary>
    private static HoverInfoContent? TryResolveDotAccess(
        CompletionProvider completionProvider,
        CompletionContext context,
        string wordAtCursor,
        string fullLineText,
        int wordStartColumn,
        TypeCheckResult? typeCheckResult,
        bool includeDescriptions,
        bool expandOverloads = false)
    {
        // Find the dot by scanning backwards from wordStartColumn
        var dotIndex = wordStartColumn - 1;
        // Only spaces are skipped, so "obj . Name" with the word at column 6 passes the space at 5
        // and finds the dot at 4.
        while (dotIndex >= 0 && fullLineText[dotIndex] == ' ')
            dotIndex--;

        if (dotIndex < 0 || fullLineText[dotIndex] != '.')
            return null;

        // Extract the expression before the dot
        var receiverExpr = CompletionProvider.ExtractExpressionBeforeDot(fullLineText, dotIndex);
        if (string.IsNullOrEmpty(receiverExpr))
            return null;

        // Resolve the receiver type
        var receiverType = completionProvider.ResolveExpressionType(receiverExpr, context);
        // An unresolved receiver gives null, so the caller goes on to the unqualified resolvers.
        if (receiverType is null || receiverType == TypeSymbol.Unknown)
            return null;

        return ResolveMemberOnType(
            receiverType,
            wordAtCursor,
            completionProvider,
            typeCheckResult,
            includeDescriptions,
            expandOverloads);
    }

    /// <summary>
    /// Matches when the cursor is on New or on the type name after it. The hover puts the type
    /// label first and then the constructor signatures, and the overload count and expansion state
    /// come from the constructors.
    /// </summary>
    private static HoverInfoContent? TryResolveConstructorCall(
        CompletionProvider completionProvider,
        CompletionContext context,
        string wordAtCursor,
        string fullLineText,
        int wordStartColumn,
        TypeCheckResult? typeCheckResult,
        bool includeDescriptions,
        bool expandOverloads)
    {
        if (!TryExtractNewExpressionTypeNameAtWord(wordAtCursor, fullLineText, wordStartColumn, out var inferredTypeName))
            return null;

        var constructors = completionProvider.FindConstructorSignatures(inferredTypeName, out var resolvedTypeName);
        // A type with no constructor signatures gives null here. A type name can still be
        // described later by TryResolveTypeName.
        if (constructors.Count == 0)
            return null;

        // When the type is in neither the catalog nor the user registry, the label falls back to a
        // plain "Class Name".
        var typeHover = TryResolveTypeName(resolvedTypeName, typeCheckResult, completionProvider.BuiltInApiCatalog)
                        ?? HoverInfoContent.Plain($"Class {resolvedTypeName}");
        // separateFirst sets the first constructor block apart from the type label above it.
        var constructorHover = FormatConstructorInfo(resolvedTypeName, constructors, includeDescriptions, expandOverloads, separateFirst: true);
        return new HoverInfoContent(
            [.. typeHover.Blocks, .. constructorHover.Blocks],
            constructorHover.OverloadCount,
            constructorHover.OverloadsExpanded);
    }

    /// <summary>
    /// Looks up a member on the given type, walking up the inheritance chain.
    /// </summary>
    private static HoverInfoContent? ResolveMemberOnType(
        TypeSymbol receiverType,
        string memberName,
        CompletionProvider completionProvider,
        TypeCheckResult? typeCheckResult,
        bool includeDescriptions = true,
        bool expandOverloads = false)
    {
        // Walk the type hierarchy
        var currentType = receiverType;
        // For each type from the receiver upward, the checks run in this order: catalog members,
        // user-defined properties, events, then method signatures. The first hit returns at once,
        // so a member on a derived type hides a base-type member with the same name.
        while (currentType is not null && currentType != TypeSymbol.Unknown)
        {
            // Check built-in API catalog for properties/constants/methods
            var memberOverloads = completionProvider.BuiltInApiCatalog.GetMemberOverloads(currentType.Name, memberName);
            // When the receiver is a plugin type and the walk has reached an ancestor, catalog
            // members that carry a constant value are dropped. Constants declared on the receiver
            // itself still show.
            if (!ReferenceEquals(currentType, receiverType) &&
                completionProvider.BuiltInApiCatalog.PluginSurface?.IsPluginType(receiverType.Name) == true)
            {
                memberOverloads = memberOverloads.Where(member => member.ConstantValue is null).ToArray();
            }

            if (memberOverloads.Count > 0)
            {
                return FormatMemberInfo(
                    memberOverloads
                        .Select(member => CompletionProvider.SubstituteMemberType(receiverType, member))
                        .ToList(),
                    includeDescriptions,
                    expandOverloads);
            }

            // Check user-defined ClassRegistry
            if (typeCheckResult?.ClassProperties.TryGetValue(currentType.Name, out var classProps) == true
                && classProps.TryGetValue(memberName, out var propType))
            {
                var description = includeDescriptions ? completionProvider.GetDescription(currentType.Name, memberName) : null;
                // User-defined property types are specialised against the type that declares the
                // property.
                var specializedPropType = completionProvider.SubstituteUserDefinedMemberType(currentType, propType);
                var propertyDescriptor = completionProvider.GetPropertyDescriptor(currentType.Name, memberName);
                return new HoverInfoContent([new HoverInfoBlock(
                    completionProvider.FormatPropertyOrConstantDetail(currentType.Name, memberName, specializedPropType),
                    description,
                    false,
                    propertyDescriptor?.Deprecation)]);
            }

            var eventDescriptor = completionProvider.GetEventDescriptor(currentType.Name, memberName);
            if (eventDescriptor is not null)
            {
                var specializedEvent = completionProvider.SpecializeUserDefinedMember(currentType, eventDescriptor);
                return new HoverInfoContent([new HoverInfoBlock(
                    CompletionProvider.FormatMemberDetail(specializedEvent),
                    includeDescriptions ? completionProvider.GetDescription(currentType.Name, memberName) : null,
                    false,
                    specializedEvent.Deprecation)]);
            }

            var signatures = completionProvider.GetSignatures(currentType, memberName);
            if (signatures.Count > 0)
            {
                return FormatMemberInfo(
                    signatures,
                    includeDescriptions,
                    expandOverloads,
                    descriptor => completionProvider.GetDescription(currentType.Name, memberName, descriptor));
            }

            // The walk ends once Parent is null or Unknown.
            currentType = currentType.Parent!;
        }

        // Extension methods are searched only after the whole hierarchy had no instance member. An
        // instance member on a base type therefore beats an extension declared for the derived
        // type.
        currentType = receiverType;
        while (currentType is not null && currentType != TypeSymbol.Unknown)
        {
            if (typeCheckResult?.ExtensionMethods.TryGetValue(currentType.Name, out var extensions) == true)
            {
                var extMatches = extensions
                    .Where(extension => string.Equals(extension.Name, memberName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (extMatches.Count > 0)
                {
                    return FormatMemberInfo(
                        extMatches,
                        includeDescriptions,
                        expandOverloads,
                        descriptor => completionProvider.GetDescription(currentType.Name, memberName, descriptor));
                }
            }

            currentType = currentType.Parent!;
        }

        return null;
    }

    /// <summary>
    /// Keywords are matched without regard to case. Me and Self each resolve both types, because a
    /// difference between them marks an event-handler context, and the hover says so. Without a
    /// known type the bare keyword label is shown.
    /// </summary>
    private static HoverInfoContent? TryResolveKeyword(string word, CompletionContext context, CompletionProvider completionProvider)
    {
        if (string.Equals(word, "Me", StringComparison.OrdinalIgnoreCase))
        {
            var receiverType = completionProvider.ResolveExpressionType("Me", context);
            var sourceType = completionProvider.ResolveExpressionType("Self", context);
            if (receiverType is not null && receiverType != TypeSymbol.Unknown)
            {
                return HoverInfoContent.Plain(
                    sourceType is not null &&
                    sourceType != TypeSymbol.Unknown &&
                    !string.Equals(receiverType.Name, sourceType.Name, StringComparison.OrdinalIgnoreCase)
                        ? $"(keyword) Me As {receiverType.Name} - in event handlers, refers to the event source"
                        : $"(keyword) Me As {receiverType.Name}");
            }

            return HoverInfoContent.Plain("(keyword) Me");
        }

        if (string.Equals(word, "Self", StringComparison.OrdinalIgnoreCase))
        {
            var receiverType = completionProvider.ResolveExpressionType("Self", context);
            var ownerType = completionProvider.ResolveExpressionType("Me", context);
            if (receiverType is not null && receiverType != TypeSymbol.Unknown)
            {
                return HoverInfoContent.Plain(
                    ownerType is not null &&
                    ownerType != TypeSymbol.Unknown &&
                    !string.Equals(ownerType.Name, receiverType.Name, StringComparison.OrdinalIgnoreCase)
                        ? $"(keyword) Self As {receiverType.Name} - in event handlers, refers to the subscriber that owns the handler"
                        : $"(keyword) Self As {receiverType.Name}");
            }

            return HoverInfoContent.Plain("(keyword) Self");
        }

        if (string.Equals(word, "Super", StringComparison.OrdinalIgnoreCase))
        {
            // Super shows as Object when the context has no superclass name.
            if (context.SuperclassName is not null)
                return HoverInfoContent.Plain($"(keyword) Super As {context.SuperclassName}");
            return HoverInfoContent.Plain("(keyword) Super As Object");
        }

        if (string.Equals(word, "True", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(word, "False", StringComparison.OrdinalIgnoreCase))
            return HoverInfoContent.Plain("(keyword) Boolean");

        if (string.Equals(word, "Nothing", StringComparison.OrdinalIgnoreCase))
            return HoverInfoContent.Plain("(keyword) Nothing");

        return null;
    }

    /// <summary>
    /// Scans the method body text up to the cursor offset, so only locals declared before that
    /// point are seen. The first entry whose name matches, ignoring case, wins. A missing type
    /// shows as Object, and a callable one gets "()" appended: an untyped callable x becomes
    /// "(local) x As Object()".
    /// </summary>
    private static HoverInfoContent? TryResolveLocal(string word, CompletionContext context)
    {
        var locals = CompletionProvider.ScanLocalVariables(context.MethodBodyText, context.CursorOffset);
        foreach (var (name, typeName, _, isCallable, isConstant) in locals)
        {
            if (string.Equals(word, name, StringComparison.OrdinalIgnoreCase))
            {
                var displayType = typeName ?? "Object";
                if (isCallable)
                    displayType += "()";
                return HoverInfoContent.Plain(
                    isConstant
                        ? $"(constant) {name} As {displayType}"
                        : $"(local) {name} As {displayType}");
            }
        }

        return null;
    }

    /// <summary>
    /// Parameters are matched without regard to case, and the first match wins. A callable
    /// parameter's type gets "()" appended.
    /// </summary>
    private static HoverInfoContent? TryResolveParameter(string word, CompletionContext context)
    {
        foreach (var (name, typeName, isCallable) in context.MethodParameters)
        {
            if (string.Equals(word, name, StringComparison.OrdinalIgnoreCase))
            {
                var displayType = isCallable ? typeName + "()" : typeName;
                return HoverInfoContent.Plain($"(parameter) {name} As {displayType}");
            }
        }

        return null;
    }

    /// <summary>
    /// Tries three sources in turn. First comes a built-in name mapped by FromBuiltInName, which
    /// must also be in the catalog. Then comes any catalog type, together with its base name. Last
    /// comes the user class registry, together with its parent, unless the parent is Unknown.
    /// </summary>
    private static HoverInfoContent? TryResolveTypeName(string word, TypeCheckResult? typeCheckResult, IBuiltInApiCatalog builtInApiCatalog)
    {
        // Check built-in type registry
        var builtInType = TypeSymbol.FromBuiltInName(word);
        if (builtInType is not null && builtInApiCatalog.ContainsType(builtInType.Name))
            return FormatTypeLabel(builtInType.Name, null, typeCheckResult, GetTypeDeprecation(builtInType.Name, typeCheckResult, builtInApiCatalog));

        // Check the full API catalog (includes math, runtime, game, etc.)
        if (builtInApiCatalog.HasType(word))
        {
            var baseName = builtInApiCatalog.GetTypeBaseName(word);
            return FormatTypeLabel(word, baseName, typeCheckResult, GetTypeDeprecation(word, typeCheckResult, builtInApiCatalog));
        }

        // Check user-defined class registry
        if (typeCheckResult?.ClassRegistry.TryGetValue(word, out var classType) == true)
        {
            var parentName = classType.Parent is not null && classType.Parent != TypeSymbol.Unknown
                ? classType.Parent.Name
                : null;
            return FormatTypeLabel(classType.Name, parentName, typeCheckResult, GetTypeDeprecation(classType.Name, typeCheckResult, builtInApiCatalog));
        }

        return null;
    }

    /// <summary>
    /// The kind is checked against the type-check sets in the order enum, interface, module, and
    /// falls back to Class, which is also what appears when there is no type-check result. A parent
    /// of Object is left out: "Player" with parent "Entity" gives "Class Player Inherits Entity",
    /// but with parent "Object" gives just "Class Player".
    /// </summary>
    private static HoverInfoContent FormatTypeLabel(
        string name,
        string? parentName,
        TypeCheckResult? typeCheckResult,
        DeprecationInfo? deprecation)
    {
        string kind;
        if (typeCheckResult?.EnumNames.Contains(name) == true)
            kind = "Enum";
        else if (typeCheckResult?.InterfaceNames.Contains(name) == true)
            kind = "Interface";
        else if (typeCheckResult?.ModuleNames.Contains(name) == true)
            kind = "Module";
        else
            kind = "Class";

        var sb = new System.Text.StringBuilder();
        sb.Append(kind);
        sb.Append(' ');
        sb.Append(name);

        if (parentName is not null && !string.Equals(parentName, "Object", StringComparison.OrdinalIgnoreCase))
        {
            sb.Append(" Inherits ");
            sb.Append(parentName);
        }

        return new HoverInfoContent([new HoverInfoBlock(sb.ToString(), null, false, deprecation)]);
    }

    /// <summary>
    /// A deprecation recorded by the type check takes precedence over the catalog's entry for the
    /// same type name.
    /// </summary>
    private static DeprecationInfo? GetTypeDeprecation(
        string typeName,
        TypeCheckResult? typeCheckResult,
        IBuiltInApiCatalog builtInApiCatalog)
    {
        if (typeCheckResult?.TypeDeprecations.TryGetValue(typeName, out var userDefinedDeprecation) == true)
            return userDefinedDeprecation;

        return builtInApiCatalog.GetTypeDeprecation(typeName);
    }

    /// <summary>
    /// Applies only when the enclosing type is a registered user class. The lookup then goes
    /// through ResolveMemberOnType, so inherited members and extension methods are found as well.
    /// </summary>
    private static HoverInfoContent? TryResolveImplicitSelfMember(
        string word,
        string? containingTypeName,
        CompletionProvider completionProvider,
        TypeCheckResult? typeCheckResult,
        bool includeDescriptions,
        bool expandOverloads = false)
    {
        if (string.IsNullOrEmpty(containingTypeName) || typeCheckResult is null)
            return null;

        if (!typeCheckResult.ClassRegistry.TryGetValue(containingTypeName, out var classType))
            return null;

        return ResolveMemberOnType(classType, word, completionProvider, typeCheckResult, includeDescriptions, expandOverloads);
    }

    /// <summary>
    /// Plain-text form of ResolveGlobalFunctionContent.
    /// </summary>
    internal static string? ResolveGlobalFunctionInfo(
        string word,
        TypeCheckResult? typeCheckResult,
        bool includeDescriptions,
        bool expandOverloads = false,
        IBuiltInApiCatalog? builtInApiCatalog = null) =>
        ResolveGlobalFunctionContent(word, typeCheckResult, includeDescriptions, expandOverloads, builtInApiCatalog)?.ToPlainText();

    internal static HoverInfoContent? ResolveGlobalFunctionContent(
        string word,
        TypeCheckResult? typeCheckResult,
        bool includeDescriptions,
        bool expandOverloads = false,
        IBuiltInApiCatalog? builtInApiCatalog = null)
    {
        // An explicit catalog is preferred over the one from the type-check result. If neither
        // exists, only user-defined global methods are considered.
        var effectiveApiCatalog = builtInApiCatalog ?? typeCheckResult?.BuiltInApiCatalog;
        var builtInFunctions = effectiveApiCatalog?.GetGlobalFunctionOverloads(word);
        // Built-in global functions hide user-defined global methods with the same name.
        if (builtInFunctions is { Count: > 0 })
            return FormatMemberInfo(builtInFunctions, includeDescriptions, expandOverloads);

        if (typeCheckResult?.GlobalMethodSignatures.TryGetValue(word, out var globalFunctions) == true &&
            globalFunctions.Count > 0)
        {
            return FormatMemberInfo(globalFunctions, includeDescriptions, expandOverloads);
        }

        return null;
    }

    /// <summary>
    /// Needs at least one descriptor, and the first one becomes the headline block. overloadCount
    /// is always the full count, even when collapsed. For example, three descriptors with
    /// expandOverloads false give one block with a count of 3 and overloadsExpanded false. With
    /// expandOverloads true they give three blocks, and the later two are set apart.
    /// </summary>
    private static HoverInfoContent FormatMemberInfo(
        IReadOnlyList<MemberDescriptor> descriptors,
        bool includeDescriptions = true,
        bool expandOverloads = false,
        Func<MemberDescriptor, string?>? fallbackDescription = null,
        bool separateFirst = false)
    {
        var blocks = new List<HoverInfoBlock>
        {
            new(
                CompletionProvider.FormatMemberDetail(descriptors[0]),
                includeDescriptions
                    ? CombineDescriptions(descriptors[0].Description, fallbackDescription?.Invoke(descriptors[0]))
                    : null,
                SeparateFromPrevious: separateFirst,
                Deprecation: descriptors[0].Deprecation)
        };

        if (expandOverloads && descriptors.Count > 1)
        {
            for (var i = 1; i < descriptors.Count; i++)
            {
                blocks.Add(new HoverInfoBlock(
                    CompletionProvider.FormatMemberDetail(descriptors[i]),
                    includeDescriptions
                        ? CombineDescriptions(descriptors[i].Description, fallbackDescription?.Invoke(descriptors[i]))
                        : null,
                    SeparateFromPrevious: true,
                    Deprecation: descriptors[i].Deprecation));
            }
        }

        return new HoverInfoContent(
            blocks,
            overloadCount: descriptors.Count,
            overloadsExpanded: expandOverloads && descriptors.Count > 1);
    }

    /// <summary>
    /// Works like FormatMemberInfo but formats constructor signatures for the given type name.
    /// Descriptions come only from the descriptors themselves, with no fallback lookup.
    /// </summary>
    private static HoverInfoContent FormatConstructorInfo(
        string typeName,
        IReadOnlyList<MemberDescriptor> descriptors,
        bool includeDescriptions = true,
        bool expandOverloads = false,
        bool separateFirst = false)
    {
        var blocks = new List<HoverInfoBlock>
        {
            new(
                CompletionProvider.FormatConstructorDetail(typeName, descriptors[0]),
                includeDescriptions ? descriptors[0].Description : null,
                SeparateFromPrevious: separateFirst,
                Deprecation: descriptors[0].Deprecation)
        };

        if (expandOverloads && descriptors.Count > 1)
        {
            for (var i = 1; i < descriptors.Count; i++)
            {
                blocks.Add(new HoverInfoBlock(
                    CompletionProvider.FormatConstructorDetail(typeName, descriptors[i]),
                    includeDescriptions ? descriptors[i].Description : null,
                    SeparateFromPrevious: true,
                    Deprecation: descriptors[i].Deprecation));
            }
        }

        return new HoverInfoContent(
            blocks,
            overloadCount: descriptors.Count,
            overloadsExpanded: expandOverloads && descriptors.Count > 1);
    }

    /// <summary>
    /// Blank or whitespace-only text counts as missing. ("A", "B") gives "A\nB", (" ", "B") gives
    /// "B", and two blanks give null.
    /// </summary>
    private static string? CombineDescriptions(string? primary, string? secondary)
    {
        if (string.IsNullOrWhiteSpace(primary))
            return string.IsNullOrWhiteSpace(secondary) ? null : secondary;

        return string.IsNullOrWhiteSpace(secondary)
            ? primary
            : $"{primary}\n{secondary}";
    }

    /// <summary>
    /// Handles two cases. On New itself, the name after it is read. Otherwise the word is widened
    /// both ways over identifier characters and dots to the full dotted token, and the text before
    /// that token must end with the keyword New. In "x = New Game.Sprite()" with the cursor on
    /// Sprite, the token widens to "Game.Sprite", and "x = New" ends with New, so the type name is
    /// "Game.Sprite".
    /// </summary>
    private static bool TryExtractNewExpressionTypeNameAtWord(
        string wordAtCursor,
        string fullLineText,
        int wordStartColumn,
        out string typeName)
    {
        typeName = "";

        // A word start outside the line fails at once, before any slicing.
        if (wordStartColumn < 0 || wordStartColumn >= fullLineText.Length)
            return false;

        // Clamped so that a word longer than the rest of the line cannot slice past its end.
        var wordEndColumn = Math.Min(fullLineText.Length, wordStartColumn + wordAtCursor.Length);

        if (string.Equals(wordAtCursor, "New", StringComparison.OrdinalIgnoreCase))
            return TryReadTypeNameAtStart(fullLineText[wordEndColumn..], out typeName);

        var tokenStart = wordStartColumn;
        while (tokenStart > 0 && (IsIdentifierChar(fullLineText[tokenStart - 1]) || fullLineText[tokenStart - 1] == '.'))
            tokenStart--;

        var tokenEnd = wordEndColumn;
        while (tokenEnd < fullLineText.Length && (IsIdentifierChar(fullLineText[tokenEnd]) || fullLineText[tokenEnd] == '.'))
            tokenEnd++;

        if (tokenStart == tokenEnd)
            return false;

        // Dots at either end are stripped, so a half-typed "Game." yields "Game".
        var candidateTypeName = fullLineText[tokenStart..tokenEnd].Trim('.');
        if (string.IsNullOrWhiteSpace(candidateTypeName))
            return false;

        var beforeTokenText = fullLineText[..tokenStart].TrimEnd();
        if (!EndsWithKeyword(beforeTokenText, "New"))
            return false;

        typeName = candidateTypeName;
        return true;
    }

    /// <summary>
    /// Skips leading whitespace, then reads identifier characters and dots: "  Foo.Bar(1)" gives
    /// "Foo.Bar".
    /// </summary>
    private static bool TryReadTypeNameAtStart(string text, out string typeName)
    {
        typeName = "";

        var trimmed = text.TrimStart();
        var end = 0;
        while (end < trimmed.Length && (IsIdentifierChar(trimmed[end]) || trimmed[end] == '.'))
            end++;

        if (end == 0)
            return false;

        // A run made only of dots trims to an empty name and returns false.
        typeName = trimmed[..end].Trim('.');
        return !string.IsNullOrWhiteSpace(typeName);
    }

    /// <summary>
    /// Matches the keyword at the end, ignoring case, and needs a word boundary before it. "Renew"
    /// ends in "new", but the 'e' before it is an identifier character, so the result is false.
    /// </summary>
    private static bool EndsWithKeyword(string text, string keyword)
    {
        var trimmed = text.TrimEnd();
        if (trimmed.Length < keyword.Length)
            return false;

        var start = trimmed.Length - keyword.Length;
        if (!string.Equals(trimmed[start..], keyword, StringComparison.OrdinalIgnoreCase))
            return false;

        return start == 0 || !IsIdentifierChar(trimmed[start - 1]);
    }

    /// <summary>
    /// Letters and digits are judged by char.IsLetterOrDigit, so non-ASCII letters count too, along
    /// with the underscore.
    /// </summary>
    private static bool IsIdentifierChar(char ch) => char.IsLetterOrDigit(ch) || ch == '_';
}
