/*
 * Finds the web browsers installed on the current OS, builds browser entries from a path the user
 * picks, and opens a URL in a chosen browser. The platform returned by the injected provider picks
 * the discovery branch. On macOS, NSWorkspace is queried through the Objective-C runtime. On
 * Windows, the RegisteredApplications capability entries in the registry are read. On Linux, GIO
 * is asked for x-scheme-handler applications. The results are then filtered, deduplicated by
 * identifier and sorted, and launching goes through either the injected process starter or GIO.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;

namespace Telsaren.Studio.Services;

internal sealed class WebBrowserDiscoveryService : IWebBrowserDiscoveryService
{
    /// <summary>
    /// Shared instance that uses the default platform detection and Process.Start.
    /// </summary>
    public static readonly WebBrowserDiscoveryService Instance = new();

    /// <summary>
    /// Prefixes keep identifiers from different platforms apart; each is prepended to a bundle
    /// identifier, a registration name or a desktop id.
    /// </summary>
    private const string MacIdentifierPrefix = "macos:";
    private const string WindowsIdentifierPrefix = "windows:";
    private const string LinuxIdentifierPrefix = "linux:";

    /// <summary>
    /// AppKit handle, loaded on the first macOS discovery and shared by all instances; zero means
    /// it is not loaded yet, so a failed load is retried on the next call.
    /// </summary>
    private static nint s_appKitHandle;

    /// <summary>
    /// Decides both the discovery branch and the validation rules for custom paths.
    /// </summary>
    private readonly Func<WebBrowserPlatform> _platformProvider;
    /// <summary>
    /// Starts processes for every launch kind except Linux desktop entries; the returned Process is
    /// ignored.
    /// </summary>
    private readonly Func<ProcessStartInfo, Process> _processStarter;

    [DllImport("/usr/lib/libobjc.dylib")]
    private static extern nint objc_getClass(string className);

    [DllImport("/usr/lib/libobjc.dylib")]
    private static extern nint sel_registerName(string selectorName);

    /// <summary>
    /// Each objc_msgSend binding reuses the same native entry point with the argument and return
    /// types of the selector being sent.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_RetPtr(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_RetPtr_IntPtr(nint receiver, nint selector, nint argument);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_RetPtr_NUInt(nint receiver, nint selector, nuint argument);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nuint objc_msgSend_NUInt(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_Void(nint receiver, nint selector);

    /// <summary>
    /// Resolves "@"-prefixed indirect resource strings; the int is an HRESULT, with 0 meaning
    /// success.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    [SupportedOSPlatform("windows")]
    private static extern int SHLoadIndirectString(
        string source,
        StringBuilder output,
        uint outputCharacterCount,
        nint reserved);

    /// <summary>
    /// Returns a GList of GAppInfo objects that the caller must unref and then free.
    /// </summary>
    [DllImport("libgio-2.0.so.0")]
    private static extern nint g_app_info_get_all_for_type(string contentType);

    [DllImport("libgio-2.0.so.0")]
    private static extern nint g_app_info_get_id(nint appInfo);

    [DllImport("libgio-2.0.so.0")]
    private static extern nint g_app_info_get_display_name(nint appInfo);

    [DllImport("libgio-2.0.so.0")]
    private static extern int g_app_info_should_show(nint appInfo);

    [DllImport("libgio-2.0.so.0")]
    private static extern int g_app_info_supports_uris(nint appInfo);

    [DllImport("libgio-2.0.so.0")]
    private static extern nint g_desktop_app_info_new(string desktopId);

    /// <summary>
    /// Returns nonzero on success; on failure it may set error to a GError that the caller must
    /// free.
    /// </summary>
    [DllImport("libgio-2.0.so.0")]
    private static extern int g_app_info_launch_uris(
        nint appInfo,
        nint uris,
        nint launchContext,
        out nint error);

    /// <summary>
    /// Appending to a zero list creates a new one-node list.
    /// </summary>
    [DllImport("libglib-2.0.so.0")]
    private static extern nint g_list_append(nint list, nint data);

    [DllImport("libglib-2.0.so.0")]
    private static extern void g_list_free(nint list);

    [DllImport("libglib-2.0.so.0")]
    private static extern void g_error_free(nint error);

    [DllImport("libgobject-2.0.so.0")]
    private static extern void g_object_unref(nint instance);

    internal WebBrowserDiscoveryService(
        Func<WebBrowserPlatform>? platformProvider = null,
        Func<ProcessStartInfo, Process>? processStarter = null)
    {
        _platformProvider = platformProvider ?? DefaultBrowserLauncher.DetectPlatform;
        _processStarter = processStarter ?? Process.Start;
    }

    /// <summary>
    /// Any exception during discovery yields an empty list instead of propagating. The Windows
    /// branch also needs the real OS to be Windows, which the platform attribute on
    /// DiscoverWindowsBrowsers requires.
    /// </summary>
    public IReadOnlyList<InstalledWebBrowser> DiscoverInstalledBrowsers()
    {
        try
        {
            var discovered = _platformProvider() switch
            {
                WebBrowserPlatform.MacOS => DiscoverMacBrowsers(),
                WebBrowserPlatform.Windows when OperatingSystem.IsWindows() => DiscoverWindowsBrowsers(),
                WebBrowserPlatform.Linux => DiscoverLinuxBrowsers(),
                _ => []
            };

            // Blank names are removed before grouping so they cannot win a group. Within each
            // case-insensitive identifier group, the first entry in discovery order is kept. For
            // example, "windows:Foo" from the 64-bit view and "WINDOWS:foo" from the 32-bit view
            // collapse into the 64-bit entry, because that view is read first.
            return discovered
                .Where(browser => !string.IsNullOrWhiteSpace(browser.DisplayName))
                .GroupBy(browser => browser.Identifier, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(browser => browser.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(browser => browser.Identifier, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Every custom entry gets the identifier "custom" and takes its display name from the file or
    /// bundle name. For example, "/Applications/Foo.app" becomes "Foo".
    /// </summary>
    public bool TryCreateCustomBrowser(
        string? path,
        out InstalledWebBrowser? browser,
        out string? error)
    {
        browser = null;
        error = null;

        if (string.IsNullOrWhiteSpace(path))
        {
            error = "Choose a browser application.";
            return false;
        }

        string fullPath;
        try
        {
            // Trimming runs first, and GetFullPath throws on malformed input, which is reported as
            // an invalid path.
            fullPath = Path.GetFullPath(path.Trim());
        }
        catch
        {
            error = "The selected browser path is invalid.";
            return false;
        }

        var platform = _platformProvider();
        if (platform is WebBrowserPlatform.MacOS)
        {
            // A macOS application is a bundle directory, so it is checked with Directory.Exists
            // rather than File.Exists.
            if (!Directory.Exists(fullPath) ||
                !fullPath.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            {
                error = "Choose a macOS application bundle (.app).";
                return false;
            }

            browser = new InstalledWebBrowser(
                "custom",
                Path.GetFileNameWithoutExtension(fullPath),
                WebBrowserLaunchKind.MacApplication,
                fullPath);
            return true;
        }

        // This existence check runs before the platform check, so a missing file is reported even
        // on an unsupported platform.
        if (!File.Exists(fullPath))
        {
            error = "The selected browser application no longer exists.";
            return false;
        }

        if (platform is WebBrowserPlatform.Windows &&
            !fullPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            error = "Choose a Windows application (.exe).";
            return false;
        }

        // Past this point only Windows and Linux remain; a Linux file becomes a plain Executable
        // without checking its extension.
        if (platform is not WebBrowserPlatform.Windows and not WebBrowserPlatform.Linux)
        {
            error = "Choosing a browser application is not supported on this platform.";
            return false;
        }

        browser = new InstalledWebBrowser(
            "custom",
            Path.GetFileNameWithoutExtension(fullPath),
            platform == WebBrowserPlatform.Windows
                ? WebBrowserLaunchKind.WindowsExecutable
                : WebBrowserLaunchKind.Executable,
            fullPath);
        return true;
    }

    public bool TryLaunch(InstalledWebBrowser browser, string url, out string? error)
    {
        error = null;

        // Linux desktop entries are launched through GIO by desktop id, because
        // CreateApplicationStartInfo has no case for them.
        if (browser.LaunchKind == WebBrowserLaunchKind.LinuxDesktopApplication)
            return TryLaunchLinuxDesktopApplication(browser.LaunchTarget, url, out error);

        var startInfo = CreateApplicationStartInfo(browser, url);
        if (startInfo is null)
        {
            error = $"Telsaren Studio cannot launch {browser.DisplayName} on this platform.";
            return false;
        }

        try
        {
            // Only an exception from starting the process counts as a failure; the child's later
            // exit status is not observed.
            _ = _processStarter(startInfo);
            return true;
        }
        catch (Exception exception)
        {
            error = $"Could not open {browser.DisplayName}: {exception.Message}";
            return false;
        }
    }

    /// <summary>
    /// UseShellExecute is false and each argument goes into ArgumentList separately, so the URL
    /// reaches the browser as a single argument without shell quoting. For a MacApplication this
    /// runs "/usr/bin/open -a &lt;bundle path&gt; &lt;url&gt;". Launch kinds without a case,
    /// including LinuxDesktopApplication, return null.
    /// </summary>
    internal static ProcessStartInfo? CreateApplicationStartInfo(
        InstalledWebBrowser browser,
        string url)
    {
        switch (browser.LaunchKind)
        {
            case WebBrowserLaunchKind.MacApplication:
                var startInfo = new ProcessStartInfo
                {
                    FileName = "/usr/bin/open",
                    UseShellExecute = false
                };
                startInfo.ArgumentList.Add("-a");
                startInfo.ArgumentList.Add(browser.LaunchTarget);
                startInfo.ArgumentList.Add(url);
                return startInfo;

            case WebBrowserLaunchKind.WindowsExecutable:
            case WebBrowserLaunchKind.Executable:
                var executableStartInfo = new ProcessStartInfo
                {
                    FileName = browser.LaunchTarget,
                    UseShellExecute = false
                };
                executableStartInfo.ArgumentList.Add(url);
                return executableStartInfo;

            default:
                return null;
        }
    }

    /// <summary>
    /// Keeps the http handlers whose identifier also appears, ignoring case, among the https
    /// handlers, and preserves http order and duplicates. For example, http {A, B} and https {b, C}
    /// give {B}.
    /// </summary>
    internal static IReadOnlyList<InstalledWebBrowser> IntersectSchemeHandlers(
        IEnumerable<InstalledWebBrowser> httpHandlers,
        IEnumerable<InstalledWebBrowser> httpsHandlers)
    {
        var secureIdentifiers = httpsHandlers
            .Select(browser => browser.Identifier)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return httpHandlers
            .Where(browser => secureIdentifiers.Contains(browser.Identifier))
            .ToArray();
    }

    private static IReadOnlyList<InstalledWebBrowser> DiscoverMacBrowsers()
    {
        if (!OperatingSystem.IsMacOS())
            return [];

        // Loading AppKit makes NSWorkspace known to the Objective-C runtime, so objc_getClass in
        // DiscoverMacSchemeHandlers can find it.
        if (s_appKitHandle == nint.Zero &&
            !NativeLibrary.TryLoad(
                "/System/Library/Frameworks/AppKit.framework/AppKit",
                out s_appKitHandle))
        {
            return [];
        }

        // The loopback URLs only carry a scheme for the handler lookup.
        return IntersectSchemeHandlers(
            DiscoverMacSchemeHandlers("http://127.0.0.1/"),
            DiscoverMacSchemeHandlers("https://127.0.0.1/"));
    }

    /// <summary>
    /// The autorelease pool wraps every Objective-C call here, including those in CreateMacString
    /// and MacBundleDisplayName. Every string is copied into managed memory before the pool drains
    /// in finally. If the pool class is missing, the calls still run but nothing is drained.
    /// </summary>
    private static IReadOnlyList<InstalledWebBrowser> DiscoverMacSchemeHandlers(string url)
    {
        var pool = objc_getClass("NSAutoreleasePool");
        var poolInstance = pool == nint.Zero
            ? nint.Zero
            : objc_msgSend_RetPtr(
                objc_msgSend_RetPtr(pool, sel_registerName("alloc")),
                sel_registerName("init"));

        try
        {
            var workspaceClass = objc_getClass("NSWorkspace");
            var urlClass = objc_getClass("NSURL");
            var bundleClass = objc_getClass("NSBundle");
            if (workspaceClass == nint.Zero ||
                urlClass == nint.Zero ||
                bundleClass == nint.Zero)
            {
                return [];
            }

            var nsUrlString = CreateMacString(url);
            if (nsUrlString == nint.Zero)
                return [];

            var schemeUrl = objc_msgSend_RetPtr_IntPtr(
                urlClass,
                sel_registerName("URLWithString:"),
                nsUrlString);
            var sharedWorkspace = objc_msgSend_RetPtr(
                workspaceClass,
                sel_registerName("sharedWorkspace"));
            var applications = objc_msgSend_RetPtr_IntPtr(
                sharedWorkspace,
                sel_registerName("URLsForApplicationsToOpenURL:"),
                schemeUrl);
            if (applications == nint.Zero)
                return [];

            // The count is native-unsigned, so the list capacity is clamped to int.MaxValue before
            // the cast.
            var count = objc_msgSend_NUInt(applications, sel_registerName("count"));
            var discovered = new List<InstalledWebBrowser>(
                (int)Math.Min(count, (nuint)int.MaxValue));

            for (nuint index = 0; index < count; index++)
            {
                var applicationUrl = objc_msgSend_RetPtr_NUInt(
                    applications,
                    sel_registerName("objectAtIndex:"),
                    index);
                var nsPath = objc_msgSend_RetPtr(
                    applicationUrl,
                    sel_registerName("path"));
                var path = MacStringValue(nsPath);
                // Entries without a path that still exists on disk are skipped.
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                    continue;

                var bundle = objc_msgSend_RetPtr_IntPtr(
                    bundleClass,
                    sel_registerName("bundleWithURL:"),
                    applicationUrl);
                var nsBundleIdentifier = objc_msgSend_RetPtr(
                    bundle,
                    sel_registerName("bundleIdentifier"));
                var bundleIdentifier = MacStringValue(nsBundleIdentifier);
                // Without a bundle identifier, the path becomes the identifier, so
                // "/Applications/Foo.app" yields "macos:path:/Applications/Foo.app".
                var identifier = string.IsNullOrWhiteSpace(bundleIdentifier)
                    ? $"macos:path:{path}"
                    : MacIdentifierPrefix + bundleIdentifier;
                // Falls back to the bundle's file name when Info.plist has no usable name.
                var displayName = MacBundleDisplayName(bundle)
                    ?? Path.GetFileNameWithoutExtension(path);

                discovered.Add(new InstalledWebBrowser(
                    identifier,
                    displayName,
                    WebBrowserLaunchKind.MacApplication,
                    path));
            }

            return discovered;
        }
        finally
        {
            if (poolInstance != nint.Zero)
                objc_msgSend_Void(poolInstance, sel_registerName("drain"));
        }
    }

    /// <summary>
    /// Tries CFBundleDisplayName first and then CFBundleName, returning the first nonblank value; a
    /// zero bundle gives null.
    /// </summary>
    private static string? MacBundleDisplayName(nint bundle)
    {
        if (bundle == nint.Zero)
            return null;

        foreach (var key in new[] { "CFBundleDisplayName", "CFBundleName" })
        {
            var nsKey = CreateMacString(key);
            var nsValue = objc_msgSend_RetPtr_IntPtr(
                bundle,
                sel_registerName("objectForInfoDictionaryKey:"),
                nsKey);
            var value = MacStringValue(nsValue);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return null;
    }

    /// <summary>
    /// The UTF-8 buffer is unmanaged and is freed in finally once the NSString has been built from
    /// it. A missing NSString class yields zero, which callers treat as failure.
    /// </summary>
    private static nint CreateMacString(string value)
    {
        var stringClass = objc_getClass("NSString");
        if (stringClass == nint.Zero)
            return nint.Zero;

        var utf8 = Marshal.StringToCoTaskMemUTF8(value);
        try
        {
            return objc_msgSend_RetPtr_IntPtr(
                stringClass,
                sel_registerName("stringWithUTF8String:"),
                utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }

    /// <summary>
    /// The UTF8String pointer is copied into a managed string at once, because it stays valid only
    /// while the autorelease pool lives.
    /// </summary>
    private static string? MacStringValue(nint nsString)
    {
        if (nsString == nint.Zero)
            return null;

        var utf8 = objc_msgSend_RetPtr(nsString, sel_registerName("UTF8String"));
        return utf8 == nint.Zero ? null : Marshal.PtrToStringUTF8(utf8);
    }

    /// <summary>
    /// Reads HKCU and then HKLM, each in the 64-bit and then the 32-bit view. Each
    /// RegisteredApplications value maps a registration name to a Capabilities key path in the same
    /// hive. An application is listed only when it registers both http and https. The same
    /// registration found in several views is added more than once; DiscoverInstalledBrowsers
    /// removes the duplicates.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<InstalledWebBrowser> DiscoverWindowsBrowsers()
    {
        if (!OperatingSystem.IsWindows())
            return [];

        var discovered = new List<InstalledWebBrowser>();
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var applications = baseKey.OpenSubKey("SOFTWARE\\RegisteredApplications");
                    if (applications is null)
                        continue;

                    foreach (var registrationName in applications.GetValueNames())
                    {
                        if (applications.GetValue(registrationName) is not string capabilityPath ||
                            string.IsNullOrWhiteSpace(capabilityPath))
                        {
                            continue;
                        }

                        // The capability path is opened relative to the same base key, so it stays
                        // in the hive and view being scanned.
                        using var capabilities = baseKey.OpenSubKey(capabilityPath);
                        using var urlAssociations = capabilities?.OpenSubKey("UrlAssociations");
                        if (urlAssociations?.GetValue("http") is not string httpProgId ||
                            urlAssociations.GetValue("https") is not string httpsProgId ||
                            string.IsNullOrWhiteSpace(httpProgId) ||
                            string.IsNullOrWhiteSpace(httpsProgId))
                        {
                            continue;
                        }

                        // The executable is looked up from the http ProgId first and from the
                        // https ProgId only if that fails.
                        var executablePath = ResolveWindowsExecutablePath(httpProgId, view)
                            ?? ResolveWindowsExecutablePath(httpsProgId, view);
                        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
                            continue;

                        // The registration name serves as the display name when ApplicationName is
                        // missing or cannot be resolved.
                        var displayName = ResolveWindowsDisplayName(
                            capabilities?.GetValue("ApplicationName") as string)
                            ?? registrationName;
                        discovered.Add(new InstalledWebBrowser(
                            WindowsIdentifierPrefix + registrationName,
                            displayName,
                            WebBrowserLaunchKind.WindowsExecutable,
                            executablePath));
                    }
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                }
            }
        }

        return discovered;
    }

    /// <summary>
    /// Looks up the ProgId's shell\open\command default value under HKCU\SOFTWARE\Classes, then
    /// HKLM\SOFTWARE\Classes, then HKCR, where ProgIds sit at the root. The first command that
    /// yields a path wins, and the caller's registry view is reused.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? ResolveWindowsExecutablePath(
        string progId,
        RegistryView view)
    {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine, RegistryHive.ClassesRoot })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                var commandPath = hive == RegistryHive.ClassesRoot
                    ? $"{progId}\\shell\\open\\command"
                    : $"SOFTWARE\\Classes\\{progId}\\shell\\open\\command";
                using var commandKey = baseKey.OpenSubKey(commandPath);
                if (commandKey?.GetValue(null) is not string command)
                    continue;

                var executablePath = ExtractWindowsExecutablePath(command);
                if (!string.IsNullOrWhiteSpace(executablePath))
                    return executablePath;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Environment variables are expanded before parsing. A quoted command returns the text inside
    /// the first pair of quotes, so "\"C:\\Apps\\b.exe\" %1" gives C:\Apps\b.exe. An unquoted
    /// command is cut after the first ".exe", so "C:\\Apps\\b.exe %1" gives C:\Apps\b.exe.
    /// </summary>
    internal static string? ExtractWindowsExecutablePath(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return null;

        var trimmed = Environment.ExpandEnvironmentVariables(command).Trim();
        string candidate;
        if (trimmed.StartsWith('"'))
        {
            var closingQuote = trimmed.IndexOf('"', 1);
            // IndexOf returns -1 when there is no closing quote and 1 for an empty "", and both
            // give null.
            if (closingQuote <= 1)
                return null;

            candidate = trimmed.Substring(1, closingQuote - 1);
        }
        else
        {
            var exeEnd = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exeEnd < 0)
                return null;

            candidate = trimmed.Substring(0, exeEnd + ".exe".Length);
        }

        return candidate.Trim();
    }

    /// <summary>
    /// Plain names are trimmed. "@" references are resolved into a 512-character buffer, and a
    /// failed resolution returns null so the caller falls back to the registration name.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? ResolveWindowsDisplayName(string? configuredName)
    {
        if (string.IsNullOrWhiteSpace(configuredName))
            return null;

        if (!configuredName.StartsWith('@'))
            return configuredName.Trim();

        var buffer = new StringBuilder(512);
        return SHLoadIndirectString(configuredName, buffer, (uint)buffer.Capacity, nint.Zero) == 0
            ? buffer.ToString()
            : null;
    }

    private static IReadOnlyList<InstalledWebBrowser> DiscoverLinuxBrowsers()
    {
        if (!OperatingSystem.IsLinux())
            return [];

        // A desktop application counts as a browser only if it handles both the http and https
        // scheme types.
        return IntersectSchemeHandlers(
            DiscoverLinuxSchemeHandlers("x-scheme-handler/http"),
            DiscoverLinuxSchemeHandlers("x-scheme-handler/https"));
    }

    /// <summary>
    /// A missing GIO or GLib library yields an empty list. The GList nodes are read by their native
    /// layout, and entries that are hidden or cannot take URIs are skipped.
    /// </summary>
    private static IReadOnlyList<InstalledWebBrowser> DiscoverLinuxSchemeHandlers(
        string contentType)
    {
        nint applications;
        try
        {
            applications = g_app_info_get_all_for_type(contentType);
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return [];
        }

        var discovered = new List<InstalledWebBrowser>();
        try
        {
            for (var node = applications; node != nint.Zero;)
            {
                var listNode = Marshal.PtrToStructure<GListNode>(node);
                var appInfo = listNode.Data;
                // Next is read before any continue, so skipping an entry still advances the walk.
                node = listNode.Next;

                if (appInfo == nint.Zero ||
                    g_app_info_should_show(appInfo) == 0 ||
                    g_app_info_supports_uris(appInfo) == 0)
                {
                    continue;
                }

                // Both strings belong to the GAppInfo, so they are copied here before finally
                // unrefs it.
                var desktopId = Marshal.PtrToStringUTF8(g_app_info_get_id(appInfo));
                var displayName = Marshal.PtrToStringUTF8(g_app_info_get_display_name(appInfo));
                if (!string.IsNullOrWhiteSpace(desktopId) &&
                    !string.IsNullOrWhiteSpace(displayName))
                {
                    discovered.Add(new InstalledWebBrowser(
                        LinuxIdentifierPrefix + desktopId,
                        displayName,
                        WebBrowserLaunchKind.LinuxDesktopApplication,
                        desktopId));
                }
            }
        }
        finally
        {
            // Finally unrefs every GAppInfo and then frees the list nodes, even if the walk above
            // threw.
            for (var node = applications; node != nint.Zero;)
            {
                var listNode = Marshal.PtrToStructure<GListNode>(node);
                node = listNode.Next;
                if (listNode.Data != nint.Zero)
                    g_object_unref(listNode.Data);
            }

            if (applications != nint.Zero)
                g_list_free(applications);
        }

        return discovered;
    }

    /// <summary>
    /// Rebuilds the app info from the desktop id, so a zero result means the desktop entry is no
    /// longer registered. The URL is passed as a one-node GList holding a UTF-8 string.
    /// </summary>
    private static bool TryLaunchLinuxDesktopApplication(
        string desktopId,
        string url,
        out string? error)
    {
        error = null;
        if (!OperatingSystem.IsLinux())
        {
            error = "Linux desktop application launching is unavailable on this platform.";
            return false;
        }

        var appInfo = nint.Zero;
        var uri = nint.Zero;
        var uriList = nint.Zero;
        var launchError = nint.Zero;

        try
        {
            appInfo = g_desktop_app_info_new(desktopId);
            if (appInfo == nint.Zero)
            {
                error = "The selected browser is no longer registered.";
                return false;
            }

            uri = Marshal.StringToCoTaskMemUTF8(url);
            uriList = g_list_append(nint.Zero, uri);

            if (g_app_info_launch_uris(appInfo, uriList, nint.Zero, out launchError) != 0)
                return true;

            error = ReadGError(launchError) ?? "The selected browser could not be opened.";
            return false;
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException)
        {
            error = "The Linux desktop application service is unavailable.";
            return false;
        }
        finally
        {
            // g_list_free releases only the list nodes, so the URL buffer is freed separately and
            // the app info is unreferenced last.
            if (launchError != nint.Zero)
                g_error_free(launchError);
            if (uriList != nint.Zero)
                g_list_free(uriList);
            if (uri != nint.Zero)
                Marshal.FreeCoTaskMem(uri);
            if (appInfo != nint.Zero)
                g_object_unref(appInfo);
        }
    }

    /// <summary>
    /// Copies the message into a managed string; the caller frees the GError afterwards in its
    /// finally block.
    /// </summary>
    private static string? ReadGError(nint error)
    {
        if (error == nint.Zero)
            return null;

        var gError = Marshal.PtrToStructure<GError>(error);
        return gError.Message == nint.Zero ? null : Marshal.PtrToStringUTF8(gError.Message);
    }

    /// <summary>
    /// Mirrors GError's field order, so Message lines up with the native pointer after the default
    /// sequential layout adds padding.
    /// </summary>
    private readonly struct GError
    {
        public readonly uint Domain;
        public readonly int Code;
        public readonly nint Message;
    }

    /// <summary>
    /// Mirrors GList's data, next and prev field order; only Data and Next are read.
    /// </summary>
    private readonly struct GListNode
    {
        public readonly nint Data;
        public readonly nint Next;
        public readonly nint Previous;
    }
}
