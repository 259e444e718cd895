/*
 * Loads icon image bytes from a fixed folder under a given root and, on macOS, installs PNG bytes
 * as the running application's icon through the Objective-C runtime. Read converts a forward-slash
 * relative path to the host separator, returns null when the file is absent, and rejects files
 * over 32 MiB before reading them. TrySetMacOSApplicationIcon resolves the Cocoa classes and
 * selectors, pins the byte array, wraps it in NSData, builds an NSImage from that, and hands the
 * image to the shared NSApplication. A zero handle at any step ends the attempt quietly, and
 * exceptions raised inside the pinned section are written to standard error.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Telsaren.DesktopHosting;

internal static class DesktopApplicationIconAssets
{
    /// <summary>
    /// Folder name shared by the three relative paths below, which use forward slashes so Read can
    /// convert them for each platform.
    /// </summary>
    internal const string DirectoryName = "_TelsarenAppIcon";
    internal const string DefaultPath = "_TelsarenAppIcon/default.png";
    internal const string DisplayPath = "_TelsarenAppIcon/display.png";
    internal const string RuntimePath = "_TelsarenAppIcon/runtime.ico";

    /// <summary>
    /// The size check reads FileInfo.Length, so an oversized file is rejected without its contents
    /// being loaded.
    /// </summary>
    internal static byte[]? Read(string root, string relativePath)
    {
        var path = Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(path))
        {
            return null;
        }

        var info = new FileInfo(path);
        // 32L * 1024L * 1024L is 33,554,432 bytes, and a file of exactly that size is still read.
        if (info.Length > 32L * 1024L * 1024L)
        {
            throw new InvalidDataException("The application icon exceeds 32 MiB.");
        }

        return File.ReadAllBytes(path);
    }

    internal static void TrySetMacOSApplicationIcon(byte[] pngData)
    {
        // Non-macOS hosts and empty arrays return at once, so callers can invoke this
        // unconditionally.
        if (!OperatingSystem.IsMacOS() || pngData.Length == 0)
        {
            return;
        }

        var applicationClass = objc_getClass("NSApplication");
        var dataClass = objc_getClass("NSData");
        var imageClass = objc_getClass("NSImage");
        // objc_getClass returns zero when a class is not registered in the process.
        if (applicationClass == nint.Zero || dataClass == nint.Zero || imageClass == nint.Zero)
        {
            return;
        }

        var sharedApplication = sel_registerName("sharedApplication");
        var dataWithBytesLength = sel_registerName("dataWithBytes:length:");
        var alloc = sel_registerName("alloc");
        var initWithData = sel_registerName("initWithData:");
        var setApplicationIconImage = sel_registerName("setApplicationIconImage:");
        var release = sel_registerName("release");

        var application = objc_msgSend_RetPtr(applicationClass, sharedApplication);
        if (application == nint.Zero)
        {
            return;
        }

        // Declared outside try so the finally block can test IsAllocated even when Alloc itself
        // throws.
        GCHandle pinned = default;
        try
        {
            // Pinning stops the garbage collector from moving the array while its address is
            // passed to native code.
            pinned = GCHandle.Alloc(pngData, GCHandleType.Pinned);
            var data = objc_msgSend_RetPtr_IntPtr_NUInt(
                dataClass,
                dataWithBytesLength,
                pinned.AddrOfPinnedObject(),
                (nuint)pngData.Length);
            if (data == nint.Zero)
            {
                return;
            }

            // alloc and initWithData: are separate sends, following the Objective-C two-step
            // construction.
            var image = objc_msgSend_RetPtr(imageClass, alloc);
            if (image == nint.Zero)
            {
                return;
            }

            var initialized = objc_msgSend_RetPtr_IntPtr(image, initWithData, data);
            if (initialized == nint.Zero)
            {
                return;
            }

            objc_msgSend_Void_IntPtr(application, setApplicationIconImage, initialized);
            // Balances the alloc above once the image has been passed to the application.
            objc_msgSend_Void(initialized, release);
        }
        catch (Exception ex)
        {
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

    /// <summary>
    /// Each objc_msgSend import binds the same native entry point with a different signature, one
    /// for each argument and return shape used above.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_RetPtr_IntPtr(
        nint receiver,
        nint selector,
        nint arg);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_RetPtr_IntPtr_NUInt(
        nint receiver,
        nint selector,
        nint arg1,
        nuint arg2);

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
}
