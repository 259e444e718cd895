/*
 * Fixed names and millisecond interval limits for the web Timer and its Tick event.
 */
namespace Telsaren.Studio.Models.WebLayout;

public static class WebTimerContracts
{
    public const string TypeName = "Timer";
    public const string TickEventName = "Tick";
    public const long DefaultIntervalMilliseconds = 1000L;
    public const long MinimumIntervalMilliseconds = 1L;
    /// <summary>
    /// Equals Int32.MaxValue, so an in-range interval fits an int.
    /// </summary>
    public const long MaximumIntervalMilliseconds = 2147483647L;
}
