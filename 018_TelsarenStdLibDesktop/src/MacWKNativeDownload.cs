/*
 * Wraps a native WebKit download object for the HTML viewer. The constructor retains the download.
 * Prepare records the response details and keeps WebKit's destination block, then passes the
 * wrapper to the ready callback. The application then calls either Accept or Cancel. Accept
 * answers the block with a file URL and starts a 100 ms progress poll. Cancel answers it with zero
 * and cancels the download. Complete raises Finished at most once, and Dispose releases the block
 * and the retained download.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Threading;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Retains a WebKit download and its decision block until the application either accepts or cancels it.
/// </summary>
internal sealed class MacWKNativeDownload : IHTMLViewerNativeDownload
{
    private readonly IntPtr _download;
    private readonly Action<IHTMLViewerNativeDownload> _ready;
    private readonly Action _disposedCallback;
    private readonly DispatcherTimer _progressTimer;
    /// <summary>
    /// Holds the block obtained through CopyBlock. It is zero once answered or released, and Accept
    /// and Cancel check this to see whether the decision is still open.
    /// </summary>
    private IntPtr _destinationBlock;
    private bool _prepared;
    private bool _disposed;
    /// <summary>
    /// Holds 0 until Complete runs, then 1. It is changed only through Interlocked.Exchange, so a
    /// Cancel and a terminal callback arriving together raise Finished once.
    /// </summary>
    private int _terminal;
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern long objc_msgSend_Long(IntPtr receiver, IntPtr selector);

    public string SuggestedFileName { get; private set; } = "download";
    public string ContentType { get; private set; } = "";
    /// <summary>
    /// A value of -1 means the length is unknown.
    /// </summary>
    public long TotalBytes { get; private set; } = -1;

    internal MacWKNativeDownload(IntPtr download, Action<IHTMLViewerNativeDownload> ready, Action disposedCallback)
    {
        _download = download;
        _ready = ready;
        _disposedCallback = disposedCallback;
        // Balanced by the release in Dispose, so the download stays alive for the wrapper's
        // lifetime.
        MacObjectiveC.SendVoid(_download, "retain");
        Url = ReadUrl();
        _progressTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background, (_, _) =>
        {
            // Ticks that arrive after completion or disposal are ignored.
            if (!_disposed && Volatile.Read(ref _terminal) == 0)
            {
                ReportProgress();
            }
        });
    }

    public string Url { get; private set; }

    public event Action<long, long>? ProgressChanged;

    public event Action<NativeDownloadCompletion>? Finished;

    /// <summary>Called when WebKit obtains MIME type, length, and filename.</summary>
    internal void Prepare(IntPtr response, string suggestedFilename, IntPtr destinationBlock)
    {
        // Only the first call is honoured. Later calls return without keeping the block they pass.
        if (_prepared || _disposed)
        {
            return;
        }
        _prepared = true;
        SuggestedFileName = HTMLViewerDownloadPathPolicy.SanitiseSuggestedFileName(suggestedFilename);
        Url = ReadUrl();
        ContentType = MacObjectiveC.SendString(response, "MIMEType") ?? "";
        long expected = SendLong(response, "expectedContentLength");
        // Any negative expected length, for example -1, is stored as -1.
        TotalBytes = expected < 0 ? -1 : expected;
        // Released later through ReleaseDestinationBlock, either after Accept or Cancel answers it
        // or during Dispose.
        _destinationBlock = MacWKWebViewDownloadBridge.CopyBlock(destinationBlock);
        _ready(this);
    }

    public void Accept(string destinationPath)
    {
        if (_disposed || !_prepared || _destinationBlock == IntPtr.Zero)
        {
            throw new InvalidOperationException("The WebKit download decision is no longer available.");
        }
        var path = MacObjectiveC.CreateNSString(destinationPath);
        try
        {
            var nsUrl = MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("NSURL"), "fileURLWithPath:", path);
            MacWKWebViewDownloadBridge.InvokeDestinationBlock(_destinationBlock, nsUrl);
            // The block is answered only once, so it is released straight away. A second Accept
            // then throws, because _destinationBlock is zero.
            ReleaseDestinationBlock();
            _progressTimer.Start();
        }
        finally
        {
            // The NSString created above is released even when building the URL or invoking the
            // block throws.
            MacObjectiveC.SendVoid(path, "release");
        }
    }

    public void Cancel()
    {
        if (_disposed)
        {
            return;
        }
        if (_destinationBlock != IntPtr.Zero)
        {
            // Passes zero as the destination URL before the download itself is cancelled.
            MacWKWebViewDownloadBridge.InvokeDestinationBlock(_destinationBlock, IntPtr.Zero);
            ReleaseDestinationBlock();
        }
        try
        {
            MacObjectiveC.SendVoid(_download, "cancel:", IntPtr.Zero);
        }
        catch
        {
            // A download may already have started its terminal callback while cancellation was requested.
        }
        // Cancel reports a cancelled completion itself. If a terminal callback already called
        // Complete, this call does nothing.
        Complete(new NativeDownloadCompletion(false, true, HTMLViewerDownloadErrorValue.None, ""));
    }

    /// <summary>Exactly-once terminal transition.</summary>
    internal void Complete(NativeDownloadCompletion completion)
    {
        if (Interlocked.Exchange(ref _terminal, 1) != 0)
        {
            return;
        }
        _progressTimer.Stop();
        Finished?.Invoke(completion);
    }

    private void ReportProgress()
    {
        try
        {
            var progress = MacObjectiveC.SendIntPtr(_download, "progress");
            if (progress == IntPtr.Zero)
            {
                return;
            }
            long completed = SendLong(progress, "completedUnitCount");
            long total = SendLong(progress, "totalUnitCount");
            // A negative total keeps the previous TotalBytes. For example, a total of -1 leaves
            // the length read in Prepare.
            if (total >= 0)
            {
                TotalBytes = total;
            }
            // A negative completed count is reported as 0.
            ProgressChanged?.Invoke(Math.Max(0, completed), TotalBytes);
        }
        catch
        {
            // WebKit can release transient progress handles while the timer is being torn down.
        }
    }

    private string ReadUrl()
    {
        var request = MacObjectiveC.SendIntPtr(_download, "originalRequest");
        var url = request == IntPtr.Zero ? IntPtr.Zero : MacObjectiveC.SendIntPtr(request, "URL");
        // Returns an empty string when the request or its URL is missing.
        return url == IntPtr.Zero ? "" : MacObjectiveC.SendString(url, "absoluteString") ?? "";
    }

    private void ReleaseDestinationBlock()
    {
        if (_destinationBlock == IntPtr.Zero)
        {
            return;
        }
        MacWKWebViewDownloadBridge.ReleaseBlock(_destinationBlock);
        _destinationBlock = IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _progressTimer.Stop();
        ReleaseDestinationBlock();
        // The owner is notified before the retained download is released.
        _disposedCallback();
        MacObjectiveC.SendVoid(_download, "release");
    }

    /// <summary>
    /// Uses the long-returning binding of objc_msgSend for selectors that return integers.
    /// </summary>
    private static long SendLong(IntPtr receiver, string selector) =>
        objc_msgSend_Long(receiver, MacObjectiveC.GetSelector(selector));
}
