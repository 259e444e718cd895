using System;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>
/// Tracks every heap object in a doubly linked list, queues objects whose count reaches zero, and
/// frees them at safe points instead of recursively.
/// </summary>
internal sealed class ArcManager
{
    private TelsarenObject? _listHead;
    private TelsarenObject? _listTail;
    private readonly Queue<TelsarenObject> _destructionQueue = new();
    private readonly IArcLifetimeHost _host;
    private bool _isDraining;

    // --- Collection threshold tracking ---
    private int _allocsSinceLastGC;
    private int _gcThreshold = 256;
    private long _totalAllocations;

    /// <summary>Number of objects currently in the tracking list.</summary>
    internal int TrackedObjectCount { get; private set; }
    internal int TrackedObjectHighWaterMark { get; private set; }
    internal bool HasPendingDestructions => _destructionQueue.Count > 0;
    internal long TotalAllocations => _totalAllocations;

    internal ArcManager(VM vm)
        : this(new VmArcLifetimeHost(vm))
    {
    }

    internal ArcManager(IArcLifetimeHost host)
    {
        _host = host;
        _cycleDetector = new CycleDetector(this);
    }

    /// <summary>Add an object to the ARC tracking list.</summary>
    internal void Track(TelsarenObject obj)
    {
        // A limit of zero or less means no cap; the check runs before linking so a rejected object
        // is never tracked.
        if (_host.MaxTrackedObjects > 0 &&
            TrackedObjectCount >= _host.MaxTrackedObjects)
        {
            throw new RuntimeError(
                $"Execution exceeded its heap limit of {_host.MaxTrackedObjects} tracked objects.",
                SourceLocation.None,
                ErrorCategory.InvalidArgument);
        }

        obj.ArcNext = null;
        obj.ArcPrev = _listTail;
        if (_listTail != null) _listTail.ArcNext = obj;
        else _listHead = obj;
        _listTail = obj;
        _allocsSinceLastGC++;
        TrackedObjectCount++;
        if (TrackedObjectCount > TrackedObjectHighWaterMark)
            TrackedObjectHighWaterMark = TrackedObjectCount;
        _totalAllocations++;
    }

    /// <summary>Mark an object as permanent — never deallocated.</summary>
    internal void MarkPermanent(TelsarenObject obj)
    {
        obj.IsPermanent = true;
        // A count of 1 together with IsPermanent keeps the object out of the destruction path and
        // out of cycle trial counts.
        obj.RefCount = 1; // ensure it can never reach 0
    }

    /// <summary>
    /// Enqueue an object for destruction (called when RefCount hits 0).
    /// Does NOT immediately call children release — queued to avoid deep recursion.
    /// </summary>
    internal void EnqueueForDestruction(TelsarenObject obj)
    {
        // An object already finalized must not be queued again, or its children would be released
        // twice.
        if (obj.IsFinalized)
        {
            return;
        }

        _destructionQueue.Enqueue(obj);
        _host.SignalArcAttention();
    }

    /// <summary>
    /// Drain the pending destruction queue. Called at safe points
    /// (between instructions) to avoid recursive destructor cascades.
    /// Also triggers early cycle collection when enough objects have been allocated.
    /// Non-reentrant: if already draining (e.g. via GC → ReleaseValue → EnqueueForDestruction),
    /// the new queue entries will be picked up by the outer loop.
    /// </summary>
    internal void DrainDestructionQueue()
    {
        // Releases made while draining can call back in here; the outer loop picks up their queue
        // entries instead.
        if (_isDraining) return;
        _isDraining = true;

        try
        {
            Stack<TelsarenObject>? delayed = null;

            while (_destructionQueue.Count > 0 ||
                   (delayed?.Count > 0))
            {
                // Delayed objects are taken only once the queue is empty, so objects queued by a
                // destructor finalize before the object that queued them.
                var fromDelayed = _destructionQueue.Count == 0;
                var obj = fromDelayed ? delayed!.Pop() : _destructionQueue.Dequeue();

                // Skip queued objects that were revived or are already finalized
                if (!fromDelayed && (obj.RefCount > 0 || obj.IsFinalized)) continue;

                // Run destructor only when object is genuinely about to die.
                if (!fromDelayed && obj is TelsarenInstance inst)
                {
                    var destructor = _host.GetDestructor(inst);
                    if (destructor != null)
                    {
                        // Temporarily resurrect: keep alive during destructor run
                        obj.RefCount = 1;
                        try
                        {
                            destructor();
                        }
                        catch
                        {
                            // swallow destructor errors
                        }
                        // A count above 1 means the destructor stored new references; if other
                        // objects are still queued, this one waits on the delayed stack until they
                        // are done.
                        if (obj.RefCount > 1 && _destructionQueue.Count > 0)
                        {
                            // Delay destructor culmination. Inner objects will finalize first.
                            (delayed ??= new Stack<TelsarenObject>()).Push(obj);
                            continue;
                        }
                        // Marks the object for the count-reset step below, which removes the
                        // temporary reference added before the destructor.
                        fromDelayed = true; 
                    }
                }
                
                if (fromDelayed)
                {
                    // Reset to the logical zero RefCount before normal freeing, 
                    // unless it was resurrected by something else
                    if (obj.RefCount > 1)
                    {
                        obj.RefCount--;
                        continue;
                    }
                    obj.RefCount = 0;
                }

                // Set before releasing children, so a cycle that leads back here stops at the
                // IsFinalized check instead of finalizing twice.
                obj.IsFinalized = true;

                if (obj is TelsarenInstance hostedInstance)
                    _host.RunNativeFinalizers(hostedInstance);

                ReleaseChildren(obj);

                // Free: remove from linked list
                if (obj.ArcPrev != null) obj.ArcPrev.ArcNext = obj.ArcNext;
                else _listHead = obj.ArcNext;
                if (obj.ArcNext != null) obj.ArcNext.ArcPrev = obj.ArcPrev;
                else _listTail = obj.ArcPrev;
                obj.ArcPrev = null;
                obj.ArcNext = null;
                TrackedObjectCount--;

            }

            // Trigger cycle collection if enough allocations have occurred since last GC
            if (_allocsSinceLastGC >= _gcThreshold)
            {
                _allocsSinceLastGC = 0;
                _cycleDetector.CollectCycles(_listHead);
                // Adaptive threshold: double it, up to 4096
                if (_gcThreshold < 4096)
                    _gcThreshold = System.Math.Min(_gcThreshold * 2, 4096);
            }
        }
        finally
        {
            _isDraining = false;
        }
    }

    /// <summary>
    /// When an object is freed, release all objects it holds references to.
    /// Objects implementing IArcOwnedEdges release their owned edges first.
    /// </summary>
    internal void ReleaseChildren(TelsarenObject obj)
    {
        // Owned edges are released and cleared first, so the type-specific release below never
        // sees them a second time.
        if (obj is IArcOwnedEdges owned)
        {
            foreach (var child in owned.OwnedEdges)
                _host.ReleaseValue(child);
            owned.ClearOwnedEdges();
        }

        switch (obj)
        {
            case TelsarenInstance inst:
                for (int i = 0; i < inst.FieldCount; i++)
                {
                    _host.ReleaseValue(inst._fields[i]);
                    // The field is cleared after release so a later visit over this instance finds
                    // no stale reference.
                    inst._fields[i] = default;
                }
                break;
            case TelsarenArray arr:
                foreach (var item in arr.Items) _host.ReleaseValue(item);
                break;
            case TelsarenDictionary dict:
                foreach (var pair in dict.Entries) { _host.ReleaseValue(pair.Key); _host.ReleaseValue(pair.Value); }
                break;
            case TelsarenClosure closure:
                foreach (var uv in closure.Upvalues)
                    if (uv != null && uv.IsClosed) _host.ReleaseValue(uv.Closed);
                break;
            case TelsarenUpvalue uv:
                if (uv.IsClosed) _host.ReleaseValue(uv.Closed);
                break;
            case TelsarenBoundMethod bm:
                _host.ReleaseValue(bm.Receiver); _host.ReleaseValue(Value.Closure(bm.Method)); break;
            case TelsarenRef r:
                _host.ReleaseValue(r.Value); break;
            case TelsarenIterator it:
                _host.ReleaseValue(it.Source); _host.ReleaseValue(it.Current); break;
            case TelsarenKeyValuePair kv:
                _host.ReleaseValue(kv.Key); _host.ReleaseValue(kv.Val); break;
            case TelsarenFibre fibre:
                // Only slots below SP are live; slots above it are not released.
                for (int i = 0; i < fibre.SP; i++) _host.ReleaseValue(fibre.Stack[i]);
                _host.ReleaseValue(fibre.OwnedEventSelf);
                fibre.OwnedEventSelf = default;
                _host.ReleaseValue(fibre.OwnedResumeException);
                fibre.OwnedResumeException = default;
                // Result is cleared but not released here; only the owned exception and event
                // values carry a reference taken by the fibre.
                fibre.Result = default;
                break;
            case TelsarenTask task:
                if (task.State == TaskState.Faulted && !task.IsObserved)
                    _host.ReportUnobservedTaskFault(task);
                _host.ReleaseValue(task.Result);
                task.Result = default;
                _host.ReleaseValue(task.OwnedFailureException);
                task.OwnedFailureException = default;
                break;
        }
    }

    /// <summary>Force cycle collection and drain pending destructors.</summary>
    internal void CollectCyclesAndDrain()
    {
        // Collection only queues dead cycles; draining afterwards runs their destructors and frees
        // them.
        _cycleDetector.CollectCycles(_listHead);
        // Run releases for any destructors enqueued by cycle reclamation
        if (_destructionQueue.Count > 0) DrainDestructionQueue();
    }

    /// <summary>
    /// Run native finalizers on all tracked objects and reset the tracking list.
    /// </summary>
    internal void ReleaseAllTracked()
    {
        // Give finalizers a chance to run before clearing references
        for (var obj = _listHead; obj != null; obj = obj.ArcNext)
        {
            if (obj is TelsarenInstance inst)
                _host.RunNativeFinalizers(inst);
        }
        _destructionQueue.Clear();
        _listHead = null;
        _listTail = null;
        _allocsSinceLastGC = 0;
        TrackedObjectCount = 0;
        TrackedObjectHighWaterMark = 0;
    }

    private readonly CycleDetector _cycleDetector;
}

/// <summary>
/// Detects reference cycles among tracked objects using trial deletion.
/// Objects in cycles are enqueued for normal ARC destruction
/// (with destructors running at the next safe point).
/// </summary>
internal sealed class CycleDetector
{
    private readonly ArcManager _arc;
    private readonly Dictionary<TelsarenObject, int> _trialCounts = new();

    internal CycleDetector(ArcManager arc) => _arc = arc;

    internal void CollectCycles(TelsarenObject? listHead)
    {
        if (listHead == null) return;

        // Phase 1: Populate trial counts for non-permanent objects with RefCount > 0
        _trialCounts.Clear();
        for (var obj = listHead; obj != null; obj = obj.ArcNext)
        {
            // Permanent objects and objects already at zero are left out, so edges into them are
            // not subtracted.
            if (!obj.IsPermanent && obj.RefCount > 0)
                _trialCounts[obj] = obj.RefCount;
        }
        if (_trialCounts.Count == 0) return;

        // Phase 2: Subtract internal edges
        foreach (var container in _trialCounts.Keys)
        {
            VisitChildren(container, child =>
            {
                // Edges to untracked or permanent objects are ignored, so only internal references
                // reduce trial counts.
                if (_trialCounts.ContainsKey(child))
                    _trialCounts[child]--;
            });
        }

        // Phase 3: Objects whose trial count dropped to 0 are potential garbage;
        // objects with trial count > 0 have external refs and seed the alive set
        var potentialGarbage = new HashSet<TelsarenObject>();
        foreach (var kvp in _trialCounts)
        {
            var (obj, trial) = kvp;
            if (trial > 0)
                continue; // externally referenced — will be in alive set
            // A trial count of zero or less means every reference comes from inside the tracked
            // set.
            potentialGarbage.Add(obj);
        }
        if (potentialGarbage.Count == 0) return;

        var alive = new HashSet<TelsarenObject>();
        foreach (var kvp in _trialCounts)
        {
            var (obj, trial) = kvp;
            // Each externally held object marks everything it reaches, saving objects that only
            // looked like garbage.
            if (trial > 0 && !alive.Contains(obj))
                MarkAlive(obj, potentialGarbage, alive);
        }

        // Phase 4: Reclaim truly dead objects
        // Set RefCount = 0 first so DrainDestructionQueue won't skip them,
        // then enqueue for destruction.
        foreach (var obj in potentialGarbage)
        {
            if (alive.Contains(obj)) continue; // resurrected — keep alive

            // The count is forced to zero so the drain does not skip the object as revived.
            obj.RefCount = 0;
            _arc.EnqueueForDestruction(obj);
        }
    }

    private void MarkAlive(TelsarenObject obj, HashSet<TelsarenObject> potentialGarbage, HashSet<TelsarenObject> alive)
    {
        var pending = new Stack<TelsarenObject>();
        pending.Push(obj);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!alive.Add(current))
                continue;
            // Removing the object from the garbage set also stops the walk from visiting it
            // again.
            potentialGarbage.Remove(current); // ← remove from garbage list

            VisitChildren(current, child =>
            {
                if (potentialGarbage.Contains(child))
                    pending.Push(child);
            });
        }
    }

    /// <summary>
    /// Visit all child TelsarenObject references reachable from a tracked object.
    /// </summary>
    private static void VisitChildren(TelsarenObject obj, Action<TelsarenObject> visitor)
    {
        if (obj is IArcOwnedEdges owned)
        {
            foreach (var child in owned.OwnedEdges)
            {
                var target = child.AsHeapObject;
                if (target != null)
                    visitor(target);
            }
        }

        switch (obj)
        {
            case TelsarenInstance inst:
                for (int i = 0; i < inst.FieldCount; i++)
                {
                    var child = inst._fields[i].AsHeapObject;
                    if (child != null) visitor(child);
                }
                break;
            case TelsarenArray arr:
                foreach (var item in arr.Items)
                {
                    var child = item.AsHeapObject;
                    if (child != null) visitor(child);
                }
                break;
            case TelsarenDictionary dict:
                foreach (var entry in dict.Entries)
                {
                    var key = entry.Key.AsHeapObject;
                    if (key != null) visitor(key);

                    var val = entry.Value.AsHeapObject;
                    if (val != null) visitor(val);
                }
                break;
            case TelsarenClosure closure:
                foreach (var uv in closure.Upvalues)
                {
                    if (uv != null)
                    {
                        // The upvalue object itself is an edge, along with the value it closed
                        // over.
                        visitor(uv);
                        if (uv.IsClosed)
                        {
                            var child = uv.Closed.AsHeapObject;
                            if (child != null) visitor(child);
                        }
                    }
                }
                break;
            case TelsarenUpvalue uv:
                if (uv.IsClosed)
                {
                    var child = uv.Closed.AsHeapObject;
                    if (child != null) visitor(child);
                }
                break;
            case TelsarenBoundMethod bm:
                {
                    var receiver = bm.Receiver.AsHeapObject;
                    if (receiver != null) visitor(receiver);
                    // The method closure is visited directly, matching the release of
                    // Value.Closure(bm.Method).
                    visitor(bm.Method);
                }
                break;
            case TelsarenRef r:
                {
                    var child = r.Value.AsHeapObject;
                    if (child != null) visitor(child);
                }
                break;
            case TelsarenIterator it:
                {
                    var source = it.Source.AsHeapObject;
                    if (source != null) visitor(source);
                    var current = it.Current.AsHeapObject;
                    if (current != null) visitor(current);
                }
                break;
            case TelsarenKeyValuePair kv:
                {
                    var key = kv.Key.AsHeapObject;
                    if (key != null) visitor(key);
                    var val = kv.Val.AsHeapObject;
                    if (val != null) visitor(val);
                }
                break;
            case TelsarenFibre fibre:
                {
                    var eventSelf = fibre.OwnedEventSelf.AsHeapObject;
                    if (eventSelf != null) visitor(eventSelf);
                    var resumeException = fibre.OwnedResumeException.AsHeapObject;
                    if (resumeException != null) visitor(resumeException);
                    for (int i = 0; i < fibre.SP; i++)
                    {
                        var child = fibre.Stack[i].AsHeapObject;
                        if (child != null) visitor(child);
                    }
                    var result = fibre.Result.AsHeapObject;
                    if (result != null) visitor(result);
                    if (fibre.Task != null) visitor(fibre.Task);
                }
                break;
            case TelsarenTask task:
                {
                    var failure = task.OwnedFailureException.AsHeapObject;
                    if (failure != null) visitor(failure);
                    var result = task.Result.AsHeapObject;
                    if (result != null) visitor(result);
                    if (task.Fibre != null) visitor(task.Fibre);
                }
                break;
        }
    }
}
