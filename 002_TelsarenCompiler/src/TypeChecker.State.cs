/*
 * Holds the working state of a Telsaren type checker that visits both expressions and statements
 * and produces a TypeSymbol for each. Errors and warnings build up in two lists. Per-node tables
 * record what each syntax node resolved to, and name-keyed registries describe the declared
 * classes, methods, constants, enums and events. A few mutable fields and stacks track the current
 * scope, module, class and import context. The constructor only stores the caller's inputs and
 * fills in defaults, so a checker built with no arguments works against the shared built-in
 * registry and empty source data.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    /// <summary>
    /// Errors and warnings are plain lists, so they keep the order in which they are added, and a
    /// repeated message is stored again unless a guard set prevents it.
    /// </summary>
    private readonly List<TypeCheckerError> _errors = new();
    private readonly List<TypeCheckerWarning> _warnings = new();
    /// <summary>
    /// The outer key matches names without regard to case. The inner dictionaries get their own
    /// comparers wherever they are created.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, EventHandlerSourceInfo>> _eventHandlerSources = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ambiguousEventHandlerSources = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every parameter is optional. Each null argument except blockRegions is replaced by a
    /// non-null default.
    /// </summary>
    public TypeChecker(
        IBuiltInApiCatalog? builtInApiCatalog = null,
        IReadOnlyDictionary<string, string>? sourceTexts = null,
        IReadOnlyList<EventHandlerSourceInfo>? eventHandlerSources = null,
        IReadOnlyDictionary<List<Statement>, SourceSpan>? blockRegions = null)
    {
        // A null catalog falls back to the process-wide BuiltInTypeRegistry.Instance. Right after
        // construction, both catalog fields point to the same object.
        _builtInApiCatalog = builtInApiCatalog ?? BuiltInTypeRegistry.Instance;
        _rootBuiltInApiCatalog = _builtInApiCatalog;
        // Only the fallback map ignores case. A dictionary passed in by the caller keeps whatever
        // comparer it was built with.
        _sourceTexts = sourceTexts ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _configuredEventHandlerSources = eventHandlerSources ?? Array.Empty<EventHandlerSourceInfo>();
        // Unlike the other inputs, the block-region map stays null when it is omitted, so any code
        // that reads it must allow for null.
        _blockRegions = blockRegions;
    }

    /// <summary>
    /// This field is not readonly and starts as an environment built with a null argument. That
    /// lets it be replaced as the checker moves through scopes.
    /// </summary>
    private TypeEnvironment _environment = new(null);
    /// <summary>
    /// Flow starts as FallThrough before any statement has been checked.
    /// </summary>
    private StatementFlow _statementFlow = StatementFlow.FallThrough;
    /// <summary>
    /// The sets and maps built with ReferenceEqualityComparer.Instance key on node identity. Two
    /// separate expression objects that compare equal by value still get separate entries, so a
    /// mark on one node never carries over to a look-alike node elsewhere in the tree.
    /// </summary>
    private readonly HashSet<Expression> _callCalleeContext = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Expression> _addressOfTargetContext = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Set.Add returns false for a node that is already present. Membership can therefore mark a
    /// node whose diagnostic has already been recorded, even if the node is visited again.
    /// </summary>
    private readonly HashSet<Expression> _reportedMethodAsValue = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Expression> _reportedUndefinedIdentifiers = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Expression> _reportedMissingMembers = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Expression> _reportedReadonlyByRefArguments = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The node-keyed dictionaries from here on, unless they name a comparer, use the default
    /// equality of their key type. That is reference identity unless the node type overrides
    /// Equals, so it can differ from the explicit reference-equality tables.
    /// </summary>
    private readonly Dictionary<CallExpression, ResolvedCallInfo> _resolvedCalls = new();
    private readonly Dictionary<CallExpression, ResolvedOverloadInfo> _resolvedOverloads = new();
    private readonly Dictionary<CallExpression, string> _resolvedRuntimeNativeGlobals = new();
    private readonly Dictionary<CallExpression, string> _resolvedCallDisplayNames = new();
    private readonly Dictionary<NewExpression, ResolvedCallInfo> _resolvedConstructors = new();
    private readonly Dictionary<CallExpression, NewExpression> _resolvedClassConstructions = new();
    private readonly Dictionary<CallExpression, string> _resolvedCasts = new();
    private readonly Dictionary<Expression, string> _resolvedTypeNames = new();
    /// <summary>
    /// This table is keyed by a source span (offset and length) rather than by a node. Two type
    /// references with the same span share one entry, and a later write replaces the earlier one.
    /// </summary>
    private readonly Dictionary<(int Offset, int Length), string> _resolvedDeclaredTypeNames = new();
    private readonly Dictionary<Token, TypeSymbol> _resolvedTypeTokens = new();
    private readonly Dictionary<AddressOfExpression, Statement> _resolvedAddressDeclarations = new();
    private readonly Dictionary<Expression, ResolvedModuleMemberInfo> _resolvedModuleMembers = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Expression> _implicitNativeProperties = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Expression, string> _implicitCasts = new();
    private readonly Dictionary<ForStatement, TypeSymbol> _forLoopVariableTypes = new();
    /// <summary>
    /// Currency and duration values are stored as 64-bit integers, one per literal or constant
    /// expression.
    /// </summary>
    private readonly Dictionary<Expression, long> _currencyLiteralValues = new();
    private readonly Dictionary<Expression, long> _durationConstantValues = new();
    /// <summary>
    /// The type of each expression is recorded by node identity, alongside declared value types and
    /// parameter types, which are also keyed by identity.
    /// </summary>
    private readonly Dictionary<Expression, TypeSymbol> _expressionTypes = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<AstNode, TypeSymbol> _declaredValueTypes = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Parameter, TypeSymbol> _parameterTypes = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Expression, ResolvedValueDeclaration> _resolvedVariables = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<TryCatchStatement, IReadOnlyList<ResolvedCatchDeclaration>> _catchDeclarations = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// A duration migration counts as the same only when all six fields match. The same property at
    /// a different offset, length, line or column is a separate entry.
    /// </summary>
    private readonly HashSet<(string DeclarationId, string PropertyName, int BindingOffset, int BindingLength, int BindingLine, int BindingColumn)> _reportedDurationMigrations = new();
    private readonly HashSet<Expression> _reportedCurrencyLiteralErrors = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Expression> _reportedDurationConstantErrors = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Expression, string> _runtimeTypeChecks = new();
    private readonly Dictionary<Expression, ResolvedConversionInfo> _userDefinedConversions = new();
    private readonly Dictionary<ArrayLiteralExpression, TypeSymbol> _contextualArrayTypes = new();
    private readonly Dictionary<DictionaryLiteralExpression, TypeSymbol> _contextualDictionaryTypes = new();
    private readonly Dictionary<Expression, ResolvedIndexerInfo> _resolvedIndexers = new();
    private readonly Dictionary<CompoundAssignmentExpression, ResolvedCompoundAssignment> _resolvedCompoundAssignments = new();
    private readonly Dictionary<CallExpression, ResolvedRuntimeGlobalCallInfo> _resolvedRuntimeGlobalCalls = new();
    private readonly Dictionary<CallExpression, IReadOnlyList<TypeSymbol>> _resolvedExplicitCallTypeArguments = new();
    private readonly Dictionary<AddressOfExpression, string> _resolvedGlobalAddresses = new();
    private readonly Dictionary<AddressOfExpression, string> _resolvedMemberAddresses = new();
    private readonly Dictionary<AddressOfExpression, string> _resolvedNativeGlobalAddresses = new();
    private readonly Dictionary<CallExpression, ResolvedRuntimeMemberCallInfo> _resolvedRuntimeMemberCalls = new();
    private readonly Dictionary<GetExpression, ResolvedMemberAccessInfo> _resolvedGets = new();
    private readonly Dictionary<SetExpression, ResolvedMemberAccessInfo> _resolvedSets = new();
    private readonly Dictionary<GetExpression, ResolvedPropertyAccessInfo> _resolvedProperties = new();
    private readonly Dictionary<Statement, string> _resolvedTypeDeclarations = new();
    private readonly Dictionary<Statement, ResolvedCallableDeclaration> _resolvedCallableDeclarations = new();
    /// <summary>
    /// The reverse map from member descriptor to its source statement is keyed by descriptor
    /// identity, so two descriptors with equal contents map independently.
    /// </summary>
    private readonly Dictionary<MemberDescriptor, Statement> _sourceCallableDeclarations = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<PropertyDeclaration, ResolvedPropertyDeclaration> _resolvedPropertyDeclarations = new();
    /// <summary>
    /// Property declarations are also reachable by an (owner id, name) pair. The tuple compares
    /// strings by ordinal, so this key is case-sensitive, unlike the name-keyed class tables.
    /// </summary>
    private readonly Dictionary<(string OwnerId, string Name), ResolvedPropertyDeclaration> _propertyDeclarations = new();
    private readonly Dictionary<Statement, ResolvedSharedDataDeclaration> _resolvedSharedDataDeclarations = new();
    private readonly Dictionary<Expression, ResolvedPropertyAccessInfo> _resolvedPropertyBindings = new();
    private readonly Dictionary<GetExpression, long> _resolvedEnumMemberValues = new();
    private readonly Dictionary<NewExpression, ResolvedOverloadInfo> _resolvedConstructorOverloads = new();
    private readonly Dictionary<MemberDescriptor, string> _extensionMethodOwners = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<DotShorthandExpression, long> _resolvedEnumShorthandValues = new();
    private readonly Dictionary<GetExpression, string> _resolvedEnumMemberGets = new();
    private readonly Dictionary<RaiseEventStatement, ResolvedEventInfo> _resolvedRaiseEvents = new();
    private readonly Dictionary<AddHandlerStatement, ResolvedEventInfo> _resolvedAddHandlers = new();
    private readonly Dictionary<RemoveHandlerStatement, ResolvedEventInfo> _resolvedRemoveHandlers = new();
    private readonly Dictionary<EventHandlerDeclaration, ResolvedEventInfo> _resolvedEventHandlers = new();
    private readonly Dictionary<CallExpression, ResolvedEventInfo> _resolvedSuperEventHandlers = new();
    private readonly Dictionary<string, Dictionary<string, MemberDescriptor>> _classEventHandlers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ValueTuple compares its string member ordinally and case-sensitively. The same name spelled
    /// in a different case at the same location is a new entry here.
    /// </summary>
    private readonly HashSet<(string Name, SourceLocation Location)> _reportedUnknownTypes = new();
    private readonly HashSet<(string Name, SourceLocation Location)> _reportedAmbiguousNestedEnumTypes = new();
    /// <summary>
    /// Private member declarations, keyed by owner and then name, store a location and an access
    /// offset. The matching _calledMethods, _readFields and _readConstants sets hold names that
    /// have been used. The outer keys ignore case, and the inner comparers are set where the inner
    /// collections are created.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, (SourceLocation Location, int AccessOffset)>> _privateMethodDeclarations = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _calledMethods = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, (SourceLocation Location, int AccessOffset)>> _privateFieldDeclarations = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _readFields = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, (SourceLocation Location, int AccessOffset)>> _privateConstantDeclarations = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _readConstants = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _constantContainerAliases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Class lookups by name ignore case, so "Widget" and "WIDGET" resolve to the same entry.
    /// </summary>
    private readonly Dictionary<string, TypeSymbol> _classRegistry = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, TypeSymbol>> _classProperties = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, MemberDescriptor>> _classPropertyDescriptors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _classAutoPropertyOrder = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, int>> _classFieldSlots = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, TypeSymbol>> _classMethods = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TypeSymbol> _globalMethods = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Global and per-class method signatures are lists, so several overloads can share one
    /// case-insensitive name.
    /// </summary>
    private readonly Dictionary<string, List<MemberDescriptor>> _globalMethodSignatures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, List<MemberDescriptor>>> _classMethodSignatures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, MemberDescriptor>> _classEvents = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<MemberDescriptor>> _extensionMethods = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _classInterfaces = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<TypeSymbol>> _classInterfaceTypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<ClassDeclaration, IReadOnlyList<string>> _resolvedImplementedInterfaces = new();
    private readonly Dictionary<ClassDeclaration, string> _resolvedSuperclassNames = new();
    private readonly Dictionary<string, GenericTypeDefinitionDescriptor> _genericTypeDefinitions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Active generic parameter names map to an int, and the constraint table stores a list of
    /// constraint-name lists per parameter name.
    /// </summary>
    private readonly Dictionary<string, int> _activeGenericTypeParameters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This field is not readonly, so the whole map of generic method parameters can be replaced
    /// rather than only cleared.
    /// </summary>
    private Dictionary<string, TypeSymbol> _runtimeGenericMethodParameters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<IReadOnlyList<string>>> _activeGenericTypeParameterConstraints = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Enum member values are 64-bit, keyed case-insensitively first by enum and then by member.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, long>> _enumValues = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _interfaceNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _moduleNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _sharedPropertyNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _constantNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, string>> _constantValues = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TypeSymbol> _globalConstantTypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _globalConstantValues = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _rootImports = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ImportScopeRegion> _scopeRegions = new();
    /// <summary>
    /// The value -1 means no scope region is current. It is not a valid index into _scopeRegions,
    /// so it must be checked before indexing.
    /// </summary>
    private int _currentScopeRegionId = -1;
    /// <summary>
    /// These three stacks hold the innermost import set, module and class on top. Calling Peek or
    /// Pop on an empty stack throws InvalidOperationException.
    /// </summary>
    private readonly Stack<HashSet<string>> _importScopes = new();
    private readonly Stack<string> _moduleContext = new();
    private readonly Stack<string> _classTypeContext = new();
    private readonly Dictionary<string, HashSet<string>> _classNestedEnumNamesByShortName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each queued entry pairs a class declaration with two strings and a list of strings, stored
    /// in insertion order.
    /// </summary>
    private readonly List<(ClassDeclaration, string, string, IReadOnlyList<string>)> _pendingClassHierarchies = new();
    private readonly Dictionary<string, TypeSymbol> _resolvedParentSymbolsByTypeName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Class type names use a case-insensitive set, while the declaration-to-name maps below are
    /// keyed by declaration node.
    /// </summary>
    private readonly HashSet<string> _materializedClassTypeNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<ClassDeclaration, string> _classTypeNames = new();
    private readonly Dictionary<InterfaceDeclaration, string> _interfaceTypeNames = new();
    private readonly Dictionary<ModuleDeclaration, string> _moduleTypeNames = new();
    private readonly HashSet<string> _namespaceNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _declaredTypeNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DeprecationInfo> _typeDeprecations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A deprecation counts as already reported only for the same location and target together. The
    /// target string is compared case-sensitively.
    /// </summary>
    private readonly HashSet<(SourceLocation Location, string Target)> _reportedDeprecations = new();
}
