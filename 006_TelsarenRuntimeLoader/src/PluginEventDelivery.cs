/*
 * Queues plugin event raises and delivers them later on the execution owner, one entry at a time,
 * through a drain posted with _state.Post. CreateRaise gives the plugin a delegate that calls
 * Enqueue, which checks under _gate that the target binding is still live and then appends a
 * PendingNotification stamped with the current host scope. Events with Latest coalescing keep at
 * most one queued entry per wrapper, instance and event name, found through _coalescibleIndex, so
 * a newer raise overwrites that entry's arguments. The _drainScheduled flag stops repeated raises
 * from posting extra drains while one is pending. The drain pops entries under the lock and runs
 * Deliver outside it, which marshals the arguments to VM values and invokes the handler, while
 * CloseHostScope and Shutdown prune or clear the queue and the index together.
 */
using Telsaren.Runtime.Abstractions;
using TelsarenObject = Telsaren.Runtime.Abstractions.TelsarenObject;
using Telsaren.VM;

namespace Telsaren.Runtime.Loader;

internal sealed class PluginEventDelivery
{
    /// <summary>
    /// Caps the number of _pending entries. When the queue is full, a new non-coalescing event
    /// evicts the oldest coalescing entry, and a new coalescing event that has no entry already
    /// queued is dropped.
    /// </summary>
    internal const int MaxQueuedNotifications = 1024;

    /// <summary>
    /// Guards _pending, _coalescibleIndex, _drainScheduled and _stopped. Deliver runs outside this
    /// lock, so handlers never run while it is held.
    /// </summary>
    private readonly object _gate = new();
    private readonly PluginLoadState _state;
    /// <summary>
    /// FIFO queue: entries are appended at the tail and the drain takes them from the head, so they
    /// are delivered in enqueue order.
    /// </summary>
    private readonly LinkedList<PendingNotification> _pending = new();
    /// <summary>
    /// Maps the key of each queued Latest-coalescing entry to its node. Every removal of a
    /// coalescible node from _pending must also remove its key here, or a later raise would update
    /// a node that is no longer queued.
    /// </summary>
    private readonly Dictionary<PendingKey, LinkedListNode<PendingNotification>> _coalescibleIndex = new();
    /// <summary>
    /// Is set in Enqueue when a drain is posted, and is cleared by the drain only under the same
    /// lock in which it sees an empty queue. A burst of raises therefore posts one drain.
    /// </summary>
    private bool _drainScheduled;
    /// <summary>
    /// Is set by Shutdown and never cleared. After that, Enqueue ignores raises and a running drain
    /// exits at its next loop check.
    /// </summary>
    private bool _stopped;

    public PluginEventDelivery(PluginLoadState state)
    {
        _state = state;
    }

    /// <summary>
    /// The delegate captures the target and the event, so each raise supplies only its arguments.
    /// The arguments array is stored as given.
    /// </summary>
    public TelsarenNotificationRaise CreateRaise(object wrapper, TelsarenInstance instance, PlannedEvent @event)
        => arguments => Enqueue(wrapper, instance, @event, arguments);

    private void Enqueue(object wrapper, TelsarenInstance instance, PlannedEvent @event, object?[] arguments)
    {
        lock (_gate)
        {
            if (_stopped)
            {
                return;
            }
            // The scope is read now and stamped on the entry, so the drain can drop the entry if
            // the host scope has changed before delivery.
            var scope = _state.CurrentHostScope;
            // A live registration only, with the one target revalidated under
            // the queue's own lock: a raise racing a dispose/replacement
            // enqueues nothing (Shutdown/CloseHostScope clear the queue and
            // these checks refuse everything afterwards).
            if (_state.HostScopesInUse && scope == 0)
            {
                return;
            }
            if (!_state.Bindings.TryGetValue(wrapper, out var binding)
                || binding.Disposed || !ReferenceEquals(binding.Instance, instance)
                || _state.IsQuiescedReceiver(wrapper))
            {
                // Quiesced, unloaded or replaced target: drop, never revive.
                return;
            }

            // For a Latest event whose entry is still queued, that entry keeps its place and only
            // takes the newest arguments. For example, three raises of the same event before the
            // drain runs give one delivery, carrying the third raise's arguments.
            if (@event.Coalescing == TelsarenEventCoalescing.Latest
                && _coalescibleIndex.TryGetValue(new PendingKey(wrapper, instance, @event.EventName), out var existing))
            {
                existing.Value.Arguments = arguments;
                return;
            }

            if (_pending.Count >= MaxQueuedNotifications)
            {
                if (@event.Coalescing == TelsarenEventCoalescing.Latest)
                {
                    return;
                }
                // If every queued entry is non-coalescing, no entry is evicted and the new event
                // is dropped.
                var oldestCoalescible = FirstCoalescibleNode();
                if (oldestCoalescible is null)
                {
                    return;
                }
                _pending.Remove(oldestCoalescible);
                // The evicted node's key is removed together with the node, so the index never
                // points outside the queue.
                _coalescibleIndex.Remove(oldestCoalescible.Value.Key);
            }

            var node = _pending.AddLast(new PendingNotification
            {
                Wrapper = wrapper,
                Instance = instance,
                Event = @event,
                Arguments = arguments,
                HostScope = scope
            });
            if (@event.Coalescing == TelsarenEventCoalescing.Latest)
            {
                _coalescibleIndex[node.Value.Key] = node;
            }
            // Only the first raise that finds no drain pending posts one. An entry added after the
            // drain has seen the queue empty finds the flag cleared and posts a fresh drain.
            if (!_drainScheduled)
            {
                _drainScheduled = true;
                _state.Post(DrainOnExecutionOwner);
            }
        }
    }

    /// <summary>
    /// Scans from the head, so the result is the oldest coalescing entry. This linear scan runs
    /// only when the queue is full.
    /// </summary>
    private LinkedListNode<PendingNotification>? FirstCoalescibleNode()
    {
        for (var node = _pending.First; node is not null; node = node.Next)
        {
            if (node.Value.Coalescible)
            {
                return node;
            }
        }
        return null;
    }

    /// <summary>
    /// Runs on the execution owner. Each pass takes the head entry under the lock and delivers it
    /// unlocked, so handlers can raise further events, which this same loop may then deliver. The
    /// drain returns when the queue is empty or stopped, and it throws the first collected error
    /// only after that.
    /// </summary>
    private void DrainOnExecutionOwner(ITelsarenExecution execution)
    {
        RuntimeError? firstError = null;
        while (true)
        {
            PendingNotification? notification;
            lock (_gate)
            {
                // Clearing the flag in the same locked block that sees the queue empty is what
                // lets the next Enqueue post a new drain.
                if (_stopped || _pending.Count == 0)
                {
                    _drainScheduled = false;
                    break;
                }
                notification = _pending.First!.Value;
                _pending.RemoveFirst();
                // The index key is dropped before delivery, so a raise made during this delivery
                // queues a new entry instead of altering the entry being delivered.
                if (notification.Coalescible)
                {
                    _coalescibleIndex.Remove(notification.Key);
                }
            }
            // Host-scope generation fence: a notification queued under an
            // earlier host scope is dropped, not run.
            if (notification.HostScope != 0 && _state.CurrentHostScope != notification.HostScope)
            {
                continue;
            }

            // A failing notification must not strand the ones queued behind
            // it, so the drain keeps delivering and reports only the first
            // failure once the queue is empty; later ones are discarded.
            // VM control signals (stop/end/throw) are not failures and are
            // not swallowed.
            try
            {
                Deliver(execution, notification);
            }
            catch (RuntimeError error)
            {
                if (firstError is null)
                {
                    firstError = error;
                }
                else if (!ReferenceEquals(firstError, error))
                {
                    execution.DiscardError(error);
                }
            }
            catch (Exception error) when (error is IExecutionControlSignal)
            {
                // The signal ends this drain early, so the flag is released here and any entries
                // still queued get a fresh drain.
                lock (_gate)
                {
                    _drainScheduled = false;
                    if (!_stopped && _pending.Count > 0)
                    {
                        _drainScheduled = true;
                        _state.Post(DrainOnExecutionOwner);
                    }
                }
                throw;
            }
            catch (Exception error) when (error is not IExecutionControlSignal)
            {
                // A non-RuntimeError exception is wrapped with the event context, the exception
                // type name and its message, and only the first one is kept. A RuntimeError that
                // arrives after the wrapper has been kept is discarded.
                firstError ??= new RuntimeError(
                    $"Plugin event {notification.Event.Context} delivery failed: {error.GetType().Name}: {error.Message}");
            }
        }
        if (firstError is not null)
        {
            throw firstError;
        }
    }

    /// <summary>
    /// Rechecks the binding at delivery time, because it may have been disposed or replaced since
    /// Enqueue checked it; on a mismatch the notification is dropped without error. The handler is
    /// invoked through the legacy VM when one is set, and through ExecutionEvents.Raise otherwise.
    /// </summary>
    private void Deliver(ITelsarenExecution execution, PendingNotification notification)
    {
        if (!_state.Bindings.TryGetValue(notification.Wrapper, out var binding) || binding.Disposed)
        {
            return;
        }
        var instance = binding.Instance;
        if (instance is null || !ReferenceEquals(instance, notification.Instance))
        {
            return;
        }

        var @event = notification.Event;
        var handlerReceiver = Value.Obj(instance);
        // The receiver is retained before the try block and released in the finally block, even if
        // marshalling fails.
        execution.RetainValue(handlerReceiver);
        // Each argument value is retained for the invocation and released
        // afterwards.
        var arguments = new List<Value>();
        try
        {
            foreach (var argumentValue in notification.Arguments)
            {
                var argument = MarshalArgument(execution, argumentValue, @event.Context);
                // The value is retained before it is added. If Add throws, the value is not in
                // arguments, so the catch below releases it because the finally block would miss
                // it.
                execution.RetainValue(argument);
                try
                {
                    arguments.Add(argument);
                }
                catch
                {
                    execution.ReleaseValue(argument);
                    throw;
                }
            }
            var argumentArray = arguments.ToArray();
            if (_state.LegacyVm is { } legacyVm)
            {
                legacyVm.InvokeEventForVmLifecycle(handlerReceiver, @event.TypeName, @event.EventName, argumentArray);
            }
            else
            {
                ExecutionEvents.Raise(execution, handlerReceiver, @event.TypeName, @event.EventName, argumentArray);
            }
        }
        finally
        {
            // Only the values that were successfully added are released here, so a marshalling
            // failure partway through releases exactly the values that were retained.
            foreach (var argument in arguments)
            {
                execution.ReleaseValue(argument);
            }
            execution.ReleaseValue(handlerReceiver);
        }
    }

    /// <summary>
    /// Maps a CLR value to a VM Value by its runtime type, and the first matching case wins. For
    /// example, int 5 and long 5L both become Value.Int. byte[] is matched before Array, so it
    /// becomes a buffer rather than an array. An array is marshalled element by element through
    /// this method, and any other type is accepted only if ExportedTypeNames lists it.
    /// </summary>
    private Value MarshalArgument(ITelsarenExecution execution, object? argument, string context)
    {
        switch (argument)
        {
            case null:
                return Value.Nothing();
            case bool booleanValue:
                return Value.Bool(booleanValue);
            case int intValue:
                return Value.Int(intValue);
            case long longValue:
                return Value.Int(longValue);
            case double doubleValue:
                return Value.Dbl(doubleValue);
            case string stringValue:
                return Value.Str(stringValue);
            case DateTime dateTimeValue:
                return Value.DateTime(dateTimeValue);
            case TelsarenColour colour:
                return Value.Colour(colour.ToArgb());
            case TelsarenObject telsarenObject:
                return _state.Objects.Unwrap(telsarenObject, context);
            case byte[] bytes:
                return BufferBridge(execution, context).CreateBuffer(execution, bytes, true);
            case Enum enumValue:
                // Convert.ToInt64 throws OverflowException for a ulong-based enum value above
                // long.MaxValue, and the drain then reports that as a delivery failure.
                return Value.Int(Convert.ToInt64(enumValue));
            case Array array:
                return MarshalArray(execution, array, context);
        }

        // The argument is non-null at this point, because null returned from the switch.
        if (_state.ExportedTypeNames.ContainsKey(argument.GetType()))
        {
            return _state.WrapResult(argument, receiver: null, context);
        }
        throw new RuntimeError(
            $"Plugin event {context} raised an argument of CLR type " +
            $"'{argument.GetType().FullName}', which the SDK does not map (diagnostic OBP9018).");
    }

    /// <summary>
    /// Nested arrays recurse through MarshalArgument with the same context.
    /// </summary>
    private Value MarshalArray(ITelsarenExecution execution, Array array, string context)
        => PluginValueArrays.Create(execution, array.Cast<object?>(), element => MarshalArgument(execution, element, context));

    /// <summary>
    /// This throws only when a byte[] argument is actually raised on a host that has no buffer
    /// bridge.
    /// </summary>
    private IExecutionMemoryBlockBridge BufferBridge(ITelsarenExecution execution, string context)
        => execution.BufferBridge
            ?? throw new RuntimeError(
                $"Plugin event {context} raised a binary-buffer argument, but this host runtime " +
                "provides no buffer value bridge (diagnostic OBP9010).");

    public void CloseHostScope(long scope)
    {
        // A wrapper group is closing: its queued notifications must not be
        // delivered under a later registration.
        lock (_gate)
        {
            var node = _pending.First;
            while (node is not null)
            {
                // Next is read before Remove, because removing a node detaches it from the list.
                var next = node.Next;
                if (node.Value.HostScope == scope)
                {
                    if (node.Value.Coalescible)
                    {
                        _coalescibleIndex.Remove(node.Value.Key);
                    }
                    _pending.Remove(node);
                }
                node = next;
            }
        }
    }

    /// <summary>
    /// Irreversible. A drain that is already delivering an entry finishes that entry and then exits
    /// at its next check.
    /// </summary>
    public void Shutdown()
    {
        lock (_gate)
        {
            _stopped = true;
            _pending.Clear();
            _coalescibleIndex.Clear();
        }
    }

    private sealed class PendingNotification
    {
        public required object Wrapper { get; init; }
        public required TelsarenInstance Instance { get; init; }
        public required PlannedEvent Event { get; init; }
        /// <summary>
        /// This is the only settable member, so Latest coalescing can replace the arguments while
        /// the entry stays queued.
        /// </summary>
        public required object?[] Arguments { get; set; }
        public required long HostScope { get; init; }

        public bool Coalescible => Event.Coalescing == TelsarenEventCoalescing.Latest;
        /// <summary>
        /// Built fresh on each call. Record-struct equality makes keys built from the same three
        /// values match in _coalescibleIndex.
        /// </summary>
        public PendingKey Key => new(Wrapper, Instance, Event.EventName);
    }

    private readonly record struct PendingKey(object Wrapper, TelsarenInstance Instance, string EventName);
}
