/*
 * Declares the COM contracts the notification backend uses: a class factory that COM calls to
 * create activation objects, a toast activation callback that receives the app identifier and
 * launch arguments, and a single-method document registration bridge.
 */
using System;
using System.Runtime.InteropServices;

namespace Telsaren.Host.Desktop;

internal interface IRecentDocumentPlatformBridge
{
    bool TryRegisterDocument(string filePath);
}

[Guid("00000001-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
public interface IWindowsNotificationClassFactory
{
    /// <summary>
    /// PreserveSig makes these methods return their HRESULT directly instead of turning failures
    /// into exceptions.
    /// </summary>
    [PreserveSig]
    int CreateInstance(
        nint outer,
        ref Guid iid,
        out nint result);

    [PreserveSig]
    int LockServer(
        [MarshalAs(UnmanagedType.Bool)] bool locked);
}

[Guid("53E31837-6600-4A81-9395-75CFFE746F94")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
public interface IWindowsToastActivationCallback
{
    [PreserveSig]
    int Activate(
        [MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
        [MarshalAs(UnmanagedType.LPWStr)] string invokedArgs,
        nint data,
        uint count);
}
