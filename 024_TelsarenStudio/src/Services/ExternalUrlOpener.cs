namespace Telsaren.Studio.Services;

/// <summary>
/// Opens a web page from the Studio's own windows in the system default browser.
/// </summary>
internal static class ExternalUrlOpener
{
    public static bool Open(Uri uri) =>
        DefaultBrowserLauncher.TryLaunch(uri.AbsoluteUri, DefaultBrowserLauncher.DetectPlatform(), out _);
}
