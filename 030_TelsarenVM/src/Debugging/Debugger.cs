/*
 * Evaluates debugger expressions against a paused frame and turns them into watch and watchpoint
 * results. An expression keeps its trimmed source and is compiled lazily for each context: the
 * frame's class plus its local names and types. Each result is cached under a lock until a global
 * it resolved changes type. Evaluation defines each local as a global, detaches the VM's debugger,
 * runs the compiled closure with the frame's Me and Self, and restores both in a finally block.
 * Watches run read-only and share one budget per batch; watchpoints report only when their
 * comparison turns true.
 */
using Telsaren.Compiler;
using Telsaren.DebugProtocol;

namespace Telsaren.VM.Debugging;

/// <summary>
/// Compile does no parsing. It only trims the text and rejects empty input, so syntax errors
/// surface on the first Evaluate through a VM.
/// </summary>
public sealed class DebuggerCompiledExpression
{
    /// <summary>
    /// Guards _compiledByContext so each lookup, and any recompile and store that follows, happens
    /// as one step.
    /// </summary>
    private readonly object _compileLock = new();
    private readonly Dictionary<string, CompiledExpression>
        _compiledByContext = new(StringComparer.Ordinal);

    private DebuggerCompiledExpression(
        string source,
        string? compileError)
    {
        Source = source;
        CompileError = compileError;
    }

    public string Source { get; }
    public string? CompileError { get; }

    public static DebuggerCompiledExpression Compile(
        string expression)
    {
        // Trimming runs before the empty check, so whitespace-only input becomes an empty Source
        // with an error.
        expression = expression.Trim();
        if (string.IsNullOrWhiteSpace(expression))
            return new(expression, "Expression is empty.");

        return new(expression, null);
    }

    /// <summary>
    /// Evaluates the expression using whatever dispatch context the paused
    /// execution exposes. Compiled contexts use the compiler-backed path;
    /// other execution models can provide their native evaluator.
    /// </summary>
    public DebuggerEvalResult Evaluate(
        IDebugExecution execution,
        int frameIndex,
        DebuggerEvaluationPolicy policy = DebuggerEvaluationPolicy.AllowSideEffects) =>
        execution is VM vm
            ? Evaluate(vm, frameIndex, policy)
            : execution.EvaluateExpression(frameIndex, Source, policy);

    public DebuggerEvalResult Evaluate(
        VM vm,
        int frameIndex,
        DebuggerEvaluationPolicy policy =
            DebuggerEvaluationPolicy.AllowSideEffects)
    {
        if (CompileError is not null)
            return DebuggerEvalResult.Fail(CompileError);

        // The frame's locals drive three things: the class context, the cache key, and the globals
        // injected below.
        var locals = vm.GetLocals(frameIndex);
        var (receiver, self, contextClass) = GetDebuggerContext(locals);
        var compiled = GetOrCompile(vm, contextClass, locals);

        if (compiled.Function is null)
            return DebuggerEvalResult.Fail(compiled.Error ??
                "Expression could not be compiled.");

        var savedGlobals = new Dictionary<string, Value>(StringComparer.OrdinalIgnoreCase);
        var injected = new List<string>();
        foreach (var local in locals)
        {
            // Only the first local with a given name (ignoring case) saves the prior global. A
            // later duplicate would otherwise save the first local's injected value as the
            // previous one. Later duplicates still overwrite, so the last one defines the value
            // seen.
            if (!injected.Contains(local.Name, StringComparer.OrdinalIgnoreCase) && vm.TryGetGlobal(local.Name, out var previous))
                savedGlobals[local.Name] = previous;

            vm.DefineGlobal(local.Name, local.Value);
            injected.Add(local.Name);
        }

        // The debugger is detached for the duration of the call and reattached in finally, even
        // when the expression throws.
        var savedDebugger = vm.Debugger;
        vm.Debugger = null;
        try
        {
            var closure = new TelsarenClosure(compiled.Function);
            // The fourth argument is true only when a class context was found in the frame.
            var value = vm.InvokeDebuggerExpression(
                closure,
                receiver,
                self,
                contextClass is not null,
                policy);
            return DebuggerEvalResult.Ok(value);
        }
        catch (DebuggerUnsafeExpressionException unsafeExpression)
        {
            return DebuggerEvalResult.Unsafe(unsafeExpression.Message);
        }
        catch (RuntimeError error)
            when (error.Category == ErrorCategory.NothingReference &&
                  error.Message.StartsWith(
                      "Undefined variable",
                      StringComparison.OrdinalIgnoreCase))
        {
            // Only NothingReference errors whose message begins with "Undefined variable" count as
            // unavailable. Every other exception becomes an ordinary failure with its message.
            return DebuggerEvalResult.Unavailable(error.Message);
        }
        catch (Exception ex)
        {
            return DebuggerEvalResult.Fail(ex.Message);
        }
        finally
        {
            vm.Debugger = savedDebugger;
            // Each injected name gets its saved global back, or is removed if it had none, so the
            // VM's globals end as they began.
            RestoreGlobals(vm, injected, savedGlobals);
        }
    }

    private CompiledExpression GetOrCompile(
        VM vm,
        TelsarenClass? contextClass,
        IReadOnlyList<DebugLocal> locals)
    {
        // The key is built outside the lock; only the cache access is serialized.
        var key = BuildContextKey(contextClass, locals);

        lock (_compileLock)
        {
            // A cached entry is reused only while every global it resolved at compile time still
            // has the same type name, or is still missing.
            if (!_compiledByContext.TryGetValue(key, out var compiled) ||
                !compiled.HasCurrentGlobalTypes(vm))
            {
                compiled = CompileForContext(Source, vm, contextClass, locals);
                _compiledByContext[key] = compiled;
            }

            return compiled;
        }
    }

    private static CompiledExpression CompileForContext(
        string expression,
        VM vm,
        TelsarenClass? contextClass,
        IReadOnlyList<DebugLocal> locals)
    {
        var lexer = new Lexer(
            expression,
            "<source>");
        var tokens = lexer.Tokenize();
        // Only the first lexer error is reported. The same holds below for the parser and emitter.
        if (lexer.HasErrors)
            return CompiledExpression.Fail(lexer.Errors[0].Message);

        var parser = new Parser(tokens);

        Expression ast;
        try
        {
            // Any exception thrown while parsing is reduced to the message "Parse error.".
            ast = parser.ParseSingleExpression();
        }
        catch
        {
            return CompiledExpression.Fail("Parse error.");
        }

        if (parser.HasErrors)
            return CompiledExpression.Fail(parser.Errors[0].Message);

        // Maps each local to its value's type name; a later duplicate overwrites an earlier one.
        var bindings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var local in locals)
            bindings[local.Name] = local.Value.TypeName;
        var globalTypes = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // The name resolver tries locals first. For any other name it looks up the global and
        // records its type name, or null when absent, into globalTypes; HasCurrentGlobalTypes
        // later rechecks exactly these names. In the member resolver, a negative arity means a
        // property lookup, and otherwise a constructor with that many parameters. A member is
        // returned only when exactly one overload matches.
        var casts = FixedWidthExpressionContext.Collect(
            ast,
            name => bindings.TryGetValue(name, out var type)
                ? type
                : globalTypes[name] = vm.TryGetGlobal(name, out var value) ? value.TypeName : null,
            (type, name, arity) =>
            {
                var members = vm.SourceCompilationCatalog.GetMemberOverloads(type, name)
                    .Where(item => arity < 0
                        ? item.Kind == MemberDescriptorKind.Property
                        : item.Kind == MemberDescriptorKind.Constructor &&
                            item.Parameters.Count == arity)
                    .ToArray();
                return members.Length == 1
                    ? new FixedWidthExpressionContext.Member(
                        members[0].Type.Name,
                        [.. members[0].Parameters.Select(parameter => parameter.Type.Name)])
                    : null;
            });
        var typeCheck = new TypeCheckResult
        {
            BuiltInApiCatalog = vm.SourceCompilationCatalog,
            ImplicitCasts = casts
        };

        // With a class context, the emitter also receives the class and the local names; without
        // one, only the type-check data.
        var emitter = contextClass is not null
            ? new BytecodeEmitter(contextClass, bindings.Keys, typeCheck)
            : new BytecodeEmitter(typeCheck);

        TelsarenFunction function;
        try
        {
            function = emitter.CompileExpression(ast);
        }
        catch
        {
            return CompiledExpression.Fail("Compile error.");
        }

        if (emitter.HasErrors)
            return CompiledExpression.Fail(emitter.Errors[0].Message);

        function.FreezeRecursive();

        return CompiledExpression.Ok(function, globalTypes);
    }

    private readonly struct CompiledExpression
    {
        private readonly IReadOnlyDictionary<string,string?>? _globalTypes;
        private CompiledExpression(TelsarenFunction? function, string? error, IReadOnlyDictionary<string,string?>? globalTypes=null)
        {
            Function=function;
            Error=error;
            _globalTypes=globalTypes;
        }

        public TelsarenFunction? Function { get; }
        public string? Error { get; }
        /// <summary>
        /// Failed compilations carry no global types, so they count as current and stay cached
        /// until the key changes. If global X was recorded as Integer and now holds a String or was
        /// removed, the check fails and the expression recompiles.
        /// </summary>
        public bool HasCurrentGlobalTypes(VM vm)=>_globalTypes is null || _globalTypes.All(pair=>
            pair.Value==(vm.TryGetGlobal(pair.Key,out var value)?value.TypeName:null));
        public static CompiledExpression Ok(TelsarenFunction function, IReadOnlyDictionary<string,string?> globalTypes)=>new(function,null,globalTypes);

        public static CompiledExpression Fail(string error) =>
            new(null, error);
    }

    private static string BuildContextKey(
        TelsarenClass? contextClass,
        IReadOnlyList<DebugLocal> locals)
    {
        var localParts = locals
            .Select(local => local.Name.ToLowerInvariant() + ":" + local.Value.TypeName)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();

        return contextClass?.Name + "\u001F" +
               string.Join("\u001E", localParts);
    }

    /// <summary>
    /// Determine the debugger class context from the paused frame.
    /// Methods and constructors receive local Me and Self entries.
    /// </summary>
    private static (Value Receiver, Value Self, TelsarenClass? ContextClass)
        GetDebuggerContext(IReadOnlyList<DebugLocal> locals)
    {
        // A frame with only Me holding a Button object gives Self equal to Me and context Button.
        // When neither yields an object or class, both values become Nothing and no class context
        // is used.
        var me = Value.NothingValue;
        var self = Value.NothingValue;

        foreach (var local in locals)
        {
            if (string.Equals(local.Name, "Me", StringComparison.OrdinalIgnoreCase))
                me = local.Value;
            else if (string.Equals(local.Name, "Self", StringComparison.OrdinalIgnoreCase))
                self = local.Value;
        }

        // Without a Self value, Self falls back to Me.
        if (self.IsNothing)
            self = me;

        var selfClass = GetValueClass(self);
        // Self's class is preferred, and Me's is used only when Self is set but is neither an
        // object nor a class.
        var context = selfClass ?? GetValueClass(me);

        if (context is null)
            return (Value.NothingValue, Value.NothingValue, null);

        // Without a Me value, the receiver falls back to Self.
        if (me.IsNothing)
            me = self;

        return (me, self, context);
    }

    /// <summary>
    /// An object maps to its class and a class value to itself; any other value has no class
    /// context.
    /// </summary>
    private static TelsarenClass? GetValueClass(Value value)
    {
        if (value.IsObject)
            return value.AsObject.Class;

        if (value.IsClass)
            return value.AsClass;

        return null;
    }

    private static void RestoreGlobals(
        VM vm,
        List<string> injectedNames,
        Dictionary<string, Value> savedGlobals)
    {
        foreach (var name in injectedNames)
        {
            if (savedGlobals.TryGetValue(name, out var previous))
                vm.DefineGlobal(name, previous);
            else
                vm.RemoveGlobal(name);
        }
    }
}

/// <summary>
/// Failure results hold a default Value, so Value is meaningful only when Success is true.
/// </summary>
public readonly struct DebuggerEvalResult
{
    public bool Success { get; }
    public Value Value { get; }
    public string? Error { get; }
    public DebuggerEvalFailureKind FailureKind { get; }

    private DebuggerEvalResult(
        bool success,
        Value value,
        string? error,
        DebuggerEvalFailureKind failureKind)
    {
        Success = success;
        Value = value;
        Error = error;
        FailureKind = failureKind;
    }

    public static DebuggerEvalResult Ok(Value value) =>
        new(true, value, null, DebuggerEvalFailureKind.None);

    public static DebuggerEvalResult Fail(string error) =>
        new(
            false,
            default,
            error,
            DebuggerEvalFailureKind.Error);

    public static DebuggerEvalResult Unavailable(string error) =>
        new(
            false,
            default,
            error,
            DebuggerEvalFailureKind.Unavailable);

    public static DebuggerEvalResult Unsafe(string error) =>
        new(
            false,
            default,
            error,
            DebuggerEvalFailureKind.Unsafe);
}

/// <summary>
/// Every watch is evaluated read-only, whatever the caller's usual policy. One budget covers the
/// whole batch, so large early results can truncate later ones. Failure kinds other than
/// Unavailable and Unsafe, including Error, map to the Error status.
/// </summary>
public static class DebuggerWatchExpressionEvaluator
{
    public static List<WatchExpressionResult> Evaluate(
        IDebugExecution vm,
        int frameIndex,
        IReadOnlyList<WatchExpressionSpec> watches,
        Func<DebugValueReference, int>? registerReference = null)
    {
        var results = new List<WatchExpressionResult>(watches.Count);
        var budget = new DebugValueSerializationBudget();
        foreach (var watch in watches)
        {
            var evaluated = vm.EvaluateExpression(
                frameIndex,
                watch.Expression,
                DebuggerEvaluationPolicy.ReadOnly);
            if (evaluated.Success)
            {
                results.Add(new WatchExpressionResult
                {
                    Id = watch.Id,
                    Status = WatchExpressionStatus.Success,
                    Variable = ValueSerializer.SerializeWithBudget(
                        watch.Expression,
                        evaluated.Value,
                        budget,
                        vm,
                        null,
                        0,
                        watch.Expression,
                        false,
                        registerReference)
                });
                continue;
            }

            results.Add(new WatchExpressionResult
            {
                Id = watch.Id,
                Status = evaluated.FailureKind switch
                {
                    DebuggerEvalFailureKind.Unavailable =>
                        WatchExpressionStatus.Unavailable,
                    DebuggerEvalFailureKind.Unsafe =>
                        WatchExpressionStatus.Unsafe,
                    _ => WatchExpressionStatus.Error
                },
                Error = evaluated.Error
            });
        }

        return results;
    }
}

/// <summary>
/// Each spec gets three compiled expressions. The match expression wraps both sides in parentheses
/// so each keeps its own precedence: Expression "a + 1" and ExpectedExpression "b" become "(a + 1)
/// = (b)".
/// </summary>
public sealed class DebuggerWatchpointRuntime
{
    private readonly WatchpointSpec _spec;
    private readonly DebuggerCompiledExpression _actualExpression;
    private readonly DebuggerCompiledExpression _expectedExpression;
    private readonly DebuggerCompiledExpression _matchExpression;
    private bool _wasMatched;

    public DebuggerWatchpointRuntime(WatchpointSpec spec)
    {
        _spec = spec;
        _actualExpression = DebuggerCompiledExpression.Compile(spec.Expression);
        _expectedExpression = DebuggerCompiledExpression.Compile(spec.ExpectedExpression);
        _matchExpression = DebuggerCompiledExpression.Compile(
            $"({spec.Expression}) = ({spec.ExpectedExpression})");
    }

    public void Reset()
    {
        _wasMatched = false;
    }

    public WatchpointHitInfo? TryEvaluate(IDebugExecution vm, int frameIndex)
    {
        // Disabling clears the latch, so after re-enabling, a match that is still true fires
        // again.
        if (!_spec.IsEnabled)
        {
            _wasMatched = false;
            return null;
        }

        var match = _matchExpression.Evaluate(
            vm,
            frameIndex,
            DebuggerEvaluationPolicy.AllowSideEffects);
        // Only a successful Bool true counts. Errors and non-Bool results clear the latch just as
        // false does.
        var matches = match.Success && match.Value.IsBool && match.Value.AsBool;
        if (!matches)
        {
            _wasMatched = false;
            return null;
        }

        // Fires once per transition from not matching to matching and stays silent while the match
        // persists.
        if (_wasMatched)
            return null;

        _wasMatched = true;
        // On a hit both sides are evaluated again with side effects allowed, so the watched
        // expression runs twice in that call.
        var actual = _actualExpression.Evaluate(
            vm,
            frameIndex,
            DebuggerEvaluationPolicy.AllowSideEffects);
        var expected = _expectedExpression.Evaluate(
            vm,
            frameIndex,
            DebuggerEvaluationPolicy.AllowSideEffects);
        // A fresh budget is used for each hit. When a side fails, the expected value falls back to
        // its source text, and the actual value shows "<unavailable>" with an empty type.
        var budget = new DebugValueSerializationBudget();
        return new WatchpointHitInfo
        {
            Id = _spec.Id,
            Name = _spec.Name,
            Expression = _spec.Expression,
            ExpectedExpression = _spec.ExpectedExpression,
            ExpectedValue = expected.Success
                ? budget.LimitString(expected.Value.ToDisplayString())
                : _spec.ExpectedExpression,
            ActualValue = actual.Success
                ? budget.LimitString(actual.Value.ToDisplayString())
                : "<unavailable>",
            ActualType = actual.Success ? actual.Value.TypeName : ""
        };
    }
}
