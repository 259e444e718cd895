namespace Telsaren.StdLib.Desktop;

using System;

/// <summary>
///   Provides access to the native web browser (HTMLViewer) download backend
///     or mechanism.
/// </summary>
internal interface IHTMLViewerDownloadBridge : IDisposable
{
  /// <summary>
  ///   An event that indicates a native download has started.
  /// </summary>
  event System.Action<IHTMLViewerNativeDownload> DownloadStarted;
}
