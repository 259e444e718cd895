/*
 * Surfaces downloads from an HTML viewer. The bridge raises DownloadStarted with a native
 * download, which the receiver either accepts with a destination path or cancels. Progress and
 * completion arrive through the download's own events.
 */
namespace Telsaren.StdLib.Desktop;

internal interface IHTMLViewerDownloadBridge : IDisposable
{
    event Action<IHTMLViewerNativeDownload> DownloadStarted;
}

internal interface IHTMLViewerNativeDownload : IDisposable
{
    string Url { get; }

    string SuggestedFileName { get; }

    string ContentType { get; }

    long TotalBytes { get; }

    event Action<long, long> ProgressChanged;

    event Action<NativeDownloadCompletion> Finished;

    void Accept(string destinationPath);

    void Cancel();
}
