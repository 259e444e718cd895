/*
 * Binds one compiled task to its execution so native code can settle it with a result, a failure
 * or a cancellation. The public Post methods and Cancel call the execution directly, and Fail
 * settles a failure at once. The interface PostResult and PostFailure(RuntimeError) instead go
 * through a completion queue that Close shuts.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

public sealed class CompiledNativeOperation : IExecutionNativeOperation
{
    private readonly CompiledExecution _execution;
    private readonly CompiledTask _task;
    private readonly NativeCompletionQueue _queue;

    internal CompiledNativeOperation(CompiledExecution execution, CompiledTask task)
    {
        _execution = execution;
        _task = task;
        // Queued completions are handed to the execution's PostCompletion.
        _queue = new NativeCompletionQueue(execution.PostCompletion);
    }

    internal void Close() => _queue.Close();

    /// <summary>
    /// Checks ownership on the execution before wrapping the task.
    /// </summary>
    public Value BorrowedTask { get { _execution.AssertOwner(); return Value.Task(_task); } }

    public bool PostResult(Func<CompiledExecution, Value> createOwnedResult) =>
        _execution.PostNativeResult(_task, createOwnedResult);

    public bool PostFailure(string message, ErrorCategory category = ErrorCategory.General) =>
        _execution.PostNativeFailure(_task, new RuntimeError(message, SourceLocation.None, category));

    public bool PostCancellation() => _execution.PostNativeCancellation(_task);
    public void Cancel() => _execution.CancelNativeOperation(_task);

    public void Fail(RuntimeError error) => _execution.SettleNativeFailure(_task, error);

    /// <summary>
    /// The factory call sits inside the queued callback, and its value passes through CopyOwned
    /// before SettleNativeResult receives it; discard goes to the queue unchanged.
    /// </summary>
    bool IExecutionNativeOperation.PostResult(Func<ITelsarenExecution, Value> createResult, Action? discard) =>
        _queue.Post(() => _execution.SettleNativeResult(_task, () => _execution.CopyOwned(createResult(_execution))), discard);

    public bool PostFailure(RuntimeError error) => _queue.Post(() => _execution.SettleNativeFailure(_task, error), null);
}
