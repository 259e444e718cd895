/*
 * Reads icon asset files from a fixed subdirectory under a given root with a size cap, and on
 * macOS hands PNG bytes to the running Cocoa application as its icon through raw Objective-C
 * runtime calls. Read turns the forward-slash relative paths into platform paths, returns null
 * when the file is absent and throws when it is too large. TrySetMacOSApplicationIcon looks up
 * classes and selectors by name and pins the managed buffer while NSData is built from it. It then
 * wraps that data in an NSImage and passes it to the shared NSApplication. It returns silently on
 * any missing class or null result, and writes other exceptions to standard error instead of
 * propagating them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Telsaren.DesktopHosting;

internal static class DesktopApplicationIconAssets
{
    /// <summary>
    /// The paths below are relative and use forward slashes; Read converts them for the host OS.
    /// </summary>
    internal const string DirectoryName = "_TelsarenAppIcon";
    internal const string DefaultPath = DirectoryName + "/default.png";
    internal const string DisplayPath = DirectoryName + "/display.png";
    internal const string RuntimePath = DirectoryName + "/runtime.ico";

    internal static byte[]? Read(string root, string relativePath)
    {
        // For example, "_TelsarenAppIcon/display.png" on Windows becomes
        // root\_TelsarenAppIcon\display.png.
        var path = Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(path)) return null;
        var length = new FileInfo(path).Length;
        // 32L keeps the product in long, so the limit is 33,554,432 bytes; the length is checked
        // before reading, so an oversized file is never loaded.
        if (length > 32L * 1024 * 1024)
            throw new InvalidDataException("The application icon exceeds 32 MiB.");
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// objc_msgSend is bound several times with different managed signatures because its argument
    /// and return types depend on the selector sent.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_RetPtr_IntPtr(
        IntPtr receiver,
        IntPtr selector,
        IntPtr arg);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_RetPtr_IntPtr_NUInt(
        IntPtr receiver,
        IntPtr selector,
        IntPtr arg1,
        nuint arg2);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_Void(
        IntPtr receiver,
        IntPtr selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_Void_IntPtr(
        IntPtr receiver,
        IntPtr selector,
        IntPtr arg);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_getClass")]
    private static extern IntPtr objc_getClass(string className);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string selectorName);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_RetPtr(IntPtr receiver, IntPtr selector);

    internal static void TrySetMacOSApplicationIcon(byte[] pngData)
    {
        // Other platforms and empty data are no-ops, so the method can be called unconditionally.
        if (!OperatingSystem.IsMacOS() || pngData.Length == 0) return;

        var nsApplication = objc_getClass("NSApplication");
        var nsData = objc_getClass("NSData");
        var nsImage = objc_getClass("NSImage");
        // objc_getClass returns zero for a class that is not loaded, and the method then gives up
        // without error.
        if (nsApplication == IntPtr.Zero || nsData == IntPtr.Zero || nsImage == IntPtr.Zero) return;

        var sharedApplicationSelector = sel_registerName("sharedApplication");
        var dataSelector = sel_registerName("dataWithBytes:length:");
        var allocSelector = sel_registerName("alloc");
        var initWithDataSelector = sel_registerName("initWithData:");
        var setIconSelector = sel_registerName("setApplicationIconImage:");
        var releaseSelector = sel_registerName("release");

        var app = objc_msgSend_RetPtr(nsApplication, sharedApplicationSelector);
        if (app == IntPtr.Zero) return;

        // Declared outside the try so the finally block can free the handle after an early return
        // or an exception.
        GCHandle pinned = default;
        try
        {
            // Pinning stops the garbage collector from moving the array while its raw address is
            // in native use.
            pinned = GCHandle.Alloc(pngData, GCHandleType.Pinned);
            var nsData_ = objc_msgSend_RetPtr_IntPtr_NUInt(
                nsData,
                dataSelector,
                pinned.AddrOfPinnedObject(),
                (nuint)pngData.Length);
            if (nsData_ == IntPtr.Zero) return;

            var image = objc_msgSend_RetPtr(nsImage, allocSelector);
            if (image == IntPtr.Zero) return;

            // Objective-C construction is alloc followed by an initializer, and the initializer's
            // result, not alloc's, is the object to use.
            var initialized = objc_msgSend_RetPtr_IntPtr(
                image,
                initWithDataSelector,
                nsData_);
            if (initialized == IntPtr.Zero) return;

            objc_msgSend_Void_IntPtr(
                app,
                setIconSelector,
                initialized);
            // Balances the ownership taken by alloc once the image has been given to the
            // application.
            objc_msgSend_Void(
                initialized,
                releaseSelector);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Warning: failed to set macOS app icon: {ex.Message}");
        }
        finally
        {
            // IsAllocated is false if GCHandle.Alloc never ran, so Free is only called on a real
            // handle.
            if (pinned.IsAllocated) pinned.Free();
        }
    }
}
