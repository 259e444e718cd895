/*
 * Holds the async-await plumbing, worker class setup, failure reporting, fallback binary
 * operators, call frames and debugger expression reading for the compiled runtime. Awaiting a
 * CompiledTask goes through CompiledAwaiter, which stores the continuation on an AsyncInvocation
 * and, once the task completes, hands the resumption to PostResumption instead of running it on
 * the completing thread. InvocationContext applies the same rule to synchronization-context posts,
 * except that it runs inline when the invocation's frame is still live on the owner thread.
 * Setting WorkerRuntimeConfiguration rebuilds the Workers shared properties from the deployment
 * manifest, replacing those from the previous configuration.
 */
using Telsaren.Compiler;
using Telsaren.VM;
using Telsaren.VM.Debugging;
using Telsaren.WorkerProtocol;

namespace Telsaren.CompiledRuntime;

public sealed partial class CompiledExecution
{
    /// <summary>
    /// Takes three components (major.minor.build) of the assembly that defines Value, or "0.0.0"
    /// when that assembly has no version.
    /// </summary>
    private static readonly string DefaultTelsarenVersion =
        typeof(Value).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Links a CompiledTask to the Frame that runs it; Resume is overwritten with the latest
    /// continuation each time an awaiter registers one.
    /// </summary>
    internal sealed class AsyncInvocation
    {
        internal readonly CompiledTask Task;
        internal readonly Frame Frame;
        internal Task<Value> Body;
        internal Action Resume;
        internal bool Finished;
        public AsyncInvocation(CompiledTask task, Frame frame) { Task = task; this.Frame = frame; }
    }

    /// <summary>
    /// GetAwaiter returns the struct itself, so the value is both awaitable and awaiter; it counts
    /// as completed as soon as the task leaves the Running state.
    /// </summary>
    public readonly struct CompiledAwaiter : System.Runtime.CompilerServices.INotifyCompletion
    {
        private readonly CompiledExecution _execution;
        private readonly CompiledTask _task;
        private readonly AsyncInvocation _invocation;
        internal CompiledAwaiter(CompiledExecution execution, CompiledTask task, AsyncInvocation invocation)
        { _execution = execution; _task = task; _invocation = invocation; }
        public CompiledAwaiter GetAwaiter() => this;
        public bool IsCompleted => _task.State != TaskState.Running;
        /// <summary>
        /// Checks the execution first, then turns Faulted into the task's error and Cancelled into
        /// a TaskCancelled error; only a task in any other state yields its result, passed through
        /// CopyOwned.
        /// </summary>
        public Value GetResult()
        {
            _execution.Check();
            if (_task.State == TaskState.Faulted) throw _execution.TaskError(_task);
            if (_task.State == TaskState.Cancelled) throw _execution.Error("The awaited task was cancelled.", ErrorCategory.TaskCancelled);
            return _execution.CopyOwned(_task.Result);
        }
        public void OnCompleted(Action continuation)
        {
            // Copied into locals because a lambda inside a struct cannot capture this.
            var execution = _execution;
            var invocation = _invocation;
            invocation.Resume = continuation;
            // The continuation is never run directly by the task callback; it always goes through
            // PostResumption and Resume with the invocation.
            _task.OnCompleted(_ => execution.PostResumption(() => execution.Resume(invocation, continuation)));
        }
    }

    private sealed class InvocationContext : System.Threading.SynchronizationContext
    {
        private readonly CompiledExecution _execution;
        private readonly AsyncInvocation _invocation;
        public InvocationContext(CompiledExecution execution, AsyncInvocation invocation)
        { _execution = execution; _invocation = invocation; }
        /// <summary>
        /// Runs the callback inline only on the owner thread while the invocation's frame is still
        /// in _frames; from another thread, or after that frame has left the stack, the callback is
        /// queued as a resumption of the invocation.
        /// </summary>
        public override void Post(System.Threading.SendOrPostCallback callback, object state)
        { if (Environment.CurrentManagedThreadId == _execution._owner &&
               _execution._frames.Contains(_invocation.Frame))
                callback(state);
          else _execution.PostResumption(() => _execution.Resume(_invocation, () => callback(state))); }
    }

    private sealed record NativeEntry(ExecutionNativeFn Body, string Name);

    public WorkerRuntimeConfiguration? WorkerRuntimeConfiguration
    {
        get => _workerConfiguration;
        set
        {
            Check();
            WorkerManifest? manifest = null;
            if (value is not null)
            {
                // A missing manifest (code "manifest_missing") means no workers; any other
                // protocol error propagates before any class state is touched.
                try
                { manifest = WorkerDeployment.LoadManifest(value.DeploymentRoot); }
                catch (WorkerProtocolException error) when (error.Code == "manifest_missing")
                { manifest = null; }
            }
            // Each project here holds one retain taken at creation; the finally releases it
            // whether setup succeeds or throws midway.
            var projects = new List<(string Identifier, Value Owned)>();
            try
            {
                // With a null configuration or no manifest the loop adds nothing, so the setter
                // ends up only removing the previous workers.
                foreach (var descriptor in manifest?.Workers ?? [])
                {
                    var project = CreateNativeInstance("WorkerProject");
                    RetainValue(project);
                    projects.Add((descriptor.Identifier, project));
                    SetMetadataField(project.AsObject, "$projectId", Value.Str(descriptor.ProjectId), false);
                    SetMetadataField(project.AsObject, "$name", Value.Str(descriptor.Name), false);
                    SetMetadataField(project.AsObject, "$identifier", Value.Str(descriptor.Identifier), false);
                }
                var workers = RequireClass("Workers");
                // Removes everything the previous configuration declared for each identifier: the
                // shared value (released), its type and property metadata, and its native getter.
                foreach (var stale in _workerIdentifiers)
                {
                    if (workers.SharedFields.Remove(stale, out var previous)) ReleaseValue(previous);
                    workers.FieldTypeNames?.Remove(stale);
                    workers.DeclaredPropertyNames?.Remove(stale);
                    workers.ReadonlyPropertyNames?.Remove(stale);
                    _natives.Remove(NativeKey("Workers", stale, 0, NativeMemberKind.SharedProperty));
                }
                _workerIdentifiers.Clear();
                foreach (var (identifier, owned) in projects)
                {
                    DeclareShared("Workers", identifier, owned, "WorkerProject", true);
                    // The getter looks up SharedFields by identifier on each call rather than
                    // capturing the project value.
                    RegisterNativeSharedProperty("Workers", identifier,
                        (_, _) => workers.SharedFields[identifier]);
                    _workerIdentifiers.Add(identifier);
                }
                // Stored only after every old entry is removed and every new one declared.
                _workerConfiguration = value;
            }
            finally { foreach (var project in projects) ReleaseValue(project.Owned); }
        }
    }

    private void RegisterWorkerClasses()
    {
        // Each member's value is its position, so WorkerPriority.Normal is 2 and
        // WorkerJobStatus.Failed is 3; the field and the native getter share the same Int.
        void Enum(string name, params string[] members)
        {
            var type = new TelsarenClass(name) { IsAbstract = true, IsEnum = true };
            for (var index = 0; index < members.Length; index++)
            {
                var value = Value.Int(index);
                type.AddDeclaredField(members[index], value);
                RegisterNativeSharedProperty(name, members[index], (_, _) => value);
            }
            RegisterClass(type);
        }
        RegisterClass(new TelsarenClass("WorkerMessage"));
        RegisterClass(new TelsarenClass("WorkerPool"));
        RegisterClass(new TelsarenClass("Workers") { IsAbstract = true });
        var project = new TelsarenClass("WorkerProject") { IsAbstract = true };
        // Empty-string defaults; each project instance gets its real values from the worker
        // configuration setter.
        foreach (var field in new[] { "$projectId", "$name", "$identifier" })
            project.AddDeclaredField(field, Value.Str(""));
        RegisterClass(project);
        var job = new TelsarenClass("WorkerJob");
        job.AddDeclaredField("$completion", Value.NothingValue);
        job.DeclareEvent("Progress");
        RegisterClass(job);
        Enum("WorkerPriority", "Idle", "BelowNormal", "Normal", "AboveNormal", "High");
        Enum("WorkerJobStatus", "Queued", "Running", "Succeeded", "Failed", "Cancelled");
        var root = new TelsarenClass("WorkerException");
        // RequireClass needs RuntimeException to be registered before this method runs.
        root.InheritFrom(RequireClass("RuntimeException"));
        root.AddDeclaredField("WorkerName", Value.Str(""));
        root.AddDeclaredField("JobId", Value.Str(""));
        foreach (var field in new[] { "ProcessId", "Attempt", "ExitCode" }) root.AddDeclaredField(field, Value.Int(0));
        RegisterClass(root);
        // All seven error types derive from WorkerException; only WorkerRemoteError adds a field,
        // RemoteExceptionType.
        foreach (var name in new[] { "WorkerConfigurationError", "WorkerQueueFullError", "WorkerStartError",
            "WorkerProtocolError", "WorkerCrashedError", "WorkerRemoteError", "WorkerCancelledError" })
        {
            var type = new TelsarenClass(name);
            type.InheritFrom(root);
            if (name == "WorkerRemoteError") type.AddDeclaredField("RemoteExceptionType", Value.Str(""));
            RegisterClass(type);
        }
    }

    internal CompiledImageManifest ImageManifest { get; set; }

    /// <summary>
    /// Must run on the owner thread; combines the error with the image identity, the current source
    /// location and the current call stack.
    /// </summary>
    public CompiledFailureReport DescribeFailure(Exception error)
    {
        AssertOwner();
        return CompiledFailureReport.Capture(error,
            CompiledRuntimeIdentity.Current(ImageManifest), CurrentLocation, GetCallStack());
    }

    public void CaptureBackendFailure(Exception error)
    {
        AssertOwner();
        // Control-flow signals are skipped; for other errors the report is built and its return
        // value is dropped.
        if (error is not IExecutionControlSignal) DescribeFailure(error);
    }

    private void CaptureNativeBackendFailure(Exception error, CompiledTask task)
    {
        AssertOwner();
        // Native failures can occur with no current location; the task's origin source is used
        // then.
        var location = CurrentLocation == SourceLocation.None ? task.OriginSource : CurrentLocation;
        var frames = GetCallStack();
        // When the stack is empty but a location is known, a single frame for the task's origin
        // method stands in so the report still has a frame.
        if (frames.Count == 0 && location != SourceLocation.None)
            frames = [new DebugFrame(task.OriginMethod, location, 0)];
        CompiledFailureReport.Capture(error, CompiledRuntimeIdentity.Current(ImageManifest), location, frames);
    }

    /// <summary>
    /// Throws when no source was registered for the instance.
    /// </summary>
    private CancellationTokenSource RequireCancellationSource(TelsarenInstance instance) => _cancellationSources.TryGetValue(instance, out var source) ? source : throw Error("CancellationTokenSource is not initialised.");
    private CancellationTokenSource RequireTokenSource(TelsarenInstance instance) => RequireCancellationSource(instance);
    /// <summary>
    /// Order matters: string concatenation first, so "a" + 1 gives "a" joined with the stringified
    /// 1 before any overload is tried; then Nothing equality, DateTime comparisons, source or
    /// native operators on an object's class, then Currency/Decimal/Duration natives, and finally
    /// plain equality.
    /// </summary>
    private Value BinaryOtherOwned(TokenType op, Value left, Value right)
    {
        if (op == TokenType.Plus && (left.IsString || right.IsString))
            return Value.Str(StringifyValue(left) + StringifyValue(right));
        // Equal with a Nothing operand is true only when both are Nothing; NotEqual is not handled
        // here and continues down.
        if (op == TokenType.Equal &&
            (left.IsNothing || right.IsNothing))
            return Value.Bool(left.IsNothing == right.IsNothing);
        if (left.IsDateTime && right.IsDateTime)
            switch (op)
            {
                case TokenType.Less: return Value.Bool(left.AsDateTime < right.AsDateTime);
                case TokenType.LessEqual: return Value.Bool(left.AsDateTime <= right.AsDateTime);
                case TokenType.Greater: return Value.Bool(left.AsDateTime > right.AsDateTime);
                case TokenType.GreaterEqual: return Value.Bool(left.AsDateTime >= right.AsDateTime);
            }
        var operatorName = BoundValueSemantics.OperatorName(op);
        // The left operand's class wins when both are objects.
        var sourceType = left.IsObject ? left.AsObject!.Class :
            right.IsObject ? right.AsObject!.Class : null;
        if (sourceType is not null && operatorName is not null &&
            TrySourceOperatorOwned(sourceType, operatorName, [left, right], out var sourceResult))
            return sourceResult;
        // Native numeric types are consulted only when neither operand is an object; Currency is
        // checked before Decimal and Duration, so Currency plus Decimal is dispatched to Currency.
        string? nativeType = sourceType is not null ? null :
            left.IsCurrency || right.IsCurrency ? "Currency" :
            left.IsDecimal || right.IsDecimal ? "Decimal" :
            left.IsDuration || right.IsDuration ? "Duration" : null;
        if (nativeType is not null && operatorName is not null)
            return InvokeNativeOwned(nativeType, operatorName, NativeMemberKind.SharedMethod,
                default, [left, right]);
        if (op == TokenType.Equal) return Value.Bool(left.Equals(right));
        if (op == TokenType.NotEqual) return Value.Bool(!left.Equals(right));
        // Any operator other than Equal or NotEqual that nothing above handled is a TypeMismatch.
        throw Error("Operands do not support this operator.", ErrorCategory.TypeMismatch);
    }

    /// <summary>
    /// Prefers a source-defined shared method matching name and arguments, then a native shared
    /// member of the same arity; both are called with a default receiver.
    /// </summary>
    private bool TrySourceOperatorOwned(TelsarenClass type, string name, Value[] arguments, out Value result)
    {
        if (FindDynamicMethod(type, true, name, arguments) is { } source)
        {
            result = InvokeBody(source, default, arguments, null);
            return true;
        }
        if (FindDynamicNative(type.Name, name, arguments.Length, true) is { } native)
        {
            result = InvokeNativeOwned(type.Name, native, NativeMemberKind.SharedMethod,
                default, arguments);
            return true;
        }
        result = default;
        return false;
    }

    private void CheckDivisor(double divisor)
    { if (divisor == 0) throw Error("Division by zero.", ErrorCategory.DivisionByZero); }

    /// <summary>
    /// Clear resets the method, callable, receivers, parent and location so a Frame can be reused;
    /// the debug-locals list is emptied but kept allocated.
    /// </summary>
    internal sealed class Frame
    {
        internal CompiledMethod Method = null!;
        internal CompiledCallable Callable = null!;
        internal TelsarenClass[] TypeArguments = null!;
        internal Value Me, Receiver;
        internal SourceLocation Location;
        internal Frame? Parent;
        internal bool Escaped;
        private List<DebugBinding>? _debugLocals;
        internal List<DebugBinding> DebugLocals => _debugLocals ??= [];
        internal void Clear()
        {
            Method = null!; Callable = null!; TypeArguments = null!;
            Me = default; Receiver = default; Parent = null;
            Location = default; _debugLocals?.Clear();
        }
    }

    /// <summary>
    /// Thrown when the ReadOnly policy rejects an expression that might run user code.
    /// </summary>
    private sealed class UnsafeDebugExpression : Exception
    { public UnsafeDebugExpression(string message) : base(message) {} }
    /// <summary>
    /// Nodes counts every node read; Depth tracks current nesting and is unwound after each read.
    /// </summary>
    private sealed class DebugExpressionBudget { internal int Nodes, Depth; }

    private sealed partial class DebugExpression : IDisposable
    {
        private readonly CompiledExecution _execution;
        private readonly Frame? _frame;
        private readonly IReadOnlyList<DebugLocal> _locals;
        private readonly DebuggerEvaluationPolicy _policy;
        private readonly List<Value> _roots = new();
        private readonly DebugExpressionBudget _budget;
        private readonly List<string> _lambdaMethods = new();
        private IReadOnlyDictionary<Expression, string>? _literalContexts;
        public DebugExpression(CompiledExecution execution, Frame? frame, IReadOnlyList<DebugLocal> locals, DebuggerEvaluationPolicy policy, DebugExpressionBudget? budget = null)
        {
            _execution = execution; _frame = frame; _locals = locals; _policy = policy;
            // A budget passed in lets nested evaluations share one limit; otherwise a fresh one
            // starts at zero.
            _budget = budget ?? new DebugExpressionBudget();
        }
        private bool ReadOnly => _policy == DebuggerEvaluationPolicy.ReadOnly;
        /// <summary>
        /// _roots keeps every value produced through Own or Borrow.
        /// </summary>
        private Value Own(Value value) { _roots.Add(value); return value; }
        private Value Borrow(Value value) => Own(_execution.CopyOwned(value));
        private void SideEffects(string message = "This expression may execute user code.")
        { if (ReadOnly) throw new UnsafeDebugExpression(message); }

        /// <summary>
        /// Literal contexts are collected once, from the first node read, and reused for later
        /// reads.
        /// </summary>
        internal Value Read(Expression node)
        {
            _literalContexts ??= FixedWidthExpressionContext.Collect(node, name =>
            {
                // Names resolve against locals case-insensitively, then against globals; unknown
                // names give null.
                var local = _locals.FirstOrDefault(local => local.Name.Equals(name,
                    StringComparison.OrdinalIgnoreCase));
                if (local.Name is not null) return local.Value.TypeName;
                return _execution._globals.TryGetValue(name, out var global) ? global.TypeName : null;
            }, (type, name, arity) =>
            {
                var methods = _execution.MethodCatalog.GetMembers(type)
                    .Where(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                        (arity < 0 ? item.Kind == MemberDescriptorKind.Property :
                            item.Kind == MemberDescriptorKind.Method && item.Parameters.Length == arity))
                    .ToArray();
                // A member type is returned only when exactly one member matches; a negative arity
                // asks for a property, otherwise a method with that many parameters.
                return methods.Length == 1
                    ? new FixedWidthExpressionContext.Member(methods[0].TypeName,
                        methods[0].Parameters.Select(parameter => parameter.TypeName).ToArray())
                    : null;
            });
            // Limits are 4096 nodes overall and 128 nested levels; Nodes is never decremented, so
            // it caps the total size of the expression.
            if (++_budget.Nodes > 4096 || ++_budget.Depth > 128)
                throw new InvalidOperationException("Debugger expression complexity limit exceeded.");
            try
            {
                var value = Evaluate(node);
                // When the node has an expected integral type, the value goes through a checked
                // conversion, with the flag true only for "UInteger32".
                return _literalContexts.TryGetValue(node, out var expected)
                    ? IntegralValues.ConvertChecked(value, expected == "UInteger32") : value;
            }
            finally { _budget.Depth--; }
        }
    }

    /// <summary>
    /// Pairs a native entry with its owner's name and a version number.
    /// </summary>
    private sealed record IndexerSite(string Owner, NativeEntry Entry, ulong Version);
}
