/*
 * Runs asynchronous ListBox work serially for each (activation, control) pair. Each pair gets a
 * Slot with its own queue, cancellation source and worker task, started on its first enqueue. All
 * slots share a lock-guarded count of queued and running items, capped at 64, with at most 32
 * slots. A newer viewport item replaces one still queued. If onError throws, the failure is
 * recorded, every slot is cancelled and further enqueues are refused. DisposeAsync then rethrows
 * that failure after cancelling and awaiting the slots.
 */
namespace Telsaren.Host.Web;

internal sealed class WebListBoxWorkQueue : IAsyncDisposable
{
    internal const int MaximumOutstanding = 64;
    internal const int MaximumActiveControls = 32;
    private readonly CancellationToken lifetime;
    private readonly Func<Exception, Task> onError;
    private readonly object _sync = new();
    private readonly Dictionary<(long Activation, Guid Control), Slot> _slots = new();
    private int _outstanding;
    private bool _disposed;
    private Exception? _reportingFailure;

    public WebListBoxWorkQueue(CancellationToken lifetime, Func<Exception, Task> onError)
    {
        this.lifetime = lifetime;
        this.onError = onError;
    }

    public bool TryEnqueue(long activation, Guid control, bool viewport,
        Func<CancellationToken, Task> work)
    {
        Slot slot;
        lock (_sync)
        {
            if (_disposed || _reportingFailure is not null || lifetime.IsCancellationRequested) return false;
            // This lookup and a worker's exit at its empty check both run under _sync. Work is
            // therefore never added to a slot whose worker has already left.
            bool created = !_slots.TryGetValue((activation, control), out slot!);
            // Folding applies only while the slot still holds a viewport item its worker has not
            // yet taken.
            bool fold = viewport && slot?.Viewport is not null;
            // A fold removes one item and adds one, leaving the count unchanged, so it is allowed
            // even at the 64-item limit.
            if ((!fold && _outstanding >= MaximumOutstanding) ||
                created && _slots.Count >= MaximumActiveControls) return false;
            if (created)
            {
                slot = new Slot(activation, control, lifetime);
                _slots.Add(slot.Key, slot);
            }
            // The stale callback is removed immediately and never executes.
            if (fold) { slot.Pending.Remove(slot.Viewport!); _outstanding--; }
            // Coalescing deliberately replaces a stale viewport observation with
            // the newest one rather than spending a permit or worker turn on a
            // superseded pixel rectangle.
            LinkedListNode<Func<CancellationToken, Task>> node = slot.Pending.AddLast(work);
            if (viewport) slot.Viewport = node;
            _outstanding++;
            // Because the worker is started inside the lock, it waits on _sync until this call
            // releases it.
            if (created) _ = Task.Run(() => RunAsync(slot));
        }
        return true;
    }

    public void CancelOtherActivations(long activation)
    {
        Slot[] slots;
        lock (_sync) slots = _slots.Values.Where(slot => slot.Key.Activation != activation).ToArray();
        foreach (Slot slot in slots) Cancel(slot);
    }

    private async Task RunAsync(Slot slot)
    {
        try
        {
            while (true)
            {
                Func<CancellationToken, Task> work;
                lock (_sync)
                {
                    // On cancellation the remaining items are dropped and subtracted from the
                    // count. On an empty queue the slot leaves the dictionary, so the next enqueue
                    // for that key creates a new slot and worker.
                    if (slot.Cancellation.IsCancellationRequested || slot.Pending.First is null)
                    {
                        _outstanding -= slot.Pending.Count;
                        slot.Pending.Clear();
                        slot.Viewport = null;
                        _slots.Remove(slot.Key);
                        break;
                    }
                    LinkedListNode<Func<CancellationToken, Task>> node = slot.Pending.First;
                    // Clearing the marker once its node is taken stops TryEnqueue from folding
                    // into work that is about to run.
                    if (ReferenceEquals(slot.Viewport, node)) slot.Viewport = null;
                    work = node.Value;
                    slot.Pending.RemoveFirst();
                }
                try
                {
                    await work(slot.Cancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (slot.Cancellation.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    // Only an exception thrown by onError itself escapes to the outer catch and
                    // stops every slot.
                    await onError(exception).ConfigureAwait(false);
                }
                finally
                {
                    lock (_sync) _outstanding--;
                }
            }
        }
        catch (Exception exception)
        {
            Slot[] all;
            lock (_sync)
            {
                // The first failure is kept, and from here TryEnqueue refuses all work.
                _reportingFailure ??= exception;
                all = _slots.Values.ToArray();
            }
            foreach (Slot other in all) Cancel(other);
            return;
        }
        finally
        {
            lock (_sync)
            {
                _outstanding -= slot.Pending.Count;
                slot.Pending.Clear();
                slot.Viewport = null;
                // A new slot with the same key may have been added after this worker removed
                // itself, so only this exact instance is removed.
                if (_slots.TryGetValue(slot.Key, out Slot? current) && ReferenceEquals(current, slot))
                    _slots.Remove(slot.Key);
            }
            slot.Cancellation.Dispose();
            slot.Completion.TrySetResult();
        }
    }

    /// <summary>
    /// A snapshot may include a slot whose worker already disposed its source, so that exception is
    /// ignored.
    /// </summary>
    private static void Cancel(Slot slot)
    {
        try { slot.Cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        Slot[] slots;
        lock (_sync)
        {
            _disposed = true;
            slots = _slots.Values.ToArray();
        }
        foreach (Slot slot in slots) Cancel(slot);
        await Task.WhenAll(slots.Select(slot => slot.Completion.Task)).ConfigureAwait(false);
        if (_reportingFailure is not null)
            throw new InvalidOperationException(
                "Unable to report a ListBox operation failure.", _reportingFailure);
    }

    private sealed class Slot
    {
        public Slot(long activation, Guid control, CancellationToken lifetime)
        {
            Key = (activation, control);
            // Linking to lifetime means host shutdown cancels each slot's work.
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            Pending = new LinkedList<Func<CancellationToken, Task>>();
            // Asynchronous continuations keep DisposeAsync from resuming inline on the worker's
            // thread.
            Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        public (long Activation, Guid Control) Key { get; }
        public CancellationTokenSource Cancellation { get; }
        public LinkedList<Func<CancellationToken, Task>> Pending { get; }
        /// <summary>
        /// Points at the queued viewport item that can still be replaced, or is null.
        /// </summary>
        public LinkedListNode<Func<CancellationToken, Task>>? Viewport { get; set; }
        public TaskCompletionSource Completion { get; }
    }
}
