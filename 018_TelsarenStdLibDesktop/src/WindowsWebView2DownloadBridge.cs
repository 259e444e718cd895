/*
 * Receives WebView2 DownloadStarting events from a native core web view and passes each download
 * to managed subscribers as an IHTMLViewerNativeDownload. TryCreate queries the native pointer for
 * ICoreWebView2_4 and wraps it as a managed COM object; the constructor then registers a
 * DownloadStartingHandler built with this instance. For each download, the event is marked handled
 * and deferred, and the deferral is handed to a WindowsWebView2NativeDownload wrapper, which is
 * cancelled and disposed when nobody listens. Dispose unregisters once, and events arriving
 * afterward are cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using Avalonia.Platform;
using Avalonia.Threading;
using DesktopHTMLViewer;
using Windows.Win32.System.Com;
using WebView2 = Windows.Win32.System.WinRT.WebView2.Com;

namespace Telsaren.StdLib.Desktop;

[SupportedOSPlatform("windows")]
internal sealed class WindowsWebView2DownloadBridge :
    IHTMLViewerDownloadBridge,
    IDisposable
{
    private readonly WebView2.ICoreWebView2_4 _webView;
    private readonly WebView2.DownloadStartingHandler _handler;
    /// <summary>
    /// Token from registration, needed to unregister in Dispose.
    /// </summary>
    private WebView2.EventRegistrationToken _token;
    private bool _registered;
    private bool _disposed;

    private WindowsWebView2DownloadBridge(WebView2.ICoreWebView2_4 webView)
    {
        _webView = webView;
        _handler = new WebView2.DownloadStartingHandler(this);
        _webView.AddDownloadStarting(_handler, out _token);
        _registered = true;
    }

    public event Action<IHTMLViewerNativeDownload>? DownloadStarted;

    internal static unsafe WindowsWebView2DownloadBridge? TryCreate(
        IWindowsWebView2PlatformHandle handle)
    {
        if (!OperatingSystem.IsWindows() || handle.CoreWebView2 == IntPtr.Zero)
            return null;

        Guid iid = typeof(WebView2.ICoreWebView2_4).GUID;
        int queryStatus = Marshal.QueryInterface(
            handle.CoreWebView2,
            in iid,
            out IntPtr interfacePointer);
        // A negative HRESULT or a null pointer means the interface is unsupported, so no bridge is
        // created.
        if (queryStatus < 0 || interfacePointer == IntPtr.Zero)
            return null;

        try
        {
            WebView2.ICoreWebView2_4? webView =
                ComInterfaceMarshaller<WebView2.ICoreWebView2_4>.ConvertToManaged(
                    (void*)interfacePointer);
            return webView == null
                ? null
                : new WindowsWebView2DownloadBridge(webView);
        }
        finally
        {
            // Releases the reference QueryInterface added, in every case, including when
            // conversion throws.
            Marshal.Release(interfacePointer);
        }
    }

    internal void OnDownloadStarting(
        WebView2.ICoreWebView2DownloadStartingEventArgs args)
    {
        // After Dispose, downloads are marked handled and cancelled, so no default download UI
        // appears.
        if (_disposed)
        {
            _ = args.SetHandled(1);
            _ = args.SetCancel(1);
            return;
        }

        WebView2.ICoreWebView2Deferral? deferral = null;
        WindowsWebView2NativeDownload? native = null;
        try
        {
            _ = args.SetHandled(1);
            deferral = args.GetDeferral();
            native = new WindowsWebView2NativeDownload(args, deferral);
            // Ownership of the deferral now belongs to the wrapper; clearing the local stops the
            // catch block from completing it again.
            deferral = null;

            if (DownloadStarted is { } started)
            {
                started(native);
            }
            else
            {
                native.Cancel();
                native.Dispose();
            }
        }
        catch
        {
            // Cleanup is best effort and each step swallows its own exception, so nothing escapes
            // back into the native event callback.
            try { _ = args.SetCancel(1); }
            catch { }
            try { deferral?.Complete(); }
            catch { }
            native?.Dispose();
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before unregistering, so events raised during or after removal take the cancel path.
        _disposed = true;
        if (_registered)
        {
            try { _webView.RemoveDownloadStarting(_token); }
            catch { }
            _registered = false;
        }
    }
}
