using System.Collections.Concurrent;

namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// Process-global record of which managed plugin module initializers have
/// already run, keyed by assembly location.
/// </summary>
public static class PluginModuleExecution
{
    /// <summary>
    /// Only the keys are used; the value is a placeholder. Keys compare ordinally, so locations
    /// differing only in case or path form count as distinct.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> ExecutedLocations = new(StringComparer.Ordinal);

    public static void Record(string assemblyLocation) =>
        ExecutedLocations.TryAdd(assemblyLocation, "1");

    public static bool WasExecuted(string assemblyLocation) =>
        ExecutedLocations.ContainsKey(assemblyLocation);
}
