/*
 * Reads the application icon files kept in a fixed folder under a given root, and on macOS gives
 * PNG bytes to AppKit to set the running application's icon. Read maps a slash-separated relative
 * path onto the local file system and returns the bytes, with a size limit.
 * TrySetMacOSApplicationIcon uses the Objective-C runtime to look up classes and selectors, wrap
 * the bytes in NSData, build an NSImage, and hand it to the shared NSApplication. The two methods
 * share no state.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Telsaren.DesktopHosting;

internal static class DesktopApplicationIconAssets
{
    internal const string DirectoryName = "_TelsarenAppIcon";
    /// <summary>
    /// Relative paths use '/' and are converted by Read for the current platform.
    /// </summary>
    internal const string DefaultPath = "_TelsarenAppIcon/default.png";
    internal const string DisplayPath = "_TelsarenAppIcon/display.png";
    internal const string RuntimePath = "_TelsarenAppIcon/runtime.ico";

    // Read an icon file below the root; null when it is missing.
    internal static byte[]? Read(string root, string relativePath)
    {
        // For example, "_TelsarenAppIcon/default.png" becomes "_TelsarenAppIcon\default.png" on
        // Windows before it is joined to root.
        string path = Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(path))
        {
            // A missing file is a normal case for callers, not an error.
            return null;
        }
        // Deliberate safeguard against an oversized icon file.
        if (new FileInfo(path).Length > 33554432L)
        {
            // The limit is 32 * 1024 * 1024 = 33554432 bytes; exactly that size is still read.
            throw new InvalidDataException("The application icon exceeds 32 MiB.");
        }
        return File.ReadAllBytes(path);
    }


    // AppKit is Objective-C, so it's reached through the Objective-C runtime.
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_RetPtr_IntPtr(nint receiver, nint selector, nint arg);
    /// <summary>
    /// objc_msgSend is bound several times because each argument and return shape needs its own
    /// P/Invoke signature.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_RetPtr_IntPtr_NUInt(nint receiver, nint selector, nint arg1, nuint arg2);
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_Void(nint receiver, nint selector);
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_Void_IntPtr(nint receiver, nint selector, nint arg);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string className);
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string selectorName);
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_RetPtr(nint receiver, nint selector);

    // `[NSApplication.sharedApplication setApplicationIconImage:image]`.
    internal static void TrySetMacOSApplicationIcon(byte[] pngData)
    {
        // Non-macOS hosts and empty data return without doing anything.
        if (!OperatingSystem.IsMacOS() || pngData.Length == 0)
        {
            return;
        }
        nint cNSApplication = objc_getClass("NSApplication");
        nint cNSData = objc_getClass("NSData");
        nint cNSImage = objc_getClass("NSImage");
        // objc_getClass returns zero when a class is not loaded, so AppKit being absent ends the
        // call quietly.
        if (cNSApplication == nint.Zero || cNSData == nint.Zero || cNSImage == nint.Zero)
        {
            return;
        }
        nint selSharedApplication = sel_registerName("sharedApplication");
        nint selDataWithBytesLength = sel_registerName("dataWithBytes:length:");
        nint selAlloc = sel_registerName("alloc");
        nint selInitWithData = sel_registerName("initWithData:");
        nint selSetApplicationIconImage = sel_registerName("setApplicationIconImage:");
        nint selRelease = sel_registerName("release");

        nint nsApp = objc_msgSend_RetPtr(cNSApplication, selSharedApplication);
        if (nsApp == nint.Zero) return;

        // Starts unallocated so the finally block can tell whether pinning happened.
        GCHandle pinned = default;
        try
        {
            // Pinning keeps the array's address fixed while the native call reads from it.
            pinned = GCHandle.Alloc(pngData, GCHandleType.Pinned);
            nint nsData = objc_msgSend_RetPtr_IntPtr_NUInt(cNSData, selDataWithBytesLength, pinned.AddrOfPinnedObject(), (nuint)pngData.Length);
            if (nsData == nint.Zero) return;
            nint image = objc_msgSend_RetPtr(cNSImage, selAlloc);
            if (image == nint.Zero) return;
            // alloc and initWithData: are separate messages; a zero result means the bytes did not
            // decode as an image.
            nint initialized = objc_msgSend_RetPtr_IntPtr(image, selInitWithData, nsData);
            if (initialized == nint.Zero) return;
            objc_msgSend_Void_IntPtr(nsApp, selSetApplicationIconImage, initialized);
            // Releases the reference taken by alloc once the application has been given the image.
            objc_msgSend_Void(initialized, selRelease);
        }
        catch (Exception ex)
        {
            // Failures are only written to standard error, so icon problems never stop startup.
            Console.Error.WriteLine("Warning: failed to set macOS app icon: " + ex.Message);
        }
        finally
        {
            if (pinned.IsAllocated)
            {
                pinned.Free();
            }
        }
    }
}
