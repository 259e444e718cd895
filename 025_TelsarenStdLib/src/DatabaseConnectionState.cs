/*
 * Wraps one provider connection and runs queued asynchronous operations one at a time, in FIFO
 * order. TryEnqueueOperation starts a chain by scheduling ProcessNextOperation on the operation's
 * own scheduler when nothing is running. Each run dequeues one operation, runs it, and then
 * CompleteOperation calls its finish action and schedules the next head. _operationGate guards the
 * queue and both flags. RequestDispose closes the connection at once when idle; otherwise the
 * running chain closes it and rejects every queued operation when the current one completes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal sealed class DatabaseConnectionState
{
    /// <summary>
    /// Enqueueing is refused once this many operations are waiting.
    /// </summary>
    private const int MaximumPendingOperations = 128;
    private readonly object _operationGate = new();
    private readonly Queue<PendingOperation> _operations = new();
    /// <summary>
    /// Volatile so ThrowIfAsyncOperationRunning can read it without the lock on its fast path.
    /// </summary>
    private volatile bool _operationRunning;
    private bool _disposeRequested;

    public DatabaseConnectionState(
        IDatabaseProvider provider,
        string connectionInfo,
        string? errorSource = null)
    {
        Provider = provider;
        ConnectionInfo = connectionInfo;
        ErrorSource = errorSource ?? connectionInfo;
    }

    public readonly IDatabaseProvider Provider;
    public readonly string ConnectionInfo;
    public readonly string ErrorSource;
    public IDatabaseConnection? Connection;

    public bool IsConnected => Connection?.IsConnected == true;

    public void RequestDispose()
    {
        lock (_operationGate)
        {
            _disposeRequested = true;
            // While an operation runs, closing is deferred to CompleteOperation so the connection
            // is not closed under it.
            if (!_operationRunning)
                DisposeConnection();
        }
    }

    private void DisposeConnection()
    {
        // Connection is cleared before closing. Close and Dispose failures are swallowed, so
        // Dispose is still attempted after a failed Close.
        var connection = Connection;
        Connection = null;
        if (connection == null)
            return;

        try { connection.Close(); } catch { }
        try { connection.Dispose(); } catch { }
    }

    public void ThrowIfAsyncOperationRunning()
    {
        if (!_operationRunning)
            return;

        lock (_operationGate)
        {
            if (_operationRunning)
                throw DatabaseRuntimeErrors.Make(
                    "A database operation is already running asynchronously on this connection.");
        }
    }

    public bool TryEnqueueOperation(
        IBlockingOperationScheduler scheduler,
        Action operation,
        Action finish,
        Action reject)
    {
        var pendingOperation = new PendingOperation(scheduler, operation, finish, reject);
        lock (_operationGate)
        {
            // Returns false without calling reject, so the caller must handle the refusal.
            if (_disposeRequested || _operations.Count >= MaximumPendingOperations)
                return false;

            _operations.Enqueue(pendingOperation);
            // A running chain will pick this operation up when the earlier ones finish.
            if (_operationRunning)
                return true;

            _operationRunning = true;
            if (scheduler.TrySchedule(ProcessNextOperation))
                return true;

            // When nothing was running the queue was empty, so this removes exactly the operation
            // just added.
            _operations.Dequeue();
            _operationRunning = false;
            return false;
        }
    }

    private void ProcessNextOperation()
    {
        PendingOperation current;
        bool disposeRequested;
        lock (_operationGate)
        {
            // The chain is only scheduled while the queue is non-empty, so a head is always
            // present here.
            current = _operations.Dequeue();
            disposeRequested = _disposeRequested;
        }

        try
        {
            if (disposeRequested)
                current.Reject();
            else
                current.Run();
        }
        finally
        {
            // In a finally block, so completion and the next schedule happen even if Run throws;
            // that exception propagates afterwards. A rejected operation gets a no-op finish
            // instead of its own.
            CompleteOperation(disposeRequested ? () => { } : current.Finish);
        }
    }

    private void CompleteOperation(Action finish)
    {
        PendingOperation[] rejected = Array.Empty<PendingOperation>();
        ExceptionDispatchInfo? finishFailure = null;
        lock (_operationGate)
        {
            // Dispose requested during the run: the remaining operations are rejected, the
            // connection closes, and the current finish still runs.
            if (_disposeRequested)
            {
                rejected = _operations.ToArray();
                _operations.Clear();
                _operationRunning = false;
                DisposeConnection();
                finish();
            }
            else if (_operations.Count == 0)
            {
                _operationRunning = false;
                finish();
                return;
            }
            else
            {
                // A finish failure is captured so the next operation is still scheduled before the
                // exception is rethrown.
                try
                {
                    finish();
                }
                catch (Exception ex)
                {
                    finishFailure = ExceptionDispatchInfo.Capture(ex);
                }
                // Each operation runs on the scheduler it was enqueued with.
                if (_operations.Peek().Scheduler.TrySchedule(ProcessNextOperation))
                {
                    finishFailure?.Throw();
                    return;
                }

                // If the next operation cannot be scheduled, every waiting operation is rejected
                // and the chain stops.
                rejected = _operations.ToArray();
                _operations.Clear();
                _operationRunning = false;
            }
        }

        // Rejections run after the lock is released, so these callbacks do not hold
        // _operationGate.
        foreach (var pendingOperation in rejected)
            pendingOperation.Reject();
        finishFailure?.Throw();
    }

    private sealed record PendingOperation(
        IBlockingOperationScheduler Scheduler,
        Action Run,
        Action Finish,
        Action Reject);
}
