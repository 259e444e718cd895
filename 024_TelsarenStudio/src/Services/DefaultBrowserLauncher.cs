using System;
using System.Diagnostics;
using System.Linq;

namespace Telsaren.Studio.Services;

/// <summary>
/// Launches documentation URLs in the configured browser, with safe platform fallback.
/// </summary>
internal sealed class DefaultBrowserLauncher : IWebBrowserLauncher
{
    private readonly Func<WebBrowserPlatform> _platformProvider;
    private readonly IWebBrowserDiscoveryService _discoveryService;
    private readonly Func<Models.Preferences> _preferencesProvider;
    private readonly Action<Models.Preferences> _preferencesSaver;
    private readonly SystemBrowserLaunchDelegate _systemBrowserLauncher;

    /// <summary>Gets the shared launcher instance.</summary>
    public static readonly DefaultBrowserLauncher Instance = new DefaultBrowserLauncher();

    /// <summary>Gets the user-facing label of the last resolved launch target.</summary>
    public string LastBrowserDisplayName { get; private set; } = "the system default browser";

    /// <summary>Gets the explanation shown when Studio safely fell back to the system default.</summary>
    public string? LastLaunchNotice { get; private set; }

    internal DefaultBrowserLauncher(
        Func<WebBrowserPlatform>? platformProvider = null,
        IWebBrowserDiscoveryService? discoveryService = null,
        Func<Models.Preferences>? preferencesProvider = null,
        Action<Models.Preferences>? preferencesSaver = null,
        SystemBrowserLaunchDelegate? systemBrowserLauncher = null)
    {
        _platformProvider = platformProvider ?? DetectPlatform;
        _discoveryService = discoveryService ?? WebBrowserDiscoveryService.Instance;
        _preferencesProvider = preferencesProvider ?? PreferencesService.Load;
        _preferencesSaver = preferencesSaver ?? PreferencesService.Save;
        // Binds the static TryLaunch(url, platform, out error) overload; the signature tells it
        // apart from the instance method.
        _systemBrowserLauncher = systemBrowserLauncher ?? TryLaunch;
    }

    /// <inheritdoc/>
    public bool TryLaunch(string url, out string? error)
    {
        // Both properties are reset on every call, so a notice or name from an earlier launch
        // never carries over to this one.
        LastBrowserDisplayName = "the system default browser";
        LastLaunchNotice = null;
        // The system launcher rejects a blank URL and returns its "empty" error, so no preference
        // is read or changed here.
        if (string.IsNullOrWhiteSpace(url))
        {
            // Blank URL is a caller bug, but still respect the system-default launch contract.
            return _systemBrowserLauncher(url, _platformProvider(), out error);
        }

        var preferences = _preferencesProvider();
        // A missing or whitespace-only setting counts as "system-default", the same as an explicit
        // choice.
        var selectedIdentifier = string.IsNullOrWhiteSpace(preferences.WebBrowserIdentifier)
            ? "system-default"
            : preferences.WebBrowserIdentifier;

        // Most users never touch this setting. System default stays one shell
        // invocation deep and no installed browsers are enumerated.
        if (string.Equals(selectedIdentifier, "system-default", StringComparison.OrdinalIgnoreCase))
        {
            return _systemBrowserLauncher(url, _platformProvider(), out error);
        }

        InstalledWebBrowser? browser;
        if (string.Equals(selectedIdentifier, "custom", StringComparison.OrdinalIgnoreCase))
        {
            // A null custom path becomes an empty string. The boolean result is ignored because a
            // failed attempt leaves browser null, which leads to the fallback below.
            _discoveryService.TryCreateCustomBrowser(
                preferences.CustomWebBrowserPath ?? "",
                out browser,
                out _);
        }
        else
        {
            // Identifiers match case-insensitively. If two discovered browsers share an
            // identifier, the first one wins.
            browser = _discoveryService
                .DiscoverInstalledBrowsers()
                .FirstOrDefault(browser => string.Equals(
                    browser.Identifier,
                    selectedIdentifier,
                    StringComparison.OrdinalIgnoreCase));
        }

        // This covers both an uninstalled browser and an unusable custom path. Either one resets
        // the stored preference.
        if (browser is null)
        {
            return FallBackToSystemDefault(preferences, url, out error);
        }

        // This is set before the attempt, so after a failed launch the name still points to the
        // browser that was tried.
        LastBrowserDisplayName = browser.DisplayName;
        if (_discoveryService.TryLaunch(browser, url, out error)) return true;
        // An error from the discovery service is kept; the generic message applies only when it
        // gives none.
        error ??= "Could not open " + browser.DisplayName + ".";
        return false;
    }

    /// <summary>
    /// Recovers from a missing or invalid browser choice without stranding help.
    /// The stale preference is reset to the system default before launching it.
    /// </summary>
    private bool FallBackToSystemDefault(
        Models.Preferences preferences,
        string url,
        out string? error)
    {
        // The reset is saved before launching. If the system default also fails, the setting stays
        // on "system-default" and the next call does not retry the missing browser.
        preferences.WebBrowserIdentifier = "system-default";
        preferences.CustomWebBrowserPath = null;
        _preferencesSaver(preferences);
        if (!_systemBrowserLauncher(url, _platformProvider(), out error))
        {
            error = "The selected Web browser is no longer available. "
                + (error ?? "The system default browser could not be opened.");
            return false;
        }

        // The name and notice change only after a successful fallback launch. A failed fallback
        // leaves the reset values from the start of TryLaunch.
        LastBrowserDisplayName = "the system default browser";
        LastLaunchNotice = "The selected Web browser is no longer available. Studio used the system default browser and updated the setting.";
        return true;
    }

    /// <summary>Opens the URL in the system default browser; replaceable through the constructor for headless tests.</summary>
    /// <param name="url">Absolute URL to pass to the launcher.</param>
    /// <param name="platform">Platform to launch on.</param>
    /// <param name="error">Set when the platform or process start fails.</param>
    /// <returns><c>true</c> when the launcher process started successfully.</returns>
    internal static bool TryLaunch(string url, WebBrowserPlatform platform, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(url))
        {
            error = "The browser launch URL is empty.";
            return false;
        }

        var startInfo = CreateStartInfo(url, platform);
        if (startInfo == null)
        {
            error = "Opening the default browser is not supported on this platform.";
            return false;
        }

        try
        {
            // Success means the launcher process started. It does not confirm that the page
            // opened, and the returned Process is not tracked.
            Process.Start(startInfo);
            return true;
        }
        catch (Exception ex)
        {
            // Any start failure is reported through error and never thrown, because callers
            // receive a bool.
            error = "Could not open the default browser: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Builds the platform launcher. On macOS and Linux the URL is passed as an argument vector,
    /// which avoids shell quoting.
    /// </summary>
    internal static ProcessStartInfo? CreateStartInfo(string url, WebBrowserPlatform platform)
    {
        switch (platform)
        {
            case WebBrowserPlatform.MacOS:
                return new ProcessStartInfo("open")
                {
                    UseShellExecute = false,
                    ArgumentList = { url }
                };

            case WebBrowserPlatform.Linux:
                return new ProcessStartInfo("xdg-open")
                {
                    UseShellExecute = false,
                    ArgumentList = { url }
                };

            case WebBrowserPlatform.Windows:
                // cmd start reparses &, |, > and quotes inside the URL. Win32
                // ShellExecute takes the document as one argv-style string, so
                // UseShellExecute is not shell interpolation and keeps the URL intact.
                return new ProcessStartInfo(url) { UseShellExecute = true };

            // An Unsupported or unknown platform gives null, which TryLaunch reports as an error.
            default:
                return null;
        }
    }

    internal static WebBrowserPlatform DetectPlatform()
    {
        // The first matching check decides the result; anything that is not macOS, Windows or
        // Linux becomes Unsupported.
        if (OperatingSystem.IsMacOS()) return WebBrowserPlatform.MacOS;
        if (OperatingSystem.IsWindows()) return WebBrowserPlatform.Windows;
        if (OperatingSystem.IsLinux()) return WebBrowserPlatform.Linux;
        return WebBrowserPlatform.Unsupported;
    }
}
