using System.Collections.Immutable;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    /// <summary>
    /// Reference-equality keys tell apart separate declaration nodes that may compare equal.
    /// </summary>
    private IBuiltInApiCatalog _builtInApiCatalog = null!; // assigned in constructor before CheckProgram runs

    // Explicit type declarations resolved while collecting top-level declarations.
    // This lets the type checker resolve shared receivers and other type references
    // without re-running ASTResolver over statement nodes it has already discovered.
    private readonly Dictionary<Statement, string> _resolvedTypeDeclarations = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Statement, ResolvedSharedDataDeclaration> _resolvedSharedDataDeclarations =
        new(ReferenceEqualityComparer.Instance);

    // Event handler registry
    private readonly Dictionary<string, Dictionary<string, MemberDescriptor>> _classEventHandlers = new(StringComparer.OrdinalIgnoreCase);

    // Class registry for inheritance and instantiation
    private readonly Dictionary<string, TypeSymbol> _classRegistry = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by qualified name, plus a short-name alias when it refers to the same class.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, TypeSymbol>> _classProperties = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, MemberDescriptor>> _classPropertyDescriptors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _classAutoPropertyOrder = new(StringComparer.OrdinalIgnoreCase);
    // Registry of which classes implement which interfaces (recorded at class declaration time)
    private readonly Dictionary<string, HashSet<string>> _classInterfaces = new();
    // Resolved metadata-backed interface types implemented by each class/type name.
    private readonly Dictionary<string, List<TypeSymbol>> _classInterfaceTypes = new();
    // Resolved semantic interface names implemented by each class declaration.
    private readonly Dictionary<ClassDeclaration, IReadOnlyList<string>> _resolvedImplementedInterfaces =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<ClassDeclaration, string> _resolvedSuperclassNames = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<string, GenericTypeDefinitionDescriptor> _genericTypeDefinitions =
        new(StringComparer.OrdinalIgnoreCase);
    // Registry of shared (Data / class-shared) property names per type
    private readonly Dictionary<string, HashSet<string>> _sharedPropertyNames = new(StringComparer.OrdinalIgnoreCase);
    // Subset of _sharedPropertyNames that were declared via Data _name As Type = initializer
    // (i.e., constants — not allowed as AccessExpression receivers, which would imply
    // member-class semantics the constant doesn't actually have).
    private readonly Dictionary<string, HashSet<string>> _constantNames = new(StringComparer.OrdinalIgnoreCase);

    // Per-Data-constant source-form of the initializer expression. Build a copy-pasteable
    // rendering of the AST so the LSP can show e.g. "Data _ramSize As Integer = 8192" while
    // keeping the metadata serializer untouched.
    private readonly Dictionary<string, Dictionary<string, string>> _constantValues =
        new(StringComparer.OrdinalIgnoreCase);

    // Hierarchy resolution queue — parent references resolved after all class names are registered
    private readonly List<(ClassDeclaration decl, string qualifiedName, string? containingModule, IReadOnlyList<string> imports)>
        _pendingClassHierarchies = new();
    /// <summary>
    /// The presence of a key marks a user class; the value is null when no parent was declared.
    /// </summary>
    private readonly Dictionary<string, TypeSymbol?> _resolvedParentSymbolsByTypeName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names whose placeholder symbol has been replaced by a fully parented one.
    /// </summary>
    private readonly HashSet<string> _materializedClassTypeNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<ClassDeclaration, string> _classTypeNames = new(ReferenceEqualityComparer.Instance);

    // Names of types that exist in this Telsaren program — user-declared classes / interfaces.
    private readonly HashSet<string> _declaredTypeNames = new(StringComparer.OrdinalIgnoreCase);
}
