/*
 * Builds and registers an Objective-C class, derived from NSObject, that serves as the
 * notification-centre delegate. It wires the two delegate selectors to unmanaged C# callbacks and
 * declares the UNUserNotificationCenterDelegate protocol when the runtime knows it. The class is
 * allocated, given its methods, and then registered, and the returned Class pointer is what the
 * backend instantiates.
 */
using System.Runtime.InteropServices;

namespace Telsaren.StdLib.Desktop;

internal sealed partial class MacNotificationBackend
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC)]
    private static extern nint objc_allocateClassPair(nint superclass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, nint extraBytes);

    [DllImport(ObjC)]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport(ObjC)]
    private static extern byte class_addMethod(nint cls, nint selector, nint implementation, [MarshalAs(UnmanagedType.LPUTF8Str)] string types);

    [DllImport(ObjC)]
    private static extern byte class_addProtocol(nint cls, nint protocol);

    [DllImport(ObjC)]
    private static extern nint objc_getProtocol([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// The notification-centre delegate class: WillPresent lets notices show while the app is in
    /// front, Respond reports clicks.
    /// </summary>
    private static unsafe nint CreateDelegateClass()
    {
        var cls = objc_allocateClassPair(MacObjectiveC.GetClass("NSObject"), "TelsarenNotificationCenterDelegate", 0);
        // objc_allocateClassPair returns Nil when the name is already taken, so a second call
        // reuses the class the first one registered instead of failing.
        if (cls == MacObjectiveC.Nil) return MacObjectiveC.GetClass("TelsarenNotificationCenterDelegate");
        // The type string reads: void return, self, the selector, two objects and a block (the
        // completion handler). The callback receives these as five pointer-sized arguments.
        class_addMethod(cls,
            MacObjectiveC.GetSelector("userNotificationCenter:willPresentNotification:withCompletionHandler:"),
            (nint)(delegate* unmanaged<nint, nint, nint, nint, nint, void>)&WillPresent, "v@:@@@?");
        class_addMethod(cls,
            MacObjectiveC.GetSelector("userNotificationCenter:didReceiveNotificationResponse:withCompletionHandler:"),
            (nint)(delegate* unmanaged<nint, nint, nint, nint, nint, void>)&Respond, "v@:@@@?");
        // When the runtime has no such protocol, the class is registered without declaring it.
        if (objc_getProtocol("UNUserNotificationCenterDelegate") is var protocol && protocol != MacObjectiveC.Nil)
            class_addProtocol(cls, protocol);
        objc_registerClassPair(cls);
        return cls;
    }
}
