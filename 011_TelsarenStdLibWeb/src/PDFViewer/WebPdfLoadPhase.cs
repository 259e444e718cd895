/*
 * Load lifecycle of a PDF viewer: empty, loading, loaded or failed.
 */
namespace Telsaren.StdLib.Web.PDFViewer;

internal enum WebPdfLoadPhase
{
    Empty,
    Loading,
    Loaded,
    Failed
}
