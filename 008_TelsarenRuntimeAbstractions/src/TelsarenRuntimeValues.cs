/*
 * Provides a disposable that runs an unsubscribe action, and maps event coalescing modes between
 * the strings "none" and "latest" and the TelsarenEventCoalescing enum.
 */
namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// A deterministic, runtime-independent unsubscribe affordance. Dropping the
/// handle deliberately leaves the event subscribed.
/// </summary>
public sealed class TelsarenEventUnsubscribe : IDisposable
{
    private Action _disconnect;
    public TelsarenEventUnsubscribe(Action disconnect) => _disconnect = disconnect;
    public void Dispose()
    {
        // The action is dropped after its first run, so later Dispose calls do nothing; a null
        // action is also accepted.
        _disconnect?.Invoke();
        _disconnect = null;
    }
}

public static class TelsarenEventCoalescingNames
{
    public const string None = "none";
    public const string Latest = "latest";
    public static bool TryParse(string value, out TelsarenEventCoalescing coalescing)
    {
        coalescing = value switch
        {
            None => TelsarenEventCoalescing.None,
            Latest => TelsarenEventCoalescing.Latest,
            _ => TelsarenEventCoalescing.None,
        };
        // Unknown or null text still sets None but returns false; the match is exact and
        // case-sensitive.
        return value is None or Latest;
    }
    /// <summary>
    /// Any value other than Latest maps to "none".
    /// </summary>
    public static string ToName(TelsarenEventCoalescing coalescing) =>
        coalescing == TelsarenEventCoalescing.Latest ? Latest : None;
}
