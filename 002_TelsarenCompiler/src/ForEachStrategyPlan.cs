/*
 * Decides, for each For Each loop, whether to iterate by array index or through the general
 * indexed-or-enumerator path, based on a container hint computed for its collection expression. It
 * walks the declaration-ordered statement tree once, tracking hints for locals in nested scopes
 * and for top-level or module-level declarations. Each Finally body is walked once per exit path
 * (normal, each catch, unhandled, and each early Return/Exit/Continue that leaves it), and every
 * walk gets a fresh context number. Loops, transfers and Finally plans are therefore keyed by
 * (context, node), so each duplicated copy of a node gets its own entry. Build runs the walk, then
 * exposes read-only views of the results.
 */
using System.Collections.Immutable;

using System.Collections.ObjectModel;

namespace Telsaren.Compiler;

/// <summary>Freezes statement contexts, loop scopes, loop bindings, collection hints, transfer targets, and finally copies.</summary>
public sealed class ForEachStrategyPlan
{
    private readonly TypeCheckResult _facts;
    private readonly CancellationToken _cancellation;
    /// <summary>
    /// Context of the code being walked: 0 for ordinary code, or the number of the Finally copy
    /// being walked; it is part of every result key.
    /// </summary>
    private int _context;
    /// <summary>
    /// Last context number handed out; pre-incremented, so the first Finally copy gets context 1.
    /// </summary>
    private int _nextContext;
    /// <summary>
    /// Last transfer number handed out; each Return, Exit or Continue gets the next one, starting
    /// at 1.
    /// </summary>
    private int _nextTransfer;
    /// <summary>
    /// Scope nesting depth: 0 means top level (declarations may become globals), and any positive
    /// value means declarations are locals.
    /// </summary>
    private int _depth;
    /// <summary>
    /// Number of enclosing loops in the current callable; compared with a try region's recorded
    /// count to decide whether Exit or Continue leaves that region.
    /// </summary>
    private int _loops;
    private string? _module;
    private string? _class;
    /// <summary>
    /// Keys pair the current context with the node, so a loop inside a Finally body walked three
    /// times gets three entries.
    /// </summary>
    private readonly Dictionary<(int, ForEachStatement), ForEachStrategy> _strategies = [];
    private readonly Dictionary<(int, AstNode), int> _transfers = [];
    private readonly Dictionary<(int, TryCatchStatement), FinallyBuilder> _finally = [];
    public IReadOnlyDictionary<(int, ForEachStatement), ForEachStrategy> Strategies { get; private set; } = null!;
    public IReadOnlyDictionary<(int, AstNode), int> Transfers { get; private set; } = null!;
    public IReadOnlyDictionary<(int, TryCatchStatement), FinallyEmissionPlan> FinallyCopies { get; private set; } = null!;
    /// <summary>
    /// Keyed by the declaration name, or "Module.Name" inside a module, compared
    /// case-insensitively.
    /// </summary>
    private readonly Dictionary<string, ContainerEmissionHint> _globals = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by declaration, parameter, loop node, property (setter value), or a (try, catch index)
    /// pair for catch variables.
    /// </summary>
    private Dictionary<object, ContainerEmissionHint> _locals = [];
    /// <summary>
    /// Try regions whose Try or Catch body is currently being walked, outermost first, with their
    /// owning context and loop count at entry.
    /// </summary>
    private List<(TryCatchStatement Node, int Owner, int Loops)> _regions = [];
    private ForEachStrategyPlan(TypeCheckResult facts, CancellationToken cancellation) { _facts = facts; _cancellation = cancellation; }
    /// <summary>Builds the immutable operation-scoped plan.</summary>
    public static ForEachStrategyPlan Build(List<Statement> statements, TypeCheckResult facts, CancellationToken cancellation = default)
    {
        var plan = new ForEachStrategyPlan(facts, cancellation);
        // Statements are walked in the order TypeDeclarationOrderer produces, not necessarily
        // source order.
        plan.Statements(TypeDeclarationOrderer.Order(statements, facts));
        plan.Strategies = new ReadOnlyDictionary<(int, ForEachStatement), ForEachStrategy>(plan._strategies);
        plan.Transfers = new ReadOnlyDictionary<(int, AstNode), int>(plan._transfers);
        // Each Finally builder is frozen into an immutable plan only after the whole walk, because
        // later transfers can still add copies to outer regions.
        plan.FinallyCopies = new ReadOnlyDictionary<(int, TryCatchStatement), FinallyEmissionPlan>(plan._finally.ToDictionary(p => p.Key, p => p.Value.Freeze()));
        return plan;
    }
    private ContainerEmissionHint Read(VariableExpression node)
    {
        if (_facts.ResolvedVariables.TryGetValue(node, out var d))
        {
            // A parameter wins over a declaration; a catch variable instead uses the same (try,
            // index) key the catch walk stores.
            var key = d.Parameter is null ? (object)d.Declaration! : d.Parameter;
            if (d.Catch is { } catchDeclaration) key = (catchDeclaration.Owner, catchDeclaration.Index);
            if (key is not null && _locals.TryGetValue(key, out var local)) return local;
        }
        // When the name is not a tracked local, a resolved module member takes its hint from its
        // type; otherwise the global table is looked up by the bare name.
        if (_facts.ResolvedModuleMembers.TryGetValue(node, out var module)) return ContainerHintRules.Type(module.Type);
        return _globals.GetValueOrDefault(node.Name.Lexeme);
    }
    private ContainerEmissionHint Hint(Expression node) => ContainerHintRules.Expression(node, Read);
    /// <summary>
    /// Every local added during the scope, including by declare, is removed afterwards; keys that
    /// already existed keep their possibly reassigned hint.
    /// </summary>
    private void Scoped(List<Statement> statements, Action? declare = null)
    {
        var before = _locals.Keys.ToHashSet();
        _depth++;
        try { declare?.Invoke(); Statements(statements); }
        finally
        {
            foreach (var key in _locals.Keys.Where(key => !before.Contains(key)).ToArray()) _locals.Remove(key);
            _depth--;
        }
    }
    private void Callable(List<Parameter> parameters, List<Statement> body, object? extraLocal = null)
    {
        // Locals, try regions and loop count are saved and reset, so a nested function neither
        // sees outer locals nor sends its Return through outer Finally blocks; _context is not
        // reset.
        var outer = (_locals, _regions, _depth, _loops);
        _locals = []; _regions = []; _depth = 1; _loops = 0;
        try
        {
            foreach (var parameter in parameters) _locals.Add(parameter, ContainerEmissionHint.Unknown);
            if (extraLocal is not null) _locals.Add(extraLocal, ContainerEmissionHint.Unknown);
            // Default values are walked after parameters are registered, so they can read
            // parameter hints.
            foreach (var parameter in parameters) if (parameter.DefaultValue is not null) Expression(parameter.DefaultValue);
            Statements(body);
        }
        finally { (_locals, _regions, _depth, _loops) = outer; }
    }
    private int FinallyCopy(TryCatchStatement node)
    {
        // Always allocates a new context, even when there is no Finally body, so every exit path
        // has a distinct number.
        var outer = _context;
        _context = ++_nextContext;
        var context = _context;
        try { Scoped(node.FinallyBody ?? [], null); return context; }
        finally { _context = outer; }
    }
    /// <summary>
    /// Regions are scanned innermost to outermost, each getting a new Finally copy for this
    /// transfer. Exit and Continue stop at the first region entered at a lower loop count, since
    /// the loop being left lies inside that try. For example, Exit at _loops 1 inside a try
    /// recorded at 1, nested in a try recorded at 0, copies only the inner Finally. While a copy is
    /// walked, _regions is cut to the regions outside it, so a transfer inside that Finally only
    /// runs outer Finally blocks.
    /// </summary>
    private void EarlyFinally(AstNode node, bool isReturn)
    { var transfer = ++_nextTransfer; _transfers.Add((_context, node), transfer); var regions = _regions; try { for (int i = regions.Count - 1; i >= 0; i--) { if (!isReturn && regions[i].Loops < _loops) break; _regions = regions.Take(i).ToList(); var r = regions[i]; _finally[(r.Owner, r.Node)].Transfers.Add(transfer, FinallyCopy(r.Node)); } } finally { _regions = regions; } }
    private void Statements(IEnumerable<Statement> statements)
    {
        foreach (var statement in statements)
        {
            // Cancellation is checked before each statement and each expression.
            _cancellation.ThrowIfCancellationRequested();
            switch (statement)
            {
                case VarDeclaration declaration:
                {
                    var hint = ContainerHintRules.Declaration(declaration, Read);
                    // A top-level declaration becomes a global only when its hint is known and it
                    // is not inside a class distinct from the current module.
                    if (_depth > 0) _locals[declaration] = hint; else if (hint != ContainerEmissionHint.Unknown && (_class is null || _class == _module)) _globals[_module is null ? declaration.Name.Lexeme : $"{_module}.{declaration.Name.Lexeme}"] = hint;
                    if (declaration.Initializer is not null) Expression(declaration.Initializer);
                    break;
                }
                case ConstDeclaration constant:
                    if (_depth > 0) _locals[constant] = ContainerEmissionHint.Unknown;
                    else if (_class is null || _class == _module) { var hint = Hint(constant.Initializer); if (hint != ContainerEmissionHint.Unknown) _globals[_module is null ? constant.Name.Lexeme : $"{_module}.{constant.Name.Lexeme}"] = hint; }
                    Expression(constant.Initializer);
                    break;
                case ExpressionStatement expression:
                    Expression(expression.Expression);
                    break;
                case ReturnStatement returns:
                    if (returns.Value is not null) Expression(returns.Value);
                    // The returned value is walked before the transfer is recorded, so loops in
                    // the value expression stay in the current context.
                    EarlyFinally(returns, true);
                    break;
                case ExitStatement or ContinueStatement:
                    EarlyFinally(statement, false);
                    break;
                case ThrowStatement throws:
                    Expression(throws.Value);
                    break;
                case BlockStatement block:
                    Scoped(block.Statements);
                    break;
                case LockStatement locked:
                    Expression(locked.Expression);
                    Scoped(locked.Body);
                    break;
                case IfStatement branch:
                    Expression(branch.Condition);
                    Scoped(branch.ThenBranch);
                    foreach (var item in branch.ElseIfBranches) { Expression(item.Condition); Scoped(item.Body); }
                    Scoped(branch.ElseBranch ?? []);
                    break;
                case WhileStatement loop:
                    _loops++;
                    Expression(loop.Condition);
                    Scoped(loop.Body);
                    _loops--;
                    break;
                case DoLoopStatement loop:
                    _loops++;
                    // The condition is walked before the body for pre-test loops and after it for
                    // post-test loops, matching the order in which it runs.
                    if (loop.Kind is DoLoopKind.PreTestWhile or DoLoopKind.PreTestUntil) Expression(loop.Condition!);
                    Scoped(loop.Body);
                    if (loop.Kind is DoLoopKind.PostTestUntil or DoLoopKind.PostTestWhile) Expression(loop.Condition!);
                    _loops--;
                    break;
                case ForStatement loop:
                    _loops++;
                    // The outer scope holds the loop variable (keyed by the For node) around the
                    // bounds and the body, then removes it.
                    Scoped([], () =>
                    {
                        _locals[loop] = ContainerEmissionHint.Unknown;
                        Expression(loop.Start);
                        Expression(loop.End);
                        if (loop.Step is not null) Expression(loop.Step);
                        Scoped(loop.Body);
                    });
                    _loops--;
                    break;
                case ForEachStatement loop:
                {
                    // Only an Array hint selects indexed array iteration; every other hint,
                    // Unknown included, uses the general path.
                    var strategy = Hint(loop.Collection) == ContainerEmissionHint.Array ? ForEachStrategy.ArrayIndexed : ForEachStrategy.FacadeIndexedOrEnumerator;
                    _strategies.Add((_context, loop), strategy);
                    // The hint is taken before the collection is walked, so an assignment inside
                    // the collection expression does not affect this loop's choice.
                    Expression(loop.Collection);
                    _loops++;
                    Scoped(loop.Body, () => _locals[loop] = ContainerEmissionHint.Unknown);
                    _loops--;
                    break;
                }
                case SelectCaseStatement selected:
                    Scoped([], () =>
                    {
                        Expression(selected.TestExpression);
                        foreach (var item in selected.Cases) { foreach (var value in item.Values) Expression(value); Scoped(item.Body); }
                        Scoped(selected.ElseBranch ?? []);
                    });
                    break;
                case TryCatchStatement tried:
                {
                    // The builder is keyed by the context in which the try itself appears, which
                    // transfers later look up through the region's Owner.
                    var owner = _context;
                    var copies = new FinallyBuilder(); _finally.Add((owner, tried), copies);
                    _regions.Add((tried, owner, _loops));
                    Scoped(tried.TryBody);
                    // The try region is popped before the Normal copy, so transfers inside the
                    // Finally body do not target their own try.
                    _regions.RemoveAt(_regions.Count - 1);
                    copies.Normal = FinallyCopy(tried);
                    for (int index = 0; index < tried.CatchClauses.Count; index++)
                    {
                        var clause = tried.CatchClauses[index];
                        Scoped([], () =>
                        {
                            _regions.Add((tried, owner, _loops));
                            // The catch variable is registered under (try, index), the key Read
                            // builds for catch declarations.
                            Scoped(clause.Body, () => _locals[(tried, index)] = ContainerEmissionHint.Unknown);
                            _regions.RemoveAt(_regions.Count - 1);
                            // Each catch gets its own Finally copy, added in clause order so
                            // Catches lines up with CatchClauses.
                            copies.Catches.Add(FinallyCopy(tried));
                        });
                    }
                    copies.Unhandled = FinallyCopy(tried);
                    break;
                }
                case FunctionDeclaration function:
                    Callable(function.Parameters, function.Body);
                    break;
                case SubDeclaration subroutine:
                    Callable(subroutine.Parameters, subroutine.Body);
                    break;
                case ConstructorDeclaration constructor:
                    Callable(constructor.Parameters, constructor.Body);
                    break;
                case DestructorDeclaration:
                    Callable([], ((DestructorDeclaration)statement).Body);
                    break;
                case EventHandlerDeclaration handler:
                    Callable(handler.Parameters, handler.Body);
                    break;
                case PropertyDeclaration property:
                    if (property.GetBody is not null) Callable([], property.GetBody);
                    // The setter gets the property node itself as an extra local, standing for its
                    // incoming value.
                    if (property.SetBody is not null) Callable([], property.SetBody, property);
                    if (!property.IsComputed && property.Initializer is not null) Expression(property.Initializer);
                    break;
                case ClassDeclaration declaration:
                    var previous = _class;
                    // The resolved type name is used when one exists, otherwise the declared name;
                    // it is compared with _module to tell a module's own members from a nested
                    // class.
                    _class = _facts.ResolvedTypeDeclarations.GetValueOrDefault(declaration, declaration.Name.Lexeme);
                    Statements(declaration.Members);
                    _class = previous;
                    break;
                case ModuleDeclaration module:
                    var saved = (_module, _class);
                    // A module sets both the module and class names, so its direct members count
                    // as module-level globals.
                    _module = _class = _facts.ResolvedTypeDeclarations.GetValueOrDefault(module, module.Name.Lexeme);
                    Statements(module.Members);
                    (_module, _class) = saved;
                    break;
                case NamespaceDeclaration @namespace:
                    Statements(@namespace.Members);
                    break;
            }
        }
    }
    private void Expression(Expression node)
    {
        _cancellation.ThrowIfCancellationRequested();
        switch (node)
        {
            case AssignmentExpression assignment:
                // Only an existing local's hint is replaced by the assigned value's hint;
                // assignments to globals leave the global table unchanged.
                if (_facts.ResolvedVariables.TryGetValue(assignment, out var d) && (d.Parameter ?? (object?)d.Declaration) is { } local && _locals.ContainsKey(local)) _locals[local] = Hint(assignment.Value);
                Expression(assignment.Value); break;
            case GroupingExpression grouping: Expression(grouping.Inner); break;
            case UnaryExpression unary: Expression(unary.Operand); break;
            case BinaryExpression binary: Expression(binary.Left); Expression(binary.Right); break;
            case LogicalExpression logical: Expression(logical.Left); Expression(logical.Right); break;
            case ConditionalExpression conditional: Expression(conditional.Condition); Expression(conditional.ThenBranch); Expression(conditional.ElseBranch); break;
            case CallExpression call: Expression(call.Callee); foreach (var a in call.Arguments) Expression(a); break;
            case NewExpression @new: foreach (var a in @new.Arguments) Expression(a); break;
            case GetExpression get: Expression(get.Object); break;
            case SetExpression set: Expression(set.Object); Expression(set.Value); break;
            case ArrayLiteralExpression literal: foreach (var item in literal.Elements) Expression(item); break;
            case DictionaryLiteralExpression dictionary: foreach (var (key, value) in dictionary.Entries) { Expression(key); Expression(value); } break;
            case IndexExpression index: Expression(index.Object); foreach (var item in index.Indices) Expression(item); break;
            case IndexSetExpression index: Expression(index.Object); foreach (var item in index.Indices) Expression(item); Expression(index.Value); break;
            // With the IsA operator the operand is not walked.
            case CaseIsExpression caseIs: if (caseIs.Operator.Type != TokenType.IsA) Expression(caseIs.Operand); break;
            case CaseRangeExpression range: Expression(range.LowerBound); Expression(range.UpperBound); break;
            case InterpolatedStringExpression interpolated: foreach (var part in interpolated.Parts) Expression(part); break;
            // The inline body is wrapped in an expression statement so it is walked as a callable
            // with its own locals and regions.
            case InlineFunctionExpression inline: Callable(inline.Parameters, [new ExpressionStatement(inline.Body, inline.Location)]); break;
            case AwaitExpression awaited: Expression(awaited.Operand); break;
            case CompoundAssignmentExpression compound: Expression(compound.Target); Expression(compound.Value); break;
        }
    }
    /// <summary>
    /// Normal, Catches and Unhandled hold the context numbers of the Finally copies for each exit
    /// path; Transfers maps each early-transfer number to the context of its copy.
    /// </summary>
    private sealed class FinallyBuilder { internal int Normal; internal readonly List<int> Catches = []; internal int Unhandled; internal readonly Dictionary<int, int> Transfers = []; internal FinallyEmissionPlan Freeze() => new(Normal, Catches.ToImmutableArray(), Unhandled, new ReadOnlyDictionary<int, int>(Transfers)); }
}
