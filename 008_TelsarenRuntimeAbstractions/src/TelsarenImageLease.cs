/*
 * Gives callback-scoped access to a TelsarenImageBuffer's bytes under a read or write lease
 * obtained from that buffer. Each callback is counted while it runs. Dispose waits to hand the
 * lease back until no callback is in flight, so the buffer's reader/writer bookkeeping is released
 * exactly once.
 */
using System.Runtime.InteropServices;

namespace Telsaren.Runtime.Abstractions;

/// <summary>Scoped access to an owned pixel buffer through callbacks.</summary>
public sealed class TelsarenImageLease : IDisposable
{
    private readonly TelsarenImageBuffer _owner;
    private readonly bool _writable;
    private readonly object _gate = new();
    /// <summary>
    /// Number of Read, Write or Pin callbacks currently running on any thread; guarded by _gate.
    /// </summary>
    private int _activeCallbacks;
    private bool _disposed;
    /// <summary>
    /// Stops the owner's Release from being called twice when Dispose is repeated or the last
    /// callback exits after disposal.
    /// </summary>
    private bool _released;
    internal TelsarenImageLease(TelsarenImageBuffer owner, bool writable)
    {
        _owner = owner;
        _writable = writable;
    }
    public void Read(TelsarenReadPixels callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        Enter();
        try
        {
            callback(_owner.Bytes);
        }
        finally
        {
            Exit();
        }
    }
    public void Write(TelsarenWritePixels callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        // Checked before Enter, so a refused write on a read-only lease is never counted.
        if (!_writable) throw new InvalidOperationException("The lease is read-only.");
        Enter();
        try
        {
            callback(_owner.Bytes);
        }
        finally
        {
            Exit();
        }
    }
    public void Pin(TelsarenPinnedPixels callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        Enter();
        try
        {
            // Pinning keeps the array from moving while the callback uses the raw address; the
            // handle is freed before Exit, so the lease is never released while the array is still
            // pinned.
            var pin = GCHandle.Alloc(_owner.Bytes, GCHandleType.Pinned);
            try
            {
                callback(pin.AddrOfPinnedObject(), _owner.Bytes.Length);
            }
            finally
            {
                pin.Free();
            }
        }
        finally
        {
            Exit();
        }
    }
    public void Dispose()
    {
        // Disposing from inside a callback only marks the lease; the final Exit then performs the
        // release.
        lock (_gate) { _disposed = true; ReleaseIfIdle(); }
    }
    private void Enter()
    {
        lock (_gate) { if (_disposed) throw new ObjectDisposedException(nameof(TelsarenImageLease)); ++_activeCallbacks; }
    }
    private void Exit()
    {
        lock (_gate) { --_activeCallbacks; ReleaseIfIdle(); }
    }
    private void ReleaseIfIdle()
    {
        if (!_disposed || _activeCallbacks != 0 || _released) return;
        _released = true;
        _owner.Release(_writable);
    }
}
