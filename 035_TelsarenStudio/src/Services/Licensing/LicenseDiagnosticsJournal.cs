namespace Telsaren.Studio.Services.Licensing;

/// <summary>
/// Bounded, non-sensitive operation history recorded during the Studio process.
/// It helps support distinguish a service outcome from a local persistence or
/// state-application issue without placing keys or identifiers in the report.
/// </summary>
internal static class LicenseDiagnosticsJournal
{
	private const int MaxEvents = 80;
	private static readonly object Sync = new();
	private static readonly Queue<LicenseDiagnosticEvent> Events = new();

	/// <summary>
	/// The timestamp is taken before the lock, so under contention the queue order can differ
	/// slightly from timestamp order.
	/// </summary>
	public static void Record(string operation, string status, string detail)
	{
		var ev = new LicenseDiagnosticEvent(DateTimeOffset.UtcNow, operation, status, detail);
		lock (Sync)
		{
			Events.Enqueue(ev);
			// The queue is trimmed inside the lock so it never holds more than MaxEvents. The
			// oldest events are dropped first.
			while (Events.Count > MaxEvents)
				Events.Dequeue();
		}
	}

	public static IReadOnlyList<LicenseDiagnosticEvent> Snapshot()
	{
		// Returns a copy, so callers can enumerate it while other threads keep recording.
		lock (Sync)
			return Events.ToArray();
	}
}
