/*
 * Makes sure at most one interactive debugger runs at a time. TryAcquire hands out a disposable
 * lease, or refuses and reports the current holder's kind while a lease is held. Disposing the
 * lease frees the slot. StateChanged fires after each successful acquire or release.
 */
namespace Telsaren.Studio.Services;

internal static class InteractiveDebuggerKindExtensions
{
	/// <summary>
	/// Kinds not listed fall back to a generic phrase.
	/// </summary>
	public static string ToDisplayName(this InteractiveDebuggerKind kind) => kind switch
	{
		InteractiveDebuggerKind.LocalApplication => "a local application debugger",
		InteractiveDebuggerKind.RemoteApplication => "a remote application debugger",
		InteractiveDebuggerKind.IdeScript => "an IDE Script debugger",
		InteractiveDebuggerKind.Test => "a test debugger",
		_ => "another debugger",
	};
}

internal sealed class InteractiveDebuggerCoordinator : IInteractiveDebuggerCoordinator
{
	private readonly object _gate = new();
	private Lease? _activeLease;

	public InteractiveDebuggerKind? ActiveKind
	{
		get
		{
			lock (_gate) return _activeLease?.Kind;
		}
	}

	public event Action? StateChanged;

	public bool TryAcquire(
		InteractiveDebuggerKind kind,
		out IInteractiveDebuggerLease? lease,
		out InteractiveDebuggerKind? activeKind)
	{
		lock (_gate)
		{
			if (_activeLease is not null)
			{
				lease = null;
				activeKind = _activeLease.Kind;
				return false;
			}

			var newLease = new Lease(this, kind);
			_activeLease = newLease;
			lease = newLease;
			activeKind = null;
		}

		// Raised after leaving the lock, so handlers never run while _gate is held.
		StateChanged?.Invoke();
		return true;
	}

	private void Release(Lease lease)
	{
		var changed = false;
		lock (_gate)
		{
			// The slot is cleared only if this lease is still the active one.
			if (ReferenceEquals(_activeLease, lease))
			{
				_activeLease = null;
				changed = true;
			}
		}

		if (changed) StateChanged?.Invoke();
	}

	private sealed class Lease(InteractiveDebuggerCoordinator owner, InteractiveDebuggerKind kind)
		: IInteractiveDebuggerLease
	{
		private int _disposed;

		public InteractiveDebuggerKind Kind { get; } = kind;

		public void Dispose()
		{
			// Exchange makes repeated or concurrent Dispose calls release at most once.
			if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
			owner.Release(this);
		}
	}
}
