using System;

namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Describes an HTMLViewer native web browser download interface.
/// </summary>
internal interface IHTMLViewerNativeDownload : IDisposable
{
  /// <summary>
  ///   Gets the URL that was downloaded.
  /// </summary>
  string Url
  {
    // Url, SuggestedFileName, ContentType and TotalBytes are read-only to callers. A caller acts
    // on the download only through Accept or Cancel, and hears back through ProgressChanged and
    // Finished.
    get;
  }

  /// <summary>
  ///   Gets the filename that was suggested by the backend
  ///     to use for the download.
  /// </summary>
  string SuggestedFileName { get; }

  /// <summary>
  ///   Gets the content type (or mime type) of the downloaded
  ///     file.
  /// </summary>
  string ContentType { get; }

  /// <summary>
  ///   Gets the total number of bytes for the download.
  /// </summary>
  long TotalBytes { get; }

  /// <summary>
  ///   An event that indicates the native download is making progress
  /// </summary>
  event Action<long, long> ProgressChanged;

  /// <summary>
  ///   An event that indicates the native download has finished.
  /// </summary>
  event Action<NativeDownloadCompletion> Finished;

  /// <summary>
  ///   Accepts the download and will save to the given
  ///     path (if available).
  /// </summary>
  /// <param name="destinationPath">The destination filepath.</param>
  void Accept(string destinationPath);

  /// <summary>
  ///   Cancels the download if available.
  /// </summary>
  void Cancel();
}
