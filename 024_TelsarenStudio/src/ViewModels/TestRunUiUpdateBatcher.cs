using Telsaren.Testing;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Collects the started/completed callbacks of a test run (from any thread) and hands them to the
/// Test Explorer in batches of at most <c>maxBatchSize</c>, each batch through <c>post</c> (the UI thread).
/// </summary>
internal sealed class TestRunUiUpdateBatcher
{
    private readonly Action<Action> _post;
    private readonly Action<IReadOnlyList<TestRunUiUpdate>> _apply;
    private readonly int _maxBatchSize;
    private readonly object _gate = new();
    private readonly List<TestRunUiUpdate> _pending = [];
    private bool _scheduled;
    private TaskCompletionSource _drained = CreateCompleted();

    public TestRunUiUpdateBatcher(Action<Action> post, Action<IReadOnlyList<TestRunUiUpdate>> apply, int maxBatchSize)
    {
        _post = post;
        _apply = apply;
        _maxBatchSize = Math.Max(1, maxBatchSize);
    }

    public void EnqueueStarted(string stableId) => Enqueue(TestRunUiUpdate.Started(stableId));

    public void EnqueueCompleted(TestResult result) => Enqueue(TestRunUiUpdate.Completed(result));

    /// <summary>Completes once every update queued so far has been applied.</summary>
    public Task DrainAsync()
    {
        lock (_gate)
            return _scheduled ? _drained.Task : Task.CompletedTask;
    }

    private void Enqueue(TestRunUiUpdate update)
    {
        lock (_gate)
        {
            _pending.Add(update);
            if (_scheduled)
                return;
            _scheduled = true;
            _drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        _post(Flush);
    }

    private void Flush()
    {
        List<TestRunUiUpdate> batch;
        lock (_gate)
        {
            batch = _pending.Take(_maxBatchSize).ToList();
            _pending.RemoveRange(0, batch.Count);
        }
        _apply(batch);
        lock (_gate)
        {
            if (_pending.Count == 0)
            {
                _scheduled = false;
                _drained.TrySetResult();
                return;
            }
        }
        _post(Flush);
    }

    private static TaskCompletionSource CreateCompleted()
    {
        var completed = new TaskCompletionSource();
        completed.SetResult();
        return completed;
    }
}
