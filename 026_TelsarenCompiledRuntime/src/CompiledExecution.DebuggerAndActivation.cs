/*
 * Lets the host register native members and finalizers, and runs destructors and finalizers for
 * the reference-counting lifetime host. It also tears the execution down and answers debugger
 * queries. Debugger hooks forward to the attached debugger, and every value handed to the debugger
 * stays retained in _debugResults until ClearDebuggerResults releases it after each callback.
 * EvaluateExpression puts the selected frame's locals in as globals and narrows the frame stack to
 * that frame, then restores globals, frames and new errors afterwards. LogicalFrames splices async
 * ancestor frames into the physical stack, so the frame indices used by GetCallStack, GetLocals
 * and EvaluateExpression agree.
 */
using Telsaren.Compiler;
using Telsaren.VM;
using Telsaren.VM.Debugging;

namespace Telsaren.CompiledRuntime;

public sealed partial class CompiledExecution : ITelsarenExecution, IExecutionPluginRegistry, IExecutionNativeRegistry, IArcLifetimeHost, IExecutionTimerRegistry, IExecutionBufferRegistry, IDisposable, IDebugExecution, IDebugInspection, IExecutionIntegerBinaryRegistry, IExecutionDoubleUnaryRegistry
{
    /// <summary>
    /// Every native member is stored under its type, name, arity and kind. Property getters use
    /// arity 0 and setters arity 1, so a getter and a setter with the same name are kept apart.
    /// </summary>
    public void RegisterNativeMethod(string type, string name, int arity, ExecutionNativeFn body) => AddNative(type, name, arity, NativeMemberKind.InstanceMethod, body);
    public void RegisterNativeSharedMethod(string type, string name, int arity, ExecutionNativeFn body) => AddNative(type, name, arity, NativeMemberKind.SharedMethod, body);
    public void RegisterNativeProperty(string type, string name, ExecutionNativeFn getter) => AddNative(type, name, 0, NativeMemberKind.InstanceProperty, getter);
    public void RegisterNativeSharedProperty(string type, string name, ExecutionNativeFn getter) => AddNative(type, name, 0, NativeMemberKind.SharedProperty, getter);
    public void RegisterNativePropertySetter(string type, string name, ExecutionNativeFn setter) => AddNative(type, name, 1, NativeMemberKind.InstancePropertySetter, setter);
    /// <summary>
    /// Index accessors are stored as ordinary instance methods under reserved names. The getter
    /// takes 1 argument and the setter takes 2.
    /// </summary>
    public void RegisterNativeIndexGetter(string type, ExecutionNativeFn getter) => AddNative(type, "$index", 1, NativeMemberKind.InstanceMethod, getter);
    public void RegisterNativeIndexSetter(string type, ExecutionNativeFn setter) => AddNative(type, "$indexSet", 2, NativeMemberKind.InstanceMethod, setter);

    /// <summary>
    /// Several finalizers can be added for one type name, and they run in the order they were
    /// added. RunNativeFinalizers matches them against each class from the instance's own class up
    /// through its superclasses.
    /// </summary>
    public void RegisterNativeFinalizer(string type, Action<TelsarenInstance> finalizer)
    {
        Check();
        if (!_finalizers.TryGetValue(type, out var list)) _finalizers.Add(type, list = []);
        list.Add(finalizer);
    }

    public string? ResourceRootDirectory { get; set; }
    /// <summary>
    /// Finalizers for one instance build up in a list. RunNativeFinalizers removes that list before
    /// running it, so each one runs at most once.
    /// </summary>
    public void RegisterNativeFinalizer(TelsarenInstance instance, Action<ITelsarenExecution, TelsarenInstance> finalizer)
    {
        Check();
        ArgumentNullException.ThrowIfNull(finalizer);
        PropertyClass(Value.Obj(instance));
        _instanceFinalizers.GetOrCreateValue(instance).Add(finalizer);
    }
    /// <summary>
    /// Errors raised through this helper carry the location that is current when they are built.
    /// </summary>
    private RuntimeError Error(string message, ErrorCategory category = ErrorCategory.General) => new(message, CurrentLocation, category);

    /// <summary>
    /// Builds a copy of the error at a new location. Category, exception type name, extra fields,
    /// host payload and origin call stack are carried over so that only the position changes.
    /// </summary>
    private static RuntimeError AtLocation(RuntimeError error, SourceLocation location) =>
        new(error.Message, location, error.Category, error.ExceptionTypeName)
        {
            ExtraFields = error.ExtraFields,
            HostPayload = error.HostPayload,
            OriginCallStack = error.OriginCallStack
        };
    void IArcLifetimeHost.SignalArcAttention() => _arcAttention = true;
    void IArcLifetimeHost.ReleaseValue(Value value) => Release(value, true);
    Action? IArcLifetimeHost.GetDestructor(TelsarenInstance instance)
    {
        // The "$destructor/" lookup gives null when the class chain has no destructor, and then no
        // action is returned. Otherwise the closure raises _finalising while it runs, releases the
        // destructor's return value, and drops a failing RuntimeError from error tracking before
        // rethrowing it.
        var destructor = FindMember(instance.Class, "$destructor/", CompiledMethodKind.Destructor, default);
        return destructor == null ? null : () =>
        {
            _finalising++;
            try { ReleaseValue(InvokeBody(destructor, Value.Obj(instance), default, null, false, false, null, true, true)); }
            catch (RuntimeError error) { DiscardError(error); throw; }
            finally { _finalising--; }
        };
    }
    void IArcLifetimeHost.RunNativeFinalizers(TelsarenInstance instance)
    {
        // Each finalizer gets its own try block, so one that throws is discarded and the rest
        // still run. Per-instance finalizers run first, then type finalizers from the most derived
        // class to the base.
        if (_instanceFinalizers.TryGetValue(instance, out var instanceFinalizers)) { _instanceFinalizers.Remove(instance); foreach (var finalizer in instanceFinalizers) { _finalising++; try { finalizer(this, instance); } catch (Exception error) { DiscardError(error); } finally { _finalising--; } } }
        for (var type = instance.Class; type != null; type = type.Superclass)
            if (_finalizers.TryGetValue(type.Name, out var finalizers))
                foreach (var finalizer in finalizers) { _finalising++; try { finalizer(instance); } catch (Exception error) { DiscardError(error); } finally { _finalising--; } }
    }
    /// <summary>
    /// Only the owner may dispose, a second call does nothing, and disposal is refused while frames
    /// are still on the stack. Owned values are released before Drain and Collect run, so those
    /// steps see the final counts.
    /// </summary>
    public void Dispose()
    {
        AssertOwner();
        if (_disposed) return;
        if (_frames.Count != 0) throw new InvalidOperationException("Cannot dispose an active execution.");
        StopForTeardown();
        StopAsync();
        _disposing = true;
        ClearDebuggerResults();
        // Roots and errors are looped over snapshots so that disposing or discarding can remove
        // entries from the live collections.
        foreach (var root in _roots.ToArray()) root.Dispose();
        foreach (var error in _errors.Keys.ToArray()) DiscardError(error);
        ClearGlobals();
        ClearSharedFields();
        foreach (var value in _classDefaults!.Values) ReleaseValue(value);
        _classDefaults.Clear();
        Drain();
        Collect();
        // _disposed is set under the admission lock, together with disposing the continuation
        // signal.
        lock (_admission) { _disposed = true; _continuationReady.Dispose(); }
    }

    /// <summary>
    /// Expressions over 65,536 characters fail, as do blank ones. If frameIndex is out of range, no
    /// frame is selected, no locals are injected, and the expression runs with an empty frame
    /// stack.
    /// </summary>
    public DebuggerEvalResult EvaluateExpression(int frameIndex, string expression, DebuggerEvaluationPolicy policy)
    {
        AssertOwner();
        if (expression.Length > 65_536) return DebuggerEvalResult.Fail("Expression is too long.");
        if (string.IsNullOrWhiteSpace(expression)) return DebuggerEvalResult.Fail("Expression is empty.");
        var logicalFrames = LogicalFrames();
        var selected = frameIndex >= 0 && frameIndex < logicalFrames.Count ? logicalFrames[frameIndex] : null;
        var locals = selected is null ? [] : GetLocals(frameIndex);
        var lexer = new Lexer(expression, "<source>", null);
        var tokens = lexer.Tokenize();
        var complexity = 0;
        // Counts how deep brackets of any kind are nested. For example, "f((a))" reaches a depth
        // of 2, and going past 128 fails. A separate check fails any expression with more than
        // 8,192 tokens.
        foreach (var token in tokens)
        {
            if (token.Type is TokenType.LeftParen or TokenType.LeftBracket or TokenType.LeftBrace) if (++complexity > 128) return DebuggerEvalResult.Fail("Debugger expression complexity limit exceeded.");
            if (token.Type is TokenType.RightParen or TokenType.RightBracket or TokenType.RightBrace) complexity--;
        }
        if (tokens.Count > 8192) return DebuggerEvalResult.Fail("Debugger expression complexity limit exceeded.");
        var parser = new Parser(tokens);
        if (lexer.HasErrors) return DebuggerEvalResult.Fail(lexer.Errors[0].Message);

        Expression syntax;
        // Parse exceptions become a Fail result, except execution control signals, which are let
        // through.
        try { syntax = parser.ParseSingleExpression(); }
        catch (Exception error) when (error is not IExecutionControlSignal) { return DebuggerEvalResult.Fail(error.Message); }
        if (parser.HasErrors) return DebuggerEvalResult.Fail(parser.Errors[0].Message);

        var previousFrames = _frames.ToArray();
        var previousContext = SynchronizationContext.Current;
        var existingErrors = _errors.Keys.ToHashSet(ReferenceEqualityComparer.Instance);
        // Remembers, by case-insensitive name, whether each global existed and what it held, so
        // the finally block can restore it. The old value's ownership moves into this map, so it
        // is not released when StoreGlobalOwned overwrites it.
        var ownedLocals = new Dictionary<string, (bool Existed, Value Previous)>(StringComparer.OrdinalIgnoreCase);
        foreach (var local in locals)
        {
            if (!ownedLocals.ContainsKey(local.Name)) ownedLocals.Add(local.Name, (_globals.TryGetValue(local.Name, out var previous), previous));
            else ReleaseValue(_globals[local.Name]);
            StoreGlobalOwned(local.Name, CopyOwned(local.Value));
        }
        // Only the selected frame stays visible. _parkedDepth is raised by the number of hidden
        // frames, and the raised _debugEvaluation makes the debugger hooks return early during the
        // evaluation.
        _frames.Clear();
        if (selected is not null) _frames.Add(selected);
        _parkedDepth += previousFrames.Length;
        _debugEvaluation++;
        using var expressionVisitor = new DebugExpression(this, selected, locals, policy);
        try
        {
            var result = expressionVisitor.Read(syntax);
            // The result is copied and kept in _debugResults, so it stays alive until the next
            // ClearDebuggerResults.
            return DebuggerEvalResult.Ok(ObserveOwned(CopyOwned(result)));
        }
        catch (UnsafeDebugExpression error) { return DebuggerEvalResult.Unsafe(error.Message); }
        catch (Exception error) when (error is IExecutionControlSignal) { return DebuggerEvalResult.Fail("Execution was stopped during debugger evaluation."); }
        catch (RuntimeError error) when (error.Category == ErrorCategory.General && error.Message.StartsWith("Undefined variable", StringComparison.OrdinalIgnoreCase)) { return DebuggerEvalResult.Unavailable(error.Message); }
        catch (Exception error) when (error is not IExecutionControlSignal) { return DebuggerEvalResult.Fail(error is RuntimeError ? error.Message : DescribeFailure(error).UserText); }
        finally
        {
            // Only errors raised during this evaluation are discarded. Each injected global is
            // removed and released, and any global it hid is put back.
            foreach (var error in _errors.Keys.Where(error => !existingErrors.Contains(error)).ToArray()) DiscardError(error);
            foreach (var (name, previous) in ownedLocals) { if (RemoveGlobal(name, out var injected)) ReleaseValue(injected); if (previous.Existed) StoreGlobalOwned(name, previous.Previous); }
            _frames.Clear();
            _frames.AddRange(previousFrames);
            _parkedDepth -= previousFrames.Length;
            _debugEvaluation--;
            // The SynchronizationContext is put back because evaluated code may have replaced it.
            SynchronizationContext.SetSynchronizationContext(previousContext);
        }
    }

    public IExecutionDebugger? Debugger { get; set; }
    public CompiledInstrumentation Instrumentation { get; private set; }
    public void SetInstrumentation(CompiledInstrumentation instrumentation)
    {
        Check();
        // Only values that are actually defined in the enum are accepted.
        if (!Enum.IsDefined(instrumentation)) throw new ArgumentOutOfRangeException(nameof(instrumentation));
        Instrumentation = instrumentation;
    }
    public int FrameCount => LogicalFrames().Count;
    public void RegisterDebugType(string name) => _debugTypes!.Add(name);
    public void RegisterDebugLocal(string identity, string name, Func<Value> read)
    {
        AssertOwner();
        // The local is attached to the innermost frame. Its value is read through the delegate
        // each time GetLocals is called.
        _frames[^1].DebugLocals!.Add(new(identity, name, read));
    }
    public IDisposable EnterDebugScope()
    {
        var frame = _frames[^1];
        return new DebugScope(frame);
    }
    public void DebugPoint(SourceLocation location)
    {
        // The source point is recorded even when no debugger is attached or an evaluation is in
        // progress. A Stop answer from the debugger turns into RequestStop.
        SetSourcePoint(location);
        if (Debugger == null || _debugEvaluation != 0) return;
        try
        {
            if (Debugger.OnSequencePoint(this, location, true) == DebugAction.Stop) RequestStop();
        }
        finally { ClearDebuggerResults(); }
        // Check runs only after the debugger's values have been released.
        Check();
    }
    public void DebugBreakpoint(SourceLocation location)
    {
        SetSourcePoint(location);
        if (Debugger == null || _debugEvaluation != 0) return;
        // Whatever the debugger does in OnBreakpoint, no stop is requested here.
        try { Debugger.OnBreakpoint(this, location); }
        finally { ClearDebuggerResults(); }
        Check();
    }
    public void DebugCallReturned(SourceLocation location)
    {
        SetSourcePoint(location);
        if (Debugger == null || _debugEvaluation != 0) return;
        try { if (Debugger.OnCallReturned(this, location) == DebugAction.Stop) RequestStop(); }
        finally { ClearDebuggerResults(); }
        Check();
    }
    private void DebugIdle()
    {
        // Idle notifications have no source location and skip the trailing Check.
        if (Debugger == null || _debugEvaluation != 0) return;
        try { if (Debugger.OnIdle(this, SourceLocation.None) == DebugAction.Stop) RequestStop(); }
        finally { ClearDebuggerResults(); }
    }
    public void ClearDebuggerResults()
    {
        AssertOwner();
        foreach (var result in _debugResults) ReleaseValue(result);
        _debugResults.Clear();
    }

    /// <summary>
    /// Takes ownership of an already-owned value, which ClearDebuggerResults releases later.
    /// </summary>
    private Value ObserveOwned(Value result)
    {
        _debugResults.Add(result);
        return result;
    }

    /// <summary>
    /// For each physical frame, walks up its parents until it meets a frame already seen and stacks
    /// every async ancestor on the way, so ancestors come out outermost first. For example, with
    /// C.Parent = B and B.Parent = A, both async, the result is [A, B, C], and index 0 is the
    /// outermost frame.
    /// </summary>
    private List<Frame> LogicalFrames()
    {
        AssertOwner();
        var output = new List<Frame>();
        var seen = new HashSet<Frame>();
        foreach (var frame in _frames)
        {
            var ancestors = new Stack<Frame>();
            for (var parent = frame.Parent; parent is not null; parent = parent.Parent)
            {
                if (seen.Contains(parent)) break;
                if (_asyncFrames.Contains(parent)) ancestors.Push(parent);
            }
            foreach (var ancestor in ancestors) if (seen.Add(ancestor)) output.Add(ancestor);
            if (seen.Add(frame)) output.Add(frame);
        }
        return output;
    }

    /// <summary>
    /// Adds the async ancestors of the bottom frame only to the physical frame count. One frame
    /// whose parent chain holds two async frames gives a depth of 3.
    /// </summary>
    private int ActiveLogicalDepth()
    {
        var depth = _frames.Count;
        if (depth == 0 || _asyncFrames.Count == 0) return depth;
        for (var parent = _frames[0].Parent; parent is not null; parent = parent.Parent)
            if (_asyncFrames.Contains(parent)) depth++;
        return depth;
    }

    /// <summary>
    /// Innermost frames come first, but each DebugFrame keeps its logical index (0 is outermost),
    /// so it can be passed straight back to GetLocals.
    /// </summary>
    public IReadOnlyList<DebugFrame> GetCallStack()
    {
        return LogicalFrames()
            .Select((frame, index) => new DebugFrame(RuntimeError.SanitiseInternalNames(frame.Method.DisplayName), frame.Location, index))
            .Reverse()
            .ToArray();
    }
    public IReadOnlyList<DebugLocal> GetLocals(int frameIndex)
    {
        var frames = LogicalFrames();
        if (frameIndex < 0 || frameIndex >= frames.Count) return [];
        var frame = frames[frameIndex];
        // When several locals share a case-insensitive name, the last one registered wins. Slots
        // are numbered after that removal, each value is read now, and Me and Self are added with
        // slot -1.
        var locals = frame.DebugLocals!.GroupBy(local => local.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .Select((local, slot) => new DebugLocal(local.Name, local.Read(), slot))
            .ToList();
        if (!frame.Me.IsNothing) locals.Add(new DebugLocal("Me", frame.Me, -1));
        if (!frame.Receiver.IsNothing) locals.Add(new DebugLocal("Self", frame.Receiver, -1));
        return locals;
    }
    /// <summary>
    /// Classes, native functions and names containing '/' are left out of the visible globals.
    /// </summary>
    public IReadOnlyList<DebugLocal> GetVisibleGlobals() => _globals
        .Where(pair => !pair.Value.IsClass && !pair.Value.IsNativeFunction && !pair.Key.Contains('/'))
        .Select(pair => new DebugLocal(pair.Key, pair.Value, -1))
        .ToArray();
    public TelsarenInstance? GetApplicationInstance() => _application.IsObject ? _application.AsObject : null;
    public IReadOnlyList<TelsarenInstance> GetOpenWindows() => [];
    /// <summary>
    /// Lists registered types that are active. Shared computed properties that have no backing
    /// field are listed with a default value and slot -2.
    /// </summary>
    public IReadOnlyList<DebugClassInfo> GetAllUserTypes() => _debugTypes!.Where(name => !_inactiveClasses!.Contains(name))
        .Select(name => RequireClass(name))
        .Select(type =>
        {
            var fields = type.SharedFields.Select(pair => new DebugLocal(pair.Key, pair.Value, -1)).ToList();
            fields.AddRange(type.SharedComputedProperties.Where(name => !type.SharedFields.ContainsKey(name)).Select(name => new DebugLocal(name, default, -2)));
            return new DebugClassInfo(type.Name, type.GetDebugTypeKind(), fields);
        }).ToArray();
    /// <summary>
    /// Scans every native key for each class in the chain and matches type and name without regard
    /// to case.
    /// </summary>
    public IReadOnlyList<string> GetNativePropertyNames(TelsarenInstance instance)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var type = instance.Class; type != null; type = type.Superclass)
            foreach (var key in _natives.Keys)
                if (key.Kind == NativeMemberKind.InstanceProperty && key.Type.Equals(type.Name, StringComparison.OrdinalIgnoreCase)) names.Add(key.Name);
        return names.ToArray();
    }
    /// <summary>
    /// Takes getter runtime names with no parameters and slices out the part between "$get_" and
    /// the first '/'. For example, "$get_Width/" gives "Width". Names that are also field slots are
    /// dropped.
    /// </summary>
    public IReadOnlyList<string> GetComputedPropertyNames(TelsarenInstance instance) => GetDispatchMethods(instance.Class, false, false)
        .Where(method => method.RuntimeName.StartsWith("$get_", StringComparison.OrdinalIgnoreCase) && method.ParameterTypes.Count == 0)
        .Select(method => method.RuntimeName[5..method.RuntimeName.IndexOf('/')]).Where(name => !instance.Class.FieldSlots.ContainsKey(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    public bool TryGetNativePropertyValue(TelsarenInstance instance, string propertyName, out Value value)
    {
        // Only registered native properties are read, and debugger hooks are suppressed while the
        // getter runs. A RuntimeError still returns true, with "<error>" as the value.
        if (!GetNativePropertyNames(instance).Contains(propertyName, StringComparer.OrdinalIgnoreCase)) { value = default; return false; }
        _debugEvaluation++;
        try { value = ObserveOwned(ReadMetadataPropertyOwned(Value.Obj(instance), propertyName)); return true; }
        catch (RuntimeError error) { DiscardError(error); value = Value.Str("<error>"); return true; }
        finally { _debugEvaluation--; }
    }
    public TelsarenClass RequirePreparedClass(string name)
    {
        Check();
        return _classes.TryGetValue(name, out var type) ? type : throw Error($"Unknown prepared class '{name}'.", ErrorCategory.General);
    }
    public void RequireGeneratedTarget(string identity)
    {
        Check();
        RequireMethod(identity);
    }
    /// <summary>
    /// Does nothing for a class that is already active. RequireClass is called for the superclass
    /// before inheriting from it.
    /// </summary>
    public void ActivateClass(string name)
    {
        Check();
        var type = RequirePreparedClass(name);
        if (!_inactiveClasses!.Contains(name)) return;
        var superclass = type.Superclass;
        if (superclass is not null)
        {
            RequireClass(superclass.Name);
            // The class's own field names are captured before InheritFrom, so fields brought in by
            // inheritance can be told apart afterwards.
            var declared = type.DeclaredFields.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var shared = type.SharedFields.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var interfaces = type.Interfaces.ToArray();
            // The interface list is cleared before inheriting, and the class's own interfaces are
            // then added back after the inherited ones, without duplicates.
            type.Interfaces.Clear();
            type.InheritFrom(superclass);
            foreach (var interfaceType in interfaces) if (!type.Interfaces.Contains(interfaceType)) type.Interfaces.Add(interfaceType);
            foreach (var (field, value) in type.DeclaredFields)
                if (!declared.Contains(field)) { RetainValue(value); _classDefaults!.Add((type, field.ToUpperInvariant()), value); }
            foreach (var (field, value) in type.SharedFields)
                if (!shared.Contains(field)) RetainValue(value);
        }
        _inactiveClasses.Remove(name);
        _activeClassTypes!.Add(type);
        // Dispatch caches are invalidated before the class is published as a global.
        InvalidateDispatch();
        DefineClassGlobal(type);
    }

    private void DefineClassGlobal(TelsarenClass type)
    {
        _globals.TryGetValue(type.Name, out var previous);
        // The new class value is stored before the old global is released.
        StoreGlobalOwned(type.Name, Value.Class(type));
        ReleaseValue(previous);
    }
    public Value ReadClassReferenceOwned(string name)
    {
        Check();
        // Returns an owned copy that the caller must release. A missing name fails with the same
        // "Undefined variable" message that EvaluateExpression reports as unavailable.
        return _globals.TryGetValue(name, out var value) ? CopyOwned(value) : throw Error($"Undefined variable '{name}'.", ErrorCategory.General);
    }
}
