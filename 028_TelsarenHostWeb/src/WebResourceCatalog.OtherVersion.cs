/*
 * Maps request paths to files under a resource root, answering only for paths listed as deployed.
 * Deployed names and request paths are normalised the same way (leading '/' removed, '\' turned
 * into '/') and compared case-insensitively. TryResolve succeeds only when the canonicaliser
 * accepts the path and the deployed set contains it; ContentTypeFor chooses a MIME type from the
 * file extension.
 */
using Telsaren.StdLib.Web.Deployment;

namespace Telsaren.Host.Web;

public sealed class WebResourceCatalog
{
    private readonly string _root;
    private readonly HashSet<string> _deployed;

    /// <summary>
    /// Blank entries are dropped, and names differing only in case collapse into one. For example,
    /// "/css/site.css" is stored as "css/site.css".
    /// </summary>
    public WebResourceCatalog(string resourceRoot, IReadOnlyList<string> deployedResources)
    {
        _root = Path.GetFullPath(resourceRoot);
        _deployed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string resource in deployedResources)
        {
            string normalised = resource.TrimStart('/').Replace('\\', '/');
            if (!string.IsNullOrWhiteSpace(normalised))
            {
                _deployed.Add(normalised);
            }
        }
    }

    public IReadOnlySet<string> DeployedResources => _deployed;

    public string ResourceRoot => _root;

    /// <summary>
    /// On failure both outputs are empty strings. The relative path returned is the request's own
    /// normalised form, so "/CSS/Site.css" matches a deployed "css/site.css" and comes back as
    /// "CSS/Site.css".
    /// </summary>
    public bool TryResolve(string requestPath, out string fullPath, out string relativePath)
    {
        fullPath = "";
        relativePath = "";
        if (string.IsNullOrWhiteSpace(requestPath))
        {
            return false;
        }
        string catalogPath = requestPath.TrimStart('/').Replace('\\', '/');
        if (WebPathCanonicaliser.TryResolveResourcePath(_root, catalogPath) is not
            { } resolved)
        {
            return false;
        }
        if (!_deployed.Contains(catalogPath))
        {
            return false;
        }
        fullPath = resolved;
        relativePath = catalogPath;
        return true;
    }

    /// <summary>
    /// The extension is lowercased, so ".PNG" matches ".png"; an unknown or missing extension gives
    /// application/octet-stream.
    /// </summary>
    public static string ContentTypeFor(string relativePath)
    {
        string ext = Path.GetExtension(relativePath).ToLowerInvariant();
        return ext switch
        {
            ".html" or ".htm" => "text/plain; charset=utf-8",
            ".js" or ".mjs" => "text/plain; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".txt" => "text/plain; charset=utf-8",
            ".png" => WebImageResourceContract.MimeTypeForPath(relativePath),
            ".jpg" or ".jpeg" or ".gif" or ".svg" or ".webp" =>
                WebImageResourceContract.MimeTypeForPath(relativePath),
            ".ico" => "image/x-icon",
            ".woff2" => "font/woff2",
            ".woff" => "font/woff",
            _ => "application/octet-stream"
        };
    }
}
