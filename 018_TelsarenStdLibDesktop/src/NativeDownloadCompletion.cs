namespace Telsaren.StdLib.Desktop;

/// <summary>How a native HTMLViewer download ended: saved, cancelled, or failed with an error.</summary>
internal sealed record NativeDownloadCompletion(
    bool Succeeded,
    bool Cancelled,
    HTMLViewerDownloadErrorValue Error,
    string Message);
