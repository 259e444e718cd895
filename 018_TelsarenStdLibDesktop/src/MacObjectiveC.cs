/*
 * Sends Objective-C messages from C# by binding objc_msgSend under many managed signatures, each
 * fixing one native argument and return layout. The Send helpers take selectors as strings and
 * resolve them through sel_registerName on every call. Callers must pick the helper whose shape
 * matches the real method, because objc_msgSend has no signature of its own: pointers, integers
 * and floating-point values are passed differently. String, NSString and allocation helpers are
 * built on top of these sends.
 */
using System.Runtime.InteropServices;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Messages to the Objective-C runtime on macOS: classes, selectors and objc_msgSend in the
/// argument shapes the desktop backends send. Selectors are given by name.
/// </summary>
internal static class MacObjectiveC
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// The null pointer, which stands for both nil and Nil; results are compared against it.
    /// </summary>
    internal const nint Nil = 0;

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// Every extern below enters objc_msgSend; only the declared parameter and return types differ,
    /// and they decide how the arguments are passed.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Msg(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Msg(nint receiver, nint selector, nint a);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Msg(nint receiver, nint selector, nint a, nint b);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Msg(nint receiver, nint selector, nint a, nuint b);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Msg(nint receiver, nint selector, nuint a);

    /// <summary>
    /// A double argument has its own overload so it is passed as a floating-point value rather than
    /// as an integer.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Msg(nint receiver, nint selector, double a);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void MsgVoid(nint receiver, nint selector, float a);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void MsgVoid(nint receiver, nint selector, double a, double b);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint MsgUtf8(nint receiver, nint selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nuint MsgNUInt(nint receiver, nint selector);

    /// <summary>
    /// BOOL comes back as a single byte; the SendBool wrappers treat any nonzero byte as true.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern byte MsgBool(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern byte MsgBool(nint receiver, nint selector, nint a);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern byte MsgBool(nint receiver, nint selector, nint a, nint b);

    internal static nint GetClass(string name) => objc_getClass(name);

    /// <summary>
    /// sel_registerName always yields the same selector for the same name, so resolving the name on
    /// each send stays consistent.
    /// </summary>
    internal static nint GetSelector(string name) => sel_registerName(name);

    internal static nint SendIntPtr(nint receiver, string selector) => Msg(receiver, GetSelector(selector));

    internal static nint SendIntPtr(nint receiver, string selector, nint argument) =>
        Msg(receiver, GetSelector(selector), argument);

    internal static nint SendIntPtr(nint receiver, string selector, nuint argument) =>
        Msg(receiver, GetSelector(selector), argument);

    internal static nint SendIntPtr(nint receiver, string selector, double argument) =>
        Msg(receiver, GetSelector(selector), argument);

    internal static nint SendIntPtr(nint receiver, string selector, nint first, nint second) =>
        Msg(receiver, GetSelector(selector), first, second);

    internal static nint SendIntPtr(nint receiver, string selector, nint first, nuint second) =>
        Msg(receiver, GetSelector(selector), first, second);

    /// <summary>
    /// Makes the same native call as the one-argument SendIntPtr, for call sites that read the
    /// pointer-sized result as a signed integer.
    /// </summary>
    internal static nint SendNInt(nint receiver, string selector) => Msg(receiver, GetSelector(selector));

    internal static nuint SendNUInt(nint receiver, string selector) => MsgNUInt(receiver, GetSelector(selector));

    internal static bool SendBool(nint receiver, string selector) => MsgBool(receiver, GetSelector(selector)) != 0;

    internal static bool SendBool(nint receiver, string selector, nint argument) =>
        MsgBool(receiver, GetSelector(selector), argument) != 0;

    internal static bool SendBool(nint receiver, string selector, nint first, nint second) =>
        MsgBool(receiver, GetSelector(selector), first, second) != 0;

    /// <summary>The UTF-8 text of the NSString the message returns, or null for nil.</summary>
    internal static string? SendString(nint receiver, string selector)
    {
        // A nil result short-circuits to null without sending UTF8String. Otherwise the bytes that
        // UTF8String points to are copied into a managed string.
        var value = Msg(receiver, GetSelector(selector));
        return value == Nil ? null : Marshal.PtrToStringUTF8(Msg(value, GetSelector("UTF8String")));
    }

    internal static void SendVoid(nint receiver, string selector) => Msg(receiver, GetSelector(selector));

    internal static void SendVoid(nint receiver, string selector, nint argument) =>
        Msg(receiver, GetSelector(selector), argument);

    /// <summary>
    /// A BOOL parameter is passed as 1 or 0 through the pointer-sized integer overload.
    /// </summary>
    internal static void SendVoid(nint receiver, string selector, bool argument) =>
        Msg(receiver, GetSelector(selector), argument ? 1 : 0);

    /// <summary>
    /// A float goes through its own overload so it is passed as a single-precision value, not
    /// widened.
    /// </summary>
    internal static void SendVoid(nint receiver, string selector, float argument) =>
        MsgVoid(receiver, GetSelector(selector), argument);

    internal static void SendVoid(nint receiver, string selector, double first, double second) =>
        MsgVoid(receiver, GetSelector(selector), first, second);

    internal static void SendVoid(nint receiver, string selector, nint first, nint second) =>
        Msg(receiver, GetSelector(selector), first, second);

    internal static void SendVoidNInt(nint receiver, string selector, nint argument) =>
        Msg(receiver, GetSelector(selector), argument);

    /// <summary>
    /// Sends alloc and then init to the class. By Cocoa naming rules the caller owns the returned
    /// object and releases it.
    /// </summary>
    internal static nint AllocInit(string className) =>
        SendIntPtr(SendIntPtr(GetClass(className), "alloc"), "init");

    /// <summary>A retained NSString holding the text; the caller releases it.</summary>
    internal static nint CreateNSString(string text) =>
        MsgUtf8(SendIntPtr(GetClass("NSString"), "alloc"), GetSelector("initWithUTF8String:"), text);

    /// <summary>
    /// A class message to NSThread, true when the calling thread is the main thread.
    /// </summary>
    internal static bool IsMainThread() => SendBool(GetClass("NSThread"), "isMainThread");
}
