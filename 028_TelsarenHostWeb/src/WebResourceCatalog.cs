namespace Telsaren.Host.Web;

/// <summary>
/// Maps an HTTP GET path onto files that a compiled web service actually uses.
/// The catalog is built once from the package's deployment manifest; a request
/// can never reach a file that is beside the executable but not deployed, and
/// <see cref="WebPathCanonicaliser"/> still rejects traversal.
/// </summary>
public sealed class WebResourceCatalog
{
    private readonly string _root;
    private readonly HashSet<string> _deployed;

    public WebResourceCatalog(string resourceRoot, IReadOnlyList<string> deployedResources)
    {
        _root = Path.GetFullPath(resourceRoot);
        // Manifest entries match request paths regardless of case.
        _deployed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in deployedResources)
        {
            // Entries are normalised the same way as request paths, so lookups line up. Blank
            // entries are ignored.
            var normalised = path.TrimStart('/').Replace('\\', '/');
            if (!string.IsNullOrWhiteSpace(normalised))
                _deployed.Add(normalised);
        }
    }

    public IReadOnlySet<string> DeployedResources => _deployed;

    public string ResourceRoot => _root;

    public bool TryResolve(string requestPath, out string fullPath, out string relativePath)
    {
        fullPath = "";
        relativePath = "";
        if (string.IsNullOrWhiteSpace(requestPath))
            return false;

        var candidate = requestPath.TrimStart('/').Replace('\\', '/');
        // Both checks must pass: the canonicaliser rejects unsafe paths, and the manifest limits
        // access to deployed files. For example, "/css/site.css" is looked up as "css/site.css".
        var resolved = WebPathCanonicaliser.TryResolveResourcePath(_root, candidate);
        if (resolved is null) return false;
        if (!_deployed.Contains(candidate)) return false;

        fullPath = resolved;
        relativePath = candidate;
        return true;
    }

    public static string ContentTypeFor(string relativePath)
    {
        // Lowercasing lets ".PNG" and ".png" map to the same type.
        var extension = Path.GetExtension(relativePath).ToLowerInvariant();
        return extension switch
        {
            ".txt" => "text/plain; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            // Source files remain text when a site author's deployment reaches them.
            ".html" or ".htm" or ".js" or ".mjs" => "text/plain; charset=utf-8",
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".svg"
                => Telsaren.StdLib.Web.Deployment.WebImageResourceContract.MimeTypeForPath(relativePath),
            ".ico" => "image/x-icon",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            _ => "application/octet-stream",
        };
    }
}
