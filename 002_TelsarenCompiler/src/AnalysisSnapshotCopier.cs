/*
 * Builds a deep, read-only copy of a type-checking result together with the syntax nodes and
 * parameters it refers to. Copy(TypeCheckResult) walks each table of the result. Node keys and
 * values go through Node, which copies an AstNode with its whole subtree and records the pair in
 * Nodes. Parameters go through Copy(Parameter), which records them in Parameters. Because both
 * maps live on the instance, a node reached from several tables, or from both the tree and a
 * table, yields one shared copy, so reference-keyed lookups still line up in the copy.
 * Descriptors, type symbols and diagnostics are rebuilt by static overloads with no memoization,
 * and names, flags and other plain values are carried over unchanged.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Telsaren.Compiler;

/// <summary>
/// Complete explicitly keyed snapshot copier.
///
/// Every referenced AstNode and Parameter is copied exactly once and every
/// collection is recreated. Containers are read-only.
/// </summary>
internal sealed class AnalysisSnapshotCopier
{
    /// <summary>
    /// Init-only override for the catalog. When set, every copied result points at this catalog;
    /// when null, the copy reuses the source result's catalog reference, which is not copied.
    /// </summary>
    internal IBuiltInApiCatalog? CatalogSnapshot { get; init; }

    /// <summary>
    /// Maps each source node to its copy and acts as the memo that keeps shared nodes shared.
    /// Reference equality means two distinct nodes that compare equal by value still get separate
    /// copies, and the lookup does not depend on any Equals or GetHashCode override on AstNode. The
    /// map stays filled after Copy returns, so callers can use it to translate a source node into
    /// its copy.
    /// </summary>
    internal Dictionary<AstNode, AstNode> Nodes { get; } = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Parameter counterpart of Nodes, keyed by reference for the same reason. It ensures that a
    /// Parameter appearing both inside a declaration's parameter list and as a key of
    /// ParameterTypes ends up as one copied object.
    /// </summary>
    internal Dictionary<Parameter, Parameter> Parameters { get; } = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Projects every element through copy and materializes the results at once with ToArray.
    /// Because of this, copy callbacks such as Node run during the call and fill the memo maps,
    /// rather than running lazily whenever the list is enumerated later. An empty input gives an
    /// empty read-only list. A null input makes Select throw ArgumentNullException.
    /// </summary>
    private static IReadOnlyList<R> List<T, R>(
        System.Collections.Generic.IEnumerable<T> values,
        Func<T, R> copy)
        => Array.AsReadOnly(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(values, copy)));

    /// <summary>
    /// Builds a fresh dictionary through ToDictionary and wraps it read-only, so no mutable
    /// reference to it leaves this method. A null comparer falls back to the key type's default
    /// comparer, which is the case for all node-keyed tables. ToDictionary throws ArgumentException
    /// on a duplicate projected key. With OrdinalIgnoreCase the source keys must therefore also be
    /// distinct when case is ignored: keys "Foo" and "foo" together would throw.
    /// </summary>
    private static IReadOnlyDictionary<K, V> Dictionary<T, K, V>(
        System.Collections.Generic.IEnumerable<T> values,
        Func<T, K> key,
        Func<T, V> value,
        IEqualityComparer<K>? comparer = null)
        => new ReadOnlyDictionary<K, V>(values.ToDictionary(key, value, comparer!));

    /// <summary>
    /// Rebuilds every table of the result. Node-keyed entries pass both keys and node values
    /// through Node, so they refer to the same copied objects as the copied tree. The initializers
    /// run in written order, and the first visit to any node copies its subtree while later visits
    /// reuse that copy, so the order does not change the result. Name-keyed tables and sets are
    /// rebuilt with OrdinalIgnoreCase. Values taken as entry.Value, or through the identity lambda
    /// t =&gt; t, are shared with the source rather than copied. HasErrors and HasWarnings are
    /// carried over as stored, not recomputed from the copied lists.
    /// </summary>
    internal TypeCheckResult Copy(TypeCheckResult n) => new()
    {
        BuiltInApiCatalog = this.CatalogSnapshot ?? n.BuiltInApiCatalog,
        ExpressionTypes = Dictionary(n.ExpressionTypes, entry => Node(entry.Key), entry => Copy(entry.Value)),
        DeclaredValueTypes = Dictionary(n.DeclaredValueTypes, entry => Node(entry.Key), entry => Copy(entry.Value)),
        ParameterTypes = Dictionary(n.ParameterTypes, entry => Copy(entry.Key), entry => Copy(entry.Value)),
        ResolvedVariables = Dictionary(n.ResolvedVariables, entry => Node(entry.Key), entry => Copy(entry.Value)),
        ValueDeclarations = List(n.ValueDeclarations, Copy),
        ResolvedTypeTokens = Dictionary(n.ResolvedTypeTokens, entry => entry.Key, entry => Copy(entry.Value)),
        ResolvedAddressDeclarations = Dictionary(n.ResolvedAddressDeclarations, entry => Node(entry.Key), entry => Node(entry.Value)),
        CatchDeclarations = Dictionary(n.CatchDeclarations, entry => Node(entry.Key), entry => List(entry.Value, Copy)),
        ClassRegistry = Dictionary(n.ClassRegistry, entry => entry.Key, entry => Copy(entry.Value), StringComparer.OrdinalIgnoreCase),
        ImplementedInterfaces = Dictionary(
            n.ImplementedInterfaces,
            entry => entry.Key,
            entry => (IReadOnlySet<string>)entry.Value.ToFrozenSet(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase),
        ClassProperties = Dictionary(n.ClassProperties, entry => entry.Key, entry => Dictionary(
            entry.Value,
            value => value.Key,
            value => Copy(value.Value),
            StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
        ClassPropertyDescriptors = Dictionary(n.ClassPropertyDescriptors, entry => entry.Key, entry => Dictionary(
            entry.Value,
            value => value.Key,
            value => Copy(value.Value),
            StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
        ClassMethods = Dictionary(n.ClassMethods, entry => entry.Key, entry => Dictionary(
            entry.Value,
            value => value.Key,
            value => Copy(value.Value),
            StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
        ClassMethodSignatures = Dictionary(
            n.ClassMethodSignatures,
            entry => entry.Key,
            entry => Dictionary(
                entry.Value,
                value => value.Key,
                value => List(value.Value, Copy),
                StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase),
        ClassEvents = Dictionary(n.ClassEvents, entry => entry.Key, entry => Dictionary(
            entry.Value,
            value => value.Key,
            value => Copy(value.Value),
            StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
        TypeDeprecations = Dictionary(n.TypeDeprecations, entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase),
        GenericTypeDefinitions = Dictionary(n.GenericTypeDefinitions, entry => entry.Key, entry => Copy(entry.Value), StringComparer.OrdinalIgnoreCase),
        ExtensionMethods = Dictionary(n.ExtensionMethods, entry => entry.Key, entry => List(entry.Value, value => Copy(value)), StringComparer.OrdinalIgnoreCase),
        GlobalMethods = Dictionary(n.GlobalMethods, entry => entry.Key, entry => Copy(entry.Value), StringComparer.OrdinalIgnoreCase),
        GlobalMethodSignatures = Dictionary(
            n.GlobalMethodSignatures,
            entry => entry.Key,
            entry => List(entry.Value, value => Copy(value)),
            StringComparer.OrdinalIgnoreCase),
        SharedPropertyNames = Dictionary(
            n.SharedPropertyNames,
            entry => entry.Key,
            entry => (IReadOnlySet<string>)entry.Value.ToFrozenSet(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase),
        ConstantNames = Dictionary(
            n.ConstantNames,
            entry => entry.Key,
            entry => (IReadOnlySet<string>)entry.Value.ToFrozenSet(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase),
        ReadonlyPropertyNames = Dictionary(
            n.ReadonlyPropertyNames,
            entry => entry.Key,
            entry => (IReadOnlySet<string>)entry.Value.ToFrozenSet(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase),
        ConstantValues = Dictionary(n.ConstantValues, entry => entry.Key, entry => Dictionary(
            entry.Value,
            value => value.Key,
            value => value.Value,
            StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
        ConstantAccessModifiers = Dictionary(n.ConstantAccessModifiers, entry => entry.Key, entry => Dictionary(
            entry.Value,
            value => value.Key,
            value => value.Value,
            StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
        GlobalConstantTypes = Dictionary(n.GlobalConstantTypes, entry => entry.Key, entry => Copy(entry.Value), StringComparer.OrdinalIgnoreCase),
        GlobalConstantValues = Dictionary(n.GlobalConstantValues, entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase),
        EnumNames = n.EnumNames.ToFrozenSet(StringComparer.OrdinalIgnoreCase),
        InterfaceNames = n.InterfaceNames.ToFrozenSet(StringComparer.OrdinalIgnoreCase),
        ModuleNames = n.ModuleNames.ToFrozenSet(StringComparer.OrdinalIgnoreCase),
        Errors = List(n.Errors, entry => Copy(entry)),
        HasErrors = n.HasErrors,
        Warnings = List(n.Warnings, entry => Copy(entry)),
        HasWarnings = n.HasWarnings,
        ResolvedCalls = Dictionary(n.ResolvedCalls, entry => Node(entry.Key), entry => Copy(entry.Value)),
        ResolvedOverloads = Dictionary(n.ResolvedOverloads, entry => Node(entry.Key), entry => Copy(entry.Value)),
        ResolvedRuntimeNativeGlobals = Dictionary(n.ResolvedRuntimeNativeGlobals, entry => Node(entry.Key), entry => entry.Value),
        ResolvedRuntimeGlobalCalls = Dictionary(n.ResolvedRuntimeGlobalCalls, entry => Node(entry.Key), entry => new ResolvedRuntimeGlobalCallInfo(
            entry.Value.RuntimeName,
            List(entry.Value.ByRefParameters, value => value))),
        ResolvedRuntimeMemberCalls = Dictionary(n.ResolvedRuntimeMemberCalls, entry => Node(entry.Key), entry => entry.Value with { }),
        ResolvedNativeGlobalAddresses = Dictionary(n.ResolvedNativeGlobalAddresses, entry => Node(entry.Key), entry => entry.Value),
        ResolvedMemberAddresses = Dictionary(n.ResolvedMemberAddresses, entry => Node(entry.Key), entry => entry.Value),
        ResolvedGlobalAddresses = Dictionary(n.ResolvedGlobalAddresses, entry => Node(entry.Key), entry => entry.Value),
        ResolvedCallDisplayNames = Dictionary(n.ResolvedCallDisplayNames, entry => Node(entry.Key), entry => entry.Value),
        ResolvedConstructors = Dictionary(n.ResolvedConstructors, entry => Node(entry.Key), entry => Copy(entry.Value)),
        ResolvedConstructorOverloads = Dictionary(n.ResolvedConstructorOverloads, entry => Node(entry.Key), entry => Copy(entry.Value)),
        ResolvedClassConstructions = Dictionary(n.ResolvedClassConstructions, entry => Node(entry.Key), entry => Node(entry.Value)),
        ResolvedCasts = Dictionary(n.ResolvedCasts, entry => Node(entry.Key), entry => entry.Value),
        ResolvedTypeNames = Dictionary(n.ResolvedTypeNames, entry => Node(entry.Key), entry => entry.Value),
        ResolvedDeclaredTypeNames = Dictionary(n.ResolvedDeclaredTypeNames, entry => entry.Key, entry => entry.Value),
        ResolvedModuleMembers = Dictionary(n.ResolvedModuleMembers, entry => Node(entry.Key), entry => Copy(entry.Value)),
        ImplicitNativeProperties = n.ImplicitNativeProperties.Select(entry => Node(entry)).ToFrozenSet(),
        ResolvedImplementedInterfaces = Dictionary(n.ResolvedImplementedInterfaces, entry => Node(entry.Key), entry => List(entry.Value, value => value)),
        ResolvedSuperclassNames = Dictionary(n.ResolvedSuperclassNames, entry => Node(entry.Key), entry => entry.Value),
        ImplicitCasts = Dictionary(n.ImplicitCasts, entry => Node(entry.Key), entry => entry.Value),
        ForLoopVariableTypes = Dictionary(n.ForLoopVariableTypes, entry => Node(entry.Key), entry => Copy(entry.Value)),
        CurrencyLiterals = Dictionary(n.CurrencyLiterals, entry => Node(entry.Key), entry => entry.Value),
        DurationConstants = Dictionary(n.DurationConstants, entry => Node(entry.Key), entry => entry.Value),
        RuntimeTypeChecks = Dictionary(n.RuntimeTypeChecks, entry => Node(entry.Key), entry => entry.Value),
        UserDefinedConversions = Dictionary(n.UserDefinedConversions, entry => Node(entry.Key), entry => entry.Value),
        ContextualArrayTypes = Dictionary(n.ContextualArrayTypes, entry => Node(entry.Key), entry => Copy(entry.Value)),
        ContextualDictionaryTypes = Dictionary(n.ContextualDictionaryTypes, entry => Node(entry.Key), entry => Copy(entry.Value)),
        ResolvedIndexers = Dictionary(n.ResolvedIndexers, entry => Node(entry.Key), entry => new ResolvedIndexerInfo(
            entry.Value.DeclaringTypeName,
            entry.Value.RuntimeName,
            Copy(entry.Value.Descriptor))),
        ResolvedCompoundAssignments = Dictionary(n.ResolvedCompoundAssignments, entry => Node(entry.Key), entry => new ResolvedCompoundAssignment(
            Node(entry.Value.Read),
            Node(entry.Value.Operation),
            Node(entry.Value.Write))),
        EnumValues = Dictionary(n.EnumValues, entry => entry.Key, entry => Dictionary(
            entry.Value,
            member => member.Key,
            member => member.Value,
            StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase),
        ResolvedTypeDeclarations = Dictionary(n.ResolvedTypeDeclarations, entry => Node(entry.Key), entry => entry.Value),
        ResolvedCallableDeclarations = Dictionary(n.ResolvedCallableDeclarations, entry => Node(entry.Key), entry => new ResolvedCallableDeclaration(
            entry.Value.DeclaringTypeName,
            entry.Value.RuntimeName,
            Copy(entry.Value.Descriptor))
        {
            IsLocal = entry.Value.IsLocal
        }),
        ResolvedExplicitCallTypeArguments = Dictionary(
            n.ResolvedExplicitCallTypeArguments,
            entry => Node(entry.Key),
            entry => List(entry.Value, Copy)),
        ResolvedPropertyDeclarations = Dictionary(n.ResolvedPropertyDeclarations, entry => Node(entry.Key), entry => new ResolvedPropertyDeclaration(
            entry.Value.DeclaringTypeName,
            entry.Value.GetterRuntimeName,
            entry.Value.SetterRuntimeName,
            Copy(entry.Value.Descriptor))),
        ResolvedSharedDataDeclarations = Dictionary(n.ResolvedSharedDataDeclarations, entry => Node(entry.Key), entry => new ResolvedSharedDataDeclaration(
            entry.Value.DeclaringTypeName,
            Copy(entry.Value.Descriptor))),
        ResolvedPropertyBindings = Dictionary(n.ResolvedPropertyBindings, entry => Node(entry.Key), entry => entry.Value),
        ResolvedProperties = Dictionary(n.ResolvedProperties, entry => Node(entry.Key), entry => entry.Value),
        ResolvedEnumMemberValues = Dictionary(n.ResolvedEnumMemberValues, entry => Node(entry.Key), entry => entry.Value),
        ResolvedEnumShorthandValues = Dictionary(n.ResolvedEnumShorthandValues, entry => Node(entry.Key), entry => entry.Value),
        ResolvedGets = Dictionary(n.ResolvedGets, entry => Node(entry.Key), entry => entry.Value),
        ResolvedEnumMemberGets = Dictionary(n.ResolvedEnumMemberGets, entry => Node(entry.Key), entry => entry.Value),
        ResolvedSets = Dictionary(n.ResolvedSets, entry => Node(entry.Key), entry => entry.Value),
        ResolvedRaiseEvents = Dictionary(n.ResolvedRaiseEvents, entry => Node(entry.Key), entry => Copy(entry.Value)),
        ResolvedAddHandlers = Dictionary(n.ResolvedAddHandlers, entry => Node(entry.Key), entry => Copy(entry.Value)),
        ResolvedRemoveHandlers = Dictionary(n.ResolvedRemoveHandlers, entry => Node(entry.Key), entry => Copy(entry.Value)),
        ResolvedEventHandlers = Dictionary(n.ResolvedEventHandlers, entry => Node(entry.Key), entry => Copy(entry.Value)),
        ResolvedSuperEventHandlers = Dictionary(n.ResolvedSuperEventHandlers, entry => Node(entry.Key), entry => Copy(entry.Value)),
        EventHandlerSources = List(n.EventHandlerSources, entry => entry),
        RootImports = List(n.RootImports, entry => entry),
        ImportScopes = List(n.ImportScopes, entry => Copy(entry))
    };

    /// <summary>
    /// Copies a type symbol recursively, copying the parent chain first. It returns the input
    /// itself when nothing in its chain needs rebuilding. For example, a parentless Integer with no
    /// type arguments comes back as the same instance. List(Of Integer) is rebuilt through
    /// Construct with an argument list whose single element is that same Integer instance. Static
    /// and not memoized, so one source symbol reached twice yields two results whenever it is
    /// rebuilt.
    /// </summary>
    internal static TypeSymbol CopyType(TypeSymbol n)
    {
        // The parent is copied before anything else, because both the generic branch and the
        // non-generic branch below build on the copied parent.
        var parent = n.Parent == null ? null : CopyType(n.Parent);
        if (n.TypeArguments != null)
        {
            // Each type argument is copied recursively. The cast only fixes the static type that
            // Construct receives.
            var arguments = (System.Collections.Generic.IReadOnlyList<TypeSymbol>)List(
                n.TypeArguments,
                CopyType);
            // Constructed generics are always rebuilt from the source symbol n, the copied
            // arguments and the copied parent, even when every argument came back unchanged.
            return TypeSymbol.Construct(n, arguments, parent);
        }

        // Reference equality holds when there is no parent, or when the parent's own copy returned
        // the same instance. In that case n is reused. Otherwise a new symbol is attached to the
        // new parent, keeping the distinction between type parameters and ordinary types. For
        // example, Inner nested in a constructed generic Outer gets a fresh symbol, because Outer
        // was rebuilt.
        return ReferenceEquals(parent, n.Parent)
            ? n
            : n.IsTypeParameter
                ? TypeSymbol.TypeParameter(n.Name, parent)
                : new TypeSymbol(n.Name, parent, n.IsValueType);
    }

    /// <summary>
    /// Instance-free alias so that the method group Copy, passed to List and Select throughout this
    /// class, also resolves for TypeSymbol elements.
    /// </summary>
    private static TypeSymbol Copy(TypeSymbol n) => CopyType(n);

    /// <summary>
    /// Rebuilds the descriptor with a copied Type. Every other member is assigned from the source
    /// as it stands.
    /// </summary>
    private static ParameterDescriptor Copy(ParameterDescriptor n) => new()
    {
        Name = n.Name,
        Type = Copy(n.Type),
        DeclaredTypeName = n.DeclaredTypeName,
        IsOptional = n.IsOptional,
        DefaultValue = n.DefaultValue,
        IsByRef = n.IsByRef,
        IsParamArray = n.IsParamArray,
        IsArray = n.IsArray,
        IsAssigns = n.IsAssigns,
        IsExtends = n.IsExtends
    };

    /// <summary>
    /// Parameters, type parameters and the nested constraint lists are recreated element by
    /// element. AdditionalSetterInputType stays null when it was null and is copied otherwise.
    /// Names, flags, description and deprecation are assigned unchanged.
    /// </summary>
    private static MemberDescriptor Copy(MemberDescriptor n) => new()
    {
        Name = n.Name,
        Kind = n.Kind,
        Type = Copy(n.Type),
        DeclaredReturnTypeName = n.DeclaredReturnTypeName,
        OverrideRuntimeName = n.OverrideRuntimeName,
        OverrideDeclaringTypeName = n.OverrideDeclaringTypeName,
        Parameters = List(n.Parameters, Copy),
        TypeParameters = List(n.TypeParameters, Copy),
        TypeParameterConstraints = List(n.TypeParameterConstraints, constraints => List(constraints, Copy)),
        Access = n.Access,
        IsShared = n.IsShared,
        IsAbstract = n.IsAbstract,
        IsComputed = n.IsComputed,
        IsGetterEmpty = n.IsGetterEmpty,
        IsSetterEmpty = n.IsSetterEmpty,
        IsReadonly = n.IsReadonly,
        ConstantValue = n.ConstantValue,
        AdditionalSetterInputType = n.AdditionalSetterInputType == null ? null : Copy(n.AdditionalSetterInputType),
        IsArrayReturn = n.IsArrayReturn,
        IsAsync = n.IsAsync,
        AllowsAsyncOverride = n.AllowsAsyncOverride,
        Description = n.Description,
        Deprecation = n.Deprecation
    };

    /// <summary>
    /// Recreates the parameter descriptors and their constraint lists. The individual constraint
    /// elements are reused as they are.
    /// </summary>
    private static GenericTypeDefinitionDescriptor Copy(GenericTypeDefinitionDescriptor n) => new(
        n.Name,
        List(
            n.Parameters,
            p => new GenericTypeParameterDescriptor(
                p.Name,
                List(p.Constraints, c => c))));

    /// <summary>
    /// The lists of type-argument names and of type arguments are recreated. A null
    /// SynthesizedArrayResizeDefaultType stays null.
    /// </summary>
    private static ResolvedCallInfo Copy(ResolvedCallInfo n) => new()
    {
        ExactMethodName = n.ExactMethodName,
        TargetKind = n.TargetKind,
        DeclaringTypeName = n.DeclaringTypeName,
        CallableName = n.CallableName,
        RuntimeCallableName = n.RuntimeCallableName,
        CanLowerArguments = n.CanLowerArguments,
        UsesRuntimeConstructorDispatch = n.UsesRuntimeConstructorDispatch,
        GenericTypeArgumentTypeNames = List(n.GenericTypeArgumentTypeNames, t => t),
        GenericTypeArguments = List(n.GenericTypeArguments, Copy),
        SynthesizedArrayResizeDefaultType = n.SynthesizedArrayResizeDefaultType == null
            ? null
            : Copy(n.SynthesizedArrayResizeDefaultType)
    };

    /// <summary>
    /// SelectedOverload and the Overloads list are copied by separate calls. If the selected
    /// overload was also an element of Overloads, the copy therefore holds two distinct objects, so
    /// code reading the copy should match them by value rather than by reference.
    /// </summary>
    private static ResolvedOverloadInfo Copy(ResolvedOverloadInfo n) => new()
    {
        SelectedOverload = Copy(n.SelectedOverload),
        Overloads = List(n.Overloads, Copy),
        DeclaringTypeName = n.DeclaringTypeName,
        CallableName = n.CallableName,
        IsBuiltIn = n.IsBuiltIn,
        IsExtensionMethod = n.IsExtensionMethod,
        TargetKind = n.TargetKind,
        RuntimeName = n.RuntimeName,
        ExtensionDeclaringTypeName = n.ExtensionDeclaringTypeName
    };

    /// <summary>
    /// Keeps the declaring type name and rebuilds only the descriptor.
    /// </summary>
    private static ResolvedEventInfo Copy(ResolvedEventInfo n) => new(
        n.DeclaringTypeName,
        Copy(n.Descriptor));

    /// <summary>
    /// Record copy via with, in which only Type is replaced by its copy. All other members keep the
    /// source values.
    /// </summary>
    private static ResolvedModuleMemberInfo Copy(ResolvedModuleMemberInfo n) => n with { Type = Copy(n.Type) };

    /// <summary>
    /// Record copy whose three context and import lists are recreated. Their elements are shared
    /// with the source.
    /// </summary>
    private static ImportScopeRegion Copy(ImportScopeRegion n) => n with
    {
        ClassContexts = List(n.ClassContexts, t => t),
        ModuleContexts = List(n.ModuleContexts, t => t),
        Imports = List(n.Imports, t => t)
    };

    /// <summary>
    /// Recreates only the edit list. Id, title, safety and each edit object are carried over.
    /// </summary>
    private static DiagnosticFix Copy(DiagnosticFix n) => new(
        n.Id,
        n.Title,
        n.Safety,
        List(n.Edits, e => e));

    /// <summary>
    /// Message, span and code are kept. Fixes are rebuilt through Copy(DiagnosticFix), and the
    /// related-span list is recreated with the same elements.
    /// </summary>
    private static TypeCheckerError Copy(TypeCheckerError n) => new(
        n.Message,
        n.Span,
        n.Code,
        List(n.Fixes, Copy),
        List(n.RelatedSpans, s => s));

    /// <summary>
    /// Same treatment as errors, plus the warning's category and length.
    /// </summary>
    private static TypeCheckerWarning Copy(TypeCheckerWarning n) => new(
        n.Message,
        n.Span,
        n.Category,
        n.Length,
        n.Code,
        List(n.Fixes, Copy),
        List(n.RelatedSpans, s => s));

    /// <summary>
    /// Returns the unique copy of a node, creating it on first request. Each case rebuilds the node
    /// through its constructor, first passing child nodes through Node (or NodeOrNull for optional
    /// children) and parameters through Copy(Parameter). Children are therefore memoized
    /// individually, and a child already copied through another table or parent is reused. Tokens,
    /// names, locations and other non-node members are passed through as they are. Optional lists
    /// stay null when null, and present lists are recreated.
    /// </summary>
    internal T Node<T>(T node) where T : AstNode
    {
        // A hit in the memo returns the earlier copy, which is what keeps a node shared between
        // the tree and any number of result tables as one object in the copy.
        if (this.Nodes.TryGetValue(node, out var existing)) return (T)existing;

        // The first matching case wins, and each case constructs the same class it matched.
        // Members that the constructors do not take, such as IsDebuggerHidden, IsAssignsCall, the
        // assigns getter and setter calls, and the resolved shorthand type names, are set through
        // initializers. Any node type not listed falls to the last arm and throws
        // NotSupportedException naming the type.
        AstNode copy = node switch
        {
            ClassDeclaration n => new ClassDeclaration(
                n.Name,
                n.SuperClass,
                n.Members.Select(Node).ToList(),
                n.Access,
                n.IsAbstract,
                n.Location,
                n.Interfaces == null
                    ? null
                    : n.Interfaces.ToList(),
                n.TypeParameters == null
                    ? null
                    : n.TypeParameters.Select(Copy).ToList(),
                n.Deprecation),
            ConstDeclaration n => new ConstDeclaration(
                n.Name,
                n.TypeName,
                Node(n.Initializer),
                n.Access,
                n.Location,
                n.Deprecation),
            ConstructorDeclaration n => new ConstructorDeclaration(
                n.Parameters.Select(Copy).ToList(),
                n.Body.Select(Node).ToList(),
                n.Access,
                n.Location,
                n.Deprecation),
            DestructorDeclaration n => new DestructorDeclaration(
                n.Body.Select(Node).ToList(),
                n.Access,
                n.Location,
                n.Deprecation),
            EnumDeclaration n => new EnumDeclaration(
                n.Name,
                n.Members.Select(item => (item.Name, NodeOrNull(item.Value))).ToList(),
                n.Access,
                n.Location,
                n.Deprecation),
            EventDeclaration n => new EventDeclaration(
                n.Name,
                n.Parameters.Select(Copy).ToList(),
                n.Location,
                n.ReturnType,
                n.IsArrayReturn,
                n.Deprecation),
            EventHandlerDeclaration n => new EventHandlerDeclaration(
                n.Name,
                n.Parameters.Select(Copy).ToList(),
                n.Body.Select(Node).ToList(),
                n.Location,
                n.ReturnType,
                n.IsAsync,
                n.IsArrayReturn),
            FunctionDeclaration n => new FunctionDeclaration(
                n.Name,
                n.Parameters.Select(Copy).ToList(),
                n.ReturnType,
                n.Body.Select(Node).ToList(),
                n.Access,
                n.IsShared,
                n.Location,
                n.IsAbstract,
                n.IsOverride,
                n.TypeParameters == null ? null : n.TypeParameters.Select(Copy).ToList(),
                n.IsAsync,
                n.IsArrayReturn,
                n.Deprecation),
            InterfaceDeclaration n => new InterfaceDeclaration(
                n.Name,
                n.Methods.Select(Node).ToList(),
                n.Access,
                n.Location,
                n.TypeParameters == null ? null : n.TypeParameters.Select(Copy).ToList(),
                n.Deprecation),
            ModuleDeclaration n => new ModuleDeclaration(
                n.Name,
                n.Members.Select(Node).ToList(),
                n.Access,
                n.Location,
                n.Deprecation),
            NamespaceDeclaration n => new NamespaceDeclaration(
                n.Path.ToList(),
                n.Members.Select(Node).ToList(),
                n.Location),
            PropertyDeclaration n => new PropertyDeclaration(
                n.Name,
                n.TypeName,
                n.IsReadonly,
                n.Access,
                n.IsShared,
                NodeOrNull(n.Initializer),
                n.Location,
                n.GetBody == null ? null : n.GetBody.Select(Node).ToList(),
                n.SetBody == null ? null : n.SetBody.Select(Node).ToList(),
                n.IsArray,
                n.Deprecation)
            {
                IsDebuggerHidden = n.IsDebuggerHidden
            },
            SubDeclaration n => new SubDeclaration(
                n.Name,
                n.Parameters.Select(Copy).ToList(),
                n.Body.Select(Node).ToList(),
                n.Access,
                n.IsShared,
                n.Location,
                n.IsAbstract,
                n.IsOverride,
                n.TypeParameters == null ? null : n.TypeParameters.Select(Copy).ToList(),
                n.IsAsync,
                n.Deprecation),
            VarDeclaration n => new VarDeclaration(
                n.Name,
                n.TypeName,
                NodeOrNull(n.Initializer),
                n.Location,
                n.IsArray,
                n.Deprecation,
                n.Access),
            AddressOfExpression n => new AddressOfExpression(Node(n.Method), n.Location),
            ArrayLiteralExpression n => new ArrayLiteralExpression(n.Elements.Select(Node).ToList(), n.Location),
            AssignmentExpression n => new AssignmentExpression(n.Name, Node(n.Value), n.Location),
            AwaitExpression n => new AwaitExpression(n.Keyword, Node(n.Operand), n.Location),
            BinaryExpression n => new BinaryExpression(Node(n.Left), n.Operator, Node(n.Right), n.Location),
            BooleanExpression n => new BooleanExpression(n.Value, n.Location),
            CallExpression n => new CallExpression(
                    Node(n.Callee),
                    n.Paren,
                    n.Arguments.Select(Node).ToList(),
                    n.Location,
                    n.TypeArguments == null ? null : n.TypeArguments.ToList())
                {
                    IsAssignsCall = n.IsAssignsCall
                },
            CaseIsExpression n => new CaseIsExpression(n.Operator, Node(n.Operand), n.Location),
            CaseRangeExpression n => new CaseRangeExpression(Node(n.LowerBound), n.ToToken, Node(n.UpperBound), n.Location),
            CompoundAssignmentExpression n => new CompoundAssignmentExpression(
                Node(n.Target),
                n.Operator,
                Node(n.Value),
                n.Location)
            {
                AssignsGetterCall = NodeOrNull(n.AssignsGetterCall),
                AssignsSetterCall = NodeOrNull(n.AssignsSetterCall)
            },
            ConditionalExpression n => new ConditionalExpression(
                Node(n.Condition),
                Node(n.ThenBranch),
                Node(n.ElseBranch),
                n.Location),
            DictionaryLiteralExpression n => new DictionaryLiteralExpression(
                n.Entries.Select(item => (Node(item.Key), Node(item.Value))).ToList(),
                n.Location),
            DotShorthandExpression n => new DotShorthandExpression(n.MemberName, n.Location)
            {
                ResolvedEnumTypeName = n.ResolvedEnumTypeName,
                ResolvedSharedPropertyTypeName = n.ResolvedSharedPropertyTypeName
            },
            GetExpression n => new GetExpression(Node(n.Object), n.Name, n.Location),
            GroupingExpression n => new GroupingExpression(Node(n.Inner), n.Location),
            IndexExpression n => new IndexExpression(Node(n.Object), n.Indices.Select(Node).ToList(), n.Bracket, n.Location),
            IndexSetExpression n => new IndexSetExpression(Node(n.Object), n.Indices.Select(Node).ToList(), Node(n.Value), n.Bracket, n.Location),
            InlineFunctionExpression n => new InlineFunctionExpression(
                n.Parameters.Select(Copy).ToList(),
                Node(n.Body),
                n.Location),
            InterpolatedStringExpression n => new InterpolatedStringExpression(n.Parts.Select(Node).ToList(), n.Location),
            LiteralExpression n => new LiteralExpression(n.Value, n.Location, n.SourceText),
            LogicalExpression n => new LogicalExpression(Node(n.Left), n.Operator, Node(n.Right), n.Location),
            MeExpression n => new MeExpression(n.Keyword, n.Location),
            NewExpression n => new NewExpression(
                n.ClassName,
                n.FullClassName,
                n.Arguments.Select(Node).ToList(),
                n.Location,
                n.TypeArguments == null ? null : n.TypeArguments.ToList()),
            NothingExpression n => new NothingExpression(n.Location),
            SelfExpression n => new SelfExpression(n.Keyword, n.Location),
            SetExpression n => new SetExpression(Node(n.Object), n.Name, Node(n.Value), n.Location),
            SuperExpression n => new SuperExpression(n.Keyword, n.Method, n.Location),
            UnaryExpression n => new UnaryExpression(n.Operator, Node(n.Operand), n.Location),
            VariableExpression n => new VariableExpression(n.Name, n.Location),
            AddHandlerStatement n => new AddHandlerStatement(Node(n.EventSource), n.EventName, Node(n.Handler), n.Location),
            BlockStatement n => new BlockStatement(n.Statements.Select(Node).ToList(), n.Location),
            BreakStatement n => new BreakStatement(n.Keyword, n.Location),
            ContinueStatement n => new ContinueStatement(n.Keyword, n.LoopType, n.Location),
            DoLoopStatement n => new DoLoopStatement(n.Kind, NodeOrNull(n.Condition), n.Body.Select(Node).ToList(), n.Location),
            ExitStatement n => new ExitStatement(n.Keyword, n.LoopType, n.Location),
            ExpressionStatement n => new ExpressionStatement(Node(n.Expression), n.Location),
            ForEachStatement n => new ForEachStatement(n.Variable, n.TypeName, Node(n.Collection), n.Body.Select(Node).ToList(), n.Location),
            ForStatement n => new ForStatement(n.Variable, n.TypeName, Node(n.Start), Node(n.End), NodeOrNull(n.Step), n.IsDownTo, n.Body.Select(Node).ToList(), n.Location),
            IfStatement n => new IfStatement(
                Node(n.Condition),
                n.ThenBranch.Select(Node).ToList(),
                n.ElseIfBranches.Select(item => (Node(item.Condition), item.Body.Select(Node).ToList())).ToList(),
                n.ElseBranch == null ? null : n.ElseBranch.Select(Node).ToList(),
                n.Location),
            ImportStatement n => new ImportStatement(n.ModulePath.ToList(), n.Location),
            LockStatement n => new LockStatement(Node(n.Expression), n.Body.Select(Node).ToList(), n.Location),
            PragmaStatement n => new PragmaStatement(
                n.Keyword,
                n.PragmaType,
                n.Message,
                n.Location,
                n.Targets == null ? null : n.Targets.ToList()),
            RaiseEventStatement n => new RaiseEventStatement(n.Name, n.Arguments.Select(Node).ToList(), n.Location),
            RemoveHandlerStatement n => new RemoveHandlerStatement(Node(n.EventSource), n.EventName, Node(n.Handler), n.Location),
            ReturnStatement n => new ReturnStatement(n.Keyword, NodeOrNull(n.Value), n.Location),
            SelectCaseStatement n => new SelectCaseStatement(
                Node(n.TestExpression),
                n.Cases.Select(item => (
                    item.Values.Select(Node).ToList(),
                    item.Body.Select(Node).ToList(),
                    item.Location)).ToList(),
                n.ElseBranch == null ? null : n.ElseBranch.Select(Node).ToList(),
                n.ElseLocation,
                n.Location),
            ThrowStatement n => new ThrowStatement(Node(n.Value), n.Location),
            TryCatchStatement n => new TryCatchStatement(
                n.TryBody.Select(Node).ToList(),
                n.CatchClauses.Select(item => (item.Item1, item.Item2, item.Item3.Select(Node).ToList())).ToList(),
                n.FinallyBody == null ? null : n.FinallyBody.Select(Node).ToList(),
                n.Location),
            WhileStatement n => new WhileStatement(Node(n.Condition), n.Body.Select(Node).ToList(), n.Location),
            _ => throw new NotSupportedException($"Cannot snapshot syntax {node.GetType().Name}.")
        };

        // Span is not a constructor argument, so it is copied onto the new node separately.
        copy.Span = node.Span;
        // The node is recorded only after its children have been copied, because the constructors
        // above need those copies first. Add would throw if the same source node had already been
        // recorded.
        this.Nodes.Add(node, copy);
        return (T)copy;
    }

    /// <summary>
    /// Keeps optional children null and copies present ones through the memo.
    /// </summary>
    private T? NodeOrNull<T>(T? node) where T : AstNode => node == null ? null : Node(node);

    /// <summary>
    /// Memoized like Node, so a parameter reached from a declaration and again as a ParameterTypes
    /// key or a resolved value declaration becomes a single copy.
    /// </summary>
    private Parameter Copy(Parameter n)
    {
        if (this.Parameters.TryGetValue(n, out var existing)) return existing;

        // The default value expression goes through NodeOrNull, so it joins the shared node memo,
        // while the flags are carried over.
        var copy = new Parameter(
            n.Name,
            n.TypeName,
            NodeOrNull(n.DefaultValue),
            n.IsByRef,
            n.IsOptional,
            n.IsParamArray,
            n.IsExtends,
            n.IsArray,
            n.IsAssigns);
        this.Parameters.Add(n, copy);
        return copy;
    }

    /// <summary>
    /// Expects a declaration node, a parameter or a catch to be set, checked in that order. When
    /// Declaration and Parameter are both null, Catch is dereferenced as non-null.
    /// </summary>
    private ResolvedValueDeclaration Copy(ResolvedValueDeclaration value)
    {
        // Each constructor overload produces a declaration of the matching kind, built from the
        // memoized copy of the node, parameter or catch.
        var declaration = value.Declaration == null
            ? value.Parameter != null
                ? new ResolvedValueDeclaration(Copy(value.Parameter))
                : new ResolvedValueDeclaration(Copy(value.Catch!))
            : new ResolvedValueDeclaration(Node(value.Declaration));
        // ScopeId and IsCallableLocal are not constructor arguments, so they are copied onto the
        // new record afterwards with with.
        return declaration with
        {
            ScopeId = value.ScopeId,
            IsCallableLocal = value.IsCallableLocal
        };
    }

    /// <summary>
    /// The owner goes through Node, so it resolves to the same copy as that node in the copied tree
    /// and tables. Index is kept and the type is copied.
    /// </summary>
    private ResolvedCatchDeclaration Copy(ResolvedCatchDeclaration n) => new(
        Node(n.Owner),
        n.Index,
        Copy(n.Type));

    /// <summary>
    /// Keeps the name. A null constraint collection stays null, and otherwise its elements are
    /// placed in a new array wrapped read-only.
    /// </summary>
    private static GenericTypeParameter Copy(GenericTypeParameter n) => new(
        n.Name,
        n.Constraints == null ? null : Array.AsReadOnly(n.Constraints.ToArray()));
}
