/*
 * Collects process output text from any thread into per-kind chunks under one lock and delivers it
 * in bounded batches through a caller-supplied scheduler. At most one drain is scheduled at a
 * time. `Enqueue` or `FlushAsync` starts one, and `Drain` schedules itself again until the queue
 * and the omission notice are both gone. When the pending text goes over its cap, the oldest
 * chunks are dropped and a notice is queued in their place. `FlushAsync` waiters complete when a
 * drain leaves nothing queued, or when output is thrown away because delivery is no longer
 * possible, the scheduler throws or delivery throws.
 */
using System.Text;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Accepts output from any thread immediately, but coalesces completed-chunk delivery into
/// a small number of UI-thread work items. Everything is copied (never streamed by reference)
/// and the pending queue is hard-capped so a high-throughput app cannot grow Studio's memory
/// without bound if the UI thread is saturated.
/// </summary>
internal sealed class RunOutputBatcher
{
    internal const string OmittedOutputNotice =
        "\n[Earlier output was omitted because it arrived faster than the output pane could display it.]\n";
    /// <summary>
    /// These limits count characters, not bytes.
    /// </summary>
    private const int DefaultMaximumPendingCharacters = 2 * 1024 * 1024;
    private const int DefaultMaximumBatchCharacters = 64 * 1024;
    private const int MaximumChunkCharacters = 16 * 1024;

    private readonly object _gate = new();
    private readonly Action<Action> _scheduleDrain;
    private readonly Action<string, RunOutputKind> _deliver;
    private readonly Func<bool> _canDeliver;
    private readonly int _maximumPendingCharacters;
    private readonly int _maximumBatchCharacters;
    private readonly int _maximumChunkCharacters;
    private readonly LinkedList<PendingChunk> _pending = new();
    private readonly List<TaskCompletionSource> _flushWaiters = new();
    private int _pendingCharacters;
    private bool _drainScheduled;
    private bool _omissionNoticePending;

    internal RunOutputBatcher(
        Action<Action> scheduleDrain,
        Action<string, RunOutputKind> deliver,
        Func<bool> canDeliver,
        int maximumPendingCharacters = DefaultMaximumPendingCharacters,
        int maximumBatchCharacters = DefaultMaximumBatchCharacters)
    {
        ArgumentNullException.ThrowIfNull(scheduleDrain);
        ArgumentNullException.ThrowIfNull(deliver);
        ArgumentNullException.ThrowIfNull(canDeliver);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumPendingCharacters);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBatchCharacters);
        _scheduleDrain = scheduleDrain;
        _deliver = deliver;
        _canDeliver = canDeliver;
        _maximumPendingCharacters = maximumPendingCharacters;
        // The batch limit is capped at the pending limit, and the chunk size at the batch limit.
        // For example, pending 1,000 with batch 5,000 gives a batch and chunk size of 1,000.
        _maximumBatchCharacters = Math.Min(maximumBatchCharacters, maximumPendingCharacters);
        _maximumChunkCharacters = Math.Min(MaximumChunkCharacters, _maximumBatchCharacters);
    }

    internal void Enqueue(string text, RunOutputKind kind)
    {
        // Empty text, or text that arrives when delivery is not possible, is dropped before the
        // lock is taken.
        if (string.IsNullOrEmpty(text) || !_canDeliver()) return;
        bool schedule = false;
        lock (_gate)
        {
            Append(text, kind);
            TrimOldestPendingOutput();
            // Only the call that finds no drain in flight schedules one. Calls that come after add
            // to the queue that drain will deliver.
            if (!_drainScheduled)
            {
                _drainScheduled = true;
                schedule = true;
            }
        }
        // Scheduling happens outside the lock, so a scheduler that runs `Drain` inline does not
        // block other producers inside the lock.
        if (schedule) ScheduleDrain();
    }

    internal Task FlushAsync()
    {
        bool schedule = false;
        TaskCompletionSource? completion;
        lock (_gate)
        {
            // With nothing queued and no drain in flight, there is nothing to wait for.
            if (!_drainScheduled && _pending.Count == 0 && !_omissionNoticePending)
                return Task.CompletedTask;
            // Continuations run asynchronously, so awaiting code does not run inline inside
            // `Drain` or `CompleteWithoutDelivery`.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _flushWaiters.Add(completion);
            if (!_drainScheduled)
            {
                _drainScheduled = true;
                schedule = true;
            }
        }
        if (schedule) ScheduleDrain();
        return completion.Task;
    }

    private void Append(string text, RunOutputKind kind)
    {
        for (int offset = 0; offset < text.Length;)
        {
            PendingChunk? tail = _pending.Last?.Value;
            // Text is added to the tail chunk only when the kind matches and the chunk has room.
            // For example, with 16,384-character chunks and a 16,000-character standard tail,
            // 1,000 standard characters put 384 on the tail and 616 in a new chunk.
            if (tail is null || tail.Kind != kind || tail.Text.Length >= _maximumChunkCharacters)
            {
                tail = new PendingChunk(kind);
                _pending.AddLast(tail);
            }
            int count = Math.Min(_maximumChunkCharacters - tail.Text.Length, text.Length - offset);
            tail.Text.Append(text, offset, count);
            offset += count;
            _pendingCharacters += count;
        }
    }

    private void TrimOldestPendingOutput()
    {
        // Whole chunks are removed from the front, so the total can end up below the cap by up to
        // one chunk.
        while (_pendingCharacters > _maximumPendingCharacters && _pending.First is not null)
        {
            PendingChunk oldest = _pending.First.Value;
            _pending.RemoveFirst();
            _pendingCharacters -= oldest.Text.Length;
            _omissionNoticePending = true;
        }
    }

    private void ScheduleDrain()
    {
        // If the scheduler throws, queued output is cleared and waiters are completed before the
        // exception is rethrown. `_drainScheduled` is reset, so a later `Enqueue` can try to
        // schedule again.
        try { _scheduleDrain(Drain); }
        catch
        {
            CompleteWithoutDelivery();
            throw;
        }
    }

    private void Drain()
    {
        List<OutputSegment> output;
        bool canDeliver = true;
        lock (_gate)
        {
            // If delivery has become impossible since the text was queued, everything pending is
            // thrown away instead of delivered.
            if (!_canDeliver())
            {
                canDeliver = false;
                output = new List<OutputSegment>();
            }
            else
            {
                output = TakeNextBatch();
            }
        }
        if (!canDeliver)
        {
            CompleteWithoutDelivery();
            return;
        }

        try
        {
            // Delivery runs outside the lock, so producers can keep adding text while a batch is
            // being delivered.
            foreach (OutputSegment segment in output)
                _deliver(segment.Text, segment.Kind);
        }
        catch
        {
            CompleteWithoutDelivery();
            throw;
        }

        bool continueDraining = false;
        List<TaskCompletionSource>? waiters = null;
        lock (_gate)
        {
            if (_pending.Count > 0 || _omissionNoticePending)
            {
                // `_drainScheduled` stays true, so no producer schedules a second drain. A new
                // work item is scheduled instead of looping here, which lets the UI thread run
                // other work between batches.
                continueDraining = true;
            }
            else
            {
                _drainScheduled = false;
                waiters = TakeFlushWaitersLocked();
            }
        }
        CompleteWaiters(waiters);
        if (continueDraining) ScheduleDrain();
    }

    private List<OutputSegment> TakeNextBatch()
    {
        var output = new List<OutputSegment>();
        int characters = 0;
        // The omission notice goes first and counts toward the batch limit.
        if (_omissionNoticePending)
        {
            output.Add(new OutputSegment(OmittedOutputNotice, RunOutputKind.Standard));
            characters = OmittedOutputNotice.Length;
            _omissionNoticePending = false;
        }

        while (_pending.First is not null)
        {
            PendingChunk chunk = _pending.First.Value;
            // The check skips the first chunk when the batch is empty, so each batch makes
            // progress. With a 65,536 limit and full 16,384 chunks, a batch takes four chunks, or
            // three when it starts with the notice.
            if (characters > 0 && characters + chunk.Text.Length > _maximumBatchCharacters) break;
            _pending.RemoveFirst();
            _pendingCharacters -= chunk.Text.Length;
            string text = chunk.Text.ToString();
            characters += text.Length;
            // Next to each other, chunks of the same kind are joined into one segment, so
            // `_deliver` runs once per change of kind.
            if (output.Count > 0 && output[^1].Kind == chunk.Kind)
                output[^1] = output[^1] with { Text = output[^1].Text + text };
            else
                output.Add(new OutputSegment(text, chunk.Kind));
        }
        return output;
    }

    private void CompleteWithoutDelivery()
    {
        List<TaskCompletionSource>? waiters;
        lock (_gate)
        {
            CompleteWithoutDeliveryLocked();
            waiters = TakeFlushWaitersLocked();
        }
        CompleteWaiters(waiters);
    }

    private void CompleteWithoutDeliveryLocked()
    {
        _pending.Clear();
        _pendingCharacters = 0;
        _omissionNoticePending = false;
        _drainScheduled = false;
    }

    /// <summary>
    /// Waiters are taken out under the lock and completed outside it, so continuations never run
    /// while the lock is held.
    /// </summary>
    private List<TaskCompletionSource>? TakeFlushWaitersLocked()
    {
        if (_flushWaiters.Count == 0) return null;
        var waiters = new List<TaskCompletionSource>(_flushWaiters);
        _flushWaiters.Clear();
        return waiters;
    }

    private static void CompleteWaiters(List<TaskCompletionSource>? waiters)
    {
        if (waiters is null) return;
        // `TrySetResult` is used because a waiter might already be completed.
        foreach (var waiter in waiters) waiter.TrySetResult();
    }

    private sealed class PendingChunk
    {
        /// <summary>
        /// A chunk's builder is changed only while `_gate` is held.
        /// </summary>
        public PendingChunk(RunOutputKind kind)
        {
            Kind = kind;
            Text = new StringBuilder();
        }

        internal RunOutputKind Kind { get; }
        internal StringBuilder Text { get; }
    }

    private sealed record OutputSegment(string Text, RunOutputKind Kind);
}
