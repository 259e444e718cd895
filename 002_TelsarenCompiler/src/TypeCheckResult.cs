/*
 * Holds every output of type checking as init-only, read-only properties, so a result is filled in
 * one object initialiser and then only read. Tables keyed by a name use case-insensitive ordinal
 * comparers, so a lookup of "myclass" finds an entry stored as "MyClass". Tables keyed by a syntax
 * node or token use that key type's own equality. ImplicitNativeProperties alone forces reference
 * identity. Each property defaults to an empty collection or false, except the catalogue, which
 * has no usable default.
 */
namespace Telsaren.Compiler;

/// <summary>
/// What the type checker learned about a programme: its diagnostics, the types and declarations
/// it registered, and per-node resolutions that later stages (lowering, emitters, the IDE) read
/// instead of resolving again. Built once by TypeChecker.Check; node-keyed tables use the nodes
/// the checker saw. A table left unset reads as empty, so a partial result means "nothing recorded".
/// </summary>
public sealed class TypeCheckResult
{
    /// <summary>
    /// Initialised with null! rather than a real default, so a result built without setting it
    /// holds a null catalogue and the compiler's nullability analysis gives no warning.
    /// </summary>
    public IBuiltInApiCatalog BuiltInApiCatalog { get; init; } = null!;
    /// <summary>
    /// An expression the checker never reached has no entry, so readers should use TryGetValue; the
    /// indexer throws KeyNotFoundException for a missing key.
    /// </summary>
    public IReadOnlyDictionary<Expression, TypeSymbol> ExpressionTypes { get; init; } = new Dictionary<Expression, TypeSymbol>();
    /// <summary>
    /// Keyed by the general AstNode type, so declarations made by different node kinds share this
    /// one table.
    /// </summary>
    public IReadOnlyDictionary<AstNode, TypeSymbol> DeclaredValueTypes { get; init; } = new Dictionary<AstNode, TypeSymbol>();
    public IReadOnlyDictionary<Parameter, TypeSymbol> ParameterTypes { get; init; } = new Dictionary<Parameter, TypeSymbol>();
    public IReadOnlyDictionary<Expression, ResolvedValueDeclaration> ResolvedVariables { get; init; } = new Dictionary<Expression, ResolvedValueDeclaration>();
    public IReadOnlyList<ResolvedValueDeclaration> ValueDeclarations { get; init; } = [];
    /// <summary>
    /// Keyed by Token rather than by a node, so a type written in source can be looked up from its
    /// token alone.
    /// </summary>
    public IReadOnlyDictionary<Token, TypeSymbol> ResolvedTypeTokens { get; init; } = new Dictionary<Token, TypeSymbol>();
    public IReadOnlyDictionary<AddressOfExpression, Statement> ResolvedAddressDeclarations { get; init; } = new Dictionary<AddressOfExpression, Statement>();
    /// <summary>
    /// Each try statement maps to all of its catch resolutions as one list, kept in the order the
    /// builder supplied.
    /// </summary>
    public IReadOnlyDictionary<TryCatchStatement, IReadOnlyList<ResolvedCatchDeclaration>> CatchDeclarations { get; init; } = new Dictionary<TryCatchStatement, IReadOnlyList<ResolvedCatchDeclaration>>();
    /// <summary>
    /// Because names compare with OrdinalIgnoreCase, the registry cannot hold two classes whose
    /// names differ only in letter case.
    /// </summary>
    public IReadOnlyDictionary<string, TypeSymbol> ClassRegistry { get; init; } = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, IReadOnlySet<string>> ImplementedInterfaces { get; init; } = new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These are two-level tables: class name, then member name. Only the outer comparer is set
    /// here; the inner dictionaries come from the builder, so case-insensitive member lookup
    /// depends on how the builder creates them.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, TypeSymbol>> ClassProperties { get; init; } = new Dictionary<string, IReadOnlyDictionary<string, TypeSymbol>>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, MemberDescriptor>> ClassPropertyDescriptors { get; init; } = new Dictionary<string, IReadOnlyDictionary<string, MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, TypeSymbol>> ClassMethods { get; init; } = new Dictionary<string, IReadOnlyDictionary<string, TypeSymbol>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unlike ClassMethods, which keeps a single type per method name, this table keeps the
    /// descriptor of every overload in a list.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<MemberDescriptor>>> ClassMethodSignatures { get; init; } = new Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<MemberDescriptor>>>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, MemberDescriptor>> ClassEvents { get; init; } = new Dictionary<string, IReadOnlyDictionary<string, MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, DeprecationInfo> TypeDeprecations { get; init; } = new Dictionary<string, DeprecationInfo>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, GenericTypeDefinitionDescriptor> GenericTypeDefinitions { get; init; } = new Dictionary<string, GenericTypeDefinitionDescriptor>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, IReadOnlyList<MemberDescriptor>> ExtensionMethods { get; init; } = new Dictionary<string, IReadOnlyList<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps one type per global method name, while GlobalMethodSignatures below keeps every
    /// overload's descriptor.
    /// </summary>
    public IReadOnlyDictionary<string, TypeSymbol> GlobalMethods { get; init; } = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, IReadOnlyList<MemberDescriptor>> GlobalMethodSignatures { get; init; } = new Dictionary<string, IReadOnlyList<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlySet<string> EnumNames { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlySet<string> InterfaceNames { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlySet<string> ModuleNames { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a type name to the set of its member names that carry the property; a lookup is a set
    /// test, and the inner sets' comparers again come from the builder.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlySet<string>> SharedPropertyNames { get; init; } = new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, IReadOnlySet<string>> ConstantNames { get; init; } = new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, IReadOnlySet<string>> ReadonlyPropertyNames { get; init; } = new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Constant values are held as strings, per declaring type and then constant name;
    /// GlobalConstantValues does the same for constants outside any type.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ConstantValues { get; init; } = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, AccessModifier>> ConstantAccessModifiers { get; init; } = new Dictionary<string, IReadOnlyDictionary<string, AccessModifier>>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, TypeSymbol> GlobalConstantTypes { get; init; } = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, string> GlobalConstantValues { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<TypeCheckerError> Errors { get; init; } = [];
    /// <summary>
    /// HasErrors is its own init flag and is not computed from Errors here, so the builder must set
    /// both for them to agree; the same holds for HasWarnings and Warnings.
    /// </summary>
    public bool HasErrors { get; init; }
    public IReadOnlyList<TypeCheckerWarning> Warnings { get; init; } = [];
    public bool HasWarnings { get; init; }
    /// <summary>
    /// These call-site tables are all keyed by the CallExpression node. One call can appear in
    /// several of them at once, each holding a different part of its resolution.
    /// </summary>
    public IReadOnlyDictionary<CallExpression, ResolvedCallInfo> ResolvedCalls { get; init; } = new Dictionary<CallExpression, ResolvedCallInfo>();
    public IReadOnlyDictionary<CallExpression, IReadOnlyList<TypeSymbol>> ResolvedExplicitCallTypeArguments { get; init; } = new Dictionary<CallExpression, IReadOnlyList<TypeSymbol>>();
    public IReadOnlyDictionary<CallExpression, ResolvedOverloadInfo> ResolvedOverloads { get; init; } = new Dictionary<CallExpression, ResolvedOverloadInfo>();
    public IReadOnlyDictionary<CallExpression, string> ResolvedRuntimeNativeGlobals { get; init; } = new Dictionary<CallExpression, string>();
    public IReadOnlyDictionary<CallExpression, ResolvedRuntimeGlobalCallInfo> ResolvedRuntimeGlobalCalls { get; init; } = new Dictionary<CallExpression, ResolvedRuntimeGlobalCallInfo>();
    /// <summary>
    /// Address-of targets are kept in separate tables by kind (global, member, native global), each
    /// mapping the expression to a name string.
    /// </summary>
    public IReadOnlyDictionary<AddressOfExpression, string> ResolvedGlobalAddresses { get; init; } = new Dictionary<AddressOfExpression, string>();
    public IReadOnlyDictionary<AddressOfExpression, string> ResolvedMemberAddresses { get; init; } = new Dictionary<AddressOfExpression, string>();
    public IReadOnlyDictionary<AddressOfExpression, string> ResolvedNativeGlobalAddresses { get; init; } = new Dictionary<AddressOfExpression, string>();
    public IReadOnlyDictionary<CallExpression, ResolvedRuntimeMemberCallInfo> ResolvedRuntimeMemberCalls { get; init; } = new Dictionary<CallExpression, ResolvedRuntimeMemberCallInfo>();
    public IReadOnlyDictionary<CallExpression, string> ResolvedCallDisplayNames { get; init; } = new Dictionary<CallExpression, string>();
    public IReadOnlyDictionary<NewExpression, ResolvedCallInfo> ResolvedConstructors { get; init; } = new Dictionary<NewExpression, ResolvedCallInfo>();
    public IReadOnlyDictionary<NewExpression, ResolvedOverloadInfo> ResolvedConstructorOverloads { get; init; } = new Dictionary<NewExpression, ResolvedOverloadInfo>();
    public IReadOnlyDictionary<CallExpression, NewExpression> ResolvedClassConstructions { get; init; } = new Dictionary<CallExpression, NewExpression>();
    public IReadOnlyDictionary<CallExpression, string> ResolvedCasts { get; init; } = new Dictionary<CallExpression, string>();
    public IReadOnlyDictionary<Expression, string> ResolvedTypeNames { get; init; } = new Dictionary<Expression, string>();
    /// <summary>
    /// Keyed by an (Offset, Length) value pair rather than a node, so any equal span, for example
    /// (120, 7), finds the entry without holding the node itself.
    /// </summary>
    public IReadOnlyDictionary<(int Offset, int Length), string> ResolvedDeclaredTypeNames { get; init; } = new Dictionary<(int Offset, int Length), string>();
    public IReadOnlyDictionary<Expression, ResolvedModuleMemberInfo> ResolvedModuleMembers { get; init; } = new Dictionary<Expression, ResolvedModuleMemberInfo>();
    /// <summary>
    /// This is the only table given ReferenceEqualityComparer. Membership is by object identity, so
    /// two distinct expression objects that are equal by their own Equals are still separate
    /// members.
    /// </summary>
    public IReadOnlySet<Expression> ImplicitNativeProperties { get; init; } = new HashSet<Expression>(ReferenceEqualityComparer.Instance);
    public IReadOnlyDictionary<ClassDeclaration, IReadOnlyList<string>> ResolvedImplementedInterfaces { get; init; } = new Dictionary<ClassDeclaration, IReadOnlyList<string>>();
    public IReadOnlyDictionary<ClassDeclaration, string> ResolvedSuperclassNames { get; init; } = new Dictionary<ClassDeclaration, string>();
    public IReadOnlyDictionary<Expression, string> ImplicitCasts { get; init; } = new Dictionary<Expression, string>();
    public IReadOnlyDictionary<ForStatement, TypeSymbol> ForLoopVariableTypes { get; init; } = new Dictionary<ForStatement, TypeSymbol>();
    /// <summary>
    /// Folded values are kept as 64-bit integers, keyed by the literal or expression that produced
    /// them.
    /// </summary>
    public IReadOnlyDictionary<Expression, long> CurrencyLiterals { get; init; } = new Dictionary<Expression, long>();
    public IReadOnlyDictionary<Expression, long> DurationConstants { get; init; } = new Dictionary<Expression, long>();
    public IReadOnlyDictionary<Expression, string> RuntimeTypeChecks { get; init; } = new Dictionary<Expression, string>();
    public IReadOnlyDictionary<Expression, ResolvedConversionInfo> UserDefinedConversions { get; init; } = new Dictionary<Expression, ResolvedConversionInfo>();
    public IReadOnlyDictionary<ArrayLiteralExpression, TypeSymbol> ContextualArrayTypes { get; init; } = new Dictionary<ArrayLiteralExpression, TypeSymbol>();
    public IReadOnlyDictionary<DictionaryLiteralExpression, TypeSymbol> ContextualDictionaryTypes { get; init; } = new Dictionary<DictionaryLiteralExpression, TypeSymbol>();
    public IReadOnlyDictionary<Expression, ResolvedIndexerInfo> ResolvedIndexers { get; init; } = new Dictionary<Expression, ResolvedIndexerInfo>();
    public IReadOnlyDictionary<CompoundAssignmentExpression, ResolvedCompoundAssignment> ResolvedCompoundAssignments { get; init; } = new Dictionary<CompoundAssignmentExpression, ResolvedCompoundAssignment>();
    /// <summary>
    /// Maps an enum name, then a member name, to its value as a long. ResolvedEnumMemberValues and
    /// ResolvedEnumShorthandValues below carry the value already looked up for each access site.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, long>> EnumValues { get; init; } = new Dictionary<string, IReadOnlyDictionary<string, long>>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<Statement, string> ResolvedTypeDeclarations { get; init; } = new Dictionary<Statement, string>();
    public IReadOnlyDictionary<Statement, ResolvedSharedDataDeclaration> ResolvedSharedDataDeclarations { get; init; } = new Dictionary<Statement, ResolvedSharedDataDeclaration>();
    public IReadOnlyDictionary<Statement, ResolvedCallableDeclaration> ResolvedCallableDeclarations { get; init; } = new Dictionary<Statement, ResolvedCallableDeclaration>();
    public IReadOnlyDictionary<PropertyDeclaration, ResolvedPropertyDeclaration> ResolvedPropertyDeclarations { get; init; } = new Dictionary<PropertyDeclaration, ResolvedPropertyDeclaration>();
    public IReadOnlyDictionary<Expression, ResolvedPropertyAccessInfo> ResolvedPropertyBindings { get; init; } = new Dictionary<Expression, ResolvedPropertyAccessInfo>();
    /// <summary>
    /// Property access is recorded in two tables: ResolvedPropertyBindings accepts any Expression
    /// as its key, while this one takes only GetExpression nodes.
    /// </summary>
    public IReadOnlyDictionary<GetExpression, ResolvedPropertyAccessInfo> ResolvedProperties { get; init; } = new Dictionary<GetExpression, ResolvedPropertyAccessInfo>();
    public IReadOnlyDictionary<GetExpression, long> ResolvedEnumMemberValues { get; init; } = new Dictionary<GetExpression, long>();
    public IReadOnlyDictionary<DotShorthandExpression, long> ResolvedEnumShorthandValues { get; init; } = new Dictionary<DotShorthandExpression, long>();
    public IReadOnlyDictionary<GetExpression, ResolvedMemberAccessInfo> ResolvedGets { get; init; } = new Dictionary<GetExpression, ResolvedMemberAccessInfo>();
    public IReadOnlyDictionary<GetExpression, string> ResolvedEnumMemberGets { get; init; } = new Dictionary<GetExpression, string>();
    public IReadOnlyDictionary<SetExpression, ResolvedMemberAccessInfo> ResolvedSets { get; init; } = new Dictionary<SetExpression, ResolvedMemberAccessInfo>();
    /// <summary>
    /// Event resolutions are split by the syntax that refers to the event, and all share
    /// ResolvedEventInfo; a Super event-handler call is keyed by its CallExpression.
    /// </summary>
    public IReadOnlyDictionary<RaiseEventStatement, ResolvedEventInfo> ResolvedRaiseEvents { get; init; } = new Dictionary<RaiseEventStatement, ResolvedEventInfo>();
    public IReadOnlyDictionary<AddHandlerStatement, ResolvedEventInfo> ResolvedAddHandlers { get; init; } = new Dictionary<AddHandlerStatement, ResolvedEventInfo>();
    public IReadOnlyDictionary<RemoveHandlerStatement, ResolvedEventInfo> ResolvedRemoveHandlers { get; init; } = new Dictionary<RemoveHandlerStatement, ResolvedEventInfo>();
    public IReadOnlyDictionary<EventHandlerDeclaration, ResolvedEventInfo> ResolvedEventHandlers { get; init; } = new Dictionary<EventHandlerDeclaration, ResolvedEventInfo>();
    public IReadOnlyDictionary<CallExpression, ResolvedEventInfo> ResolvedSuperEventHandlers { get; init; } = new Dictionary<CallExpression, ResolvedEventInfo>();
    /// <summary>
    /// These are plain lists rather than tables: their order is the order the builder supplied, and
    /// an unset list is empty.
    /// </summary>
    public IReadOnlyList<EventHandlerSourceInfo> EventHandlerSources { get; init; } = [];
    public IReadOnlyList<string> RootImports { get; init; } = [];
    public IReadOnlyList<ImportScopeRegion> ImportScopes { get; init; } = [];
}
