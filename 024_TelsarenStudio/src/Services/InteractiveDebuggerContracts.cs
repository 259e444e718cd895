/*
 * Callers ask for a disposable lease on a debugger kind through TryAcquire, which also reports a
 * currently active kind. ActiveKind shows which kind, if any, is active, and StateChanged notifies
 * listeners when that state changes.
 */
using System;

namespace Telsaren.Studio.Services;

internal enum InteractiveDebuggerKind
{
    LocalApplication,
    RemoteApplication,
    IdeScript,
    Test
}

internal interface IInteractiveDebuggerCoordinator
{
    InteractiveDebuggerKind? ActiveKind { get; }
    bool TryAcquire(InteractiveDebuggerKind kind, out IInteractiveDebuggerLease? lease, out InteractiveDebuggerKind? activeKind);
    event Action StateChanged;
}

internal interface IInteractiveDebuggerLease : IDisposable
{
    InteractiveDebuggerKind Kind { get; }
}
