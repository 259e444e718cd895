/*
 * Runs queued delegates one at a time on a dedicated background thread with an 8 MiB stack.
 * RunAsync hands each result back to the caller as a task. Dispose stops new work, lets queued
 * items drain and then joins the thread.
 */
namespace Telsaren.TestHost;

using System.Collections.Concurrent;
using Telsaren.Testing;

/// <summary>
/// Owns compiled execution from start to final teardown on one deliberately
/// configured thread.
/// </summary>
internal sealed class CompiledTestOwner : IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<Action> _work = new();

    public CompiledTestOwner()
    {
        _thread = new Thread(() =>
        {
            foreach (Action work in _work.GetConsumingEnumerable())
            {
                work();
            }
        }, 8 * 1024 * 1024)
        {
            IsBackground = true,
            Name = "Compiled test execution"
        };
        _thread.Start();
    }

    public Task<TestResult> RunAsync(Func<TestResult> operation)
    {
        // Continuations run asynchronously, so code awaiting the task does not resume inline on
        // the worker thread and hold up the queue.
        TaskCompletionSource<TestResult> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _work.Add(() =>
        {
            try
            {
                completion.SetResult(operation());
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
            }
        });
        return completion.Task;
    }

    public void Dispose()
    {
        // CompleteAdding ends the consuming loop once queued work drains, so Join can return. Only
        // then is the collection disposed.
        _work.CompleteAdding();
        _thread.Join();
        _work.Dispose();
    }
}
