using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Finds the browser the preferences name, as DefaultBrowserLauncher resolves it for a launch.
/// </summary>
internal static class WebBrowserStartup
{
    /// <summary>
    /// Null stands for the system default, which is also what an unknown or unusable choice falls
    /// back to.
    /// </summary>
    public static InstalledWebBrowser? ResolvePreferredBrowser(Preferences preferences, IWebBrowserDiscoveryService discovery)
    {
        var identifier = preferences.WebBrowserIdentifier;
        if (string.IsNullOrWhiteSpace(identifier) || string.Equals(identifier, "system-default", StringComparison.OrdinalIgnoreCase))
            return null;

        if (string.Equals(identifier, "custom", StringComparison.OrdinalIgnoreCase))
            return discovery.TryCreateCustomBrowser(preferences.CustomWebBrowserPath ?? "", out var custom, out _) ? custom : null;

        return discovery.DiscoverInstalledBrowsers()
            .FirstOrDefault(browser => string.Equals(browser.Identifier, identifier, StringComparison.OrdinalIgnoreCase));
    }
}
