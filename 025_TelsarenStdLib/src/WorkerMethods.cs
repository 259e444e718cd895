using System.Runtime.CompilerServices;
using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Worker natives: WorkerMessage (copied bytes) in every application, and, inside a Worker
/// process, the WorkerJobContext its Run event receives. The controlling side (WorkerProject,
/// WorkerPool, WorkerJob) is not registered here yet.
/// </summary>
internal static class WorkerMethods
{
    private static readonly ConditionalWeakTable<TelsarenInstance, byte[]> Messages = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, JobContext> Contexts = new();

    /// <summary>What the Worker host hands a job: its identity, message, progress channel and cancellation.</summary>
    internal sealed record JobContext(string Id, byte[] Message, int Attempt, IProgress<byte[]> Progress, CancellationTokenSource Cancellation);

    public static void RegisterApplication(VM.VM vm) => RegisterApplication(new VmNativeRegistry(vm), vm);

    internal static void RegisterApplication(IExecutionNativeRegistry registry, VM.VM? vm) => RegisterMessages(registry);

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
            var payload = args[1].IsString ? Encoding.UTF8.GetBytes(args[1].AsString)
                : args[1].IsObject && Messages.TryGetValue(args[1].AsObject, out var bytes) ? bytes.ToArray()
                : MemoryBlockMethods.CopyBytes(args[1]);
            Context(args).Progress.Report(payload);
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("WorkerJobContext", "ThrowIfCancellationRequested", 0, (_, args) =>
        {
            if (Context(args).Cancellation.IsCancellationRequested)
                throw new RuntimeError("The Worker job was cancelled.", SourceLocation.None, ErrorCategory.TaskCancelled);
            return Value.NothingValue;
        });
    }

    private static JobContext Context(ReadOnlySpan<Value> args) =>
        Contexts.TryGetValue(args[0].AsObject, out var context)
            ? context
            : throw new RuntimeError("This WorkerJobContext belongs to no running job.", SourceLocation.None, ErrorCategory.InvalidArgument);
}
