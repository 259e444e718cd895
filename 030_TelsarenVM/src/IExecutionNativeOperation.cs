namespace Telsaren.VM;

/// <summary>Exclusive frontend-owned completion authority for a borrowed Telsaren
/// Task. Posting or cancellation may return false after a guaranteed shutdown.</summary>
public interface IExecutionNativeOperation
{
    /// <summary>The ordinary Task value returned from Telsaren native code.</summary>
    Value BorrowedTask { get; }

    /// <summary>Queues a success result for the runtime.</summary>
    bool PostResult(Func<ITelsarenExecution, Value> createResult, Action? discard = null);

    /// <summary>Queues a Telsaren-visible failure for the runtime.</summary>
    bool PostFailure(RuntimeError error);

    /// <summary>Queues cancellation for the runtime.</summary>
    bool PostCancellation();

    /// <summary>Completes the operation immediately as Telsaren-visible cancellation.</summary>
    void Cancel();

    /// <summary>Completes the operation as faulted.</summary>
    void Fail(RuntimeError error);
}
