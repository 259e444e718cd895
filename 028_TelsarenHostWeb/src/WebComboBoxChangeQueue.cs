/*
 * Runs asynchronous work items grouped by activation number, with at most 64 in flight. Each group
 * shares one cancellation source linked to the lifetime token. TryEnqueue admits work under the
 * lock and starts it without awaiting. RunAsync then decrements the counts, removes an emptied
 * group and completes the drain signal once nothing is outstanding. The first unexpected failure
 * cancels every group, blocks further admission and is passed once to the error callback.
 * DisposeAsync blocks admission, cancels every group, waits for the drain and rethrows any failure
 * of the error callback.
 */
namespace Telsaren.Host.Web;

internal sealed class WebComboBoxChangeQueue : IAsyncDisposable
{
    internal const int MaximumOutstanding = 64;

    private readonly object _sync = new();
    private readonly Dictionary<long, ActivationSlot> _slots = [];
    private readonly CancellationToken _lifetime;
    private readonly Func<Exception, Task> _onError;
    /// <summary>
    /// Starts completed so that disposing with nothing ever enqueued does not wait.
    /// </summary>
    private TaskCompletionSource _drained = CompletedSource();
    private int _outstanding;
    private bool _disposed;
    private bool _failureStarted;
    private Exception? _reportingFailure;

    public WebComboBoxChangeQueue(
        CancellationToken lifetime,
        Func<Exception, Task> onError)
    {
        _lifetime = lifetime;
        _onError = onError;
    }

    public bool TryEnqueue(
        long activation,
        Func<CancellationToken, Task> work)
    {
        ActivationSlot slot;
        lock (_sync)
        {
            if (_disposed || _failureStarted ||
                _lifetime.IsCancellationRequested ||
                _outstanding >= MaximumOutstanding)
            {
                return false;
            }

            if (!_slots.TryGetValue(activation, out slot!))
            {
                slot = new ActivationSlot(activation, _lifetime);
                _slots.Add(activation, slot);
            }

            // Only the transition from zero to one outstanding creates a fresh drain source, so
            // each busy period gets its own signal.
            if (_outstanding == 0)
            {
                _drained = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }

            _outstanding++;
            slot.Outstanding++;
        }

        // Not awaited; RunAsync handles every exception itself and its finally block always
        // releases the counts taken above.
        _ = RunAsync(slot, work);
        return true;
    }

    /// <summary>
    /// Slots are copied under the lock but cancelled outside it. For example, with slots 1, 2 and 3
    /// and activation 2, slots 1 and 3 are cancelled.
    /// </summary>
    public void CancelOtherActivations(long activation)
    {
        ActivationSlot[] slots;
        lock (_sync)
        {
            slots = _slots.Values
                .Where(slot => slot.Activation != activation)
                .ToArray();
        }
        foreach (var slot in slots)
        {
            Cancel(slot);
        }
    }

    private async Task RunAsync(
        ActivationSlot slot,
        Func<CancellationToken, Task> work)
    {
        try
        {
            await work(slot.Cancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
            when (slot.Cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Includes cancellation exceptions raised while this slot's source was not cancelled.
            await ReportFailureAsync(exception).ConfigureAwait(false);
        }
        finally
        {
            CancellationTokenSource? removedSource = null;
            TaskCompletionSource? drained = null;
            lock (_sync)
            {
                slot.Outstanding--;
                _outstanding--;
                // Removes and disposes a slot only when its last item finishes and it is still the
                // registered instance for that activation.
                if (slot.Outstanding == 0 &&
                    _slots.TryGetValue(slot.Activation, out var current) &&
                    ReferenceEquals(current, slot))
                {
                    _slots.Remove(slot.Activation);
                    removedSource = slot.Cancellation;
                }
                if (_outstanding == 0)
                {
                    drained = _drained;
                }
            }
            // Disposal and completion happen after the lock is released.
            removedSource?.Dispose();
            drained?.TrySetResult();
        }
    }

    private async Task ReportFailureAsync(Exception error)
    {
        bool reportOnce;
        ActivationSlot[] slots;
        lock (_sync)
        {
            // Only the first failure is reported, but every failure cancels all slots currently
            // registered.
            reportOnce = !_failureStarted;
            _failureStarted = true;
            slots = _slots.Values.ToArray();
        }
        foreach (var slot in slots)
        {
            Cancel(slot);
        }
        if (!reportOnce)
        {
            return;
        }
        try
        {
            await _onError(error).ConfigureAwait(false);
        }
        catch (Exception reportingError)
        {
            lock (_sync)
            {
                // Kept for DisposeAsync, which rethrows it after the drain.
                _reportingFailure = new AggregateException(
                    error,
                    reportingError);
            }
        }
    }

    /// <summary>
    /// A slot in an earlier snapshot may be disposed by RunAsync before this runs.
    /// </summary>
    private static void Cancel(ActivationSlot slot)
    {
        try
        {
            slot.Cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Activation slots are disposed after their work has drained;
            // an already-disposed slot needs no further cancellation.
        }
    }

    public async ValueTask DisposeAsync()
    {
        ActivationSlot[] slots;
        Task drained;
        lock (_sync)
        {
            _disposed = true;
            slots = _slots.Values.ToArray();
            drained = _drained.Task;
        }
        foreach (var slot in slots)
        {
            Cancel(slot);
        }
        // Waits on the drain task captured under the lock, since a later enqueue cannot replace it
        // after disposal.
        await drained.ConfigureAwait(false);
        if (_reportingFailure is not null)
        {
            throw new InvalidOperationException(
                "Unable to report a ComboBox change failure.",
                _reportingFailure);
        }
    }

    private static TaskCompletionSource CompletedSource()
    {
        var source = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }

    private sealed class ActivationSlot(
        long activation,
        CancellationToken lifetime)
    {
        public long Activation { get; } = activation;
        public int Outstanding { get; set; }
        /// <summary>
        /// Linked, so cancelling the lifetime token cancels every slot's work.
        /// </summary>
        public CancellationTokenSource Cancellation { get; } =
            CancellationTokenSource.CreateLinkedTokenSource(lifetime);
    }
}
