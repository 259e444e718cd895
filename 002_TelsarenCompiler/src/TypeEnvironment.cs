namespace Telsaren.Compiler;

/// <summary>
/// One lexical scope of the type checker. A child scope starts with its parent's context (class,
/// method, expected types, block flags) and its own bindings; lookups walk outwards through the
/// parents. Value declarations are recorded once for the whole chain, in declaration order.
/// </summary>
public sealed class TypeEnvironment
{
    private readonly TypeEnvironment? _parent;
    private readonly Dictionary<string, Binding> _bindings = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SourceSpan> _constants = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ResolvedValueDeclaration> _valueDeclarations;
    private readonly int[] _nextScopeId;
    private CallableAnalysis _callable;

    public TypeEnvironment(TypeEnvironment? parent)
    {
        _parent = parent;
        _valueDeclarations = parent?._valueDeclarations ?? new List<ResolvedValueDeclaration>();
        _nextScopeId = parent?._nextScopeId ?? new int[1];
        ScopeId = _nextScopeId[0]++;
        _callable = parent?._callable ?? new CallableAnalysis(-1);
        if (parent == null)
            return;
        CurrentClass = parent.CurrentClass;
        CurrentSuperclass = parent.CurrentSuperclass;
        CurrentMeType = parent.CurrentMeType;
        CurrentMethodName = parent.CurrentMethodName;
        CurrentMethodIsShared = parent.CurrentMethodIsShared;
        CurrentInheritedEventHandler = parent.CurrentInheritedEventHandler;
        CurrentCallableIsInheritedEventBlock = parent.CurrentCallableIsInheritedEventBlock;
        ExpectedReturnType = parent.ExpectedReturnType;
        ExpectedReturnIsArray = parent.ExpectedReturnIsArray;
        ExpectedDotShorthandType = parent.ExpectedDotShorthandType;
        IsInAsyncMethod = parent.IsInAsyncMethod;
        IsInCatchBlock = parent.IsInCatchBlock;
        IsInFinallyBlock = parent.IsInFinallyBlock;
        IsInLockBlock = parent.IsInLockBlock;
    }

    public int ScopeId { get; }
    public bool IsRootScope => _parent == null;

    public TypeSymbol? CurrentClass { get; set; }
    public TypeSymbol? CurrentSuperclass { get; set; }
    public TypeSymbol? CurrentMeType { get; set; }
    public string? CurrentMethodName { get; set; }
    public bool CurrentMethodIsShared { get; set; }
    public EventLookupResult? CurrentInheritedEventHandler { get; set; }
    public bool CurrentCallableIsInheritedEventBlock { get; set; }
    public TypeSymbol? ExpectedReturnType { get; set; }
    public bool ExpectedReturnIsArray { get; set; }
    public TypeSymbol? ExpectedDotShorthandType { get; set; }
    public bool IsInAsyncMethod { get; set; }
    public bool IsInCatchBlock { get; set; }
    public bool IsInFinallyBlock { get; set; }
    public bool IsInLockBlock { get; set; }

    /// <summary>Every value declaration recorded in this scope chain, in order.</summary>
    public IReadOnlyList<ResolvedValueDeclaration> ValueDeclarations => _valueDeclarations;

    /// <summary>True once an Await was checked in the callable this scope belongs to.</summary>
    public bool HasAwaitExpression => _callable.HasAwait;

    public TypeEnvironment BeginScope() => new(this);

    /// <summary>Marks this scope as the body of a new callable: awaits and locality count from here.</summary>
    public void StartCallableAnalysis() => _callable = new CallableAnalysis(ScopeId);

    public void RecordAwaitExpression() => _callable.HasAwait = true;

    public void Define(string name, TypeSymbol type) => _bindings[name] = new Binding(type, BindingKind.Value);

    public void DefineWithLocation(string name, TypeSymbol type, SourceLocation location, int length)
        => _bindings[name] = new Binding(type, BindingKind.Variable) { Location = location, Length = length };

    public void DefineParameter(string name, TypeSymbol type, SourceLocation location, int length)
        => _bindings[name] = new Binding(type, BindingKind.Parameter) { Location = location, Length = length };

    public void DefineType(string name, TypeSymbol type) => _bindings[name] = new Binding(type, BindingKind.TypeName);

    public void DefineMemberConstant(string name, TypeSymbol type, string container)
        => _bindings[name] = new Binding(type, BindingKind.MemberConstant) { Container = container };

    public void DefineCallableName(string name, CallableBindingKind kind)
        => _bindings[name] = new Binding(TypeSymbol.Unknown, BindingKind.Callable) { CallableKind = kind };

    public void DefineAsArray(string name)
    {
        if (FindScope(name) is { } scope)
            scope._bindings[name] = scope._bindings[name] with { IsArray = true };
    }

    /// <summary>Declares a constant in this scope; false, with the first declaration's span, when one of that name is already here.</summary>
    public bool TryDeclareConstant(string name, SourceSpan span, out SourceSpan previousDeclaration)
    {
        if (_constants.TryGetValue(name, out previousDeclaration))
            return false;
        _constants[name] = span;
        return true;
    }

    /// <summary>Records a declaration under the name's nearest binding, stamped with this scope and callable.</summary>
    public void RecordValueDeclaration(string name, ResolvedValueDeclaration declaration)
    {
        var recorded = declaration with { ScopeId = ScopeId, IsCallableLocal = _callable.ScopeId >= 0 };
        _valueDeclarations.Add(recorded);
        if (FindScope(name) is { } scope)
            scope._bindings[name] = scope._bindings[name] with { Declaration = recorded };
    }

    public TypeSymbol? Lookup(string name) => Find(name)?.Type;

    public ResolvedValueDeclaration? LookupValueDeclaration(string name) => Find(name)?.Declaration;

    public bool IsTypeNameBinding(string name) => Find(name)?.Kind == BindingKind.TypeName;

    public bool IsArrayVariable(string name) => Find(name)?.IsArray == true;

    public bool IsTrackedVariableOrParameter(string name)
        => Find(name)?.Kind is BindingKind.Variable or BindingKind.Parameter;

    public CallableBindingKind? GetCallableBindingKind(string name)
        => Find(name) is { Kind: BindingKind.Callable } binding ? binding.CallableKind : null;

    public bool TryGetMemberConstantContainer(string name, out string container)
    {
        container = Find(name) is { Kind: BindingKind.MemberConstant } binding ? binding.Container! : null!;
        return container != null;
    }

    /// <summary>True when the nearest binding of the name lies inside the callable being checked.</summary>
    public bool IsNearestBindingInsideCurrentCallable(string name)
    {
        if (_callable.ScopeId < 0)
            return false;
        for (var scope = this; scope != null; scope = scope._parent)
        {
            if (scope._bindings.ContainsKey(name))
                return true;
            if (scope.ScopeId == _callable.ScopeId)
                return false;
        }
        return false;
    }

    /// <summary>What an enclosing scope (not this one) already binds under the name.</summary>
    public EnclosingShadowedSymbolKind GetEnclosingShadowedSymbolKind(string name)
    {
        var binding = _parent?.Find(name);
        return binding?.Kind switch
        {
            BindingKind.Variable or BindingKind.Parameter => EnclosingShadowedSymbolKind.VariableOrParameter,
            BindingKind.MemberConstant => EnclosingShadowedSymbolKind.MemberConstant,
            _ => EnclosingShadowedSymbolKind.None
        };
    }

    public void MarkRead(string name)
    {
        if (FindScope(name) is { } scope)
            scope._bindings[name] = scope._bindings[name] with { IsRead = true };
    }

    /// <summary>
    /// The variables (or parameters) declared in this scope that were never read, each returned
    /// once: a later call does not return them again.
    /// </summary>
    public IReadOnlyList<(string Name, SourceLocation Location, int Length)> TakeUnreadBindings(bool parameters)
    {
        var kind = parameters ? BindingKind.Parameter : BindingKind.Variable;
        var unread = _bindings
            .Where(pair => pair.Value is { IsRead: false, IsReported: false, Location: not null } binding && binding.Kind == kind)
            .Select(pair => (pair.Key, pair.Value.Location!.Value, pair.Value.Length))
            .ToList();
        foreach (var (name, _, _) in unread)
            _bindings[name] = _bindings[name] with { IsReported = true };
        return unread;
    }

    private Binding? Find(string name) => FindScope(name)?._bindings[name];

    private TypeEnvironment? FindScope(string name)
    {
        for (var scope = this; scope != null; scope = scope._parent)
            if (scope._bindings.ContainsKey(name))
                return scope;
        return null;
    }

    private enum BindingKind { Value, Variable, Parameter, TypeName, MemberConstant, Callable }

    private sealed record Binding(TypeSymbol Type, BindingKind Kind)
    {
        public SourceLocation? Location { get; init; }
        public int Length { get; init; }
        public bool IsArray { get; init; }
        public bool IsRead { get; init; }
        public bool IsReported { get; init; }
        public string? Container { get; init; }
        public CallableBindingKind? CallableKind { get; init; }
        public ResolvedValueDeclaration? Declaration { get; init; }
    }

    private sealed class CallableAnalysis(int scopeId)
    {
        public int ScopeId { get; } = scopeId;
        public bool HasAwait { get; set; }
    }
}
