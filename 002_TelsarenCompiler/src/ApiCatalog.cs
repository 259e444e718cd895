/*
 * Defines a lookup contract over built-in types, their members and global functions, plus a frozen
 * snapshot that implements it. The BuiltInApiCatalog constructor reads another catalog once and
 * copies every member descriptor through CloneMember. It groups each type's members by name into
 * overload lists and records interfaces, base names, deprecations and construct/inherit
 * restrictions. After that, queries read only those case-insensitive frozen tables. Hierarchy
 * queries (events and all members) climb from a type through recorded base names, or the symbol's
 * own Parent, and stop on a repeated name. Default interface members stay permissive for
 * implementations that don't override them.
 */
using System.Collections.Frozen;
namespace Telsaren.Compiler;

/// <summary>Abstraction over the catalog of built-in Telsaren types and functions.</summary>
public interface IBuiltInApiCatalog {
    /// <summary>
    /// Global functions are keyed by name; a name may carry several overloads, and
    /// GetGlobalFunction is expected to pick one of them.
    /// </summary>
    bool ContainsGlobalFunction(string functionName);
    IReadOnlyList<MemberDescriptor> GetGlobalFunctionOverloads(string functionName);
    MemberDescriptor? GetGlobalFunction(string functionName);
    IEnumerable<string> GetRegisteredGlobalFunctionNames();

    /// <summary>
    /// GetEvents and GetAllMembers take a TypeSymbol so they can walk ancestors, while the
    /// string-keyed queries look at one type only.
    /// </summary>
    IReadOnlyList<MemberDescriptor> GetEvents(TypeSymbol type);
    IReadOnlyList<MemberDescriptor> GetMembers(string typeName);
    /// <summary>
    /// preferShared asks for a shared overload when the member name has both shared and instance
    /// forms.
    /// </summary>
    MemberDescriptor? GetMember(string typeName, string memberName, bool preferShared = false);
    IReadOnlyList<MemberDescriptor> GetMemberOverloads(string typeName, string memberName);
    IReadOnlyList<MemberDescriptor> GetAllMembers(TypeSymbol type);
    bool ContainsType(string typeName);
    bool HasType(string typeName);
    string? GetTypeBaseName(string typeName);
    DeprecationInfo? GetTypeDeprecation(string typeName);
    IEnumerable<string> GetRegisteredTypeNames();
    IReadOnlySet<string> GetInterfaces(string typeName);

    /// <summary>Returns a built-in catalog scoped to a single declaring type and member.</summary>
    IBuiltInApiCatalog ForMember(string declaringType, string memberName) => this;

    /// <summary>
    /// Whether <paramref name="typeName"/> is a catalog type instances of which may be
    /// declared — built-ins such as <c>Exception</c> are constructible; platform types
    /// such as <c>Enum</c> or <c>Attribute</c> are not.
    /// </summary>
    bool CanConstructType(string typeName) => true;

    /// <summary>Whether <paramref name="typeName"/> can be used as a declaration base type.</summary>
    bool CanInheritType(string typeName) => true;

    /// <summary>The plugin surface, or <c>null</c> when no plugin surface is configured.</summary>
    PluginCatalogSurface? PluginSurface => null;
}

/// <summary>Immutable catalog of built-in types, methods, and their descriptors.</summary>
public sealed class BuiltInApiCatalog : IBuiltInApiCatalog {
    /// <summary>
    /// Type name to member name to overload list; both levels ignore case, so "ToString" and
    /// "tostring" reach the same list.
    /// </summary>
    private readonly FrozenDictionary<string, FrozenDictionary<string, IReadOnlyList<MemberDescriptor>>> _members;
    private readonly FrozenDictionary<string, IReadOnlyList<MemberDescriptor>> _globalFunctions;
    /// <summary>
    /// Only types with at least one interface get an entry; GetInterfaces answers an empty set for
    /// the rest.
    /// </summary>
    private readonly FrozenDictionary<string, FrozenSet<string>> _builtInInterfaces;
    /// <summary>
    /// Holds only non-blank base names, so every stored value is a usable type name.
    /// </summary>
    private readonly FrozenDictionary<string, string> _typeBaseNames;
    private readonly FrozenDictionary<string, DeprecationInfo> _typeDeprecations;
    /// <summary>
    /// Names listed here are refused; any name not listed, including an unknown type, counts as
    /// constructible.
    /// </summary>
    private readonly FrozenSet<string> _nonConstructibleTypes;
    private readonly FrozenSet<string> _nonInheritableTypes;
    /// <summary>
    /// Kept as the same reference the source exposed; it is not copied like the descriptors.
    /// </summary>
    private readonly PluginCatalogSurface? _pluginSurface;

    /// <summary>
    /// The source is consulted only here. Every later query answers from the frozen tables built
    /// below, apart from the plugin surface reference.
    /// </summary>
    internal BuiltInApiCatalog(IBuiltInApiCatalog source) {
        _pluginSurface = source.PluginSurface;
        var members = new Dictionary<string, FrozenDictionary<string, IReadOnlyList<MemberDescriptor>>>(StringComparer.OrdinalIgnoreCase);
        var builtInInterfaces = new Dictionary<string, FrozenSet<string>>(StringComparer.OrdinalIgnoreCase);
        var typeBaseNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var typeDeprecations = new Dictionary<string, DeprecationInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (string typeName in source.GetRegisteredTypeNames()) {
            // Overloads whose names differ only in case fall into one group, in source order. For
            // example, two "Add" overloads become one entry with Count 2.
            var memberGroups = source.GetMembers(typeName)
                .GroupBy(member => member.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => (IReadOnlyList<MemberDescriptor>)Array.AsReadOnly(group.Select(CloneMember).ToArray()),
                    StringComparer.OrdinalIgnoreCase);
            // Every registered type gets an entry even with no members, so ContainsType and
            // HasType report it. If two registered names differ only in case, the later one
            // overwrites the earlier.
            members[typeName] = memberGroups.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
            var interfaces = source.GetInterfaces(typeName);
            if (interfaces.Count > 0) {
                builtInInterfaces[typeName] = interfaces.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
            }
            var baseName = source.GetTypeBaseName(typeName);
            // Whitespace-only or empty base names count as no base at all.
            if (!string.IsNullOrWhiteSpace(baseName))
                typeBaseNames[typeName] = baseName;
            var typeDeprecation = source.GetTypeDeprecation(typeName);
            if (typeDeprecation is not null)
                typeDeprecations[typeName] = typeDeprecation;
        }

        // Built after the loop so it covers exactly the registered types; the source is asked once
        // per type and the answer is fixed from then on.
        _nonConstructibleTypes = members.Keys
            .Where(name => !source.CanConstructType(name))
            .ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        _nonInheritableTypes = members.Keys
            .Where(name => !source.CanInheritType(name))
            .ToFrozenSet(StringComparer.OrdinalIgnoreCase);

        _members = members.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        _builtInInterfaces = builtInInterfaces.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        _typeBaseNames = typeBaseNames.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        _typeDeprecations = typeDeprecations.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        // Indexer assignment means a later function name equal ignoring case replaces the earlier
        // one's overloads.
        var globalFunctions = new Dictionary<string, IReadOnlyList<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
        foreach (string functionName in source.GetRegisteredGlobalFunctionNames()) {
            var overloads = source.GetGlobalFunctionOverloads(functionName)
                .Select(CloneMember)
                .ToArray();
            globalFunctions[functionName] = Array.AsReadOnly(overloads);
        }
        _globalFunctions = globalFunctions.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public bool CanConstructType(string typeName) => !_nonConstructibleTypes.Contains(typeName);

    /// <inheritdoc />
    public bool CanInheritType(string typeName) => !_nonInheritableTypes.Contains(typeName);

    public PluginCatalogSurface? PluginSurface => _pluginSurface;

    public bool ContainsGlobalFunction(string functionName) => _globalFunctions.ContainsKey(functionName);
    /// <summary>
    /// An unknown name yields an empty list rather than null, so callers can iterate without
    /// checking.
    /// </summary>
    public IReadOnlyList<MemberDescriptor> GetGlobalFunctionOverloads(string functionName) {
        if (!_globalFunctions.TryGetValue(functionName, out var overloads))
            return Array.Empty<MemberDescriptor>();
        return overloads;
    }
    /// <summary>
    /// Returns the first stored overload; null for an unknown name or one registered with no
    /// overloads.
    /// </summary>
    public MemberDescriptor? GetGlobalFunction(string functionName) {
        return _globalFunctions.TryGetValue(functionName, out var overloads) && overloads.Count > 0
            ? overloads[0]
            : null;
    }
    public IEnumerable<string> GetRegisteredGlobalFunctionNames() => _globalFunctions.Keys;
    /// <summary>
    /// Yields the type itself, then its ancestors nearest first. A base name recorded in the
    /// catalog wins over the symbol's Parent. It resolves through FromBuiltInName, or else becomes
    /// a new symbol built with TypeSymbol.Object. The seen set stops the walk at the first repeated
    /// name, so a cycle A→B→A yields A and B and ends.
    /// </summary>
    private IEnumerable<TypeSymbol> ProfileHierarchy(TypeSymbol type) {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = type;
        while (current is not null && seen.Add(current.Name)) {
            yield return current;
            string? baseName;
            current = _typeBaseNames.TryGetValue(current.Name, out baseName)
                ? baseName is null
                    ? null
                    : TypeSymbol.FromBuiltInName(baseName) ?? new TypeSymbol(baseName, TypeSymbol.Object, false)
                : current.Parent;
        }
    }
    /// <summary>
    /// Collects events from every level of the hierarchy, nearest type first; unlike GetAllMembers
    /// it does not drop same-named events from ancestors.
    /// </summary>
    public IReadOnlyList<MemberDescriptor> GetEvents(TypeSymbol type) {
        var results = new List<MemberDescriptor>();
        foreach (var profileType in ProfileHierarchy(type)) {
            results.AddRange(GetMembers(profileType.Name)
                .Where(member => member.Kind == MemberDescriptorKind.Event));
        }
        return results;
    }
    public IReadOnlyList<MemberDescriptor> GetMembers(string typeName) {
        if (!_members.TryGetValue(typeName, out var dict))
            return Array.Empty<MemberDescriptor>();
        // Flattens all overload lists into a new array on each call.
        return dict.Values.SelectMany(overloads => overloads).ToArray();
    }
    /// <summary>
    /// Unknown type, unknown member or an empty overload list all give null.
    /// </summary>
    public MemberDescriptor? GetMember(string typeName, string memberName, bool preferShared = false) {
        if (!_members.TryGetValue(typeName, out var memberDict) || !memberDict.TryGetValue(memberName, out var overloads) || overloads.Count == 0) {
            return null;
        }

        // With preferShared, the first shared overload wins; if none is shared, the first overload
        // is returned anyway.
        if (preferShared) {
            foreach (var overload in overloads) {
                if (overload.IsShared) return overload;
            }
        }

        return overloads[0];
    }
    /// <summary>
    /// Returns the stored read-only list itself; unknown names give an empty array.
    /// </summary>
    public IReadOnlyList<MemberDescriptor> GetMemberOverloads(string typeName, string memberName) {
        if (!_members.TryGetValue(typeName, out var memberDict) || !memberDict.TryGetValue(memberName, out var overloads)) {
            return Array.Empty<MemberDescriptor>();
        }

        return overloads;
    }
    /// <summary>
    /// Merges members across the hierarchy so that a name found on a nearer type hides the whole
    /// overload list of that name on every ancestor.
    /// </summary>
    public IReadOnlyList<MemberDescriptor> GetAllMembers(TypeSymbol type) {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var results = new List<MemberDescriptor>();
        foreach (var profileType in ProfileHierarchy(type)) {
            if (!_members.TryGetValue(profileType.Name, out var dict))
                continue;
            foreach (var (memberName, overloads) in dict) {
                // Plugin constants are valid solely on the configured plugin receiver.
                if (profileType.Name != type.Name && (_pluginSurface?.IsPluginType(profileType.Name) ?? false) &&
                    overloads.Any(member => member.ConstantValue is not null)) {
                    // A skipped group is not added to seen, so a same-named member further up can
                    // still appear.
                    continue;
                }

                // Only the nearest declaration of each member name is kept.
                if (!seen.Add(memberName)) continue;
                // All overloads of the name are added together, keeping their stored order.
                results.AddRange(overloads);
            }
        }
        return results;
    }

    /// <summary>
    /// Both checks answer true for any registered type, including one with no members.
    /// </summary>
    public bool ContainsType(string typeName) => _members.ContainsKey(typeName);

    public bool HasType(string typeName) => _members.ContainsKey(typeName);

    /// <summary>Returns the parent class name for a type, or null if the type has none.</summary>
    public string? GetTypeBaseName(string typeName) => _typeBaseNames.GetValueOrDefault(typeName);

    /// <summary>Returns deprecation metadata for a built-in type, or <c>null</c> when it is not deprecated.</summary>
    public DeprecationInfo? GetTypeDeprecation(string typeName) => _typeDeprecations.GetValueOrDefault(typeName);

    /// <summary>
    /// Lists every registered type, whether or not it has members.
    /// </summary>
    public IEnumerable<string> GetRegisteredTypeNames() => _members.Keys;

    /// <summary>
    /// Unknown types or types without interfaces get the shared empty frozen set.
    /// </summary>
    public IReadOnlySet<string> GetInterfaces(string typeName) {
        return _builtInInterfaces.TryGetValue(typeName, out var interfaces) ? interfaces : FrozenSet<string>.Empty;
    }

    /// <summary>
    /// Types go through AnalysisSnapshotCopier.CopyType and parameter lists are rebuilt as new
    /// read-only arrays. Plain values such as Description, Deprecation and ConstantValue are
    /// assigned as they stand.
    /// </summary>
    private static MemberDescriptor CloneMember(MemberDescriptor descriptor) => new() {
        Name = descriptor.Name,
        Kind = descriptor.Kind,
        Type = AnalysisSnapshotCopier.CopyType(descriptor.Type),
        DeclaredReturnTypeName = descriptor.DeclaredReturnTypeName,
        Parameters = Array.AsReadOnly(descriptor.Parameters.Select(CloneParameter).ToArray()),
        TypeParameters = Array.AsReadOnly(descriptor.TypeParameters.Select(CloneTypeParameter).ToArray()),
        Access = descriptor.Access,
        IsShared = descriptor.IsShared,
        IsAbstract = descriptor.IsAbstract,
        IsComputed = descriptor.IsComputed,
        IsGetterEmpty = descriptor.IsGetterEmpty,
        IsSetterEmpty = descriptor.IsSetterEmpty,
        IsReadonly = descriptor.IsReadonly,
        ConstantValue = descriptor.ConstantValue,
        AdditionalSetterInputType = descriptor.AdditionalSetterInputType is null
            ? null
            : AnalysisSnapshotCopier.CopyType(descriptor.AdditionalSetterInputType),
        IsArrayReturn = descriptor.IsArrayReturn,
        IsAsync = descriptor.IsAsync,
        AllowsAsyncOverride = descriptor.AllowsAsyncOverride,
        Description = descriptor.Description,
        Deprecation = descriptor.Deprecation,
    };

    /// <summary>
    /// Only the parameter's type is copied through the copier; the default value is assigned as is.
    /// </summary>
    private static ParameterDescriptor CloneParameter(ParameterDescriptor parameter) => new() {
        Name = parameter.Name,
        Type = AnalysisSnapshotCopier.CopyType(parameter.Type),
        DeclaredTypeName = parameter.DeclaredTypeName,
        IsOptional = parameter.IsOptional,
        DefaultValue = parameter.DefaultValue,
        IsByRef = parameter.IsByRef,
        IsParamArray = parameter.IsParamArray,
        IsArray = parameter.IsArray,
        IsAssigns = parameter.IsAssigns,
        IsExtends = parameter.IsExtends,
    };

    /// <summary>
    /// A null constraint list stays null; otherwise its entries are copied into a new read-only
    /// array.
    /// </summary>
    private static GenericTypeParameter CloneTypeParameter(GenericTypeParameter parameter) => new(
        parameter.Name,
        parameter.Constraints is null ? null : Array.AsReadOnly(parameter.Constraints.ToArray()));
}
