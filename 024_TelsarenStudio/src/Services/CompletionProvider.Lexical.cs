/*
 * Supplies editor completions from the latest type-check result and a built-in API catalog, and
 * keeps per-compilation state for the other completion methods. UpdateTypeCheckResult replaces the
 * result, the catalog, the overload sites mapped back to original source, the import scope index
 * and the event-handler map, and ResetCompilationContext empties all of them. GetCompletions
 * narrows the catalog to the current member for one call and then dispatches on the trigger. Dot
 * completion decides whether the text before the dot is a type position, a value path or a
 * type/namespace prefix, and lists members or name segments to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.StdLib;

namespace Telsaren.Studio.Services;

public partial class CompletionProvider
{
    private const string GeneratedStudioHelperPrefix = "__TelsarenStudio";

    /// <summary>
    /// Null until UpdateTypeCheckResult runs, and null again after ResetCompilationContext; code
    /// that reads it checks for null first.
    /// </summary>
    private TypeCheckResult? _typeCheckResult;
    private IBuiltInApiCatalog _builtInApiCatalog;
    /// <summary>
    /// Null when the last result had no import scopes and no root imports, so lookups go through
    /// the null-conditional operator and get a null scope.
    /// </summary>
    private CompletionScopeIndex? _scopeIndex;
    /// <summary>
    /// Holds a single body text with its import index; it is dropped whenever the compilation
    /// context changes, so a stale index is not reused for new imports.
    /// </summary>
    private (string Body, BodyImportIndex Index)? _bodyImportCache;

    /// <summary>
    /// Built with a case-insensitive comparer, so lookups in this set ignore keyword casing.
    /// </summary>
    private static readonly HashSet<string> LeadingDotLanguageKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "And", "Await", "AwaitEach", "By", "Call", "Case", "Catch", "ConfigureEventHandler",
        "Continue", "Cross", "DirectCast", "Default", "Else", "ElseIf", "Enum", "End", "EndIf", "Erase",
        "Error", "Exit", "False", "Finally", "For",
        "Function", "Get", "Global", "GoSub", "GoTo", "Handles", "If", "Import", "In", "Inherits", "Is",
        "Isnt", "Let", "Loop", "Me", "Next", "Nothing", "On", "Or", "Private", "Protected", "Public",
        "Repeat", "Return", "Select", "Set", "Shared", "Static", "Step", "Sub", "Then", "Throw", "To",
        "True", "Try", "Type", "Unwrap", "Var", "When", "Where", "While", "Xor",
    };

    private static readonly string[] StatementKeywords =
    {
        "As", "Await", "Case", "Catch", "Continue", "ConfigureEventHandler", "Else", "End", "Erase", "Exit", "Finally",
        "For", "Function", "Get", "If", "Inherits", "Let", "On", "Private", "Protected", "Public",
        "Return", "Select", "Set", "Shared", "Step", "Sub", "Throw", "To", "Var", "While", "Import",
        "In", "Loop", "Repeat", "Then", "Try", "With",
    };

    private static readonly string[] DirectiveExpressionKeywords =
    {
        "And", "Or", "Xor", "Not", "Is", "Isnt", "True", "False", "Nothing", "Me",
    };
    /// <summary>
    /// The last directive contains a space, so it is a two-word form rather than one token.
    /// </summary>
    private static readonly string[] ConditionalCompilationKeywords = { "#If", "#ElseIf", "#Else", "#End If" };

    private static readonly HashSet<string> CompilerDefinedConditionalSymbols = new(StringComparer.OrdinalIgnoreCase)
    {
        "TELSAREN_TARGET_DESKTOP",
        "TELSAREN_TARGET_MOBILE",
        "TELSAREN_TARGET_BROWSER",
    };

    /// <summary>
    /// Both GetAvailableTypeNames and GetTypeNameSegmentCompletions skip names in this set.
    /// </summary>
    private static readonly HashSet<string> HiddenBuiltInTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "MutableArray",
    };
    private static readonly HashSet<string> HiddenControlTypographyMembers =
        new(["FontSize", "FontStyle", "LetterSpacing", "TextTransform"], StringComparer.OrdinalIgnoreCase);
    internal TypeCheckResult? LatestTypeCheckResult => _typeCheckResult;
    internal IBuiltInApiCatalog BuiltInApiCatalog => _builtInApiCatalog;
    private List<ResolvedOverloadSite> _resolvedOverloadSites = [];
    private Dictionary<string, string> _memberDescriptions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This field is readonly, so reset clears it in place instead of replacing it.
    /// </summary>
    private readonly HashSet<string> _resolvingLocals = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, List<string>> _nestedTypeMap = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A flattened case-insensitive set of every nested name in _nestedTypeMap, rebuilt whenever
    /// the map is replaced.
    /// </summary>
    private HashSet<string> _nestedShortNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps an owner type name to the methods wired as its event handlers; rebuilt from each
    /// type-check result.
    /// </summary>
    private Dictionary<string, HashSet<string>> _configuredEventHandlerMethods = new(StringComparer.OrdinalIgnoreCase);

    public CompletionProvider(IBuiltInApiCatalog? builtInApiCatalog = null)
    {
        // With no catalog given, the application-wide standard library catalog is used until a
        // type-check result supplies its own.
        _builtInApiCatalog = builtInApiCatalog ?? StdLibMetadata.ApplicationCatalog;
    }

    internal void UpdateBuiltInApiCatalog(IBuiltInApiCatalog builtInApiCatalog)
    {
        _builtInApiCatalog = builtInApiCatalog;
    }

    /// <summary>
    /// Returns every compilation-derived field to empty and installs the given catalog; unlike
    /// UpdateTypeCheckResult it also drops descriptions and the nested type map.
    /// </summary>
    internal void ResetCompilationContext(IBuiltInApiCatalog builtInApiCatalog)
    {
        _typeCheckResult = null;
        _builtInApiCatalog = builtInApiCatalog;
        _resolvedOverloadSites = [];
        _memberDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _nestedTypeMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        _nestedShortNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _scopeIndex = null;
        _bodyImportCache = null;
        _configuredEventHandlerMethods = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        _resolvingLocals.Clear();
    }

    /// <summary>
    /// The catalog passed in earlier is overwritten by the one carried in the result; descriptions
    /// and the nested type map are left alone and come through their own update methods.
    /// </summary>
    public void UpdateTypeCheckResult(TypeCheckResult result, IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments = null)
    {
        _typeCheckResult = result;
        _builtInApiCatalog = result.BuiltInApiCatalog;
        _resolvedOverloadSites = BuildResolvedOverloadSites(result, nestedSegments);
        // The scope index is built only when the result has some import information; otherwise
        // scope lookups yield null.
        _scopeIndex = result.ImportScopes.Count > 0 || result.RootImports.Count > 0 ? new(result, nestedSegments) : null;
        _bodyImportCache = null;
        _configuredEventHandlerMethods = new(StringComparer.OrdinalIgnoreCase);
        foreach (var handler in result.EventHandlerSources)
        {
            // Handler method names are grouped by owner type; a set per owner collapses repeated
            // registrations of the same method.
            if (!_configuredEventHandlerMethods.TryGetValue(handler.OwnerTypeName, out var methods))
            {
                methods = new(StringComparer.OrdinalIgnoreCase);
                _configuredEventHandlerMethods[handler.OwnerTypeName] = methods;
            }

            methods.Add(handler.MethodName);
        }
    }

    private bool IsConfiguredEventHandlerMethod(string ownerTypeName, string methodName)
    {
        return _configuredEventHandlerMethods.TryGetValue(ownerTypeName, out var methods)
               && methods.Contains(methodName);
    }

    /// <summary>
    /// Needs a non-blank file name and positive line and column. A site matches when its file,
    /// callable name and span from call start to paren position all fit the cursor, so for nested
    /// calls of the same name, such as F(F(x)), several sites can match.
    /// </summary>
    internal bool TryGetResolvedOverload(CompletionContext context, string callableName,
        out ResolvedOverloadInfo? info)
    {
        info = null;
        if (string.IsNullOrWhiteSpace(context.SourceFileName)
            || context.SourceLine <= 0 || context.SourceColumn <= 0)
            return false;

        ResolvedOverloadSite? match = null;
        foreach (var site in _resolvedOverloadSites)
        {
            if (!site.Start.File.Equals(context.SourceFileName, StringComparison.OrdinalIgnoreCase)
                || !site.End.File.Equals(context.SourceFileName, StringComparison.OrdinalIgnoreCase)
                || !site.Info.CallableName.Equals(callableName, StringComparison.OrdinalIgnoreCase)
                || !Contains(site, context.SourceLine, context.SourceColumn))
            {
                continue;
            }

            // Prefers the site that starts latest, and among equal starts the one that ends
            // earliest, so the innermost call wins; e.g. sites starting at columns 1 and 3 that
            // both hold the cursor resolve to the one at column 3.
            if (match is null || ComparePosition(site.Start, match.Start) > 0
                || (site.Start == match.Start && ComparePosition(site.End, match.End) < 0))
            {
                match = site;
            }
        }

        if (match is null)
            return false;

        info = match.Info;
        return true;
    }

    /// <summary>
    /// Turns each resolved call into a span from the call location to its paren location, with file
    /// and line remapped through nested segments to original source while columns are kept as they
    /// are.
    /// </summary>
    private static List<ResolvedOverloadSite> BuildResolvedOverloadSites(
        TypeCheckResult result,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments)
    {
        var sites = new List<ResolvedOverloadSite>(result.ResolvedOverloads.Count);
        foreach (var (call, info) in result.ResolvedOverloads)
        {
            // Calls with no positive line for either end have no usable position and get no site.
            if (call.Location.Line <= 0 || call.Paren.Location.Line <= 0)
                continue;
            var (start, startLine) = CompilationSourceMapper.RemapToOriginalSource(
                call.Location.File, call.Location.Line, nestedSegments);
            var (end, endLine) = CompilationSourceMapper.RemapToOriginalSource(
                call.Paren.Location.File, call.Paren.Location.Line, nestedSegments);
            sites.Add(new ResolvedOverloadSite(
                new SourceLocation(start, startLine, call.Location.Column),
                new SourceLocation(end, endLine, call.Paren.Location.Column),
                info));
        }

        return sites;
    }

    /// <summary>
    /// Both ends are inclusive; the cursor is given the site's start file so that only line and
    /// column are compared.
    /// </summary>
    private static bool Contains(ResolvedOverloadSite site, int line, int column)
    {
        var cursor = new SourceLocation(site.Start.File, line, column);
        return ComparePosition(cursor, site.Start) >= 0 && ComparePosition(cursor, site.End) <= 0;
    }

    /// <summary>
    /// Orders by line and then column; file names play no part.
    /// </summary>
    private static int ComparePosition(SourceLocation left, SourceLocation right)
    {
        var byLine = left.Line.CompareTo(right.Line);
        return byLine != 0 ? byLine : left.Column.CompareTo(right.Column);
    }

    /// <summary>
    /// The map is kept by reference, so later changes to the caller's dictionary show up here, but
    /// not in the short-name set, which is built once from it.
    /// </summary>
    internal void UpdateNestedTypeMap(Dictionary<string, List<string>> map)
    {
        _nestedTypeMap = map;
        _nestedShortNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var names in map.Values)
        foreach (var name in names)
            _nestedShortNames.Add(name);
    }

    internal void UpdateDescriptions(Dictionary<string, string> descriptions)
    {
        _memberDescriptions = descriptions;
    }

    internal string? GetDescription(string typeName, string memberName)
    {
        // Descriptions are keyed as "Type.Member", matched case-insensitively.
        return _memberDescriptions.TryGetValue(typeName + "." + memberName, out var desc) ? desc : null;
    }

    internal string? GetDescription(string typeName, string memberName, MemberDescriptor signature)
    {
        // A description stored for the exact overload signature wins; without one, the plain
        // type-and-member key is used.
        return _memberDescriptions.TryGetValue(MemberSignatureKey.Create(typeName, signature), out var description)
            ? description
            : GetDescription(typeName, memberName);
    }

    public List<string> GetAvailableTypeNames()
    {
        return GetAvailableTypeNames(null);
    }

    internal List<string> GetAvailableParameterTypeNames(string? sourceFileName, int declarationLine)
    {
        // The scope is looked up for the single declaration line, passed as both start and end.
        var scope = _scopeIndex?.GetScope(sourceFileName, declarationLine, declarationLine);
        return GetAvailableTypeNames(scope);
    }

    /// <summary>
    /// Merges catalog type names (without hidden ones), user classes allowed in type positions and,
    /// when a scope is given, short enum names. Duplicates are dropped case-insensitively with the
    /// first spelling kept, and the list is sorted; the public overload passes a null scope and so
    /// gets no short enum names.
    /// </summary>
    private List<string> GetAvailableTypeNames(TypeNameScope? scope)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var name in _builtInApiCatalog.GetRegisteredTypeNames())
        {
            if (HiddenBuiltInTypes.Contains(name)) continue;
            if (seen.Add(name)) names.Add(name);
        }

        if (_typeCheckResult is not null)
        {
            foreach (var (name, _) in _typeCheckResult.ClassRegistry)
            {
                if (!IsUserTypeNameAvailableInTypePositions(name)) continue;
                if (seen.Add(name)) names.Add(name);
            }

            // Enums are exposed by their full name; add the short form where the scope resolves it.
            if (scope is not null)
            {
                foreach (var (fullEnum, _) in _typeCheckResult.EnumValues)
                {
                    // For "Shapes.Color" the short name is "Color", added only if resolving
                    // "Color" in this scope returns "Shapes.Color" again; names without a dot are
                    // skipped.
                    int dot = fullEnum.LastIndexOf('.');
                    if (dot < 0) continue;
                    string shortName = fullEnum[(dot + 1)..];
                    if (string.Equals(ResolveTypeName(shortName, null, scope)?.Name, fullEnum, StringComparison.OrdinalIgnoreCase)
                        && seen.Add(shortName))
                        names.Add(shortName);
                }
            }
        }

        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }

    /// <summary>
    /// Returns an empty list when the type does not resolve to an enum or its members cannot be
    /// found.
    /// </summary>
    public List<string> GetEnumValueLiterals(string typeName, string? containingTypeName = null)
    {
        if (!TryResolveEnumLiteralTypeName(typeName, containingTypeName, out var canonicalTypeName)
            || !TryGetEnumMemberNames(canonicalTypeName, out var memberNames))
            return [];

        var literals = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each member yields a leading-dot form and a qualified form in turn; for Color with Red
        // and Green the list is ".Red", "Color.Red", ".Green", "Color.Green".
        foreach (var member in memberNames)
        {
            if (seen.Add("." + member)) literals.Add("." + member);
            if (seen.Add(canonicalTypeName + "." + member)) literals.Add(canonicalTypeName + "." + member);
        }

        return literals;
    }

    public CompletionResult GetCompletions(CompletionContext context,
        KeywordCasing keywordCasing = KeywordCasing.Canonical)
    {
        // The member-scoped catalog replaces the shared field only for this call, and the finally
        // block restores the previous one even when completion throws.
        var previousCatalog = _builtInApiCatalog;
        _builtInApiCatalog = previousCatalog.ForMember(context.ContainingTypeName, context.CurrentMethodName);
        try { return GetCompletionsForMember(context, keywordCasing); }
        finally { _builtInApiCatalog = previousCatalog; }
    }

    private CompletionResult GetCompletionsForMember(CompletionContext context,
        KeywordCasing keywordCasing)
    {
        // Conditional compilation lines are checked before the trigger switch, so directive
        // completions take the place of ordinary statement completions there.
        if (context.Trigger == CompletionTrigger.StatementLevel
            && IsConditionalCompilationCondition(context.LineTextUpToCursor))
            return GetConditionalCompilationCompletions(context, keywordCasing);

        return context.Trigger switch
        {
            CompletionTrigger.Dot => GetDotCompletions(context),
            CompletionTrigger.StatementLevel => GetStatementLevelCompletions(context, keywordCasing),
            CompletionTrigger.TypePosition => GetTypePositionCompletions(context),
            CompletionTrigger.ParameterHint => GetParameterHints(context),
            _ => new CompletionResult { Trigger = context.Trigger }
        };
    }

    private CompletionResult GetDotCompletions(CompletionContext context)
    {
        var items = new List<CompletionItem>();
        var textBeforeCursor = context.LineTextUpToCursor;
        var lastDot = textBeforeCursor.LastIndexOf('.');
        if (lastDot < 0) return new() { Items = items, Trigger = CompletionTrigger.Dot };

        var qualifier = ExtractExpressionBeforeDot(textBeforeCursor, lastDot);
        // A dot with nothing in front of it is handled as a leading-dot completion.
        if (string.IsNullOrEmpty(qualifier)) return GetLeadingDotCompletions(context);

        // Takes the text before the qualifier by trimming whitespace before the dot and removing
        // the qualifier's length; for "Var x As Foo." the dot is at index 12, and 12 minus 3
        // leaves "Var x As ".
        var beforeQualifier = textBeforeCursor[..(textBeforeCursor.AsSpan(0, lastDot).TrimEnd().Length - qualifier.Length)];
        // A plain dotted path in a type position offers type and namespace segments instead of
        // members.
        if (IsIdentifierPath(qualifier) && IsQualifiedTypePosition(beforeQualifier))
            return GetTypeNameSegmentCompletions(context, qualifier);

        bool usesValueQualifier = TryResolveValueQualifier(qualifier, context, out var type);
        // Value-rooted paths keep the type found while walking the path; all other qualifiers go
        // through general expression resolution.
        type = usesValueQualifier ? type : ResolveExpressionType(qualifier, context);

        // When nothing resolves, a keyword qualifier falls back to leading-dot completion, and a
        // path not rooted in a value is treated as a namespace prefix; an unresolved value path
        // yields nothing.
        if (type is null || type == TypeSymbol.Unknown)
        {
            if (IsLeadingDotKeyword(qualifier))
                return GetLeadingDotCompletions(context);
            if (!usesValueQualifier) return GetTypeNameSegmentCompletions(context, qualifier);
            return new() { Items = items, Trigger = CompletionTrigger.Dot };
        }

        // Access counts as static only when the qualifier names a type in the body scope and is
        // not rooted in a value.
        bool isStatic = !usesValueQualifier && IsTypeName(qualifier, GetBodyScope(context, context.CursorOffset));
        bool preferSharedPropertyWithInstanceShadow =
            isStatic && IsAppSingletonTypeAccess(qualifier, type);
        bool eventMembersOnly = IsEventReferenceCompletion(textBeforeCursor, lastDot);
        CollectMembersForType(type, isStatic, items, context.Prefix, preferSharedPropertyWithInstanceShadow,
            eventMembersOnly, context);

        // Static access also offers nested types and namespaces under the resolved full type name,
        // leaving out any label already present as a member.
        if (isStatic && !eventMembersOnly)
        {
            var memberLabels = new HashSet<string>(items.Select(item => item.Label), StringComparer.OrdinalIgnoreCase);
            foreach (var nested in GetTypeNameSegmentCompletions(context, type.Name).Items)
            {
                if (memberLabels.Add(nested.Label))
                    items.Add(nested);
            }
        }

        return new() { Items = items, Trigger = CompletionTrigger.Dot };
    }

    /// <summary>
    /// Tokenizes the text before the qualifier and starts at the second-to-last token, so the final
    /// token the lexer returns is not inspected. Var, Inherits, New, As, Implements and Extends
    /// directly before mean a type follows, while Of counts only right after an opening brace.
    /// </summary>
    private static bool IsQualifiedTypePosition(string beforeQualifier)
    {
        var tokens = new Lexer(beforeQualifier, "<source>", null).Tokenize();
        int index = tokens.Count - 2;
        if (index < 0) return false;

        if (tokens[index].Type is TokenType.Var or TokenType.Inherits or TokenType.New
            or TokenType.As or TokenType.Implements or TokenType.Extends)
            return true;
        if (tokens[index].Type == TokenType.Of)
            return index > 0 && tokens[index - 1].Type == TokenType.LeftBrace;

        if (tokens[index].Type != TokenType.Dot) return false;

        // Walks back over an earlier qualified or generic type: brace pairs are skipped by depth,
        // an unmatched opening brace counts only when Of follows it, reaching As means a type
        // position, and any token other than identifiers, dots, angle brackets, commas, colons or
        // stars ends the search with false.
        int genericDepth = 0;
        for (index--; index >= 0; index--)
        {
            var token = tokens[index];
            if (token.Type == TokenType.RightBrace)
            {
                genericDepth++;
                continue;
            }
            if (token.Type == TokenType.LeftBrace)
            {
                if (genericDepth == 0)
                    return index + 1 < tokens.Count && tokens[index + 1].Type == TokenType.Of;
                genericDepth--;
                continue;
            }
            if (genericDepth > 0) continue;
            if (token.Type == TokenType.As)
                return true;
            if (token.Type == TokenType.Of) return index > 0 && tokens[index - 1].Type == TokenType.LeftBrace;
            if (token.Type is not (TokenType.Identifier or TokenType.Dot or TokenType.Less or TokenType.Greater
                                    or TokenType.Comma or TokenType.Colon
                                    or TokenType.Star))
                return false;
        }

        return false;
    }

    /// <summary>
    /// Walks the dotted path one segment at a time. The root is a value when it is a known value
    /// identifier or Me, Self or Super; otherwise prefixes resolve as type names until a segment is
    /// a shared property. In "Config.Current.Name", with Config a type and Current shared,
    /// "Current" resolves as a shared member and "Name" as an instance member. Returns true only
    /// for value-rooted paths, and the type may still be Unknown.
    /// </summary>
    private bool TryResolveValueQualifier(string qualifier, CompletionContext context,
        out TypeSymbol? valueType)
    {
        valueType = null;
        if (!IsIdentifierPath(qualifier)) return false;
        var parts = qualifier.Split('.');
        string current = parts[0];
        bool hasValueRoot = IsValueIdentifier(current, context)
                            || current.Equals("Me", StringComparison.OrdinalIgnoreCase)
                            || current.Equals("Self", StringComparison.OrdinalIgnoreCase)
                            || current.Equals("Super", StringComparison.OrdinalIgnoreCase);
        var type = ResolveExpressionType(current, context);
        var scope = GetBodyScope(context, context.CursorOffset);
        for (int i = 1; i < parts.Length; i++)
        {
            current += "." + parts[i];
            // Captured before the shared-property check can flip hasValueRoot, so the first value
            // segment is resolved with shared members preferred.
            bool typeIsStatic = !hasValueRoot;
            if (!hasValueRoot && type is not null && type != TypeSymbol.Unknown)
                hasValueRoot = HasSharedProperty(type, parts[i]);
            type = hasValueRoot
                ? (type is null || type == TypeSymbol.Unknown
                    ? TypeSymbol.Unknown
                    : ResolveMemberType(type, parts[i], preferShared: typeIsStatic))
                : ResolveTypeName(current, context.ContainingTypeName, scope);
        }

        valueType = type;
        return hasValueRoot;
    }

    /// <summary>
    /// Walks the type and its parents; a property counts as shared when it is declared shared, its
    /// owner is a module type or a user enum, or the catalog lists a shared property overload by
    /// that name.
    /// </summary>
    private bool HasSharedProperty(TypeSymbol type, string name)
    {
        for (var current = type; current is not null && current != TypeSymbol.Unknown; current = current.Parent)
        {
            var property = GetPropertyDescriptor(current.Name, name);
            if (property is not null && (property.IsShared
                || IsModuleType(current)
                || _typeCheckResult?.EnumNames.Contains(current.Name) == true))
                return true;
            if (_builtInApiCatalog.GetMemberOverloads(current.Name, name)
                .Any(member => member.Kind == MemberDescriptorKind.Property && member.IsShared))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Lists the next name segment of every known type that starts with the typed qualifier or with
    /// its resolved full name. For "UI" with "UI.Button" and "UI.Layout.Grid", "Button" becomes a
    /// type and "Layout" a namespace.
    /// </summary>
    private CompletionResult GetTypeNameSegmentCompletions(CompletionContext context, string qualifier)
    {
        var items = new List<CompletionItem>();
        if (!IsIdentifierPath(qualifier))
            return new() { Items = items, Trigger = CompletionTrigger.Dot };
        string segmentPrefix = qualifier + ".";
        var resolvedQualifier = ResolveTypeName(
            qualifier,
            context.ContainingTypeName,
            GetBodyScope(context, context.CursorOffset));
        string displayPrefix = resolvedQualifier is null || resolvedQualifier == TypeSymbol.Unknown
            ? segmentPrefix
            : resolvedQualifier.Name + ".";
        var segments = new Dictionary<string, (bool IsType, DeprecationInfo? Deprecation)>(StringComparer.OrdinalIgnoreCase);

        IEnumerable<string> registeredNames = _builtInApiCatalog.GetRegisteredTypeNames();
        IEnumerable<string> names = _typeCheckResult is null
            ? registeredNames
            : registeredNames.Concat(_typeCheckResult.ClassRegistry.Keys
                .Where(IsUserTypeNameAvailableInTypePositions));

        foreach (var name in names)
        {
            if (HiddenBuiltInTypes.Contains(name)) continue;
            var remainder = TypeNameContinuation(name, segmentPrefix)
                            ?? TypeNameContinuation(name, displayPrefix);
            if (remainder is null) continue;

            int separator = remainder.IndexOf('.');
            string segment = separator < 0 ? remainder : remainder[..separator];
            // An empty segment, as from a name with doubled dots, is skipped.
            if (segment.Length == 0) continue;

            var existing = segments.TryGetValue(segment, out var metadata)
                ? metadata
                : (IsType: false, Deprecation: null);
            // A segment that ends some full type name is shown as a type even when it also
            // prefixes longer names, keeping the first deprecation found.
            if (separator < 0)
                existing = (IsType: true, Deprecation: existing.Deprecation ?? GetTypeDeprecation(name));
            segments[segment] = existing;
        }

        foreach (var (label, metadata) in segments)
        {
            if (!MatchesPrefix(label, context.Prefix)) continue;
            items.Add(new CompletionItem
            {
                Label = label,
                InsertText = label,
                Kind = metadata.IsType ? CompletionItemKind.Type : CompletionItemKind.Namespace,
                Detail = metadata.IsType ? null : "Namespace",
                Deprecation = metadata.Deprecation,
            });
        }

        return new() { Items = items, Trigger = CompletionTrigger.Dot };
    }

    /// <summary>
    /// Needs every dot-separated part to be non-empty, made of letters, digits or underscores, and
    /// not to begin with a digit; "a..b", "1x" and "a-b" are all rejected.
    /// </summary>
    private static bool IsIdentifierPath(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        foreach (var part in text.Split('.'))
        {
            if (part.Length == 0 || char.IsDigit(part[0])) return false;
            foreach (var ch in part)
                if (!char.IsLetterOrDigit(ch) && ch != '_') return false;
        }

        return true;
    }

    private static string? TypeNameContinuation(string typeName, string prefix)
    {
        // The prefix match ignores case; a null return means the name is not under that prefix.
        return typeName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? typeName[prefix.Length..]
            : null;
    }
}
