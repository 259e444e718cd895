/*
 * Discovers installed web browsers, creates a browser entry from a custom path, and launches a
 * browser with a URL. The Try methods return false and report the reason through an out error
 * string.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Services;

internal enum WebBrowserLaunchKind
{
    MacApplication,
    WindowsExecutable,
    LinuxDesktopApplication,
    Executable
}

internal enum WebBrowserPlatform
{
    MacOS,
    Windows,
    Linux,
    Unsupported
}

/// <summary>
/// Launches a URL for a given platform; like the Try methods, it returns false and sets error when
/// the launch fails.
/// </summary>
internal delegate bool SystemBrowserLaunchDelegate(
    string url,
    WebBrowserPlatform platform,
    out string error);

internal interface IWebBrowserDiscoveryService
{
    IReadOnlyList<InstalledWebBrowser> DiscoverInstalledBrowsers();
    bool TryCreateCustomBrowser(string path, out InstalledWebBrowser browser, out string error);
    bool TryLaunch(InstalledWebBrowser browser, string url, out string error);
}
