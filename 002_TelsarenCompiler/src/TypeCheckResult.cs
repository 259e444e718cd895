namespace Telsaren.Compiler;

/// <summary>
/// What the type checker learned about a programme: its diagnostics, the types and declarations
/// it registered, and per-node resolutions that later stages (lowering, emitters, the IDE) read
/// instead of resolving again. Built once by TypeChecker.Check; node-keyed tables use the nodes
/// the checker saw.
/// </summary>
public sealed class TypeCheckResult
{
    public IBuiltInApiCatalog BuiltInApiCatalog { get; init; } = null!;
    public IReadOnlyDictionary<Expression, TypeSymbol> ExpressionTypes { get; init; } = null!;
    public IReadOnlyDictionary<AstNode, TypeSymbol> DeclaredValueTypes { get; init; } = null!;
    public IReadOnlyDictionary<Parameter, TypeSymbol> ParameterTypes { get; init; } = null!;
    public IReadOnlyDictionary<Expression, ResolvedValueDeclaration> ResolvedVariables { get; init; } = null!;
    public IReadOnlyList<ResolvedValueDeclaration> ValueDeclarations { get; init; } = null!;
    public IReadOnlyDictionary<Token, TypeSymbol> ResolvedTypeTokens { get; init; } = null!;
    public IReadOnlyDictionary<AddressOfExpression, Statement> ResolvedAddressDeclarations { get; init; } = null!;
    public IReadOnlyDictionary<TryCatchStatement, IReadOnlyList<ResolvedCatchDeclaration>> CatchDeclarations { get; init; } = null!;
    public IReadOnlyDictionary<string, TypeSymbol> ClassRegistry { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlySet<string>> ImplementedInterfaces { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, TypeSymbol>> ClassProperties { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, MemberDescriptor>> ClassPropertyDescriptors { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, TypeSymbol>> ClassMethods { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<MemberDescriptor>>> ClassMethodSignatures { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, MemberDescriptor>> ClassEvents { get; init; } = null!;
    public IReadOnlyDictionary<string, DeprecationInfo> TypeDeprecations { get; init; } = null!;
    public IReadOnlyDictionary<string, GenericTypeDefinitionDescriptor> GenericTypeDefinitions { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlyList<MemberDescriptor>> ExtensionMethods { get; init; } = null!;
    public IReadOnlyDictionary<string, TypeSymbol> GlobalMethods { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlyList<MemberDescriptor>> GlobalMethodSignatures { get; init; } = null!;
    public IReadOnlySet<string> EnumNames { get; init; } = null!;
    public IReadOnlySet<string> InterfaceNames { get; init; } = null!;
    public IReadOnlySet<string> ModuleNames { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlySet<string>> SharedPropertyNames { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlySet<string>> ConstantNames { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlySet<string>> ReadonlyPropertyNames { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ConstantValues { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, AccessModifier>> ConstantAccessModifiers { get; init; } = null!;
    public IReadOnlyDictionary<string, TypeSymbol> GlobalConstantTypes { get; init; } = null!;
    public IReadOnlyDictionary<string, string> GlobalConstantValues { get; init; } = null!;
    public IReadOnlyList<TypeCheckerError> Errors { get; init; } = null!;
    public bool HasErrors { get; init; }
    public IReadOnlyList<TypeCheckerWarning> Warnings { get; init; } = null!;
    public bool HasWarnings { get; init; }
    public IReadOnlyDictionary<CallExpression, ResolvedCallInfo> ResolvedCalls { get; init; } = null!;
    public IReadOnlyDictionary<CallExpression, IReadOnlyList<TypeSymbol>> ResolvedExplicitCallTypeArguments { get; init; } = null!;
    public IReadOnlyDictionary<CallExpression, ResolvedOverloadInfo> ResolvedOverloads { get; init; } = null!;
    public IReadOnlyDictionary<CallExpression, string> ResolvedRuntimeNativeGlobals { get; init; } = null!;
    public IReadOnlyDictionary<CallExpression, ResolvedRuntimeGlobalCallInfo> ResolvedRuntimeGlobalCalls { get; init; } = null!;
    public IReadOnlyDictionary<AddressOfExpression, string> ResolvedGlobalAddresses { get; init; } = null!;
    public IReadOnlyDictionary<AddressOfExpression, string> ResolvedMemberAddresses { get; init; } = null!;
    public IReadOnlyDictionary<AddressOfExpression, string> ResolvedNativeGlobalAddresses { get; init; } = null!;
    public IReadOnlyDictionary<CallExpression, ResolvedRuntimeMemberCallInfo> ResolvedRuntimeMemberCalls { get; init; } = null!;
    public IReadOnlyDictionary<CallExpression, string> ResolvedCallDisplayNames { get; init; } = null!;
    public IReadOnlyDictionary<NewExpression, ResolvedCallInfo> ResolvedConstructors { get; init; } = null!;
    public IReadOnlyDictionary<NewExpression, ResolvedOverloadInfo> ResolvedConstructorOverloads { get; init; } = null!;
    public IReadOnlyDictionary<CallExpression, NewExpression> ResolvedClassConstructions { get; init; } = null!;
    public IReadOnlyDictionary<CallExpression, string> ResolvedCasts { get; init; } = null!;
    public IReadOnlyDictionary<Expression, string> ResolvedTypeNames { get; init; } = null!;
    public IReadOnlyDictionary<(int Offset, int Length), string> ResolvedDeclaredTypeNames { get; init; } = null!;
    public IReadOnlyDictionary<Expression, ResolvedModuleMemberInfo> ResolvedModuleMembers { get; init; } = null!;
    public IReadOnlySet<Expression> ImplicitNativeProperties { get; init; } = null!;
    public IReadOnlyDictionary<ClassDeclaration, IReadOnlyList<string>> ResolvedImplementedInterfaces { get; init; } = null!;
    public IReadOnlyDictionary<ClassDeclaration, string> ResolvedSuperclassNames { get; init; } = null!;
    public IReadOnlyDictionary<Expression, string> ImplicitCasts { get; init; } = null!;
    public IReadOnlyDictionary<ForStatement, TypeSymbol> ForLoopVariableTypes { get; init; } = null!;
    public IReadOnlyDictionary<Expression, long> CurrencyLiterals { get; init; } = null!;
    public IReadOnlyDictionary<Expression, long> DurationConstants { get; init; } = null!;
    public IReadOnlyDictionary<Expression, string> RuntimeTypeChecks { get; init; } = null!;
    public IReadOnlyDictionary<Expression, ResolvedConversionInfo> UserDefinedConversions { get; init; } = null!;
    public IReadOnlyDictionary<ArrayLiteralExpression, TypeSymbol> ContextualArrayTypes { get; init; } = null!;
    public IReadOnlyDictionary<DictionaryLiteralExpression, TypeSymbol> ContextualDictionaryTypes { get; init; } = null!;
    public IReadOnlyDictionary<Expression, ResolvedIndexerInfo> ResolvedIndexers { get; init; } = null!;
    public IReadOnlyDictionary<CompoundAssignmentExpression, ResolvedCompoundAssignment> ResolvedCompoundAssignments { get; init; } = null!;
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, long>> EnumValues { get; init; } = null!;
    public IReadOnlyDictionary<Statement, string> ResolvedTypeDeclarations { get; init; } = null!;
    public IReadOnlyDictionary<Statement, ResolvedSharedDataDeclaration> ResolvedSharedDataDeclarations { get; init; } = null!;
    public IReadOnlyDictionary<Statement, ResolvedCallableDeclaration> ResolvedCallableDeclarations { get; init; } = null!;
    public IReadOnlyDictionary<PropertyDeclaration, ResolvedPropertyDeclaration> ResolvedPropertyDeclarations { get; init; } = null!;
    public IReadOnlyDictionary<Expression, ResolvedPropertyAccessInfo> ResolvedPropertyBindings { get; init; } = null!;
    public IReadOnlyDictionary<GetExpression, ResolvedPropertyAccessInfo> ResolvedProperties { get; init; } = null!;
    public IReadOnlyDictionary<GetExpression, long> ResolvedEnumMemberValues { get; init; } = null!;
    public IReadOnlyDictionary<DotShorthandExpression, long> ResolvedEnumShorthandValues { get; init; } = null!;
    public IReadOnlyDictionary<GetExpression, ResolvedMemberAccessInfo> ResolvedGets { get; init; } = null!;
    public IReadOnlyDictionary<GetExpression, string> ResolvedEnumMemberGets { get; init; } = null!;
    public IReadOnlyDictionary<SetExpression, ResolvedMemberAccessInfo> ResolvedSets { get; init; } = null!;
    public IReadOnlyDictionary<RaiseEventStatement, ResolvedEventInfo> ResolvedRaiseEvents { get; init; } = null!;
    public IReadOnlyDictionary<AddHandlerStatement, ResolvedEventInfo> ResolvedAddHandlers { get; init; } = null!;
    public IReadOnlyDictionary<RemoveHandlerStatement, ResolvedEventInfo> ResolvedRemoveHandlers { get; init; } = null!;
    public IReadOnlyDictionary<EventHandlerDeclaration, ResolvedEventInfo> ResolvedEventHandlers { get; init; } = null!;
    public IReadOnlyDictionary<CallExpression, ResolvedEventInfo> ResolvedSuperEventHandlers { get; init; } = null!;
    public IReadOnlyList<EventHandlerSourceInfo> EventHandlerSources { get; init; } = null!;
    public IReadOnlyList<string> RootImports { get; init; } = null!;
    public IReadOnlyList<ImportScopeRegion> ImportScopes { get; init; } = null!;
}
