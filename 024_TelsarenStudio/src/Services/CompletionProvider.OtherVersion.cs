/*
 * Builds code-completion lists from the type-check result, the built-in API catalog and text
 * scanned around the cursor. CollectMembersForType serves member access after a dot. It walks the
 * receiver's inheritance chain for user-defined members, then adds catalog members, then extension
 * methods for instance access, then nested types for static access. One case-insensitive name set
 * spans those phases, so the first source to offer a name wins. GetStatementLevelCompletions
 * gathers keywords, global functions, types, parameters, locals, members of the enclosing type and
 * global methods. Both build method items through CreateMethodCompletionItem, which ranks
 * overloads for placeholders and deprecation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Provides IntelliSense-style code completions by inspecting the character stream,
/// typed symbols, and the TypeCheckResult.
/// </summary>
public partial class CompletionProvider
{
    /// <summary>
    /// Appends matching members of type to items. isStaticAccess means the receiver is a type name
    /// rather than a value. includeAppSingletonInstanceMembers lets static access also list
    /// instance members. eventsOnly restricts output to events and suppresses every other kind.
    /// When context is null, accessibility checks are skipped entirely.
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
        // Shared by all phases below. A name recorded by a derived class hides the same name in a
        // base class, and any user-defined member hides a catalog member or extension with that
        // name.
        HashSet<string> added = new(StringComparer.OrdinalIgnoreCase);

        // 1. User-defined members from the type check result (walk inheritance chain).
        TypeSymbol? current = type;
        // The walk ends at a null Parent or at the Unknown sentinel, so an unresolved base type
        // stops the chain.
        while (current is not null && current != TypeSymbol.Unknown)
        {
            if (eventsOnly)
            {
                // Events are offered only for instance access, or for static access when singleton
                // instance members are allowed.
                if (!isStaticAccess || includeAppSingletonInstanceMembers)
                {
                    if (_typeCheckResult?.ClassEvents.TryGetValue(current.Name, out IReadOnlyDictionary<string, MemberDescriptor>? events) == true)
                    {
                        foreach ((string eventName, MemberDescriptor eventSignature) in events)
                        {
                            // The name is recorded before the prefix test. This is harmless
                            // because a later member with the same name would fail the prefix test
                            // too.
                            if (!added.Add(eventName) || !MatchesPrefix(eventName, prefix))
                                continue;
                            if (context is not null && !IsMemberAccessibleForCompletion(current.Name, eventSignature.Access, context))
                                continue;
                            // The event descriptor is specialized against the chain level it was
                            // found on, so its detail text and deprecation come from the
                            // specialized copy.
                            MemberDescriptor specialized = SpecializeUserDefinedMember(current, eventSignature);
                            items.Add(new CompletionItem
                            {
                                Label = eventName,
                                InsertText = eventName,
                                Kind = CompletionItemKind.Event,
                                Detail = FormatMemberDetail(specialized),
                                Description = GetDescription(current.Name, eventName),
                                Deprecation = specialized.Deprecation
                            });
                        }
                    }
                }

                // In events-only mode, properties and methods are never collected; the loop only
                // climbs to the parent.
                current = current.Parent;
                continue;
            }

            // Under static access, a module's members are all treated as shared, so the
            // shared/instance filter below is bypassed for them. Under instance access, isModule
            // is always false.
            bool isModule = isStaticAccess && IsModuleType(current);

            if (_typeCheckResult?.ClassProperties.TryGetValue(current.Name, out IReadOnlyDictionary<string, TypeSymbol>? props) == true)
            {
                // A missing entry leaves sharedProps null, and the null-conditional test then
                // treats every property of the type as instance.
                _typeCheckResult.SharedPropertyNames.TryGetValue(current.Name, out IReadOnlySet<string>? sharedProps);

                foreach (KeyValuePair<string, TypeSymbol> kv in props)
                {
                    string propName = kv.Key;
                    TypeSymbol propType = kv.Value;

                    // Skip generated/synthetic names
                    if (IsGeneratedStudioMember(propName)) continue;

                    // Filter shared vs instance (Modules: all members are shared) —
                    // unless includeAppSingletonInstanceMembers is true (for Self/Me/MyBase
                    // inside a singleton class, both static and instance props are legal).
                    if (!isModule)
                    {
                        // Enum members count as shared, so they appear through the enum's type
                        // name and are hidden on instance access.
                        bool isShared = _typeCheckResult.EnumNames.Contains(current.Name) ||
                                        sharedProps?.Contains(propName) == true;
                        // Combined outcome: static access with a shared property shows it. Static
                        // access with an instance property shows it only with the singleton flag.
                        // Instance access with a shared property hides it, and instance access
                        // with an instance property shows it.
                        if (isStaticAccess && !isShared && !includeAppSingletonInstanceMembers) continue;
                        if (!isStaticAccess && isShared) continue;
                    }

                    if (!added.Add(propName)) continue;
                    if (!MatchesPrefix(propName, prefix)) continue;
                    // The accessibility check runs only when a descriptor exists. A property
                    // without one is listed regardless of access.
                    MemberDescriptor? propDescriptor = GetPropertyDescriptor(current.Name, propName);
                    if (context is not null && propDescriptor is not null &&
                        !IsMemberAccessibleForCompletion(current.Name, propDescriptor.Access, context))
                        continue;

                    bool isConstant = IsConstant(current.Name, propName);
                    // The declared type is substituted for the chain level before it is formatted
                    // into the detail text.
                    TypeSymbol substitutedPropType = SubstituteUserDefinedMemberType(current, propType);
                    items.Add(new CompletionItem
                    {
                        Label = propName,
                        InsertText = propName,
                        Kind = isConstant ? CompletionItemKind.Constant : CompletionItemKind.Property,
                        Detail = FormatPropertyOrConstantDetail(current.Name, propName, substitutedPropType),
                        Description = GetDescription(current.Name, propName),
                        IsReadonlyProperty = !isConstant && IsReadonlyProperty(current.Name, propName),
                        Deprecation = propDescriptor?.Deprecation
                    });
                }
            }

            // Methods
            if (_typeCheckResult?.ClassMethods.TryGetValue(current.Name, out IReadOnlyDictionary<string, TypeSymbol>? methods) == true)
            {
                foreach (KeyValuePair<string, TypeSymbol> kv in methods)
                {
                    string methodName = kv.Key;
                    TypeSymbol retType = kv.Value;

                    if (IsGeneratedStudioMember(methodName)) continue;
                    // Methods registered as event handlers for this type are left out of member
                    // lists.
                    if (IsConfiguredEventHandlerMethod(current.Name, methodName)) continue;
                    if (!added.Add(methodName)) continue;
                    if (!MatchesPrefix(methodName, prefix)) continue;

                    // This overload of GetSignatures takes the TypeSymbol. Later code calls it
                    // with a type name.
                    IReadOnlyList<MemberDescriptor> signatures = GetSignatures(current, methodName);

                    // If no signatures are known, the method is listed without accessibility or
                    // shared filtering and with an empty overload list.
                    if (signatures.Count > 0)
                    {
                        if (context is not null)
                        {
                            // Inaccessible overloads are dropped one by one. A method whose
                            // overloads are all inaccessible is omitted.
                            signatures = FilterAccessibleOverloads(current.Name, signatures, context);
                            if (signatures.Count == 0)
                                continue;
                        }

                        // Shared-ness is decided by the first remaining overload only. The
                        // condition mirrors the property filter above.
                        bool methodIsShared = signatures[0].IsShared;
                        if (!isModule && (isStaticAccess && !methodIsShared && !includeAppSingletonInstanceMembers ||
                                          !isStaticAccess && methodIsShared))
                            continue;
                    }

                    TypeSymbol returnType = SubstituteUserDefinedMemberType(current, retType);
                    // A Void return maps to the Function kind and anything else maps to Method.
                    // The same mapping is used for every method item in this file.
                    bool isSub = returnType == TypeSymbol.Void;
                    items.Add(CreateMethodCompletionItem(
                        methodName, methodName,
                        isSub ? CompletionItemKind.Function : CompletionItemKind.Method,
                        FormatMethodDetail(methodName, signatures, returnType),
                        signatures.Count > 0
                            ? GetDescription(current.Name, methodName, ChooseDisplaySignature(signatures) ?? signatures[0])
                            : GetDescription(current.Name, methodName),
                        signatures));
                }
            }

            current = current.Parent;
        }

        // 2. Built-in native members from API catalogs.
        IReadOnlyList<MemberDescriptor> apiMembers = _builtInApiCatalog.GetAllMembers(type);
        // Counting pass, run before any item is emitted, so each item's overload suffix reflects
        // every visible overload. For example, three Draw entries with one shared give a count of
        // 2 on instance access. Prefix and dedupe are not applied here, because they concern the
        // name, not individual overloads.
        Dictionary<string, int> apiOverloadCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (MemberDescriptor api in apiMembers)
        {
            if (IsHiddenBuiltInMemberForCompletion(type, api)) continue;
            // In events-only mode, non-events are dropped. Otherwise, events are dropped.
            if (eventsOnly ? api.Kind != MemberDescriptorKind.Event : api.Kind == MemberDescriptorKind.Event) continue;
            if (isStaticAccess && !api.IsShared && !includeAppSingletonInstanceMembers) continue;
            if (!isStaticAccess && api.IsShared) continue;
            apiOverloadCounts.TryGetValue(api.Name, out int overloadCount);
            apiOverloadCounts[api.Name] = overloadCount + 1;
        }

        foreach (MemberDescriptor api in apiMembers)
        {
            if (IsHiddenBuiltInMemberForCompletion(type, api)) continue;
            if (eventsOnly ? api.Kind != MemberDescriptorKind.Event : api.Kind == MemberDescriptorKind.Event) continue;
            if (isStaticAccess && !api.IsShared && !includeAppSingletonInstanceMembers) continue;
            if (!isStaticAccess && api.IsShared) continue;
            // Only the first catalog entry with a given name emits an item. Its remaining
            // overloads are folded in through GetBuiltInMethodOverloadsForCompletion below.
            if (!added.Add(api.Name)) continue;
            if (!MatchesPrefix(api.Name, prefix)) continue;

            MemberDescriptor specialized = SubstituteMemberType(type, api);
            apiOverloadCounts.TryGetValue(api.Name, out int nameOverloadCount);
            string detail = FormatMemberDetail(specialized) + OverloadSuffix(nameOverloadCount);
            if (specialized.Kind == MemberDescriptorKind.Property)
            {
                items.Add(new CompletionItem
                {
                    Label = specialized.Name,
                    InsertText = specialized.Name,
                    Kind = specialized.ConstantValue is null ? CompletionItemKind.Property : CompletionItemKind.Constant,
                    Detail = detail,
                    Description = specialized.Description,
                    IsReadonlyProperty = specialized.ConstantValue is null && specialized.IsReadonly,
                    Deprecation = specialized.Deprecation
                });
            }
            else if (specialized.Kind == MemberDescriptorKind.Event)
            {
                items.Add(new CompletionItem
                {
                    Label = specialized.Name,
                    InsertText = specialized.Name,
                    Kind = CompletionItemKind.Event,
                    Detail = detail,
                    Description = specialized.Description,
                    Deprecation = specialized.Deprecation
                });
            }
            else
            {
                // Collects every same-named method overload that passes the same hidden-member and
                // shared/instance rules. Each is substituted for the receiver, and the combined
                // list drives both placeholders and the overload count.
                IReadOnlyList<MemberDescriptor> memberSignatures = GetBuiltInMethodOverloadsForCompletion(
                    type, apiMembers, api.Name, isStaticAccess, includeAppSingletonInstanceMembers);
                // The label comes from the chosen display signature, falling back to the first
                // entry only when no method overloads were found.
                MemberDescriptor memberDisplaySignature = ChooseDisplaySignature(memberSignatures) ?? specialized;
                bool isSubMember = memberDisplaySignature.Type == TypeSymbol.Void;
                items.Add(CreateMethodCompletionItem(
                    memberDisplaySignature.Name, memberDisplaySignature.Name,
                    isSubMember ? CompletionItemKind.Function : CompletionItemKind.Method,
                    FormatMemberDetail(memberDisplaySignature) + OverloadSuffix(nameOverloadCount),
                    memberDisplaySignature.Description,
                    memberSignatures));
            }
        }

        // Extension methods are offered only on instance access outside events-only mode, and they
        // need the type-check result. They are looked up at every level of the receiver's parent
        // chain.
        if (!eventsOnly && !isStaticAccess && _typeCheckResult is not null)
        {
            for (TypeSymbol? ownerType = type; ownerType is not null && ownerType != TypeSymbol.Unknown; ownerType = ownerType.Parent)
            {
                if (!_typeCheckResult.ExtensionMethods.TryGetValue(ownerType.Name, out IReadOnlyList<MemberDescriptor>? extensions))
                    continue;

                // Overloads are grouped case-insensitively, so the group size becomes the overload
                // count. Names already listed by a member or a lower chain level are skipped.
                foreach (var group in extensions.GroupBy(ext => ext.Name, StringComparer.OrdinalIgnoreCase))
                {
                    if (!added.Add(group.Key))
                        continue;
                    if (!MatchesPrefix(group.Key, prefix))
                        continue;

                    List<MemberDescriptor> overloads = group.ToList();
                    // Extensions use the placeholder ranking (non-deprecated first, fewest
                    // required parameters) for their label and detail, not the display-signature
                    // rule used for members.
                    MemberDescriptor signature = ChooseSignatureForCompletion(overloads) ?? overloads[0];
                    int overloadCount = overloads.Count;
                    bool isSub = signature.Type == TypeSymbol.Void;
                    items.Add(CreateMethodCompletionItem(
                        signature.Name,
                        signature.Name,
                        isSub ? CompletionItemKind.Function : CompletionItemKind.Method,
                        FormatMemberDetail(signature) + OverloadSuffix(overloadCount),
                        signature.Description ?? GetDescription(ownerType.Name, signature.Name, signature),
                        overloads));
                }
            }
        }

        // 3. Nested types — static access only
        if (!eventsOnly && isStaticAccess && _nestedTypeMap.TryGetValue(type.Name, out List<string>? nestedTypes))
        {
            foreach (string nested in nestedTypes)
            {
                if (!added.Add(nested)) continue;
                if (!MatchesPrefix(nested, prefix)) continue;

                items.Add(new CompletionItem
                {
                    Label = nested,
                    InsertText = nested,
                    Kind = CompletionItemKind.Type,
                    Detail = $"Type {type.Name}.{nested}",
                    Deprecation = GetTypeDeprecation($"{type.Name}.{nested}")
                });
            }
        }
    }

    /// <summary>
    /// Every item built here asks for call parentheses on insertion. Placeholders come from the
    /// overload ranked by ChooseSignatureForCompletion. Parameter hints are shown when that
    /// overload has any non-Extends parameter, so a signature with only optional parameters gets
    /// hints but no placeholders. An empty signature list yields no placeholders, no hints and no
    /// deprecation.
    /// </summary>
    private static CompletionItem CreateMethodCompletionItem(
        string label,
        string insertText,
        CompletionItemKind kind,
        string? detail,
        string? description,
        IReadOnlyList<MemberDescriptor> signatures)
    {
        MemberDescriptor? placeholderSignature = ChooseSignatureForCompletion(signatures);
        return new CompletionItem
        {
            Label = label,
            InsertText = insertText,
            Kind = kind,
            Detail = detail,
            Description = description,
            InsertCallParentheses = true,
            ParameterPlaceholders = placeholderSignature is null
                ? []
                : GetRequiredParameterPlaceholders(placeholderSignature),
            ShowParameterHintsAfterInsertion = placeholderSignature?.Parameters.Any(p => !p.IsExtends) == true,
            Deprecation = GetCompletionDeprecation(signatures)
        };
    }

    /// <summary>
    /// Deprecation is reported only when every overload is deprecated, and the first overload's
    /// information is used. With two overloads where just one is deprecated, the result is null.
    /// </summary>
    private static DeprecationInfo? GetCompletionDeprecation(IReadOnlyList<MemberDescriptor> signatures)
    {
        if (signatures.Count == 0 || signatures.Any(signature => signature.Deprecation is null))
            return null;

        return signatures.Select(signature => signature.Deprecation).FirstOrDefault(deprecation => deprecation is not null);
    }

    /// <summary>
    /// Orders overloads by non-deprecated first (false sorts before true), then fewest required
    /// parameters, then fewest non-Extends parameters, then original position. Example: a
    /// deprecated (a, b), a current (a) and a current (a, optional c) give ranks (true,2,2),
    /// (false,1,1) and (false,1,2), so (a) is picked. An empty list returns null.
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
    /// Keeps the first overload unless it is deprecated while some other overload is not. In that
    /// case it defers to the completion ranking. Null is returned only for an empty list.
    /// </summary>
    private static MemberDescriptor? ChooseDisplaySignature(IReadOnlyList<MemberDescriptor> signatures)
    {
        if (signatures.Count == 0)
            return null;

        // Prefer a non-deprecated overload for the main label/description when one exists.
        if (signatures[0].Deprecation is null || signatures.All(signature => signature.Deprecation is not null))
            return signatures[0];

        return ChooseSignatureForCompletion(signatures);
    }

    /// <summary>
    /// Optional-argument and ParamArray placeholders are excluded from completion snippets;
    /// Extends parameters are never part of the inserted call.
    /// </summary>
    private static List<string> GetRequiredParameterPlaceholders(MemberDescriptor signature)
    {
        // Parameters with blank names are dropped, so the placeholder count can be smaller than
        // the number of required parameters.
        return signature.Parameters
            .Where(IsRequiredCompletionPlaceholderParameter)
            .Select(parameter => parameter.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();
    }

    private static bool IsRequiredCompletionPlaceholderParameter(ParameterDescriptor parameter)
    {
        // Required means not an Extends receiver, not optional and not a ParamArray.
        return !parameter.IsExtends && !parameter.IsOptional && !parameter.IsParamArray;
    }

    private static IReadOnlyList<MemberDescriptor> GetBuiltInMethodOverloadsForCompletion(
        TypeSymbol receiverType,
        IEnumerable<MemberDescriptor> builtInMembers,
        string memberName,
        bool isStaticAccess,
        bool includeAppSingletonInstanceMembers)
    {
        // Names match case-insensitively, and only Method descriptors are kept. The shared test is
        // equivalent to the caller's two skip conditions: static access keeps shared overloads,
        // plus instance ones when the singleton flag is set, and instance access keeps only
        // non-shared overloads.
        return builtInMembers
            .Where(member => string.Equals(member.Name, memberName, StringComparison.OrdinalIgnoreCase))
            .Where(member => member.Kind == MemberDescriptorKind.Method)
            .Where(member => !IsHiddenBuiltInMemberForCompletion(receiverType, member))
            .Where(member => (isStaticAccess || !member.IsShared) &&
                             (!isStaticAccess || member.IsShared || includeAppSingletonInstanceMembers))
            .Select(member => SubstituteMemberType(receiverType, member))
            .ToList();
    }

    /// <summary>
    /// Generated names are hidden for every member kind. A fixed set of property names is hidden
    /// only on Canvas, Chart and their subtypes, so methods or events with those names stay
    /// visible.
    /// </summary>
    private static bool IsHiddenBuiltInMemberForCompletion(TypeSymbol receiverType, MemberDescriptor member)
    {
        if (IsGeneratedStudioMember(member.Name))
            return true;

        if (member.Kind != MemberDescriptorKind.Property)
            return false;

        if (!IsControlWithHiddenTypographyMembers(receiverType))
            return false;

        return HiddenControlTypographyMembers.Contains(member.Name);
    }

    private static bool IsEventReferenceCompletion(string line, int dotIndex)
    {
        // Slices the line up to the dot and ignores leading whitespace. For "    addhandler btn."
        // with dotIndex at the dot, beforeDot is "addhandler btn" and the result is true. The
        // keyword must be followed by a space, and dotIndex must not exceed the line length or the
        // slice throws.
        string beforeDot = line[..dotIndex].TrimStart();
        return beforeDot.StartsWith("AddHandler ", StringComparison.OrdinalIgnoreCase) ||
               beforeDot.StartsWith("RemoveHandler ", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsControlWithHiddenTypographyMembers(TypeSymbol type)
    {
        // Matches the two control types themselves and any type deriving from them.
        return type.Equals(TypeSymbol.Canvas) || type.IsSubtypeOf(TypeSymbol.Canvas) ||
               type.Equals(TypeSymbol.Chart) || type.IsSubtypeOf(TypeSymbol.Chart);
    }

    // ─── Statement-level completions ──────────────────────────────────────────

    private CompletionResult GetStatementLevelCompletions(CompletionContext context, KeywordCasing keywordCasing)
    {
        // A leading-dot prefix short-circuits everything else and returns only leading-dot
        // completions.
        if (IsLeadingDotPrefix(context))
            return GetLeadingDotCompletions(context);

        // Groups are appended in this order: keywords, global functions, types, parameters,
        // locals, enclosing-type members, global methods, imported module members. Names are
        // deduplicated only inside the enclosing-type section, so a local and a property with the
        // same name both appear.
        List<CompletionItem> items = new();
        string prefix = context.Prefix;

        // Keywords
        foreach (string kw in StatementKeywords)
        {
            if (MatchesPrefix(kw, prefix))
            {
                // Keyword casing is applied to both the label and the inserted text.
                string display = keywordCasing.ApplyToGenerated(kw);
                items.Add(new CompletionItem
                {
                    Label = display,
                    InsertText = display,
                    Kind = CompletionItemKind.Keyword
                });
            }
        }

        // Functions
        foreach (string name in _builtInApiCatalog.GetRegisteredGlobalFunctionNames())
        {
            if (MatchesPrefix(name, prefix))
            {
                IReadOnlyList<MemberDescriptor> overloads = _builtInApiCatalog.GetGlobalFunctionOverloads(name);
                // Registered names without any overloads produce no item.
                if (overloads.Count == 0) continue;
                MemberDescriptor displaySignature = ChooseDisplaySignature(overloads) ?? overloads[0];
                TypeSymbol retType = displaySignature.Type;
                bool isSub = retType == TypeSymbol.Void;
                items.Add(CreateMethodCompletionItem(
                    name, name,
                    isSub ? CompletionItemKind.Function : CompletionItemKind.Method,
                    FormatMethodDetail(name, overloads, retType),
                    displaySignature.Description,
                    overloads));
            }
        }

        // Types
        items.AddRange(GetTypeNameCompletions(context, inDeclarationContext: true));

        // Visible method parameters
        foreach ((string pName, string pType, bool pIsBuiltIn) in context.MethodParameters)
        {
            if (!MatchesPrefix(pName, prefix)) continue;
            // Built-in types get "()" appended to the type label. For example, parameter items of
            // built-in type List shows "Parameter items As List()".
            string paramTypeLabel = pIsBuiltIn ? pType + "()" : pType;
            string paramDetail = $"Parameter {pName} As {paramTypeLabel}";
            items.Add(new CompletionItem
            {
                Label = pName,
                InsertText = pName,
                Kind = CompletionItemKind.Variable,
                Detail = paramDetail
            });
        }

        // Locals from current method body (pre-cursor scan)
        foreach ((string lName, string? lType, string? _, bool lIsBuiltIn, bool lIsConst) in
            ScanLocalVariables(context.MethodBodyText, context.CursorOffset))
        {
            if (!MatchesPrefix(lName, prefix)) continue;
            string? lTypeLabel = lType is not null ? lIsBuiltIn ? lType + "()" : lType : null;
            string lDetail = lTypeLabel is not null
                ? $"{(lIsConst ? "Const" : "Var")} {lName} As {lTypeLabel}"
                : lIsConst ? "Const " + lName : "Var " + lName;
            items.Add(new CompletionItem
            {
                Label = lName,
                InsertText = lName,
                Kind = lIsConst ? CompletionItemKind.Constant : CompletionItemKind.Variable,
                Detail = lDetail
            });
        }

        // Properties
        if (!string.IsNullOrEmpty(context.ContainingTypeName) && _typeCheckResult is not null)
        {
            // Lookup in the class registry may leave contextType null. In that case the chain walk
            // and the built-in member section are both skipped.
            HashSet<string> added = new(StringComparer.OrdinalIgnoreCase);

            // 1. Own properties
            // 2. Inherited properties
            TypeSymbol? contextType = null;
            _typeCheckResult.ClassRegistry.TryGetValue(context.ContainingTypeName, out contextType);
            TypeSymbol? cur = contextType;
            // Unlike dotted member access, properties here are not filtered by shared or instance,
            // and their types are not substituted. Methods are filtered for bare calls further
            // down.
            while (cur != null && cur != TypeSymbol.Unknown)
            {
                if (_typeCheckResult.ClassProperties.TryGetValue(cur.Name, out var props))
                {
                    foreach (var kv in props)
                    {
                        string propName = kv.Key;
                        TypeSymbol propType = kv.Value;
                        if (IsGeneratedStudioMember(propName)) continue;
                        if (!added.Add(propName)) continue;

                        if (!MatchesPrefix(propName, prefix)) continue;
                        MemberDescriptor? propDescriptor = GetPropertyDescriptor(cur.Name, propName);
                        // The context is always present here, so any property with a descriptor is
                        // checked for accessibility.
                        if (propDescriptor is not null &&
                            !IsMemberAccessibleForCompletion(cur.Name, propDescriptor.Access, context))
                            continue;

                        bool isConstant = IsConstant(cur.Name, propName);

                        items.Add(new CompletionItem
                        {
                            Label = propName,
                            InsertText = propName,
                            Kind = isConstant ? CompletionItemKind.Constant : CompletionItemKind.Property,
                            Detail = FormatPropertyOrConstantDetail(cur.Name, propName, propType),
                            Description = GetDescription(cur.Name, propName),
                            IsReadonlyProperty = !isConstant && IsReadonlyProperty(cur.Name, propName),
                            Deprecation = propDescriptor?.Deprecation
                        });
                    }
                }

                // 3. Inherited methods so implicit calls can be used without Self/Me.
                if (_typeCheckResult.ClassMethods.TryGetValue(cur.Name, out var methods))
                {
                    foreach (var kv in methods)
                    {
                        string methodName = kv.Key;
                        TypeSymbol retType = kv.Value;

                        if (IsGeneratedStudioMember(methodName)) continue;
                        if (IsConfiguredEventHandlerMethod(cur.Name, methodName)) continue;
                        if (!added.Add(methodName)) continue;
                        if (!MatchesPrefix(methodName, prefix)) continue;

                        // Signatures are fetched by type name here, not by TypeSymbol.
                        IReadOnlyList<MemberDescriptor> sigs = GetSignatures(cur.Name, methodName);
                        if (sigs.Count > 0)
                        {
                            sigs = FilterAccessibleOverloads(cur.Name, sigs, context);
                            if (sigs.Count == 0)
                                continue;
                            // After the accessibility filter, overloads are narrowed by whether
                            // the current method is shared. The method is dropped if either step
                            // leaves nothing. A method with no known signatures skips both
                            // filters.
                            sigs = FilterBareCallOverloads(sigs, context.IsCurrentMethodShared);
                            if (sigs.Count == 0)
                                continue;
                        }

                        items.Add(CreateMethodCompletionItem(
                            methodName, methodName,
                            retType == TypeSymbol.Void ? CompletionItemKind.Function : CompletionItemKind.Method,
                            FormatMethodDetail(methodName, sigs, retType),
                            sigs.Count > 0
                                ? GetDescription(cur.Name, methodName, ChooseDisplaySignature(sigs) ?? sigs[0])
                                : GetDescription(cur.Name, methodName),
                            sigs));
                    }
                }

                cur = cur.Parent;
            }

            // Built-in API instance members of the containing type.
            if (contextType is not null)
            {
                // Only non-shared catalog members of the enclosing type are used, counted in a
                // separate pass before emitting, as in member access.
                IReadOnlyList<MemberDescriptor> contextMembers = _builtInApiCatalog.GetAllMembers(contextType);
                Dictionary<string, int> contextOverloadCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (MemberDescriptor api in contextMembers)
                {
                    if (api.IsShared) continue;
                    contextOverloadCounts.TryGetValue(api.Name, out int ctxOverloadCount);
                    contextOverloadCounts[api.Name] = ctxOverloadCount + 1;
                }

                foreach (MemberDescriptor api in contextMembers)
                {
                    if (api.IsShared) continue;
                    if (!added.Add(api.Name)) continue;
                    if (!MatchesPrefix(api.Name, prefix)) continue;

                    MemberDescriptor specialized = SubstituteMemberType(contextType, api);
                    contextOverloadCounts.TryGetValue(api.Name, out int ctxOverloadCountFinal);
                    string detail = FormatMemberDetail(specialized) + OverloadSuffix(ctxOverloadCountFinal);
                    if (specialized.Kind == MemberDescriptorKind.Property)
                    {
                        // Catalog properties here are always given the Property kind. No constant
                        // distinction is made in this section.
                        items.Add(new CompletionItem
                        {
                            Label = specialized.Name,
                            InsertText = specialized.Name,
                            Kind = CompletionItemKind.Property,
                            Detail = detail,
                            Description = specialized.Description,
                            IsReadonlyProperty = specialized.IsReadonly,
                            Deprecation = specialized.Deprecation
                        });
                    }
                    else
                    {
                        // Both flags are false, so only instance method overloads are gathered,
                        // matching the IsShared skip above.
                        IReadOnlyList<MemberDescriptor> memberOverloads = GetBuiltInMethodOverloadsForCompletion(
                            contextType, contextMembers, api.Name, false, false);
                        MemberDescriptor memberDisplaySignature = ChooseDisplaySignature(memberOverloads) ?? specialized;
                        items.Add(CreateMethodCompletionItem(
                            memberDisplaySignature.Name,
                            memberDisplaySignature.Name,
                            memberDisplaySignature.Type == TypeSymbol.Void ? CompletionItemKind.Function : CompletionItemKind.Method,
                            FormatMemberDetail(memberDisplaySignature) + OverloadSuffix(ctxOverloadCountFinal),
                            memberDisplaySignature.Description,
                            memberOverloads));
                    }
                }
            }
        }

        // Global methods.
        if (_typeCheckResult is not null)
        {
            // Each entry maps a global method name to its return type. Signatures are optional,
            // and without them the item has no detail and an empty overload list. Names are not
            // deduplicated against earlier groups.
            foreach (var kv in _typeCheckResult.GlobalMethods)
            {
                string cap = kv.Key;
                TypeSymbol cls = kv.Value;
                if (!MatchesPrefix(cap, prefix)) continue;
                _typeCheckResult.GlobalMethodSignatures.TryGetValue(cap, out IReadOnlyList<MemberDescriptor>? sigs);
                items.Add(CreateMethodCompletionItem(
                    cap, cap,
                    cls == TypeSymbol.Void ? CompletionItemKind.Function : CompletionItemKind.Method,
                    sigs is not null && sigs.Count > 0 ? FormatMethodDetail(cap, sigs, cls) : null,
                    null, sigs ?? (IReadOnlyList<MemberDescriptor>)[]));
            }
        }

        // Members of imported modules are appended after all other groups.
        AddImportedModuleMemberCompletions(items, context);

        return new CompletionResult { Items = items, Trigger = CompletionTrigger.StatementLevel };
    }
}
