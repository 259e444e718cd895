/*
 * Maps script-level cancellation sources, cancellation tokens and semaphores onto .NET objects
 * through side tables keyed by the script instance, and runs the generated code's arithmetic,
 * casts and type assertions. Native finalizers remove those table entries again and dispose the
 * .NET objects where needed. Asynchronous natives all pass through BeginNativeOperation: it admits
 * the call, copies the inputs into state attached to a fresh task, and registers a cleanup for
 * that task. Results reach the task either directly (Settle*) or through PostCompletion onto the
 * execution loop (Post*). Every settlement path first checks that the task is still in
 * _nativeTasks, so late or duplicate results are dropped.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

public sealed partial class CompiledExecution : ITelsarenExecution, IDebugExecution,
    IExecutionNativeRegistry, IExecutionTimerRegistry, IArcLifetimeHost, IExecutionIntegerBinaryRegistry, IExecutionDoubleUnaryRegistry,
    IExecutionPluginRegistry, IExecutionBufferRegistry, IDisposable, IDebugInspection
{
    /// <summary>
    /// Builds a dispatch site for a single non-generic method without a param array, or returns
    /// null. Plugin-native methods and any method whose parameter count differs from arity are also
    /// rejected. The site records _dispatchVersion and the class hierarchy alongside the resolved
    /// method.
    /// </summary>
    private SourceSite? ResolveSourceSite(TelsarenClass type, string name, int arity)
    {
        if (arity == 0)
        {
            var method = FindDynamicMethod(type, false, name, []);
            if (method is null || method.ParameterTypes.Count != 0 || method.TypeParameters.Count != 0 || method.HasParamArray || _pluginNativeMethods.Contains(method.Identity)) return null;
            return new(type, name, _dispatchVersion, GetDispatchTable(type, false).Hierarchy, method, 0);
        }
        // For a non-zero arity, only names containing '/' are resolved; any other name yields
        // null.
        if (name.IndexOf('/') < 0) return null;
        // Lookup is given arity default-valued arguments, so the candidate is then rechecked for
        // an exact parameter count.
        Value[] probe = new Value[arity];
        var candidate = FindDynamicMethod(type, false, name, probe);
        if (candidate is null || candidate.ParameterTypes.Count != arity || candidate.TypeParameters.Count != 0 || candidate.HasParamArray || _pluginNativeMethods.Contains(candidate.Identity)) return null;
        return new(type, name, _dispatchVersion, GetDispatchTable(type, false).Hierarchy, candidate, arity);
    }
    public CancellationToken GetCancellationToken(Value token) { Check(); return NativeCancellation(token); }
    public Value CreateCancellationToken(CancellationToken token) { Check(); return CreateCancellationToken(token, default); }
    /// <summary>
    /// Nothing maps to CancellationToken.None. So does any object missing from _cancellationTokens,
    /// such as a finalized token, which then reads as never cancelled rather than failing.
    /// </summary>
    private CancellationToken NativeCancellation(Value token) { if (token.IsNothing) return CancellationToken.None; return _cancellationTokens.TryGetValue(token.AsObject, out var state) ? state.Token : CancellationToken.None; }
    private Value CreateInstance(TelsarenClass type) => CreateInstanceWithDefaults(type, false);
    /// <summary>
    /// The receiver of a native member must be an instance of the named class or of a subclass.
    /// </summary>
    private TelsarenInstance ExpectInstance(Value value, string typeName) =>
        value.IsObject && value.AsObject is TelsarenInstance instance && IsSubclass(instance.Class, typeName)
            ? instance
            : throw Error("Expected an instance of " + typeName + ".", ErrorCategory.TypeMismatch);
    /// <summary>
    /// A strict check leaves the class itself out; otherwise a class inherits from itself.
    /// </summary>
    private static bool ClassInherits(TelsarenClass type, string name, bool strict) =>
        IsSubclass(strict ? type.Superclass! : type, name);
    /// <summary>
    /// A faulted task rethrows its error and a cancelled task raises TaskCancelled. Otherwise the
    /// caller receives an owned copy of the result.
    /// </summary>
    private Value TaskResultOwned(Value taskValue)
    {
        var task = taskValue.AsTask;
        if (task.State == TaskState.Faulted) throw TaskError((CompiledTask)task);
        if (task.State == TaskState.Cancelled) throw Error("The awaited task was cancelled.", ErrorCategory.TaskCancelled);
        return CopyOwned(task.Result);
    }
    /// <summary>
    /// The classes are registered before the members, because the constructors resolve them with
    /// RequireClass when they run.
    /// </summary>
    private void RegisterSynchronisationMethods()
    {
        RegisterClass(new TelsarenClass("CancellationTokenSource"), true);
        RegisterClass(new TelsarenClass("CancellationToken"), true);
        RegisterClass(new TelsarenClass("Semaphore"), true);
        RegisterNativeMethod("CancellationTokenSource", "Constructor", 0, (_, _) =>
        { var instance = CreateInstance(RequireClass("CancellationTokenSource")); _cancellationSources.Add((TelsarenInstance)instance.AsObject, new CancellationTokenSource()); return instance; });
        // Accepts -1, meaning no timeout, or 0 to int.MaxValue milliseconds. For example, 500
        // creates a source that cancels itself after 500 ms, while -2 or a non-integral value is
        // rejected.
        RegisterNativeMethod("CancellationTokenSource", "Constructor", 1, (_, arguments) =>
        { if (!arguments[0].IsIntegral || arguments[0].AsIntegral < -1 || arguments[0].AsIntegral > int.MaxValue) throw Error("Timeout must be -1 or a non-negative number of milliseconds.", ErrorCategory.InvalidArgument); var instance = CreateInstance(RequireClass("CancellationTokenSource")); _cancellationSources.Add((TelsarenInstance)instance.AsObject, arguments[0].AsIntegral < 0 ? new CancellationTokenSource() : new CancellationTokenSource(TimeSpan.FromMilliseconds(arguments[0].AsIntegral))); return instance; });
        // Cancel runs registered callbacks, which can surface as an AggregateException; only the
        // first inner message is rethrown as a General error.
        RegisterNativeMethod("CancellationTokenSource", "Cancel", 0, (_, arguments) => { try { RequireCancellationSource(ExpectInstance(arguments[0], "CancellationTokenSource")).Cancel(); return default; } catch (AggregateException error) { throw Error(error.InnerExceptions[0].Message, ErrorCategory.General); } });
        RegisterNativeProperty("CancellationTokenSource", "IsCancellationRequested", (_, arguments) => Value.Bool(RequireCancellationSource(ExpectInstance(arguments[0], "CancellationTokenSource")).IsCancellationRequested));
        // The source instance is passed as the token's owner so the token keeps a reference to it
        // in native slot 0. An instance with no table entry is reported as not initialized.
        RegisterNativeProperty("CancellationTokenSource", "Token", (_, arguments) => { var source = ExpectInstance(arguments[0], "CancellationTokenSource"); if (!_cancellationSources.TryGetValue(source, out var cancellation)) throw Error("CancellationTokenSource is not initialized.", ErrorCategory.General); return CreateCancellationToken(cancellation.Token, arguments[0]); });
        // CancellationToken.None has no owner, so its native slot stays default.
        RegisterNativeSharedProperty("CancellationToken", "None", (_, _) => CreateCancellationToken(CancellationToken.None, default));
        RegisterNativeProperty("CancellationToken", "IsCancellationRequested", (_, arguments) => Value.Bool(NativeCancellation(arguments[0]).IsCancellationRequested));
        // Uses NativeCancellation, so Nothing or an unmapped token never throws here.
        RegisterNativeMethod("CancellationToken", "ThrowIfCancellationRequested", 0, (_, arguments) => { if (NativeCancellation(arguments[0]).IsCancellationRequested) throw Error("The operation was cancelled.", ErrorCategory.TaskCancelled); return default; });
        // The entry is removed before Dispose, so a later lookup cannot hand out a disposed
        // source.
        RegisterNativeFinalizer("CancellationTokenSource", instance => { if (_cancellationSources.TryGetValue(instance, out var cancellation)) { _cancellationSources.Remove(instance); cancellation.Dispose(); } });
        RegisterNativeFinalizer("CancellationToken", instance => { _cancellationTokens.Remove(instance); });
        RegisterNativeMethod("Semaphore", "Constructor", 1, (_, arguments) =>
        {
            Value count = arguments[0];
            // The initial count must lie in 0 to int.MaxValue - 1; int.MaxValue itself is
            // rejected, as is any negative or non-integral value.
            if (!count.IsIntegral || count.AsIntegral < 0 || count.AsIntegral >= int.MaxValue)
                throw Error("Semaphore initial count must be an Integer between 0 and max-1.", ErrorCategory.InvalidArgument);
            var instance = CreateInstance(RequireClass("Semaphore")); _semaphores.Add((TelsarenInstance)instance.AsObject, new SemaphoreSlim((int)count.AsIntegral)); return instance;
        });
        RegisterNativeMethod("Semaphore", "Wait", 0, (_, arguments) => { Semaphore(arguments[0]).Wait(); return default; });
        // Wait(0) returns at once: true if a slot was taken, false otherwise, without blocking the
        // caller.
        RegisterNativeMethod("Semaphore", "TryWait", 0, (_, arguments) => Value.Bool(Semaphore(arguments[0]).Wait(0)));
        RegisterNativeMethod("Semaphore", "Release", 0, (_, arguments) => { Semaphore(arguments[0]).Release(); return default; });
        RegisterNativeProperty("Semaphore", "CurrentCount", (_, arguments) => Value.Int(Semaphore(arguments[0]).CurrentCount));
        RegisterNativeFinalizer("Semaphore", instance => { if (_semaphores.TryGetValue(instance, out var semaphore)) { _semaphores.Remove(instance); semaphore.Dispose(); } });
    }
    public Value CreateCompletedTask(Value result) { Check(); return MakeCompletedTask(result); }
    /// <summary>
    /// The owned reference from CreateInstanceWithDefaultsOwned is released in finally. This also
    /// happens when SetNative or the table insert throws.
    /// </summary>
    private Value CreateCancellationToken(CancellationToken token, Value owner) { var value = CreateInstanceWithDefaultsOwned(RequireClass("CancellationToken")); try { ((CompiledInstance)value.AsObject).SetNative(0, owner); _cancellationTokens.Add((TelsarenInstance)value.AsObject, new(token)); return value; } finally { ReleaseValue(value); } }
    /// <summary>
    /// Any object without a semaphore entry, including one already finalized, raises "Semaphore not
    /// initialized."
    /// </summary>
    private SemaphoreSlim Semaphore(Value value) => _semaphores.TryGetValue(value.AsObject, out var semaphore) ? semaphore : throw Error("Semaphore not initialized.");
    Telsaren.VM.IExecutionNativeOperation ITelsarenExecution.BeginNativeOperation(ReadOnlySpan<Value> inputs, Action? cleanup) => BeginNativeOperation(inputs, cleanup);
    public void ConfigureTimerDuration(Func<Value, string, bool, TimeSpan> converter) { Check(); _timerDuration = converter ?? throw new ArgumentNullException(nameof(converter)); }
    /// <summary>
    /// Timer operations fail with InvalidOperationException until ConfigureTimerDuration has
    /// supplied a converter. By default, allowInfinite is false.
    /// </summary>
    private TimeSpan TimerDuration(Value duration, string member, bool allowInfinite = false) => (_timerDuration ?? throw new InvalidOperationException("Register the shared native groups before using timer operations."))(duration, member, allowInfinite);
    /// <summary>
    /// Refuses new asynchronous work once a stop is requested or callbacks are no longer accepted,
    /// by throwing CompiledStopException.
    /// </summary>
    private void CheckAsyncAdmission() { Check(); if (StopRequested || !_acceptingCallbacks) throw new CompiledStopException(); }
    /// <summary>
    /// Exceptions thrown by a cleanup go to DiscardError, so they never escape to the caller.
    /// </summary>
    private void RunNativeCleanup(Action? cleanup) { try { cleanup?.Invoke(); } catch (Exception error) {DiscardError(error);}  }
    /// <summary>Begin an owned native operation whose inputs are copied and whose Task is returned to script.</summary>
    public CompiledNativeOperation BeginNativeOperation(ReadOnlySpan<Value> inputs = default, Action? cleanup = null)
    {
        var state = default(Value); var taskValue = default(Value); bool postedCleanup = false;
        try
        {
            // State and task are created only after admission, so a refused call allocates nothing
            // that needs undoing.
            CheckAsyncAdmission(); state = CreateStateOwned(inputs); taskValue = CreateNativeTaskBorrowed();
            var task = (CompiledTask)taskValue.AsTask;
            var operation = new CompiledNativeOperation(this, task);
            _nativeCleanups.Add(task, () => { operation.Close(); cleanup?.Invoke(); }); postedCleanup = true;
            // The catch cancels a task that was already created. It runs the caller's cleanup
            // directly only if it was never registered, so that cleanup is not lost. The finally
            // drops the local reference to the state on both paths.
            task.SetFrame(state); return operation;
        }
        catch { if (taskValue.IsTask) CompleteNative((CompiledTask)taskValue.AsTask, default, null, true); if (!postedCleanup) RunNativeCleanup(cleanup); throw; }
        finally { ReleaseValue(state); }
    }
    /// <summary>
    /// Does nothing if the task has already left _nativeTasks. A RuntimeError from the factory
    /// faults the task. Any other non-control exception is recorded with
    /// CaptureNativeBackendFailure and rethrown, while control signals pass through untouched.
    /// </summary>
    internal void SettleNativeResult(CompiledTask task, Func<Value> factory)
    {
        if (!_nativeTasks.Contains(task)) return;
        try { CompleteNative(task, factory(), null, false); }
        catch (RuntimeError error) { CompleteNative(task, default, error, false); }
        catch (Exception error) when (error is not IExecutionControlSignal) { CaptureNativeBackendFailure(error, task); throw; }
    }
    internal void SettleNativeFailure(CompiledTask task, RuntimeError error) => CompleteNative(task, default, error, false);
    internal void CancelNativeOperation(CompiledTask task) => CompleteNative(task, default, null, true);
    /// <summary>Post a backend-neutral host settlement to the active execution loop.</summary>
    internal bool PostNativeResult(CompiledTask task, Func<CompiledExecution, Value> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        return PostCompletion(() =>
        {
            if (!_nativeTasks.Contains(task)) return;
            try { CompleteNative(task, factory(this), null, false); }
            catch (RuntimeError error) { CompleteNative(task, default, error, false); }
            catch (Exception error) when (error is not IExecutionControlSignal) { CaptureNativeBackendFailure(error, task); throw; }
        });
    }
    internal bool PostNativeFailure(CompiledTask task, RuntimeError error) => PostCompletion(() => CompleteNative(task, default, error, false));
    internal bool PostNativeCancellation(CompiledTask task) => PostCompletion(() => CompleteNative(task, default, null, true));

    private void RegisterRemainingTaskMethods()
    {
        // The overloads with one extra argument take a cancellation token; the shorter ones pass
        // default, which NativeCancellation treats as no token.
        RegisterNativeSharedMethod("Task", "Run", 1, (_, arguments) => ScheduleCallable(arguments[0], default));
        RegisterNativeSharedMethod("Task", "Run", 2, (_, arguments) => ScheduleCallable(arguments[0], arguments[1]));
        RegisterNativeSharedMethod("Task", "Delay", 1, (_, arguments) => ScheduleDelay(arguments[0], default));
        RegisterNativeSharedMethod("Task", "Delay", 2, (_, arguments) => ScheduleDelay(arguments[0], arguments[1]));
        RegisterNativeSharedMethod("Task", "WhenAll", 1, (_, arguments) => CombineTasks(arguments[0], false));
        RegisterNativeSharedMethod("Task", "WhenAny", 1, (_, arguments) => CombineTasks(arguments[0], true));
        RegisterNativeSharedMethod("Task", "FromException", 1, (_, arguments) =>
        {
            // Only an instance whose class inherits from Error is accepted. It is thrown and caught
            // here, so the error keeps the instance as its root while the faulted task holds it.
            if (!arguments[0].IsObject || arguments[0].AsObject is not TelsarenInstance exception || ClassInherits(exception.Class, "Error", false) is false) throw Error("Task.FromException requires an Error instance.", ErrorCategory.InvalidArgument);
            RuntimeError error;
            // The RuntimeError produced by Throw is captured so it can fault a task instead of
            // propagating.
            try { Throw(arguments[0]); return default; } catch (RuntimeError thrown) { error = thrown; }
            // The owned task reference is released after the task is faulted, and the same value
            // is then returned to the script.
            Value task = CreateTaskOwned(); CompleteNative((CompiledTask)task.AsTask, default, error, false); ReleaseValue(task); return task;
        });
        RegisterNativeSharedMethod("Task", "FromCancellation", 1, (_, _) => MakeCancelledTask());
        RegisterNativeProperty("Task", "IsFaulted", static (_, arguments) => Value.Bool(arguments[0].AsTask.State == TaskState.Faulted));
        RegisterNativeProperty("Task", "IsCancelled", static (_, arguments) => Value.Bool(arguments[0].AsTask.State == TaskState.Cancelled));
        RegisterNativeProperty("Task", "Status", static (_, arguments) => Value.Str(arguments[0].AsTask.State.ToString()));
        // Returns the task's ExceptionValue as is, with no state check.
        RegisterNativeProperty("Task", "Exception", static (_, arguments) => arguments[0].AsTask.ExceptionValue);
    }
    /// <summary>
    /// The task is cancelled before its owned reference is released and it is returned.
    /// </summary>
    private Value MakeCancelledTask() { var task = CreateTaskOwned(); task.AsTask.Cancel(); ReleaseValue(task); return task; }
    /// <summary>
    /// A token that is already cancelled returns a cancelled task without ever running the
    /// callable. The callable and token are inputs of the operation, so they stay alive until the
    /// posted action runs.
    /// </summary>
    private Value ScheduleCallable(Value callable, Value token)
    {
        var cancellation = NativeCancellation(token);
        if (cancellation.IsCancellationRequested) return MakeCancelledTask();
        var operation = BeginNativeOperation([callable, token]);
        var task = (CompiledTask)operation.BorrowedTask.AsTask;
        PostCompletion(() =>
        {
            if (!_nativeTasks.Contains(task)) return;
            // Cancellation is checked again when the action runs, which covers a cancel that
            // arrived after scheduling.
            if (cancellation.IsCancellationRequested) { CompleteNative(task, default, null, true); return; }
            // The callable is invoked with no arguments. A RuntimeError faults the task, and a
            // CompiledStopException during shutdown cancels it instead.
            try { CompleteNative(task, InvokeSourceCallableTransferredOwned(CopyOwned(callable), ReadOnlySpan<Value>.Empty), null, false); }
            catch (RuntimeError error) { CompleteNative(task, default, error, false); }
            catch (CompiledStopException) { CompleteNative(task, default, null, true); }
        });
        return operation.BorrowedTask;
    }

    /// <summary>
    /// Admission and duration conversion happen before the token is read, so a stopping execution
    /// or a bad duration throws instead of returning a task.
    /// </summary>
    private Value ScheduleDelay(Value duration, Value token)
    {
        CheckAsyncAdmission();
        TimeSpan delay = TimerDuration(duration, "Task.Delay");
        var cancellation = NativeCancellation(token);
        if (cancellation.IsCancellationRequested) return MakeCancelledTask();
        // The linked source lets the script token and the operation's cleanup each stop the
        // underlying Task.Delay. The cleanup cancels the source and then disposes it.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var operation = BeginNativeOperation([token], () => { stop.Cancel(); stop.Dispose(); });
        // Runs synchronously on whatever thread finishes the delay. A cancelled delay posts
        // cancellation, and a completed one posts Nothing as the result.
        Task.Delay(delay, stop.Token).ContinueWith(completed =>
        {
            if (completed.IsCanceled) operation.PostCancellation();
            else operation.PostResult(_ => Value.NothingValue);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return operation.BorrowedTask;
    }

    /// <summary>
    /// Every element is validated before anything is scheduled, so a mixed array throws without
    /// creating a task. An empty array yields a completed task whose result is Nothing.
    /// </summary>
    private Value CombineTasks(Value array, bool any)
    {
        string kind = any ? "Task.WhenAny" : "Task.WhenAll";
        if (!array.IsArray) throw Error(kind + " requires an Array of Tasks.", ErrorCategory.InvalidArgument);
        var values = array.AsArray.ToArray();
        foreach (var value in values)
        {
            if (!value.IsTask) throw Error(kind + " array must contain only Task values.", ErrorCategory.InvalidArgument);
            if (value.AsTask is not CompiledTask task || task.Execution != this) throw Error(kind + " requires Tasks belonging to this execution.", ErrorCategory.InvalidArgument);
        }
        if (values.Length == 0) return MakeCompletedTask(Value.NothingValue);
        // The source tasks are inputs of the operation, which keeps them alive while the composite
        // waits on them.
        var operation = BeginNativeOperation(values);
        var composite = (CompiledTask)operation.BorrowedTask.AsTask; int remaining = values.Length;
        // The first fault or cancellation among the sources settles the composite. After that, the
        // _nativeTasks check turns the remaining callbacks into no-ops.
        foreach (var origin in values) origin.AsTask.OnCompleted(completed =>
        {
            if (!_nativeTasks.Contains(composite)) return;
            if (completed.State == TaskState.Faulted) CompleteNative(composite, default, TaskError((CompiledTask)completed), false);
            else if (completed.State == TaskState.Cancelled) CompleteNative(composite, default, null, true);
            else if (any) CompleteNative(composite, CopyOwned(completed.Result), null, false);
            else if (--remaining == 0) CompleteNative(composite, default, null, false);
        });
        return operation.BorrowedTask;
    }

    /// <summary>
    /// The source point is set before the divisor check, so a zero-divisor error reports this
    /// location. The C# % operator keeps the dividend's sign: -7 % 3 gives -1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public long IntegerRemainder(long left, long right, SourceLocation source)
    { SetSourcePoint(source); CheckDivisor(right); return left % right; }

    /// <summary>
    /// The source point is set first, so any error raised by the operation is attributed to this
    /// location.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public long ApplyIntegerBinary(Func<long, long, long> operation, long left, long right, SourceLocation source)
    { SetSourcePoint(source); return operation(left, right); }

    public Value WidenIntegralOwned(Value value, string type) { Check(); return CopyOwned(IntegralValues.Widen(value, type)); }

    /// <summary>Enforce a declared runtime member type at the typed-call boundary.</summary>
    public Value AssertRuntimeTypeOwned(Value value, string type)
    {
        Check(); value = IntegralValues.Widen(value, type);
        if (RuntimeValueTypes.IsNothingAllowed(value, type) || RuntimeValueTypes.IsAssignable(value, type)) return CopyOwned(value);
        throw Error($"Value of runtime type '{value.TypeName}' does not satisfy generic member type '{type}'.", ErrorCategory.InvalidArgument);
    }
    public Value CastOwned(Value value, string type)
    {
        Check();
        // Type names are matched case-insensitively; the unsigned variant is chosen by a
        // case-insensitive comparison too.
        switch (type.ToUpperInvariant())
        {
            case "INTEGER32": case "UINTEGER32":
                try { return IntegralValues.ConvertChecked(value, type.Equals("UInteger32", StringComparison.OrdinalIgnoreCase)); }
                catch (OverflowException) { throw Error($"Value is out of range for {type}.", ErrorCategory.General); }
                catch (InvalidCastException) { throw Error($"Cannot cast '{value.TypeName}' to '{type}'.", ErrorCategory.InvalidArgument); }
            // Doubles are truncated toward zero (2.9 becomes 2, -2.9 becomes -2), and booleans
            // become 1 or 0.
            case "INTEGER": return value.IsIntegral ? Value.Int(value.AsIntegral) : value.IsDouble ? Value.Int((long)value.AsDouble) : value.IsBool ? Value.Int(value.AsBool ? 1 : 0) : throw Error($"Cannot cast '{value.TypeName}' to 'Integer'.", ErrorCategory.InvalidArgument);
            case "DOUBLE": return value.IsDouble ? value : value.IsIntegral ? Value.Dbl(value.AsIntegral) : value.IsBool ? Value.Dbl(value.AsBool ? 1 : 0) : throw Error($"Cannot cast '{value.TypeName}' to 'Double'.", ErrorCategory.InvalidArgument);
            // Decimal accepts only a decimal or an integral value; a double is rejected.
            case "DECIMAL": return value.IsDecimal ? value : value.IsIntegral ? Value.Decimal(value.AsIntegral) : throw Error($"Cannot cast '{value.TypeName}' to 'Decimal'.", ErrorCategory.InvalidArgument);
            case "BOOLEAN": return value.IsBool ? value : throw Error($"Cannot cast '{value.TypeName}' to 'Boolean'.", ErrorCategory.InvalidArgument);
            // Any value converts to String through StringifyValue.
            case "STRING": return Value.Str(StringifyValue(value));
            default:
                if (_classes.TryGetValue(type, out var enumType) && enumType.IsEnum)
                {
                    // Enum casts accept only an Int equal to one of the enum's declared member
                    // values, and that value is returned unchanged.
                    if (value.IsInt && enumType.DeclaredFields.Values.Any(member => member.AsInt == value.AsInt)) return value;
                    throw value.IsInt ? Error($"Integer value '{value.AsInt}' is not a member of enum '{type}'.", ErrorCategory.InvalidArgument) : Error($"Cannot cast '{value.TypeName}' to '{type}'.", ErrorCategory.InvalidArgument);
                }
                // Every remaining type is an assignability check; on success the result is an
                // owned copy of the value.
                return IsA(value, type) ? CopyOwned(value) : throw Error($"Cannot cast '{value.TypeName}' to '{type}'.", ErrorCategory.InvalidArgument);
        }
    }

    public bool IsA(Value value, string type) { Check(); return RuntimeValueTypes.IsAssignable(value, type); }
    public Value UnaryOwned(TokenType op, Value value)
    {
        Check();
        // Not applies to any value through its truthiness. Minus is the only other operator
        // accepted.
        if (op == TokenType.Not) return Value.Bool(!value.IsTruthy);
        if (op != TokenType.Minus) throw new ArgumentException("Unsupported generated unary operator.", nameof(op));
        if (value.IsInt32) return Value.Int32(-value.AsInt32); if (value.IsInt) return Value.Int(-value.AsInt); if (value.IsDouble) return Value.Dbl(-value.AsDouble);
        // An object tries a source-defined Operator_Negate first; Currency, Decimal and Duration
        // then go to the native shared Operator_Negate.
        if (value.IsObject && TrySourceOperatorOwned(((TelsarenObject)value.AsObject).Class, "Operator_Negate", [value], out var source)) return source;
        var category = value.IsCurrency ? "Currency" : value.IsDecimal ? "Decimal" : value.IsDuration ? "Duration" : null;
        if (category is not null) return InvokeNativeOwned(category!, "Operator_Negate", NativeMemberKind.SharedMethod, default, [value]);
        throw Error("Operand must be a number for unary '-'.", ErrorCategory.InvalidArgument);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Value BinaryOwned(TokenType op, Value left, Value right)
    {
        // Only when both operands are numbers does the fast numeric path run; everything else goes
        // to BinaryOtherOwned.
        Check(); if (!left.IsNumber || !right.IsNumber) return BinaryOtherOwned(op, left, right);
        return BinaryNumberOwned(op, left, right);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Value BinaryNumberOwned(TokenType op, Value left, Value right)
    {
        bool integral = left.IsIntegral && right.IsIntegral;
        // When both operands are integral, +, -, *, \ and Mod stay integral. The divisor is
        // checked only for \ and Mod. Slash is excluded, so 7 / 2 yields the double 3.5.
        if (integral && op is TokenType.Plus or TokenType.Minus or TokenType.Star or TokenType.Backslash or TokenType.Mod) { if (op is TokenType.Backslash or TokenType.Mod) CheckDivisor(right.AsIntegral); return IntegralValues.Binary(op, left, right); }
        switch (op)
        {
            case TokenType.Plus: return Value.Dbl(left.AsNumber + right.AsNumber);
            case TokenType.Minus: return Value.Dbl(left.AsNumber - right.AsNumber);
            case TokenType.Star: return Value.Dbl(left.AsNumber * right.AsNumber);
            case TokenType.Slash: CheckDivisor(right.AsNumber); return Value.Dbl(left.AsNumber / right.AsNumber);
            // Both operands are truncated to long before dividing: 7.9 \ 2.5 becomes 7 / 2 = 3. A
            // fractional divisor below 1, such as 0.5, truncates to 0 and fails the check.
            case TokenType.Backslash: { long d = (long)right.AsNumber; CheckDivisor(d); return Value.Int((long)left.AsNumber / d); }
            case TokenType.Mod: CheckDivisor(right.AsNumber); return Value.Dbl(left.AsNumber % right.AsNumber);
            // An exponent of exactly 0.5 uses Math.Sqrt, so 9 ^ 0.5 gives 3; any other exponent
            // uses Math.Pow.
            case TokenType.Caret: return Value.Dbl(right.AsNumber == 0.5 ? Math.Sqrt(left.AsNumber) : Math.Pow(left.AsNumber, right.AsNumber));
            case TokenType.Equal: return Value.Bool(left.Equals(right));
            case TokenType.NotEqual: return Value.Bool(!left.Equals(right));
            // When both operands are integral, the comparison uses the integral values, so longs
            // above 2^53 are not compared through rounded doubles.
            case TokenType.Less: return Value.Bool(integral ? left.AsIntegral < right.AsIntegral : left.AsNumber < right.AsNumber);
            case TokenType.LessEqual: return Value.Bool(integral ? left.AsIntegral <= right.AsIntegral : left.AsNumber <= right.AsNumber);
            case TokenType.Greater: return Value.Bool(integral ? left.AsIntegral > right.AsIntegral : left.AsNumber > right.AsNumber);
            case TokenType.GreaterEqual: return Value.Bool(integral ? left.AsIntegral >= right.AsIntegral : left.AsNumber >= right.AsNumber);
            default: return BinaryOtherOwned(op, left, right);
        }
    }

}
