/*
 * Process-wide registry of gateway controllers, usually one per window. It merges their connection
 * and activity views, fans disconnect and clear requests out to all of them, and raises one static
 * StateChanged event. The controller set is guarded by a single lock. Pairing stores are shared
 * per data directory.
 */
using System.Collections.Concurrent;
using Telsaren.Studio.Automation.ExternalAgents;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.ExternalAgents;

internal static class ExternalAgentServices
{
    private static readonly object ControllerGate = new();
    private static readonly HashSet<ExternalAgentWindowGatewayController> Controllers = [];
    /// <summary>
    /// Caches one pairing store per data directory; keys differ only by case map to the same store.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ExternalAgentPairingStore> PairingStores = new(StringComparer.OrdinalIgnoreCase);

    public static event EventHandler? StateChanged;

    public static ExternalAgentPaths Paths
    {
        get
        {
            // Without an app-data override, both the data and runtime paths are null.
            var root = StudioPaths.AppDataOverride;
            return root is not null
                ? new ExternalAgentPaths(
                    Path.Combine(root, "MCP"),
                    Path.Combine(root, "MCP", "Runtime"))
                : new ExternalAgentPaths(
                    (string?)null,
                    (string?)null);
        }
    }

    public static ExternalAgentPairingStore PairingStore
    {
        get
        {
            var paths = Paths;
            return PairingStores.GetOrAdd(paths.DataDirectory,
                _ => new ExternalAgentPairingStore(paths));
        }
    }

    public static void Register(ExternalAgentWindowGatewayController controller)
    {
        lock (ControllerGate)
            Controllers.Add(controller);

        NotifyStateChanged();
    }

    public static void Unregister(ExternalAgentWindowGatewayController controller)
    {
        lock (ControllerGate)
            Controllers.Remove(controller);

        NotifyStateChanged();
    }

    public static int ConnectionCount
    {
        get
        {
            lock (ControllerGate)
                return Controllers.Sum(controller => controller.ConnectionCount);
        }
    }

    public static ExternalAgentConnectionSummary[] GetConnections()
    {
        lock (ControllerGate)
            return Controllers.SelectMany(controller => controller.GetConnectionSnapshot())
                .ToArray();
    }

    public static ExternalAgentActivityEntry[] GetActivity()
    {
        lock (ControllerGate)
        {
            // Merges every controller's activity, newest first, and keeps the global cap. For
            // example, two controllers with 100 entries each give 200 merged entries, and only the
            // 100 newest are returned.
            return Controllers.SelectMany(static controller => controller.GetActivitySnapshot())
                .OrderByDescending(static entry => entry.TimestampUtc)
                .Take(ExternalAgentWindowGatewayController.MaximumActivityEntries)
                .ToArray();
        }
    }

    /// <summary>
    /// The sender is null because the event is static.
    /// </summary>
    public static void NotifyStateChanged()
        => StateChanged?.Invoke(null, EventArgs.Empty);

    public static async Task DisconnectClientAsync(string clientId)
    {
        ExternalAgentWindowGatewayController[] controllers;
        // The set is copied under the lock, and the awaiting happens outside it, because a lock
        // cannot span an await. Controllers registered or removed meanwhile are not affected.
        lock (ControllerGate)
            controllers = Controllers.ToArray();

        await Task.WhenAll(controllers.Select(
            controller => controller.DisconnectClientAsync(clientId)));
    }

    public static async Task DisconnectAllAsync()
    {
        ExternalAgentWindowGatewayController[] controllers;
        lock (ControllerGate)
            controllers = Controllers.ToArray();

        await Task.WhenAll(controllers.Select(
            controller => controller.DisconnectAllAsync()));
    }

    public static void ClearActivity()
    {
        ExternalAgentWindowGatewayController[] controllers;
        lock (ControllerGate)
            controllers = Controllers.ToArray();

        foreach (var controller in controllers)
            controller.ClearActivity();
    }
}
