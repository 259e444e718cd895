using System.Runtime.CompilerServices;
using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;
using Telsaren.WorkerProtocol;

namespace Telsaren.StdLib;

/// <summary>
/// Worker natives: WorkerMessage (copied bytes) in every application; in an application, the
/// controlling side (WorkerProject, WorkerPool over WorkerPoolController, WorkerJob); and, inside a
/// Worker process, the WorkerJobContext its Run event receives.
/// </summary>
internal static class WorkerMethods
{
    private static readonly ConditionalWeakTable<TelsarenInstance, byte[]> Messages = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, JobContext> Contexts = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, WorkerPoolController> Pools = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, WorkerJobRun> Jobs = new();

    /// <summary>What the Worker host hands a job: its identity, message, progress channel and cancellation.</summary>
    internal sealed record JobContext(string Id, byte[] Message, int Attempt, IProgress<byte[]> Progress, CancellationTokenSource Cancellation);

    public static void RegisterApplication(VM.VM vm) => RegisterApplication(new VmNativeRegistry(vm), vm);

    internal static void RegisterApplication(IExecutionNativeRegistry registry, VM.VM? vm)
    {
        RegisterMessages(registry);
        RegisterController(registry);
    }

    public static void RegisterWorker(VM.VM vm)
    {
        var registry = new VmNativeRegistry(vm);
        RegisterMessages(registry);
        RegisterJobContext(registry);
    }

    /// <summary>A WorkerJobContext instance for one job, as the Worker host creates it before Run.</summary>
    internal static Value CreateJobContext(VM.VM vm, JobContext context)
    {
        var instance = vm.CreateBuiltInInstanceForHost("WorkerJobContext");
        Contexts.AddOrUpdate(instance.AsObject, context);
        return instance;
    }

    /// <summary>The bytes of a WorkerMessage a job returned.</summary>
    internal static byte[] MessageBytes(Value message) =>
        message.IsObject && Messages.TryGetValue(message.AsObject, out var bytes)
            ? bytes
            : throw new RuntimeError($"A Worker's Run must return a WorkerMessage, not {message.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static void RegisterMessages(IExecutionNativeRegistry registry)
    {
        // Both constructors copy: a String as UTF-8, a MemoryBlock byte for byte.
        registry.RegisterNativeMethod("WorkerMessage", "Constructor", 1, (_, args) =>
        {
            Messages.AddOrUpdate(args[0].AsObject, args[1].IsString ? Encoding.UTF8.GetBytes(args[1].AsString) : MemoryBlockMethods.CopyBytes(args[1]));
            return Value.NothingValue;
        });
        registry.RegisterNativeProperty("WorkerMessage", "Data", (execution, args) =>
            MemoryBlockMethods.CreateInstance(execution, MessageBytes(args[0]), copy: true, readOnly: false));
        registry.RegisterNativeProperty("WorkerMessage", "Text", (_, args) =>
        {
            try { return Value.Str(new UTF8Encoding(false, true).GetString(MessageBytes(args[0]))); }
            catch (DecoderFallbackException) { throw new RuntimeError("The Worker message is not valid UTF-8 text.", SourceLocation.None, ErrorCategory.InvalidArgument); }
        });
        registry.RegisterNativeProperty("WorkerMessage", "Size", (_, args) => Value.Int(MessageBytes(args[0]).Length));
    }

    private static void RegisterJobContext(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty("WorkerJobContext", "Id", (_, args) => Value.Str(Context(args).Id));
        registry.RegisterNativeProperty("WorkerJobContext", "Attempt", (_, args) => Value.Int(Context(args).Attempt));
        registry.RegisterNativeProperty("WorkerJobContext", "Message", (execution, args) =>
        {
            var message = execution.CreateNativeInstance("WorkerMessage");
            Messages.AddOrUpdate(message.AsObject, Context(args).Message.ToArray());
            return message;
        });
        registry.RegisterNativeProperty("WorkerJobContext", "CancellationToken", (execution, args) =>
            execution.CreateCancellationToken(Context(args).Cancellation.Token));
        // ReportProgress takes a WorkerMessage, a String or a MemoryBlock, as Submit does.
        registry.RegisterNativeMethod("WorkerJobContext", "ReportProgress", 1, (_, args) =>
        {
            Context(args).Progress.Report(PayloadBytes(args[1]));
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("WorkerJobContext", "ThrowIfCancellationRequested", 0, (_, args) =>
        {
            if (Context(args).Cancellation.IsCancellationRequested)
                throw new RuntimeError("The Worker job was cancelled.", SourceLocation.None, ErrorCategory.TaskCancelled);
            return Value.NothingValue;
        });
    }

    /// <summary>The bytes a WorkerMessage, a String (UTF-8) or a MemoryBlock carries, copied.</summary>
    private static byte[] PayloadBytes(Value value) =>
        value.IsString ? Encoding.UTF8.GetBytes(value.AsString)
            : value.IsObject && Messages.TryGetValue(value.AsObject, out var bytes) ? bytes.ToArray()
            : MemoryBlockMethods.CopyBytes(value);

    /// <summary>A WorkerMessage holding bytes, as a job's result or progress reaches the application.</summary>
    internal static Value CreateMessage(ITelsarenExecution execution, byte[] bytes)
    {
        var message = execution.CreateNativeInstance("WorkerMessage");
        Messages.AddOrUpdate(message.AsObject, bytes);
        return message;
    }

    /// <summary>Raises the job's Progress event with the message the Worker reported.</summary>
    internal static void RaiseProgress(ITelsarenExecution execution, TelsarenInstance job, byte[] payload)
    {
        var message = CreateMessage(execution, payload);
        execution.RetainValue(message);
        try { ExecutionEvents.Raise(execution, Value.Obj(job), "WorkerJob", "Progress", [message]); }
        finally { execution.ReleaseValue(message); }
    }

    private static void RegisterController(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty("WorkerProject", "Id", (_, args) => args[0].AsObject.GetField("$projectId"));
        registry.RegisterNativeProperty("WorkerProject", "Name", (_, args) => args[0].AsObject.GetField("$name"));
        registry.RegisterNativeProperty("WorkerProject", "Identifier", (_, args) => args[0].AsObject.GetField("$identifier"));

        // A pool runs the Worker the deployment's manifest lists under the project's id.
        registry.RegisterNativeMethod("WorkerPool", "Constructor", 1, (execution, args) =>
        {
            var configuration = execution.WorkerRuntimeConfiguration;
            var projectId = args[1].IsObject ? args[1].AsObject.GetField("$projectId").AsString : "";
            WorkerDescriptor? worker = null;
            try
            {
                worker = configuration is null ? null : WorkerDeployment.LoadManifest(configuration.DeploymentRoot).Workers
                    .FirstOrDefault(candidate => candidate.ProjectId.Equals(projectId, StringComparison.OrdinalIgnoreCase));
            }
            catch (WorkerProtocolException error)
            {
                throw new RuntimeError(error.Message, SourceLocation.None, ErrorCategory.General, "WorkerConfigurationError");
            }
            if (worker is null)
                throw new RuntimeError("The Worker project is not deployed with this application.", SourceLocation.None, ErrorCategory.General, "WorkerConfigurationError");
            Pools.AddOrUpdate(args[0].AsObject, new WorkerPoolController(configuration!, worker, execution.CreateNativeCallbacks()));
            return Value.NothingValue;
        });
        registry.RegisterNativeProperty("WorkerPool", "ProcessCount", (_, args) => Value.Int(Pool(args).ProcessCount));
        registry.RegisterNativePropertySetter("WorkerPool", "ProcessCount", (_, args) => { Pool(args).ProcessCount = AtLeast(args[1], 1, "ProcessCount"); return Value.NothingValue; });
        registry.RegisterNativeProperty("WorkerPool", "QueueCapacity", (_, args) => Value.Int(Pool(args).QueueCapacity));
        registry.RegisterNativePropertySetter("WorkerPool", "QueueCapacity", (_, args) => { Pool(args).QueueCapacity = AtLeast(args[1], 1, "QueueCapacity"); return Value.NothingValue; });
        registry.RegisterNativeProperty("WorkerPool", "MaxRetries", (_, args) => Value.Int(Pool(args).MaxRetries));
        registry.RegisterNativePropertySetter("WorkerPool", "MaxRetries", (_, args) => { Pool(args).MaxRetries = AtLeast(args[1], 0, "MaxRetries"); return Value.NothingValue; });
        registry.RegisterNativeProperty("WorkerPool", "CancellationGracePeriod", (_, args) => Value.Duration(Pool(args).CancellationGracePeriod.Ticks));
        registry.RegisterNativePropertySetter("WorkerPool", "CancellationGracePeriod", (_, args) =>
        {
            Pool(args).CancellationGracePeriod = DurationBackend.ToTimeSpan(args[1], "WorkerPool.CancellationGracePeriod");
            return Value.NothingValue;
        });
        registry.RegisterNativeProperty("WorkerPool", "Priority", (_, args) => Value.Int(Pool(args).Priority));
        registry.RegisterNativePropertySetter("WorkerPool", "Priority", (_, args) => { Pool(args).Priority = (int)Math.Clamp(args[1].AsInt, 0, 4); return Value.NothingValue; });
        registry.RegisterNativeProperty("WorkerPool", "IsRunning", (_, args) => Value.Bool(Pool(args).IsRunning));
        registry.RegisterNativeProperty("WorkerPool", "BusyCount", (_, args) => Value.Int(Pool(args).BusyCount));
        registry.RegisterNativeProperty("WorkerPool", "QueuedCount", (_, args) => Value.Int(Pool(args).QueuedCount));
        registry.RegisterNativeMethod("WorkerPool", "Start", 0, (execution, args) => RunTask(execution, args[0], Pool(args).StartAsync()));
        registry.RegisterNativeMethod("WorkerPool", "Stop", 0, (execution, args) => RunTask(execution, args[0], Pool(args).StopAsync()));
        registry.RegisterNativeMethod("WorkerPool", "Close", 0, (execution, args) => RunTask(execution, args[0], Pool(args).StopAsync(close: true)));
        registry.RegisterNativeMethod("WorkerPool", "Resize", 1, (execution, args) =>
            RunTask(execution, args[0], Pool(args).ResizeAsync(AtLeast(args[1], 1, "processCount"))));
        // Submit takes a WorkerMessage, a String or a MemoryBlock; the job's Completion task ends with the result.
        registry.RegisterNativeMethod("WorkerPool", "Submit", 1, (execution, args) =>
        {
            var pool = Pool(args);
            var payload = PayloadBytes(args[1]);
            Value job = Value.NothingValue;
            pool.Submit(() =>
            {
                job = execution.CreateNativeInstance("WorkerJob");
                var completion = execution.BeginNativeOperation([job]);
                execution.SetMetadataField(job.AsObject, "$completion", completion.BorrowedTask, shared: false);
                var run = new WorkerJobRun(pool, Guid.NewGuid(), payload, job.AsObject, completion);
                Jobs.AddOrUpdate(job.AsObject, run);
                return run;
            });
            return job;
        });

        registry.RegisterNativeProperty("WorkerJob", "Id", (_, args) => Value.Str(Job(args).Id.ToString("N")));
        registry.RegisterNativeProperty("WorkerJob", "Status", (_, args) => Value.Int(Job(args).Status));
        registry.RegisterNativeProperty("WorkerJob", "Completion", (_, args) => args[0].AsObject.GetField("$completion"));
        registry.RegisterNativeProperty("WorkerJob", "Attempt", (_, args) => Value.Int(Job(args).Attempt));
        registry.RegisterNativeProperty("WorkerJob", "ProcessId", (_, args) => Value.Int(Job(args).ProcessId));
        registry.RegisterNativeMethod("WorkerJob", "Cancel", 0, (_, args) =>
        {
            var job = Job(args);
            job.Pool.Cancel(job);
            return Value.NothingValue;
        });
    }

    /// <summary>A Task for the pool's work: it ends when the work does, or fails with its WorkerException.</summary>
    private static Value RunTask(ITelsarenExecution execution, Value owner, Task work)
    {
        var operation = execution.BeginNativeOperation([owner]);
        work.ContinueWith(done =>
        {
            if (done.Exception?.InnerException is { } error)
                operation.PostFailure(error as RuntimeError ?? new RuntimeError(error.Message));
            else
                operation.PostResult(_ => Value.NothingValue);
        }, TaskScheduler.Default);
        return operation.BorrowedTask;
    }

    private static int AtLeast(Value value, int minimum, string name) =>
        value.AsInt >= minimum
            ? (int)value.AsInt
            : throw new RuntimeError($"WorkerPool {name} must be at least {minimum}.", SourceLocation.None, ErrorCategory.InvalidArgument);

    private static WorkerPoolController Pool(ReadOnlySpan<Value> args) =>
        Pools.TryGetValue(args[0].AsObject, out var pool)
            ? pool
            : throw new RuntimeError("This WorkerPool was not created for a Worker project.", SourceLocation.None, ErrorCategory.InvalidArgument);

    private static WorkerJobRun Job(ReadOnlySpan<Value> args) =>
        Jobs.TryGetValue(args[0].AsObject, out var job)
            ? job
            : throw new RuntimeError("This WorkerJob was not submitted to a pool.", SourceLocation.None, ErrorCategory.InvalidArgument);

    private static JobContext Context(ReadOnlySpan<Value> args) =>
        Contexts.TryGetValue(args[0].AsObject, out var context)
            ? context
            : throw new RuntimeError("This WorkerJobContext belongs to no running job.", SourceLocation.None, ErrorCategory.InvalidArgument);
}
