/*
 * Builds the completion lists for the code editor. There are two entry points: member lists after
 * a receiver and a dot (CollectMembersForType), and bare statement-level lists
 * (GetStatementLevelCompletions). Member collection walks the receiver type and its Parent chain
 * through user-defined metadata in _typeCheckResult, then adds built-in catalog members, extension
 * methods and nested types. All of these share one case-insensitive name set, so the first source
 * to claim a name wins. Every method entry goes through CreateMethodCompletionItem, which picks
 * one overload to derive parameter placeholders from. _builtInApiCatalog and _nestedTypeMap are
 * dereferenced with the null-forgiving operator, so both must be set before either entry point
 * runs.
 */
using AvaloniaEdit.CodeCompletion;
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Provides IntelliSense-like code completion for the AvaloniaEdit code editor.
/// </summary>
public partial class CompletionProvider
{
    /// <summary>
    /// Appends the members visible on a receiver of the given type to the caller's list.
    /// isStaticAccess selects shared members only, unless includeAppSingletonInstanceMembers also
    /// admits instance members. eventsOnly restricts the output to events and skips extensions and
    /// nested types. A null context turns off accessibility filtering. Sources run in a fixed order
    /// (user members from the most derived type up, then built-ins, extensions and nested types),
    /// and that order decides which entry survives when names collide.
    /// </summary>
    private void CollectMembersForType(
        TypeSymbol type,
        bool isStaticAccess,
        List<CompletionItem> items,
        string prefix,
        bool includeAppSingletonInstanceMembers = false,
        bool eventsOnly = false,
        CompletionContext? context = null)
    {
        // Names are compared case-insensitively. A name claimed by a derived type hides the same
        // name on a base type, and any user-defined name hides a built-in or extension member of
        // the same name. A name is claimed before the prefix and accessibility checks run, so a
        // member that is filtered out later still blocks later sources.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. User-defined members from class metadata
        var currentType = type;
        // The walk stops at a null Parent or at TypeSymbol.Unknown, so an unresolved base type
        // ends the chain instead of looping on it.
        while (currentType is not null && currentType != TypeSymbol.Unknown)
        {
            // In event mode only the event tables are read at each level; properties and methods
            // are never considered.
            if (eventsOnly)
            {
                // User events are offered on instance access, and on static access only when the
                // singleton flag admits instance members.
                if ((!isStaticAccess || includeAppSingletonInstanceMembers) &&
                    _typeCheckResult is not null &&
                    _typeCheckResult.ClassEvents.TryGetValue(currentType.Name, out var userEvents))
                {
                    foreach (var (eventName, eventDescriptor) in userEvents)
                    {
                        if (!seenNames.Add(eventName)) continue;
                        if (!MatchesPrefix(eventName, prefix)) continue;
                        if (context is not null &&
                            !IsMemberAccessibleForCompletion(currentType.Name, eventDescriptor.Access, context))
                            continue;

                        // The descriptor is specialized against currentType, the level that
                        // declares the event, rather than against the original receiver type.
                        var specializedEvent = SpecializeUserDefinedMember(currentType, eventDescriptor);

                        items.Add(new CompletionItem
                        {
                            Label = eventName,
                            InsertText = eventName,
                            Kind = CompletionItemKind.Event,
                            Detail = FormatMemberDetail(specializedEvent),
                            Description = GetDescription(currentType.Name, eventName),
                            Deprecation = specializedEvent.Deprecation
                        });
                    }
                }

                // Advancing here and continuing keeps the event walk on the same Parent chain
                // without falling into the property and method code below.
                currentType = currentType.Parent;
                continue;
            }

            // Check if this is a module type (module = static)
            bool isModuleType = isStaticAccess && IsModuleType(currentType);

            // Properties / Constants — skip members incompatible with access mode,
            // but allow constants on instances
            if (_typeCheckResult is not null && _typeCheckResult.ClassProperties.TryGetValue(currentType.Name, out var userProperties))
            {
                // When the type has no shared-name entry, sharedPropertyNames stays null and the
                // null-conditional check below treats every property as an instance property.
                _typeCheckResult.SharedPropertyNames.TryGetValue(currentType.Name, out var sharedPropertyNames);
                foreach (var (propName, propType) in userProperties)
                {
                    // Generated studio members are dropped before anything else, so they never
                    // claim a name in seenNames.
                    if (IsGeneratedStudioMember(propName)) continue;

                    // On modules all shared members are accessible, skip the static filter
                    if (!isModuleType)
                    {
                        // Every member of an enum counts as shared, whether or not it appears in
                        // the shared-name table.
                        bool isSharedPropertySource = _typeCheckResult.EnumNames.Contains(currentType.Name)
                            || (sharedPropertyNames?.Contains(propName) ?? false);

                        // Example: given Point.X, where X is an instance property, static access
                        // Point. skips X unless singleton members are included. Given p.X,
                        // instance access lets it through.
                        if (isStaticAccess && !isSharedPropertySource && !includeAppSingletonInstanceMembers)
                            continue; // instance property on static access
                        // The reverse case: shared and enum members are never offered on an
                        // instance receiver.
                        if (!isStaticAccess && isSharedPropertySource)
                            continue; // shared/enum member on instance access
                    }
                    // The access-mode filter runs before the name is claimed, so a shared property
                    // hidden on instance access does not block a same-named built-in member.
                    if (!seenNames.Add(propName)) continue;
                    if (!MatchesPrefix(propName, prefix)) continue;
                    // Accessibility is checked only when both a context and a property descriptor
                    // exist; a property without a descriptor is always offered.
                    var propDescriptor = GetPropertyDescriptor(currentType.Name, propName);
                    if (context is not null && propDescriptor is not null &&
                        !IsMemberAccessibleForCompletion(currentType.Name, propDescriptor.Access, context))
                        continue;

                    // A constant is never marked read-only; the read-only flag is computed only
                    // for non-constant properties.
                    bool isConstant = IsConstant(currentType.Name, propName);
                    var specializedPropType = SubstituteUserDefinedMemberType(currentType, propType);
                    items.Add(new CompletionItem
                    {
                        Label = propName,
                        InsertText = propName,
                        Kind = isConstant ? CompletionItemKind.Constant : CompletionItemKind.Property,
                        Detail = FormatPropertyOrConstantDetail(currentType.Name, propName, specializedPropType),
                        Description = GetDescription(currentType.Name, propName),
                        IsReadonlyProperty = !isConstant && IsReadonlyProperty(currentType.Name, propName),
                        Deprecation = propDescriptor?.Deprecation
                    });
                }
            }

            // Methods — on modules all are accessible, skip shared check
            if (_typeCheckResult is not null && _typeCheckResult.ClassMethods.TryGetValue(currentType.Name, out var userMethods))
            {
                foreach (var (funcName, returnType) in userMethods)
                {
                    if (IsGeneratedStudioMember(funcName)) continue;
                    // Methods that IsConfiguredEventHandlerMethod reports for this type are left
                    // out of member completion.
                    if (IsConfiguredEventHandlerMethod(currentType.Name, funcName)) continue;
                    if (!seenNames.Add(funcName)) continue;
                    if (!MatchesPrefix(funcName, prefix)) continue;

                    // When no signatures are found, the method is still added, with no access-mode
                    // filtering and an empty overload list.
                    var signatures = GetSignatures(currentType, funcName);
                    if (signatures.Count > 0)
                    {
                        if (context is not null)
                        {
                            // Inaccessible overloads are removed first. If none remain, the method
                            // is dropped, but its name stays claimed.
                            signatures = FilterAccessibleOverloads(currentType.Name, signatures, context);
                            if (signatures.Count == 0) continue;
                        }
                        // The shared/instance decision looks only at the first remaining overload,
                        // so one name with mixed shared and instance overloads is classified by
                        // whichever overload comes first.
                        bool firstOverloadIsShared = signatures[0].IsShared;
                        if (!isModuleType)
                        {
                            if (isStaticAccess && !firstOverloadIsShared && !includeAppSingletonInstanceMembers)
                                continue;
                            if (!isStaticAccess && firstOverloadIsShared)
                                continue;
                        }
                    }
                    var specializedReturnType = SubstituteUserDefinedMemberType(currentType, returnType);
                    // A method whose return type, after specialization, is Void is shown as a Sub;
                    // any other return type is shown as a Method.
                    bool isSub = specializedReturnType == TypeSymbol.Void;
                    items.Add(CreateMethodCompletionItem(
                        funcName,
                        funcName,
                        isSub ? CompletionItemKind.Sub : CompletionItemKind.Method,
                        FormatMethodDetail(funcName, signatures, specializedReturnType),
                        signatures.Count > 0
                            ? GetDescription(currentType.Name, funcName, ChooseDisplaySignature(signatures) ?? signatures[0])
                            : GetDescription(currentType.Name, funcName),
                        signatures));
                }
            }

            // The method walk moves to the base type only after both properties and methods of the
            // current level are done.
            currentType = currentType.Parent;
        }

        // 2. Built-in members from catalog
        var allBuiltInMembers = _builtInApiCatalog!.GetAllMembers(type);

        // The first pass counts overloads per name using the same hidden, event-kind and
        // access-mode filters as the second pass, but before prefix matching. OverloadSuffix
        // therefore reports every visible overload. For example, three instance Add overloads give
        // a count of 3 even if only one entry is emitted.
        var overloadCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in allBuiltInMembers)
        {
            // Hidden members are excluded from the count so the suffix never reports overloads the
            // user cannot see.
            if (IsHiddenBuiltInMemberForCompletion(type, member))
                continue;
            bool eventKindMatch = eventsOnly
                ? member.Kind == MemberDescriptorKind.Event
                : member.Kind != MemberDescriptorKind.Event;

            if (!eventKindMatch)
                continue;

            if (isStaticAccess)
            {
                // Static access counts instance members only when the singleton flag admits them.
                if (!member.IsShared && !includeAppSingletonInstanceMembers)
                    continue;
            }
            else
            {
                // Instance access never counts shared members.
                if (member.IsShared)
                    continue;
            }
            overloadCounts.TryGetValue(member.Name, out var existing);
            overloadCounts[member.Name] = existing + 1;
        }

        // In the second pass, only the first built-in member of each name produces an item; later
        // overloads fail the seenNames check below.
        foreach (var member in allBuiltInMembers)
        {
            if (IsHiddenBuiltInMemberForCompletion(type, member))
                continue;
            bool eventKindMatch = eventsOnly
                ? member.Kind == MemberDescriptorKind.Event
                : member.Kind != MemberDescriptorKind.Event;

            if (!eventKindMatch)
                continue;

            // Filter by shared/instance access mode
            if (isStaticAccess && !member.IsShared && !includeAppSingletonInstanceMembers)
                continue;
            if (!isStaticAccess && member.IsShared)
                continue;

            // A name already taken by a user-defined member suppresses the built-in entry
            // completely.
            if (!seenNames.Add(member.Name)) continue;
            if (!MatchesPrefix(member.Name, prefix)) continue;

            // The member is specialized against the original receiver type, not a base type,
            // because GetAllMembers already returns inherited built-ins for that type.
            var specializedMember = SubstituteMemberType(type, member);
            overloadCounts.TryGetValue(member.Name, out var totalOverloadCount);
            // The detail shows the first overload's text plus a suffix based on the total count
            // from the first pass.
            var detail = FormatMemberDetail(specializedMember) + OverloadSuffix(totalOverloadCount);

            if (specializedMember.Kind == MemberDescriptorKind.Property)
            {
                // A property with a non-null ConstantValue is shown as a constant and is never
                // marked read-only.
                items.Add(new CompletionItem
                {
                    Label = specializedMember.Name,
                    InsertText = specializedMember.Name,
                    Kind = specializedMember.ConstantValue is not null ? CompletionItemKind.Constant : CompletionItemKind.Property,
                    Detail = detail,
                    Description = specializedMember.Description,
                    IsReadonlyProperty = specializedMember.ConstantValue is null && specializedMember.IsReadonly,
                    Deprecation = specializedMember.Deprecation
                });
            }
            else if (specializedMember.Kind == MemberDescriptorKind.Event)
            {
                items.Add(new CompletionItem
                {
                    Label = specializedMember.Name,
                    InsertText = specializedMember.Name,
                    Kind = CompletionItemKind.Event,
                    Detail = detail,
                    Description = specializedMember.Description,
                    Deprecation = specializedMember.Deprecation
                });
            }
            else // Method
            {
                // The overloads are gathered again from the full member list with the same
                // filters. This is needed because the seenNames check let only the first overload
                // through.
                var signatures = GetBuiltInMethodOverloadsForCompletion(
                    type,
                    allBuiltInMembers,
                    member.Name,
                    isStaticAccess,
                    includeAppSingletonInstanceMembers);
                // If no overload survives the filters, the specialized member itself is used for
                // display.
                var displaySignature = ChooseDisplaySignature(signatures) ?? specializedMember;
                bool isSub = displaySignature.Type == TypeSymbol.Void;
                items.Add(CreateMethodCompletionItem(
                    displaySignature.Name,
                    displaySignature.Name,
                    isSub ? CompletionItemKind.Sub : CompletionItemKind.Method,
                    FormatMemberDetail(displaySignature) + OverloadSuffix(totalOverloadCount),
                    displaySignature.Description,
                    signatures));
            }
        }

        // 2b. Extension methods from the Extension Registry
        if (!eventsOnly && !isStaticAccess && _typeCheckResult is not null)
        {
            // Look up extensions for this type and all its parent types
            var extLookupType = type;
            // Extensions registered for the receiver's type and for each of its base types are
            // offered, walking the same Parent chain. Extensions are never offered on static
            // access or in event mode.
            while (extLookupType is not null && extLookupType != TypeSymbol.Unknown)
            {
                if (_typeCheckResult.ExtensionMethods.TryGetValue(extLookupType.Name, out var extensions))
                {
                    // Extensions are grouped by name case-insensitively, so overloads merge into
                    // one entry. Because the derived type is visited first, its group claims the
                    // name before any base-type group.
                    foreach (var extGroup in extensions.GroupBy(ext => ext.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        if (!seenNames.Add(extGroup.Key)) continue;
                        if (!MatchesPrefix(extGroup.Key, prefix)) continue;

                        var signatures = extGroup.ToList();
                        // The overload with the simplest call shape is used for the kind, the
                        // detail and the description.
                        var signature = ChooseSignatureForCompletion(signatures) ?? signatures[0];
                        var overloadCount = signatures.Count;
                        bool isExtVoid = signature.Type == TypeSymbol.Void;
                        items.Add(CreateMethodCompletionItem(
                            signature.Name,
                            signature.Name,
                            isExtVoid ? CompletionItemKind.Sub : CompletionItemKind.Method,
                            FormatMemberDetail(signature) + OverloadSuffix(overloadCount),
                            signature.Description ?? GetDescription(
                                extLookupType!.Name,
                                signature.Name,
                                signature),
                            signatures));
                    }
                }

                extLookupType = extLookupType.Parent;
            }
        }

        // 3. Nested types — only on static access (module/enum type references)
        if (!eventsOnly && isStaticAccess && _nestedTypeMap!.TryGetValue(type.Name, out var nestedMembers))
        {
            // Nested type names are offered only on static access. The detail and deprecation are
            // looked up by the dotted Outer.Inner name.
            foreach (var memberName in nestedMembers)
            {
                if (!seenNames.Add(memberName)) continue;
                if (!MatchesPrefix(memberName, prefix)) continue;

                items.Add(new CompletionItem
                {
                    Label = memberName,
                    InsertText = memberName,
                    Kind = CompletionItemKind.Type,
                    Detail = $"Type {type.Name}.{memberName}",
                    Deprecation = GetTypeDeprecation($"{type.Name}.{memberName}")
                });
            }
        }
    }

    /// <summary>
    /// Builds a method entry that inserts call parentheses. Placeholders come from the required
    /// parameters of the overload that ChooseSignatureForCompletion picks. With an empty overload
    /// list there are no placeholders, no parameter hints and no deprecation. Hints appear only
    /// when that overload has at least one parameter that is not an extends parameter.
    /// </summary>
    private static CompletionItem CreateMethodCompletionItem(
        string label,
        string insertText,
        CompletionItemKind kind,
        string detail,
        string? description,
        IReadOnlyList<MemberDescriptor> signatures)
    {
        var signature = ChooseSignatureForCompletion(signatures);
        return new CompletionItem
        {
            Label = label,
            InsertText = insertText,
            Kind = kind,
            Detail = detail,
            Description = description,
            InsertCallParentheses = true,
            ParameterPlaceholders = signature is null
                ? []
                : GetRequiredParameterPlaceholders(signature),
            ShowParameterHintsAfterInsertion = signature is not null && signature.Parameters.Any(p => !p.IsExtends),
            Deprecation = GetCompletionDeprecation(signatures)
        };
    }

    /// <summary>
    /// An entry counts as deprecated only if every overload is deprecated; in that case the first
    /// overload's deprecation is shown. Example: Foo(a) is deprecated but Foo(a, b) is not, so the
    /// result is null. With both deprecated, the result is Foo(a)'s deprecation.
    /// </summary>
    private static DeprecationInfo? GetCompletionDeprecation(IReadOnlyList<MemberDescriptor> signatures)
    {
        if (signatures.Count == 0 || signatures.Any(signature => signature.Deprecation is null))
            return null;

        return signatures.Select(signature => signature.Deprecation).FirstOrDefault(deprecation => deprecation is not null);
    }

    /// <summary>
    /// Ranks the overloads by four keys in order: non-deprecated first, then the fewest required
    /// parameters, then the fewest parameters that are not extends parameters, then original
    /// position. Example: A(x, y) deprecated, B(x, [y]) and C(x) give B and C one required
    /// parameter each. C has fewer total parameters, so C wins. Returns null for an empty list.
    /// </summary>
    private static MemberDescriptor? ChooseSignatureForCompletion(IReadOnlyList<MemberDescriptor> signatures)
    {
        return signatures
            .Select((signature, index) => new
            {
                Signature = signature,
                IsDeprecated = signature.Deprecation is not null,
                RequiredCount = signature.Parameters.Count(IsRequiredCompletionPlaceholderParameter),
                TotalCount = signature.Parameters.Count(p => !p.IsExtends),
                Index = index
            })
            .OrderBy(candidate => candidate.IsDeprecated)
            .ThenBy(candidate => candidate.RequiredCount)
            .ThenBy(candidate => candidate.TotalCount)
            .ThenBy(candidate => candidate.Index)
            .Select(candidate => candidate.Signature)
            .FirstOrDefault();
    }

    /// <summary>
    /// Keeps the first overload unless it is deprecated while another one is not; only then does it
    /// fall back to the completion ranking. Example: with [Old(deprecated), New], New is chosen;
    /// with [New, Old], New is also kept without ranking.
    /// </summary>
    private static MemberDescriptor? ChooseDisplaySignature(IReadOnlyList<MemberDescriptor> signatures)
    {
        if (signatures.Count == 0)
            return null;

        if (signatures[0].Deprecation is null || signatures.All(signature => signature.Deprecation is not null))
            return signatures[0];

        return ChooseSignatureForCompletion(signatures);
    }

    /// <summary>
    /// Placeholder names follow the overload's parameter order. Parameters with a blank name are
    /// dropped rather than inserted as empty placeholders.
    /// </summary>
    private static List<string> GetRequiredParameterPlaceholders(MemberDescriptor signature)
    {
        return signature.Parameters
            .Where(IsRequiredCompletionPlaceholderParameter)
            .Select(parameter => parameter.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();
    }

    /// <summary>
    /// Extends parameters, optional parameters and ParamArray parameters never get a placeholder.
    /// </summary>
    private static bool IsRequiredCompletionPlaceholderParameter(ParameterDescriptor parameter)
    {
        return !parameter.IsExtends && !parameter.IsOptional && !parameter.IsParamArray;
    }

    /// <summary>
    /// Returns every visible Method overload of one name, case-insensitively and specialized to the
    /// receiver. It applies the same hidden-member and access-mode rules as the member loops, so
    /// the overload list agrees with the counted suffix.
    /// </summary>
    private static IReadOnlyList<MemberDescriptor> GetBuiltInMethodOverloadsForCompletion(
        TypeSymbol receiverType,
        IEnumerable<MemberDescriptor> builtInMembers,
        string memberName,
        bool isStaticAccess,
        bool includeAppSingletonInstanceMembers)
    {
        return builtInMembers
            .Where(member =>
                string.Equals(member.Name, memberName, StringComparison.OrdinalIgnoreCase) &&
                member.Kind == MemberDescriptorKind.Method &&
                !IsHiddenBuiltInMemberForCompletion(receiverType, member) &&
                (isStaticAccess ? member.IsShared || includeAppSingletonInstanceMembers : !member.IsShared))
            .Select(member => SubstituteMemberType(receiverType, member))
            .ToList();
    }

    /// <summary>
    /// Generated studio members are hidden from every type. The typography property set is hidden
    /// only for Canvas, Chart and their subtypes, and only for properties, so methods and events
    /// with those names stay visible.
    /// </summary>
    private static bool IsHiddenBuiltInMemberForCompletion(TypeSymbol receiverType, MemberDescriptor member)
    {
        if (IsGeneratedStudioMember(member.Name))
            return true;

        if (member.Kind != MemberDescriptorKind.Property || !IsControlWithHiddenTypographyMembers(receiverType))
            return false;

        return HiddenControlTypographyMembers.Contains(member.Name);
    }

    /// <summary>
    /// The text before the dot, with leading whitespace trimmed, decides this. Example: for "
    /// AddHandler btn.Cli" with dotIndex at the dot, the prefix is "AddHandler btn", which starts
    /// with "AddHandler ". The trailing space means a bare word such as AddHandlerX does not match.
    /// dotIndex must not exceed the line length, or the range slice throws.
    /// </summary>
    private static bool IsEventReferenceCompletion(string line, int dotIndex)
    {
        string prefix = line[..dotIndex].TrimStart();
        return prefix.StartsWith("AddHandler ", StringComparison.OrdinalIgnoreCase)
            || prefix.StartsWith("RemoveHandler ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Subtypes count as well, so a user class derived from Canvas or Chart also hides the
    /// typography members.
    /// </summary>
    private static bool IsControlWithHiddenTypographyMembers(TypeSymbol type)
    {
        return type.Equals(TypeSymbol.Canvas) || type.IsSubtypeOf(TypeSymbol.Canvas) ||
               type.Equals(TypeSymbol.Chart) || type.IsSubtypeOf(TypeSymbol.Chart);
    }

    /// <summary>
    /// Builds the list offered at the start of a statement: keywords, global functions, types,
    /// parameters, locals, members of the containing class, global methods and imported module
    /// members, in that order. Unlike member completion, these groups share no name set, so the
    /// same name can appear from more than one group.
    /// </summary>
    private CompletionResult GetStatementLevelCompletions(CompletionContext context, KeywordCasing keywordCasing)
    {
        // A prefix that starts with a dot is handled entirely by GetLeadingDotCompletions, and
        // none of the groups below are added.
        if (IsLeadingDotPrefix(context))
            return GetLeadingDotCompletions(context);

        var items = new List<CompletionItem>();
        string prefix = context.Prefix;

        // Keywords
        foreach (var keyword in StatementKeywords)
        {
            if (MatchesPrefix(keyword, prefix))
            {
                // The prefix is matched against the keyword as written; only the label shown and
                // inserted is recased by ApplyToGenerated.
                string label = keywordCasing.ApplyToGenerated(keyword);
                items.Add(new CompletionItem
                {
                    Label = label,
                    InsertText = label,
                    Kind = CompletionItemKind.Keyword
                });
            }
        }

        // Global functions
        foreach (string funcName in _builtInApiCatalog!.GetRegisteredGlobalFunctionNames())
        {
            if (MatchesPrefix(funcName, prefix))
            {
                var signatures = _builtInApiCatalog.GetGlobalFunctionOverloads(funcName);
                // A registered name with no overloads produces no entry, because the fallback
                // signatures[0] would otherwise fail.
                if (signatures.Count == 0)
                    continue;

                var signature = ChooseDisplaySignature(signatures) ?? signatures[0];
                items.Add(CreateMethodCompletionItem(
                    funcName,
                    funcName,
                    signature.Type == TypeSymbol.Void ? CompletionItemKind.Sub : CompletionItemKind.Method,
                    FormatMethodDetail(funcName, signatures, signature.Type),
                    signature.Description,
                    signatures));
            }
        }

        // Type names (with caret navigation: caret lands after `(` for constructible types)
        items.AddRange(GetTypeCompletionItems(context, includeModules: false));

        // Method parameters (current method)
        foreach ((var paramName, var typeName, bool isClass) in context.MethodParameters)
        {
            if (MatchesPrefix(paramName, prefix))
            {
                // For class-typed parameters the detail appends "()" to the type name; other types
                // are shown as written.
                string displayType = isClass ? typeName + "()" : typeName;
                items.Add(new CompletionItem
                {
                    Label = paramName,
                    InsertText = paramName,
                    Kind = CompletionItemKind.Variable,
                    Detail = $"Parameter {paramName} As {displayType}"
                });
            }
        }

        // Local variables from statement-aware scan
        foreach ((var name, var typeName, string? _, bool isClass, bool isConstant) in
            ScanLocalVariables(context.MethodBodyText, context.CursorOffset))
        {
            if (MatchesPrefix(name, prefix))
            {
                // When the scan yields no type name, the detail drops the As clause, for example
                // "Var count" instead of "Var count As Integer".
                string? displayType = typeName is not null ? (isClass ? typeName + "()" : typeName) : null;
                string keyword = isConstant ? "Const" : "Var";
                items.Add(new CompletionItem
                {
                    Label = name,
                    InsertText = name,
                    Kind = isConstant ? CompletionItemKind.Constant : CompletionItemKind.Variable,
                    Detail = displayType != null ? $"{keyword} {name} As {displayType}" : $"{keyword} {name}"
                });
            }
        }

        // Class fields and methods — shown when inside a class but parsing a statement
        if (!string.IsNullOrEmpty(context.ContainingTypeName) && _typeCheckResult is not null)
        {
            // cfSeen deduplicates only among the containing class's members. It lets a derived
            // member hide a base member of the same name, but it does not interact with the locals
            // or keywords above.
            var cfSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If the containing type is not in the class registry, cfLookup is null, and both the
            // member walk and the built-in section are skipped.
            var cfLookup = _typeCheckResult.ClassRegistry.GetValueOrDefault(context.ContainingTypeName);
            var cfCurrent = cfLookup;
            while (cfCurrent is not null && cfCurrent != TypeSymbol.Unknown)
            {
                if (_typeCheckResult.ClassProperties.TryGetValue(cfCurrent.Name, out var cfFields))
                    foreach (var (name, type) in cfFields)
                    {
                        if (IsGeneratedStudioMember(name)) continue;
                        if (!cfSeen.Add(name)) continue;
                        if (!MatchesPrefix(name, prefix)) continue;
                        // Accessibility is checked only when a descriptor exists, just as in
                        // member completion.
                        var cfDescriptor = GetPropertyDescriptor(cfCurrent.Name, name);
                        if (cfDescriptor is not null && !IsMemberAccessibleForCompletion(cfCurrent.Name, cfDescriptor.Access, context))
                            continue;
                        bool isConstant = IsConstant(cfCurrent.Name, name);
                        items.Add(new CompletionItem
                        {
                            Label = name,
                            InsertText = name,
                            Kind = isConstant ? CompletionItemKind.Constant : CompletionItemKind.Property,
                            Detail = FormatPropertyOrConstantDetail(cfCurrent.Name, name, type),
                            Description = GetDescription(cfCurrent.Name, name),
                            IsReadonlyProperty = !isConstant && IsReadonlyProperty(cfCurrent.Name, name),
                            Deprecation = cfDescriptor?.Deprecation
                        });
                    }
                if (_typeCheckResult.ClassMethods.TryGetValue(cfCurrent.Name, out var cfMethods))
                    foreach (var (name, returnType) in cfMethods)
                    {
                        if (IsGeneratedStudioMember(name)) continue;
                        if (IsConfiguredEventHandlerMethod(cfCurrent.Name, name)) continue;
                        if (!cfSeen.Add(name)) continue;
                        if (!MatchesPrefix(name, prefix)) continue;
                        var cfOverloads = GetSignatures(cfCurrent.Name, name);
                        if (cfOverloads.Count > 0)
                        {
                            cfOverloads = FilterAccessibleOverloads(cfCurrent.Name, cfOverloads, context);
                            if (cfOverloads.Count == 0) continue;
                            // After accessibility filtering, overloads are narrowed by whether the
                            // current method is shared. If none remain, the method is dropped,
                            // though its name stays claimed in cfSeen.
                            cfOverloads = FilterBareCallOverloads(cfOverloads, context.IsCurrentMethodShared);
                            if (cfOverloads.Count == 0) continue;
                        }
                        // The Sub/Method choice uses the declared return type as stored, without
                        // the type substitution used in member completion.
                        bool isVoid = returnType == TypeSymbol.Void;
                        items.Add(CreateMethodCompletionItem(
                            name,
                            name,
                            isVoid ? CompletionItemKind.Sub : CompletionItemKind.Method,
                            FormatMethodDetail(name, cfOverloads, returnType),
                            cfOverloads.Count > 0
                                ? GetDescription(cfCurrent.Name, name, ChooseDisplaySignature(cfOverloads) ?? cfOverloads[0])
                                : GetDescription(cfCurrent.Name, name),
                            cfOverloads));
                    }
                cfCurrent = cfCurrent.Parent;
            }

            // Also include built-in framework members
            if (cfLookup is not null)
            {
                // Built-ins are taken from the containing type itself; GetAllMembers supplies the
                // inherited ones. Only instance members are counted and offered, since a bare name
                // here refers to the current instance.
                var cfBuiltInMembers = _builtInApiCatalog!.GetAllMembers(cfLookup);
                var cfNameCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var m in cfBuiltInMembers)
                {
                    if (!m.IsShared)
                    {
                        cfNameCounts.TryGetValue(m.Name, out var c);
                        cfNameCounts[m.Name] = c + 1;
                    }
                }
                foreach (var m in cfBuiltInMembers)
                {
                    // Shared built-ins are skipped before the name is claimed, so they do not
                    // block anything.
                    if (m.IsShared) continue; // skip static members for instance context
                    if (!cfSeen.Add(m.Name)) continue;
                    if (!MatchesPrefix(m.Name, prefix)) continue;
                    var specialized = SubstituteMemberType(cfLookup, m);
                    // Any member that is not a property takes the method branch. A non-method
                    // member there gets an empty overload list from
                    // GetBuiltInMethodOverloadsForCompletion, so the specialized descriptor itself
                    // is displayed.
                    if (specialized.Kind == MemberDescriptorKind.Property)
                    {
                        items.Add(new CompletionItem
                        {
                            Label = specialized.Name,
                            InsertText = specialized.Name,
                            Kind = CompletionItemKind.Property,
                            Detail = FormatMemberDetail(specialized) + OverloadSuffix(cfNameCounts.GetValueOrDefault(m.Name)),
                            Description = specialized.Description,
                            IsReadonlyProperty = specialized.IsReadonly,
                            Deprecation = specialized.Deprecation
                        });
                    }
                    else
                    {
                        // The overloads are re-gathered with instance-only rules to match the
                        // counts taken in cfNameCounts.
                        var signatures = GetBuiltInMethodOverloadsForCompletion(
                            cfLookup,
                            cfBuiltInMembers,
                            m.Name,
                            isStaticAccess: false,
                            includeAppSingletonInstanceMembers: false);
                        var signature = ChooseDisplaySignature(signatures) ?? specialized;
                        bool isVoid = signature.Type == TypeSymbol.Void;
                        items.Add(CreateMethodCompletionItem(
                            signature.Name,
                            signature.Name,
                            isVoid ? CompletionItemKind.Sub : CompletionItemKind.Method,
                            FormatMemberDetail(signature) + OverloadSuffix(cfNameCounts.GetValueOrDefault(m.Name)),
                            signature.Description,
                            signatures));
                    }
                }
            }
        }

        // Global methods
        if (_typeCheckResult is not null)
        {
            // Each entry pairs a name with the type that sets the Sub or Method kind; the names
            // are matched against the prefix directly.
            foreach (var (className, classType) in _typeCheckResult.GlobalMethods)
            {
                if (MatchesPrefix(className, prefix))
                {
                    // When no signature list is stored, sigs stays null. The detail is then null
                    // and the entry has no placeholders, hints or deprecation.
                    _typeCheckResult.GlobalMethodSignatures.TryGetValue(className, out var sigs);
                    items.Add(CreateMethodCompletionItem(
                        className,
                        className,
                        classType == TypeSymbol.Void ? CompletionItemKind.Sub : CompletionItemKind.Method,
                        sigs is not null && sigs.Count > 0 ? FormatMethodDetail(className, sigs, classType) : null,
                        null,
                        sigs ?? []));
                }
            }
        }

        // Members of imported modules are appended after all other groups, so they appear last in
        // the unsorted list.
        AddImportedModuleMemberCompletions(items, context);

        // The trigger marks the result as statement-level, as opposed to completion after a dot.
        return new CompletionResult
        {
            Items = items,
            Trigger = CompletionTrigger.StatementLevel
        };
    }

}
