/*
 * Produces what the browser client needs: the index page, a small fixed set of client files, files
 * from the canvas runtime, pdfjs and barcode subfolders of the client root, and a built-in empty
 * image. Named client files are looked up in a fixed table, while the subfolder lookups go through
 * WebPathCanonicaliser and derive the content type from the file extension. Files are read from
 * disk on each request, with no caching.
 */
using System.Net;
using Telsaren.StdLib.Web.Deployment;

namespace Telsaren.Host.Web;

/// <summary>
/// Serves the browser client: the index page, and the files of the Client directory beside the
/// host (client.js, client.css, system-symbols.json, the canvas runtime, barcode and pdf.js files).
/// </summary>
public sealed class WebClientAssetProvider
{
    /// <summary>
    /// Maps request paths, ignoring case, to a file under the client root and the content type it
    /// is served with; paths missing from this table are never served by IsClientAsset.
    /// </summary>
    private static readonly Dictionary<string, (string File, string ContentType)> ClientAssets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["/client.js"] = ("client.js", "text/javascript; charset=utf-8"),
        ["/client.css"] = ("client.css", "text/css; charset=utf-8"),
        ["/system-symbols.json"] = ("system-symbols.json", "application/json; charset=utf-8"),
    };

    private readonly string _root;

    /// <summary>
    /// The root is made absolute once; without an explicit root, it is the packaged client
    /// directory under the application base directory.
    /// </summary>
    public WebClientAssetProvider(string? clientRoot = null)
        => _root = Path.GetFullPath(clientRoot ?? Path.Combine(AppContext.BaseDirectory, WebApplicationPackagingPaths.ClientDirectory));

    /// <summary>A transparent 1×1 GIF.</summary>
    public byte[] EmptyImageBytes { get; } =
    [
        0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 0x01, 0x00, 0x01, 0x00, 0x80, 0x00, 0x00, 0x00, 0x00, 0x00,
        0xFF, 0xFF, 0xFF, 0x21, 0xF9, 0x04, 0x01, 0x00, 0x00, 0x00, 0x00, 0x2C, 0x00, 0x00, 0x00, 0x00,
        0x01, 0x00, 0x01, 0x00, 0x00, 0x02, 0x02, 0x44, 0x01, 0x00, 0x3B,
    ];

    /// <summary>
    /// The title is HTML-encoded, and the manifest link appears only when an installation is given,
    /// on its own line in the head.
    /// </summary>
    public string RenderIndexHtml(WebInstallationDeployment? installation)
    {
        var title = WebUtility.HtmlEncode(installation?.Name ?? "Telsaren");
        var manifest = installation is null
            ? ""
            : "\n<link rel=\"manifest\" href=\"/__telsaren/install/manifest.webmanifest\">";
        return $"""
            <!DOCTYPE html>
            <html lang="en">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <title>{title}</title>
            <link rel="stylesheet" href="/client.css">{manifest}
            <script src="/client.js" defer></script>
            </head>
            <body><div id="telsaren-root"></div></body>
            </html>
            """;
    }

    /// <summary>
    /// Returns false, with empty outputs, when the path is not a known asset or its file is
    /// missing; otherwise it reads the file as text on every call.
    /// </summary>
    public bool IsClientAsset(string path, out string contents, out string contentType)
    {
        contents = "";
        contentType = "";
        if (!ClientAssets.TryGetValue(path, out var asset)) return false;
        var file = Path.Combine(_root, asset.File);
        if (!File.Exists(file)) return false;
        contents = File.ReadAllText(file);
        contentType = asset.ContentType;
        return true;
    }

    public bool TryResolveCanvasRuntimeAsset(string relativePath, out string resourcePath, out string contentType)
        => TryResolveFile(Path.Combine("canvas", "runtime"), relativePath, out resourcePath, out contentType);

    public bool TryResolvePdfjsAsset(string relativePath, out string resourcePath, out string contentType)
        => TryResolveFile("pdfjs", relativePath, out resourcePath, out contentType);

    /// <summary>
    /// The content type comes from TryResolveFile; on failure the bytes stay empty.
    /// </summary>
    public bool TryGetBarcodeAsset(string name, out byte[] contents, out string contentType)
    {
        contents = [];
        if (!TryResolveFile("barcode", name, out var path, out contentType)) return false;
        contents = File.ReadAllBytes(path);
        return true;
    }

    /// <summary>
    /// A null result from the canonicaliser, or a resolved path with no file behind it, yields
    /// false with empty outputs.
    /// </summary>
    private bool TryResolveFile(string directory, string relativePath, out string resourcePath, out string contentType)
    {
        resourcePath = "";
        contentType = "";
        var resolved = WebPathCanonicaliser.TryResolveResourcePath(Path.Combine(_root, directory), relativePath);
        if (resolved is null || !File.Exists(resolved)) return false;
        resourcePath = resolved;
        // The extension is lower-cased before matching, so ".JS" is served as JavaScript; any
        // unlisted extension falls back to application/octet-stream.
        contentType = Path.GetExtension(resolved).ToLowerInvariant() switch
        {
            ".js" or ".mjs" => "text/javascript; charset=utf-8",
            ".wasm" => "application/wasm",
            ".json" => "application/json; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".dll" or ".dat" or ".blat" => "application/octet-stream",
            _ => "application/octet-stream",
        };
        return true;
    }
}
