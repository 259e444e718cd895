/*
 * Fixed limits and name tables shared by the PDF viewer code; error and zoom-mode values are
 * indexes into ErrorNames and ZoomModeNames.
 */
namespace Telsaren.StdLib.Web.PDFViewer;

public static class WebPdfViewerProtocol
{
    /// <summary>
    /// 16 MiB per document; the session cap of 64 MiB holds four such documents.
    /// </summary>
    public const int MaximumDocumentBytes = 16 * 1024 * 1024;
    public const int MaximumSessionDocumentBytes = 64 * 1024 * 1024;
    public const int MaximumPageCount = 1_000;
    public const double MinimumZoom = 0.1, MaximumZoom = 8;
    public const int MaximumFileNameLength = 128, MaximumResourceNameLength = 512;
    public const int MaximumErrorMessageLength = 512;
    public static readonly TimeSpan InitialLoadDeadline = TimeSpan.FromSeconds(30);
    public static readonly string[] ErrorNames =
    { "None", "InvalidDocument", "PasswordRequired", "ResourceNotFound", "TooLarge", "LoadFailed", "UnsupportedDocument" };
    public static readonly string[] ZoomModeNames = { "Custom", "FitWidth", "FitPage" };

    /// <summary>
    /// An out-of-range code maps to "LoadFailed" (index 5), and an out-of-range zoom mode below
    /// maps to "Custom" (index 0).
    /// </summary>
    public static string ErrorName(int value) =>
        value >= 0 && value < ErrorNames.Length ? ErrorNames[value] : "LoadFailed";

    public static string ZoomModeName(int value) =>
        value >= 0 && value < ZoomModeNames.Length ? ZoomModeNames[value] : "Custom";

    public static bool TryErrorValue(string name, out int value) => TryIndex(ErrorNames, name, out value);
    public static bool TryZoomModeValue(string name, out int value) => TryIndex(ZoomModeNames, name, out value);

    /// <summary>
    /// Ordinal, case-sensitive lookup: "fitwidth" fails while "FitWidth" returns 1. A miss sets
    /// value to -1.
    /// </summary>
    private static bool TryIndex(string[] names, string name, out int value)
    {
        for (var index = 0; index < names.Length; index++)
            if (names[index].Equals(name, StringComparison.Ordinal)) { value = index; return true; }

        value = -1;
        return false;
    }
}
