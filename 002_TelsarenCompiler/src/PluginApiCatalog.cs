/*
 * Builds the compiler's API catalogue for one compilation by merging a host catalogue with
 * metadata exported by plugin packages for a single target host profile. Compose first claims
 * every exported type and enum name across all packages. It then binds members against that full
 * set of claimed names, so a member may reference a type exported by any package, and afterwards
 * checks the declared base-type graph. Bound members, deprecations and base names feed a private
 * UnionCatalog that answers plugin lookups first and forwards all other names to the host. A
 * PluginCatalogSurface carries the type names, namespaces, enum values and host-unavailability
 * messages. Validation problems become diagnostics, and a catalogue snapshot is returned even when
 * errors were reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Compiler;

/// <summary>
/// Composes a host-provided built-in API catalogue with plugin API metadata. The
/// plugin members are bound into the same descriptor model used by hosted APIs,
/// so every consumer observes them through the one catalogue access point rather
/// than through a second table, while the host's own types and members remain
/// authoritative.
///
/// Invariants:
/// <list type="bullet">
///   <item>Plugin names are case-insensitive and each exported type may be
///   bound at most once across all composed packages.</item>
///   <item>Plugin type names must not collide case-insensitively with built-in
///   or host-provided type names, and plugin types must be declared under
///   their package namespace.</item>
///   <item>Members are admitted only when their target host profiles include
///   the compilation's host profile.</item>
/// </list>
/// </summary>
public static class PluginApiCatalog
{
    /// <summary>
    /// Composes <paramref name="host"/> with the exported member metadata of
    /// <paramref name="packages"/>. Plugin type names that collide with host or
    /// built-in names are rejected; diagnostics are collected across all
    /// packages rather than stopping at the first failure.
    /// </summary>
    public static PluginCatalogBinding Compose(
        IBuiltInApiCatalog host, string targetHost, IReadOnlyList<ApiMetadata> packages)
    {
        // Only host and packages are null-checked here; targetHost is tested by
        // PluginHosts.IsKnown just below.
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(packages);

        var diagnostics = new List<PluginDiagnostic>();
        if (!PluginHosts.IsKnown(targetHost))
        {
            diagnostics.Add(new PluginDiagnostic(
                "OBP8003",
                PluginDiagnosticSeverity.Error,
                $"Target host profile '{targetHost}' is not a known plugin host; expected one of {string.Join(", ", PluginHosts.All)}."));
            // With an unknown host profile no package is bound: the union gets empty plugin tables
            // and the empty surface, so the snapshot answers every lookup from the host and the
            // OBP8003 error is the only diagnostic returned.
            var unknown = new UnionCatalog(
                host,
                new Dictionary<string, IReadOnlyList<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, DeprecationInfo>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                PluginCatalogSurface.Empty);
            return new PluginCatalogBinding
            {
                Catalog = unknown.ToSnapshot(),
                Diagnostics = diagnostics
            };
        }

        // Maps each claimed type or enum name to its owner text ("package " plus the id). It is
        // filled before any member is bound because member type references and exported bases are
        // resolved against its keys, which lets a member refer to a type exported by a later
        // package.
        var graphTypeNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var claimedTypes = new List<(ApiMetadata Package, ApiType Type)>();
        var claimedEnums = new List<(ApiMetadata Package, ApiEnum Enum)>();
        // Packages are scanned in list order, with types before enums within each package. When
        // two exports share a name case-insensitively, the first one seen keeps it and the later
        // one is dropped with a diagnostic. Example: Acme.Widget in the first package and
        // acme.widget in the second leaves only the first package's type.
        foreach (var package in packages)
        {
            foreach (var type in package.Types)
            {
                if (!TryClaimName(graphTypeNames, type.Name, "package " + package.PackageId.Value, host, diagnostics))
                {
                    continue;
                }

                claimedTypes.Add((package, type));
            }

            foreach (var enumeration in package.Enums)
            {
                if (!TryClaimName(graphTypeNames, enumeration.Name, "package " + package.PackageId.Value, host, diagnostics))
                {
                    continue;
                }

                claimedEnums.Add((package, enumeration));
            }
        }

        // Tables filled during binding; all use case-insensitive keys so they agree with the
        // claimed names in graphTypeNames.
        var pluginMembers = new Dictionary<string, IReadOnlyList<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
        var pluginDeprecations = new Dictionary<string, DeprecationInfo>(StringComparer.OrdinalIgnoreCase);
        var pluginEnumValues = new Dictionary<string, IReadOnlyDictionary<string, long>>(StringComparer.OrdinalIgnoreCase);
        var pluginNamespaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var memberUnavailability = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var typeBaseNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only claimed types reach binding, so a type that lost a name clash contributes no
        // members, deprecation or base name.
        foreach (var (package, apiType) in claimedTypes)
        {
            // Namespace problems are reported but do not stop the type from being bound.
            ValidateNamespace(package, apiType.Name, pluginNamespaces, diagnostics);
            var exportedBase = apiType.BaseTypeName;
            if (exportedBase is not null)
            {
                // Base names are recorded unchecked here. ValidateBaseTypeGraph inspects them
                // later, and they are handed to the union even when that check reports errors.
                typeBaseNames[apiType.Name] = exportedBase;
            }

            var typeDeprecation = apiType.Deprecation;
            if (typeDeprecation is not null)
            {
                pluginDeprecations[apiType.Name] = new DeprecationInfo(typeDeprecation);
            }

            var members = new List<MemberDescriptor>();
            foreach (var member in apiType.Members)
            {
                // A member is added only when BindMember succeeds. A member excluded by host
                // profile fails without a diagnostic but yields an unavailability message. A
                // member whose types do not resolve fails with a diagnostic and no message.
                if (BindMember(package, apiType.Name, member, targetHost, graphTypeNames, host, diagnostics, out var descriptor, out var unavailability))
                {
                    members.Add(descriptor!);
                }

                if (unavailability is not null)
                {
                    // The key is Type.Member without parameters, so overloads share it and the
                    // message kept is the one from the last excluded overload of that name.
                    memberUnavailability[apiType.Name + "." + member.Name] = unavailability;
                }
            }

            // Every claimed type gets an entry, even with no admitted members, so the union still
            // reports it as a type.
            pluginMembers[apiType.Name] = members.AsReadOnly();
        }

        foreach (var (package, apiEnum) in claimedEnums)
        {
            ValidateNamespace(package, apiEnum.Name, pluginNamespaces, diagnostics);
            var values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var members = new List<MemberDescriptor>();
            // Enum values are typed as the enum itself, modeled as a reference type deriving from
            // Object. They are exposed as shared read-only properties, which lets Type.Value
            // access resolve through the same descriptor lookups as class members.
            var enumType = new TypeSymbol(apiEnum.Name, TypeSymbol.Object);
            foreach (var value in apiEnum.Values)
            {
                // Because this is an indexer assignment, a value name repeated case-insensitively
                // keeps the later number in the value table, while the member list keeps one
                // descriptor per entry.
                values[value.Name] = value.Value;
                members.Add(new MemberDescriptor
                {
                    Name = value.Name,
                    Kind = MemberDescriptorKind.Property,
                    Type = enumType,
                    IsShared = true,
                    IsReadonly = true,
                    Description = value.Description
                });
            }

            pluginEnumValues[apiEnum.Name] = values.AsReadOnly();
            pluginMembers[apiEnum.Name] = members.AsReadOnly();
        }

        // The surface takes every claimed name, enums included, plus the namespaces gathered by
        // ValidateNamespace. It is built before the base-type check, which only adds diagnostics.
        var surface = new PluginCatalogSurface(
            graphTypeNames.Keys, pluginNamespaces, pluginEnumValues, memberUnavailability);

        // Needs the complete typeBaseNames map, since a base chain or cycle can span types from
        // different packages.
        ValidateBaseTypeGraph(typeBaseNames, graphTypeNames, diagnostics);

        var union = new UnionCatalog(host, pluginMembers, pluginDeprecations, typeBaseNames, surface);
        return new PluginCatalogBinding
        {
            Catalog = union.ToSnapshot(),
            Diagnostics = diagnostics
        };
    }

    /// <summary>
    /// Reports errors in declared base names without changing them. One kind is a base that is not
    /// a name claimed in this plugin graph, so host and built-in bases are not accepted here. The
    /// other is a cycle along the base chain.
    /// </summary>
    private static void ValidateBaseTypeGraph(
        Dictionary<string, string> typeBaseNames,
        Dictionary<string, string> graphTypeNames,
        List<PluginDiagnostic> diagnostics)
    {
        foreach (var (typeName, baseName) in typeBaseNames)
        {
            if (!graphTypeNames.ContainsKey(baseName))
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP8004",
                    PluginDiagnosticSeverity.Error,
                    $"Plugin type '{typeName}' declares exported base '{baseName}', which is not " +
                    $"exported by any package in this plugin graph."));
            }
        }

        // From each type, follows base names until a name has no recorded base. The loop ends
        // because every step either adds a new name to seen or breaks. Example: A has base B and B
        // has base A; from A, seen becomes {A, B}, then A repeats and A is reported. Starting from
        // B reports B, so one cycle yields a diagnostic per starting type that reaches it.
        foreach (var start in typeBaseNames.Keys)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { start };
            var current = start;
            while (typeBaseNames.TryGetValue(current, out var baseName))
            {
                if (!seen.Add(baseName))
                {
                    diagnostics.Add(new PluginDiagnostic(
                        "OBP8001",
                        PluginDiagnosticSeverity.Error,
                        $"Plugin type '{baseName}' participates in an exported base-type cycle; class hierarchies must be acyclic."));
                    break;
                }

                current = baseName;
            }
        }
    }

    /// <summary>
    /// Claims name for owner in the shared map and returns true. It returns false with OBP8001 when
    /// an earlier export already holds the name, and that message names both owners. It also
    /// returns false when the host catalogue or the built-in name table knows the name. Lookups use
    /// the host catalogue, never the union being built.
    /// </summary>
    private static bool TryClaimName(
        Dictionary<string, string> claimed,
        string name,
        string owner,
        IBuiltInApiCatalog host,
        List<PluginDiagnostic> diagnostics)
    {
        if (claimed.TryGetValue(name, out var previous))
        {
            diagnostics.Add(new PluginDiagnostic(
                "OBP8001",
                PluginDiagnosticSeverity.Error,
                $"Plugin type '{name}' is exported by both {previous} and {owner}; " +
                $"names are case-insensitive and each type may be bound only once."));
            return false;
        }

        // The built-in check does not depend on the host, so a language type name is refused even
        // when this host does not register it.
        if (host.ContainsType(name) || host.HasType(name) ||
            TypeSymbol.FromBuiltInName(name) is not null)
        {
            diagnostics.Add(new PluginDiagnostic(
                "OBP8001",
                PluginDiagnosticSeverity.Error,
                $"Plugin type '{name}' of {owner} collides case-insensitively with a built-in " +
                $"or host-provided type of the same name; plugin types must use their package namespace."));
            return false;
        }

        claimed[name] = owner;
        return true;
    }

    /// <summary>
    /// Checks the package namespace for reservation and shape, and records namespace names for the
    /// surface. It runs once per exported type or enum, so a package with a reserved namespace
    /// reports OBP0004 once for each of them.
    /// </summary>
    private static void ValidateNamespace(
        ApiMetadata package,
        string typeName,
        HashSet<string> namespaces,
        List<PluginDiagnostic> diagnostics)
    {
        if (!PluginNamespaces.IsClaimableBy(package.Namespace, package.PackageId.Value))
        {
            diagnostics.Add(new PluginDiagnostic(
                "OBP0004",
                PluginDiagnosticSeverity.Error,
                PluginNamespaces.DescribeReservation(package.Namespace)));
        }

        var ns = package.Namespace;
        if (!ApiMetadata.IsValidQualifiedName(ns) || !IsUnderNamespace(typeName, ns))
        {
            diagnostics.Add(new PluginDiagnostic(
                "OBP8002",
                PluginDiagnosticSeverity.Error,
                $"Plugin type '{typeName}' of package {package.PackageId.Value} is not declared " +
                $"under the package namespace '{ns}'."));
        }

        // Every proper prefix of the dotted type name is recorded, whether or not the type sits
        // under its package namespace. Example: Acme.Tools.Widget adds Acme and Acme.Tools.
        var typeSegments = typeName.Split('.');
        var namespacePrefix = "";
        for (var i = 0; i < typeSegments.Length - 1; i++)
        {
            namespacePrefix = namespacePrefix.Length == 0 ? typeSegments[i] : namespacePrefix + "." + typeSegments[i];
            namespaces.Add(namespacePrefix);
        }

        // When the type is under the namespace, the namespace and each of its prefixes are
        // recorded too. This matters when the type name equals the namespace, since that name is
        // not among the type's own proper prefixes.
        if (IsUnderNamespace(typeName, ns))
        {
            foreach (var segment in NamespaceSegments(ns))
            {
                namespaces.Add(segment);
            }
        }
    }

    /// <summary>
    /// True when typeName equals the namespace or continues it after a dot, compared
    /// case-insensitively. Example with Acme.Tools: Acme.Tools.Widget is true, and Acme.ToolsKit is
    /// false because the character after the prefix is not a dot. Acme.Tools. is also false,
    /// because the length test needs at least one character after the dot; that test also keeps the
    /// indexer in range.
    /// </summary>
    private static bool IsUnderNamespace(string typeName, string namespaceName)
    {
        if (string.IsNullOrEmpty(namespaceName))
        {
            return false;
        }

        return typeName.Equals(namespaceName, StringComparison.OrdinalIgnoreCase) ||
               (typeName.Length > namespaceName.Length + 1 &&
                typeName[namespaceName.Length] == '.' &&
                typeName.StartsWith(namespaceName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Yields cumulative prefixes lazily and drops empty segments: A..B yields A, then A.B.
    /// </summary>
    private static IEnumerable<string> NamespaceSegments(string namespaceName)
    {
        var current = "";
        foreach (var segment in namespaceName.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            current = current.Length == 0 ? segment : current + "." + segment;
            yield return current;
        }
    }

    /// <summary>
    /// Turns one exported member into a descriptor. It returns false with only an unavailability
    /// message when the member's hosts exclude the target profile, and false with a diagnostic when
    /// a parameter or return type cannot be resolved. Parameters are resolved in order and the
    /// first failure stops binding, so later parameters and the return type are neither checked nor
    /// reported.
    /// </summary>
    private static bool BindMember(
        ApiMetadata package,
        string typeName,
        ApiMember member,
        string targetHost,
        Dictionary<string, string> graphTypeNames,
        IBuiltInApiCatalog host,
        List<PluginDiagnostic> diagnostics,
        out MemberDescriptor? descriptor,
        out string? unavailability)
    {
        descriptor = null;
        unavailability = null;

        // The host-profile test runs before any type resolution, so members declared for other
        // hosts never produce type diagnostics.
        if (!member.Hosts.Contains(targetHost))
        {
            unavailability =
                $"Member '{typeName}.{member.Name}' of plugin package " +
                $"'{package.PackageId.Value}' is declared for hosts {string.Join(", ", member.Hosts)} but this compilation targets " +
                $"'{targetHost}'.";
            return false;
        }

        var parameters = new List<ParameterDescriptor>();
        foreach (var apiParameter in member.Parameters)
        {
            if (!TryResolveTypeReference(package, typeName, member.Name, apiParameter.TypeName, "parameter '" + apiParameter.Name + "'", graphTypeNames, host, diagnostics, out var parameterType))
            {
                return false;
            }

            // DeclaredTypeName keeps the metadata spelling, such as Integer(), beside the resolved
            // symbol.
            parameters.Add(new ParameterDescriptor
            {
                Name = apiParameter.Name,
                Type = parameterType,
                DeclaredTypeName = apiParameter.TypeName,
                IsOptional = apiParameter.IsOptional,
                IsAssigns = apiParameter.IsAssigns,
                DefaultValue = apiParameter.DefaultValue
            });
        }

        // Kind strings are matched exactly. A constant maps to a property and gets its
        // ConstantValue in CreateDescriptor, and an unrecognized kind becomes a method.
        var kind = member.Kind switch
        {
            "method" => MemberDescriptorKind.Method,
            "property" => MemberDescriptorKind.Property,
            "constant" => MemberDescriptorKind.Property,
            "event" => MemberDescriptorKind.Event,
            _ => MemberDescriptorKind.Method
        };
        var returnTypeName = member.ReturnTypeName;
        // A missing return type binds as Void without resolution; the spelled name Nothing also
        // resolves to Void through TryResolveTypeReferenceCore.
        if (returnTypeName is null)
        {
            descriptor = CreateDescriptor(TypeSymbol.Void);
            return true;
        }

        if (!TryResolveTypeReference(package, typeName, member.Name, returnTypeName, "return type", graphTypeNames, host, diagnostics, out var returnType))
        {
            return false;
        }

        descriptor = CreateDescriptor(returnType);
        return true;

        // Local function that uses the enclosing method's kind, parameters and member. For async
        // members the descriptor type wraps the result: Void becomes Task, and any other type T
        // becomes TaskOf(T). DeclaredReturnTypeName keeps the exported text, which is null when
        // none was given.
        MemberDescriptor CreateDescriptor(TypeSymbol returnType)
        {
            var type = member.IsAsync
                ? (returnType == TypeSymbol.Void ? TypeSymbol.Task : TypeSymbol.TaskOf(returnType))
                : returnType;
            return new MemberDescriptor
            {
                Name = member.Name,
                Kind = kind,
                Type = type,
                DeclaredReturnTypeName = member.ReturnTypeName,
                Parameters = parameters.AsReadOnly(),
                IsShared = member.IsShared,
                IsReadonly = member.IsReadonly,
                ConstantValue = member.Kind == "constant" ? member.GetConstantValue() : null,
                IsAsync = member.IsAsync,
                Description = member.Description,
                Deprecation = member.Deprecation is { } deprecation ? new DeprecationInfo(deprecation) : null
            };
        }
    }

    /// <summary>
    /// Wraps the core resolution and adds an OBP8004 diagnostic naming the member, the package and
    /// which reference failed; type is left Unknown on failure.
    /// </summary>
    private static bool TryResolveTypeReference(
        ApiMetadata package,
        string typeName,
        string memberName,
        string typeReference,
        string referenceDescription,
        Dictionary<string, string> graphTypeNames,
        IBuiltInApiCatalog host,
        List<PluginDiagnostic> diagnostics,
        out TypeSymbol type)
    {
        if (TryResolveTypeReferenceCore(typeReference, graphTypeNames, host, out type))
        {
            return true;
        }

        diagnostics.Add(new PluginDiagnostic(
            "OBP8004",
            PluginDiagnosticSeverity.Error,
            $"Member '{typeName}.{memberName}' of package {package.PackageId.Value} declares {referenceDescription} '{typeReference}', which is not a language type, a host " +
            $"catalogue type or a type exported by any package in this plugin graph."));
        return false;
    }

    /// <summary>
    /// Accepts Nothing case-insensitively, or else an element name with an optional trailing ()
    /// array suffix. Example: Acme.Widget() strips to Acme.Widget and, if that name is claimed,
    /// yields ArrayOf that type. Only one suffix is stripped, so Integer()() passes Integer() on as
    /// the element name.
    /// </summary>
    private static bool TryResolveTypeReferenceCore(
        string typeReference,
        Dictionary<string, string> graphTypeNames,
        IBuiltInApiCatalog host,
        out TypeSymbol type)
    {
        type = TypeSymbol.Unknown;
        if (string.Equals(typeReference, "Nothing", StringComparison.OrdinalIgnoreCase))
        {
            type = TypeSymbol.Void;
            return true;
        }

        var isArray = typeReference.EndsWith("()", StringComparison.Ordinal);
        var elementTypeName = isArray ? typeReference[..^2] : typeReference;
        if (!TryResolveSingleTypeReference(elementTypeName, graphTypeNames, host, out var element))
        {
            return false;
        }

        type = isArray ? TypeSymbol.ArrayOf(element) : element;
        return true;
    }

    /// <summary>
    /// Tries names claimed in the plugin graph first, then built-in language types the host also
    /// registers, then any other type the host reports through HasType. A built-in name the host
    /// does not know fails, as does a name found in none of these.
    /// </summary>
    private static bool TryResolveSingleTypeReference(
        string typeName,
        Dictionary<string, string> graphTypeNames,
        IBuiltInApiCatalog host,
        out TypeSymbol type)
    {
        type = TypeSymbol.Unknown;

        // Plugin types are reference types within the plugin graph.
        if (graphTypeNames.ContainsKey(typeName))
        {
            // The symbol carries the spelling found in the reference, which may differ in case
            // from the claimed name.
            type = new TypeSymbol(typeName, TypeSymbol.Object);
            return true;
        }

        if (TypeSymbol.FromBuiltInName(typeName) is { } builtIn && (host.ContainsType(typeName) || host.HasType(typeName)))
        {
            type = builtIn;
            return true;
        }

        // Other host-provided types are referenced as reference types.
        if (host.HasType(typeName))
        {
            type = new TypeSymbol(typeName, TypeSymbol.Object);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Catalogue view resolving plugin types first and falling back to the host
    /// catalogue. Plugin type names never collide with host names, so host
    /// lookups are not shadowed.
    /// </summary>
    private sealed class UnionCatalog : IBuiltInApiCatalog
    {
        /// <summary>
        /// Host catalogue consulted for every name absent from the plugin tables, which Compose
        /// builds with case-insensitive keys.
        /// </summary>
        private readonly IBuiltInApiCatalog _host;
        private readonly IReadOnlyDictionary<string, IReadOnlyList<MemberDescriptor>> _pluginMembers;
        private readonly IReadOnlyDictionary<string, DeprecationInfo> _pluginTypeDeprecations;
        private readonly IReadOnlyDictionary<string, string> _pluginTypeBaseNames;
        private readonly PluginCatalogSurface _surface;

        public UnionCatalog(
            IBuiltInApiCatalog host,
            IReadOnlyDictionary<string, IReadOnlyList<MemberDescriptor>> pluginMembers,
            IReadOnlyDictionary<string, DeprecationInfo> pluginTypeDeprecations,
            IReadOnlyDictionary<string, string> pluginTypeBaseNames,
            PluginCatalogSurface surface)
        {
            _host = host;
            _pluginMembers = pluginMembers;
            _pluginTypeDeprecations = pluginTypeDeprecations;
            _pluginTypeBaseNames = pluginTypeBaseNames;
            _surface = surface;
        }

        public PluginCatalogSurface PluginSurface => _surface;

        /// <summary>
        /// The snapshot is constructed over this union, so it answers through the plugin-first
        /// rules below.
        /// </summary>
        public BuiltInApiCatalog ToSnapshot() => new(this);

        /// <summary>
        /// Global functions come from the host alone; nothing in the plugin tables adds to them.
        /// </summary>
        public bool ContainsGlobalFunction(string functionName) =>
            _host.ContainsGlobalFunction(functionName);

        public IReadOnlyList<MemberDescriptor> GetGlobalFunctionOverloads(string functionName) =>
            _host.GetGlobalFunctionOverloads(functionName);

        public MemberDescriptor? GetGlobalFunction(string functionName) =>
            _host.GetGlobalFunction(functionName);

        public IEnumerable<string> GetRegisteredGlobalFunctionNames() =>
            _host.GetRegisteredGlobalFunctionNames();

        /// <summary>
        /// Walks the TypeSymbol parent chain upward and gathers event members at each level.
        /// Same-named events are not removed, unlike in GetAllMembers.
        /// </summary>
        public IReadOnlyList<MemberDescriptor> GetEvents(TypeSymbol type)
        {
            var result = new List<MemberDescriptor>();
            for (var current = type; current is not null; current = current.Parent)
            {
                result.AddRange(GetMembers(current.Name).Where(member => member.Kind == MemberDescriptorKind.Event));
            }

            return result;
        }

        /// <summary>
        /// A plugin type answers from its own list even when that list is empty; the host is asked
        /// only for names plugins do not export.
        /// </summary>
        public IReadOnlyList<MemberDescriptor> GetMembers(string typeName) =>
            _pluginMembers.TryGetValue(typeName, out var members) ? members : _host.GetMembers(typeName);

        /// <summary>
        /// For a plugin type, returns the first member whose name matches case-insensitively, or
        /// with preferShared the first shared match, falling back to the first match. It never
        /// falls through to the host, so an unknown member yields null. Example: instance Add then
        /// shared Add returns the shared one only when preferShared is true.
        /// </summary>
        public MemberDescriptor? GetMember(string typeName, string memberName, bool preferShared = false)
        {
            if (_pluginMembers.TryGetValue(typeName, out var members))
            {
                MemberDescriptor? fallback = null;
                foreach (var member in members)
                {
                    if (!member.Name.Equals(memberName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    fallback ??= member;
                    if (preferShared && member.IsShared)
                    {
                        return member;
                    }
                }

                return fallback;
            }

            return _host.GetMember(typeName, memberName, preferShared);
        }

        public IReadOnlyList<MemberDescriptor> GetMemberOverloads(string typeName, string memberName) =>
            GetMembers(typeName).Where(member => member.Name.Equals(memberName, StringComparison.OrdinalIgnoreCase)).ToArray();

        /// <summary>
        /// Walks from the type to its parents and keeps the first member seen for each name,
        /// case-insensitively. A derived member therefore hides same-named base members, and only
        /// the first overload of each name is kept.
        /// </summary>
        public IReadOnlyList<MemberDescriptor> GetAllMembers(TypeSymbol type)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<MemberDescriptor>();
            for (var current = type; current is not null; current = current.Parent)
            {
                foreach (var member in GetMembers(current.Name))
                {
                    if (seen.Add(member.Name))
                    {
                        result.Add(member);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Enums count as types because Compose stores their value properties in the same member
        /// table.
        /// </summary>
        public bool ContainsType(string typeName) =>
            _pluginMembers.ContainsKey(typeName) || _host.ContainsType(typeName);

        public bool HasType(string typeName) => _pluginMembers.ContainsKey(typeName) || _host.HasType(typeName);

        /// <summary>
        /// Plugin base names are returned as declared, including any that ValidateBaseTypeGraph
        /// reported.
        /// </summary>
        public string? GetTypeBaseName(string typeName) =>
            _pluginTypeBaseNames.TryGetValue(typeName, out var plugin) ? plugin : _host.GetTypeBaseName(typeName);

        public DeprecationInfo? GetTypeDeprecation(string typeName) =>
            _pluginTypeDeprecations.TryGetValue(typeName, out var plugin) ? plugin : _host.GetTypeDeprecation(typeName);

        /// <summary>
        /// Plugin names come first, followed by the host's names.
        /// </summary>
        public IEnumerable<string> GetRegisteredTypeNames() =>
            _pluginMembers.Keys.Concat(_host.GetRegisteredTypeNames());

        /// <summary>
        /// Interface lookups go to the host for every name, plugin types included.
        /// </summary>
        public IReadOnlySet<string> GetInterfaces(string typeName) =>
            _host.GetInterfaces(typeName);
    }
}
