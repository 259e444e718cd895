/*
 * Lends plugin VM values to outside code as handles. Capture retains the value on the execution,
 * records a lease and returns a handle whose release callback goes through OnOwner. Unwrap maps a
 * handle back to its value only while its lease is active and belongs to this table. OnOwner runs
 * work inline on the recorded owner thread and posts it to the VM owner otherwise. ShutdownOnOwner
 * blocks later captures, then releases every remaining lease.
 */
using System.Linq;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Loader;

/// <summary>
/// Lease table for plugin object handles. A handle is revoked by invalidating
/// its lease; the consuming runtime's finaliser releases the pin on the plugin
/// VM owner thread (directly there, through the owner queue otherwise).
/// Leases live to the VM's explicit shutdown, not an application pulse.
/// </summary>
internal sealed class PluginObjectHandles(PluginLoadState state)
{
    private readonly HashSet<Lease> _leases = new();
    /// <summary>
    /// Starts as the constructing thread and is refreshed by each Capture; a handle's release
    /// callback may fire on another thread, which OnOwner detects by comparing against this.
    /// </summary>
    private volatile int _ownerThread = Environment.CurrentManagedThreadId;
    private int _shutdown;

    private sealed class Lease(PluginObjectHandles owner, VM.Value value)
    {
        public readonly PluginObjectHandles Owner = owner;
        public VM.Value Value = value;
        public bool Active = true;
    }

    internal TelsarenObject Capture(VM.Value value)
    {
        state.Execution.AssertOwner();
        if (Volatile.Read(ref _shutdown) != 0)
            throw new InvalidOperationException("The plugin object runtime has shut down.");
        // Nothing yields a null handle without retaining anything, and Unwrap maps a null handle
        // back to Nothing.
        if (value.IsNothing) return null!;
        _ownerThread = Environment.CurrentManagedThreadId;
        state.Execution.RetainValue(value);
        var lease = new Lease(this, value);
        _leases.Add(lease);
        return new TelsarenObject(lease, () => OnOwner(() => Release(lease)));
    }

    internal VM.Value Unwrap(TelsarenObject handle, string context)
    {
        state.Execution.AssertOwner();
        if (handle is null) return VM.Value.Nothing();
        if (handle.Token is not Lease lease || !lease.Active)
            throw new VM.RuntimeError(
                $"Plugin call {context} returned a disposed TelsarenObject handle (diagnostic OBP9012).",
                Compiler.SourceLocation.None, VM.ErrorCategory.General);
        if (!ReferenceEquals(lease.Owner, this))
            throw new VM.RuntimeError(
                $"Plugin call {context} returned an TelsarenObject handle from a different plugin runtime " +
                $"(diagnostic OBP9011).", Compiler.SourceLocation.None, VM.ErrorCategory.General);
        return lease.Value;
    }

    internal void Shutdown() => OnOwner(ShutdownOnOwner);

    internal void ShutdownOnOwner()
    {
        state.Execution.AssertOwner();
        Interlocked.Exchange(ref _shutdown, 1);
        // Iterates a copy because Release removes each lease from the set.
        foreach (var lease in _leases.ToArray()) Release(lease);
    }

    private void OnOwner(Action action)
    {
        // Without a legacy VM, the thread match alone decides; with one, the caller must also be
        // on its VM thread.
        if (Environment.CurrentManagedThreadId == _ownerThread &&
            (state.LegacyVm?.IsOnVmThread ?? true))
        {
            action();
            return;
        }
        state.Post(_ => action());
    }
    private void Release(Lease lease)
    {
        state.Execution.AssertOwner();
        // A lease can be reached by both its handle's callback and shutdown, so the second call
        // returns here and the value is released once.
        if (!lease.Active) return;
        lease.Active = false;
        var value = lease.Value;
        lease.Value = default;
        _leases.Remove(lease);
        state.Execution.ReleaseValue(value);
    }
}
