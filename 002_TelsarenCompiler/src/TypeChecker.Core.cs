
/*
 * Keeps shared type-checking state: a built-in API catalog that is narrowed to the member being
 * checked, and tables tying declaration statements to resolved callable descriptors. Errors and
 * warnings are exposed as read-only results.
 */
namespace Telsaren.Compiler;

/// <summary>
/// Type checker for the Telsaren programming language.
/// </summary>
public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    private readonly IBuiltInApiCatalog _rootBuiltInApiCatalog;
    private IBuiltInApiCatalog _builtInApiCatalog;
    /// <summary>
    /// Narrows the active catalog to a view for this member, owned by the current class or else the
    /// module. The prior catalog is handed to the returned scope object.
    /// </summary>
    private IDisposable EnterMemberCatalog(string name)
    {
        var previous = _builtInApiCatalog;
        _builtInApiCatalog = _rootBuiltInApiCatalog.ForMember(_environment.CurrentClass?.Name ?? CurrentModuleQualifiedName, name);
        return new MemberCatalogScope(this, previous);
    }
    private const int MethodComplexityWarningThreshold = 30;
    private const int LargeElseIfChainThreshold = 3;
    private readonly IReadOnlyDictionary<string, string> _sourceTexts;
    private readonly IReadOnlyList<EventHandlerSourceInfo> _configuredEventHandlerSources;
    private DurationMigrationEntry? _durationPropertyWriteContext;
    private bool _currentMethodHasValueReturn = false;
    /// <summary>
    /// List keys compare by reference, so lookups need the same block list instance, not an equal
    /// one.
    /// </summary>
    private readonly IReadOnlyDictionary<List<Statement>, SourceSpan> _blockRegions;
    private void RecordCallableDeclaration(Statement statement, ResolvedCallableDeclaration callable,
        bool onlyIfMissing = false)
    {
        // With onlyIfMissing set, an earlier resolution for this statement is kept unchanged.
        if (onlyIfMissing && _resolvedCallableDeclarations.ContainsKey(statement))
        {
            return;
        }

        // When a statement is re-resolved to a different descriptor, the old descriptor loses its
        // ownership entry.
        if (_resolvedCallableDeclarations.TryGetValue(statement, out var previous) &&
            !ReferenceEquals(previous.Descriptor, callable.Descriptor))
        {
            _sourceCallableDeclarations.Remove(previous.Descriptor);
        }

        _resolvedCallableDeclarations[statement] = callable;
        // A descriptor claimed by two statements gets null, marking it as having no single source
        // owner; for example, A then B both resolving to D leaves D mapped to null.
        if (_sourceCallableDeclarations.TryGetValue(callable.Descriptor, out var sourceOwner) &&
            !ReferenceEquals(sourceOwner, statement))
        {
            _sourceCallableDeclarations[callable.Descriptor] = null;
        }
        else
        {
            _sourceCallableDeclarations[callable.Descriptor] = statement;
        }
    }

    /// <summary>
    /// Gets the list of type checking errors.
    /// </summary>
    public IReadOnlyList<TypeCheckerError> Errors => _errors;

    /// <summary>
    /// Checks if there are any type errors.
    /// </summary>
    public bool HasErrors => _errors.Count > 0;

    /// <summary>
    /// Gets the list of type checking warnings.
    /// </summary>
    public IReadOnlyList<TypeCheckerWarning> Warnings => _warnings;

    /// <summary>
    /// Checks if there are any type checking warnings.
    /// </summary>
    public bool HasWarnings => _warnings.Count > 0;
}
