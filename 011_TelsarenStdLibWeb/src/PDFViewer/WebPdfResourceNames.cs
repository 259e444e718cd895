/*
 * Validates resource paths and file names for the PDF viewer and extracts a file name from a
 * resource path.
 */
namespace Telsaren.StdLib.Web.PDFViewer;

public static class WebPdfResourceNames
{
    /// <summary>
    /// Accepts only relative forward-slash paths. Any colon, backslash or control character fails,
    /// as does an empty, "." or ".." segment, so "docs/guide.pdf" passes but "/guide.pdf" and
    /// "docs//guide.pdf" do not.
    /// </summary>
    public static bool IsValid(string? resourceName)
    {
        if (string.IsNullOrWhiteSpace(resourceName)
            || resourceName.Length > WebPdfViewerProtocol.MaximumResourceNameLength) return false;
        if (resourceName.Contains('\0') || resourceName.Any(char.IsControl)) return false;
        if (resourceName.Contains('\\') || Path.IsPathRooted(resourceName)) return false;
        if (resourceName.Contains("://", StringComparison.Ordinal)
            || resourceName.Contains(':', StringComparison.Ordinal)) return false;
        foreach (var segment in resourceName.Split('/'))
            if (segment.Length == 0 || segment == "." || segment == "..") return false;

        return true;
    }

    public static bool IsValidFileName(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName) || fileName.Length > WebPdfViewerProtocol.MaximumFileNameLength)
            return false;
        if (fileName.Any(char.IsControl) || fileName.IndexOfAny(['/', '\\']) >= 0) return false;
        if (fileName is "." or "..") return false;

        return fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the text after the last slash: "docs/guide.pdf" gives "guide.pdf".
    /// </summary>
    public static string FileNameOfResource(string resourceName)
    {
        var index = resourceName.LastIndexOf('/');
        return index >= 0 ? resourceName[(index + 1)..] : resourceName;
    }
}
