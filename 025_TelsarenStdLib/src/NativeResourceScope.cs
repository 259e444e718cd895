using System.Runtime.CompilerServices;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The native resources (sockets, listeners, requests) of one execution. A tracked resource is
/// released when its script instance is finalised, or when the execution ends, whichever comes
/// first. PostCallback runs work on the execution's owner thread; it returns false once the
/// execution has ended.
/// </summary>
internal sealed class NativeResourceScope
{
    private static readonly ConditionalWeakTable<ITelsarenExecution, NativeResourceScope> Scopes = new();

    private readonly ITelsarenExecution _execution;
    private readonly IExecutionNativeCallbacks _callbacks;
    private readonly object _gate = new();
    private readonly Dictionary<TelsarenInstance, Action> _cleanups = new(ReferenceEqualityComparer.Instance);

    private NativeResourceScope(ITelsarenExecution execution)
    {
        _execution = execution;
        _callbacks = execution.CreateNativeCallbacks(ReleaseAll);
    }

    /// <summary>Must be called on the execution's owner thread, as native methods are.</summary>
    public static NativeResourceScope For(ITelsarenExecution execution)
        => Scopes.GetValue(execution, static owner => new NativeResourceScope(owner));

    public void Track(TelsarenInstance instance, Action cleanup)
    {
        lock (_gate) _cleanups[instance] = cleanup;
        _execution.RegisterNativeFinalizer(instance, (_, finalised) => Release(finalised));
    }

    public bool PostCallback(Action<ITelsarenExecution> callback) => _callbacks.Post(callback);

    private void Release(TelsarenInstance instance)
    {
        Action? cleanup;
        lock (_gate)
        {
            if (!_cleanups.Remove(instance, out cleanup)) return;
        }

        cleanup();
    }

    private void ReleaseAll()
    {
        Action[] cleanups;
        lock (_gate)
        {
            cleanups = _cleanups.Values.ToArray();
            _cleanups.Clear();
        }

        // One failing cleanup does not keep the others from running.
        foreach (var cleanup in cleanups)
        {
            try { cleanup(); } catch (Exception) { }
        }
    }
}
