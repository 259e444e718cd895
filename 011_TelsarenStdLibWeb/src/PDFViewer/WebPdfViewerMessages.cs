/*
 * Carries PDF viewer traffic. Server-side viewer states travel as snapshots grouped under an
 * activation id. Reports come back from the client with a kind that IsValid checks against five
 * fixed names.
 */
using Telsaren.StdLib.Web.Protocol;

namespace Telsaren.StdLib.Web.PDFViewer;
public sealed record WebPdfViewerStateSnapshot(
    Guid Id,
    long Generation,
    WebPdfDocumentDescriptor Document,
    bool IsLoading,
    bool IsLoaded,
    int PageCount,
    int PageIndex,
    double EffectiveZoom,
    int ErrorCode,
    string ErrorMessage,
    string ResourceName,
    bool ShowToolbar,
    bool ShowDownloadButton,
    double Zoom,
    int ZoomMode);
/// <summary>
/// Groups all snapshots under one ActivationId, while each snapshot keeps its own Generation.
/// </summary>
public sealed record WebPdfViewerStateBatch(
    long ActivationId,
    IReadOnlyList<WebPdfViewerStateSnapshot> States);
public static class WebPdfReportKinds
{
    public const string Ready = "ready";
    public const string Failed = "failed";
    public const string PageChanged = "pageChanged";
    public const string ZoomApplied = "zoomApplied";
    public const string EffectiveZoom = "effectiveZoom";

    /// <summary>
    /// Uses ordinal, case-sensitive string equality, so "PageChanged" or null returns false.
    /// </summary>
    public static bool IsValid(string kind) =>
        kind == Ready
        || kind == Failed
        || kind == PageChanged
        || kind == ZoomApplied
        || kind == EffectiveZoom;
}
/// <summary>
/// Holds ZoomMode and ErrorCode as strings, whereas the state snapshot stores both as ints.
/// </summary>
public sealed record WebPdfReportRequest(
    long ActivationId,
    Guid ControlId,
    long Generation,
    string Kind,
    int PageCount,
    int PageIndex,
    double EffectiveZoom,
    double Zoom,
    string ZoomMode,
    string ErrorCode,
    string ErrorMessage)
    : WebClientMessage;
