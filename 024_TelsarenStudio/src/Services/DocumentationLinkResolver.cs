/*
 * Turns href strings from Markdown into typed links: empty, external (any absolute non-file URI),
 * internal page, image asset, or missing. Page links are matched against a caller-supplied set of
 * known page paths. Image links are checked on disk, must stay under the docs root and must have
 * an image extension. Both paths share the same anchor splitting and the same folding of "." and
 * ".." segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telsaren.Studio.Services
{
    internal static class DocumentationLinkResolver
    {
        /// <summary>
        /// Only files with these extensions are treated as assets; any other existing file resolves
        /// as Missing.
        /// </summary>
        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png",
            ".jpg",
            ".jpeg",
            ".gif",
            ".bmp",
            ".webp",
            ".tif",
            ".tiff",
        };

        public static DocumentationLink ResolveNavigationLink(
            string? href,
            string currentPagePath,
            IEnumerable<string> knownPages)
        {
            if (string.IsNullOrWhiteSpace(href))
                return new DocumentationLink(DocumentationLinkKind.Empty, href);

            var raw = href.Trim();
            if (TryCreateExternalUri(raw, out var externalUri))
                return new DocumentationLink(DocumentationLinkKind.External, href, ExternalUri: externalUri);

            // An href that is only an anchor, such as "#setup", keeps the current page, and "/"
            // means the home page.
            var (pathPart, anchor) = SplitAnchor(raw);
            if (string.IsNullOrWhiteSpace(pathPart))
                pathPart = currentPagePath;
            else if (pathPart == "/")
                pathPart = DocumentationLibrary.HomePagePath;

            var relativePath = NormaliseRelativePath(currentPagePath, pathPart);
            var docsPath = NormaliseDocsPath(pathPart);
            // Candidates are tried in order, and the first known page wins. For the current page
            // "guide/setup.md" and href "install", they are "guide/install", "guide/install.md",
            // "install" and "install.md".
            var candidates = new[]
            {
                relativePath,
                AddMarkdownExtension(relativePath),
                docsPath,
                AddMarkdownExtension(docsPath),
            };

            // When no candidate is known, the target falls back to the page-relative path and the
            // kind becomes Missing.
            var targetPath = candidates
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(candidate => knownPages.Contains(candidate, StringComparer.OrdinalIgnoreCase)) ?? relativePath;

            return new DocumentationLink(
                knownPages.Contains(targetPath, StringComparer.OrdinalIgnoreCase)
                    ? DocumentationLinkKind.Internal
                    : DocumentationLinkKind.Missing,
                href,
                targetPath,
                NormaliseAnchor(anchor));
        }

        public static DocumentationLink ResolveAssetLink(string docsRoot, string? href, string currentPagePath)
        {
            if (string.IsNullOrWhiteSpace(href))
                return new DocumentationLink(DocumentationLinkKind.Empty, href);

            var raw = href.Trim();
            if (TryCreateExternalUri(raw, out var externalUri))
                return new DocumentationLink(DocumentationLinkKind.External, href, ExternalUri: externalUri);

            var (pathPart, _) = SplitAnchor(raw);
            var relativePath = NormaliseRelativePath(currentPagePath, pathPart);
            // The page-relative location is tried first, then the href taken as relative to the
            // docs root.
            var fullPath = Path.GetFullPath(Path.Combine(docsRoot, relativePath));
            if (!File.Exists(fullPath))
            {
                var docsPath = NormaliseDocsPath(pathPart);
                var docsAssetPath = Path.GetFullPath(Path.Combine(docsRoot, docsPath));
                if (File.Exists(docsAssetPath))
                    fullPath = docsAssetPath;
            }

            var rootFullPath = Path.GetFullPath(docsRoot);
            // A Missing result still carries the computed full path, so the caller can report
            // where the file was expected.
            if (!IsUnderDirectory(fullPath, rootFullPath)
                || !ImageExtensions.Contains(Path.GetExtension(fullPath))
                || !File.Exists(fullPath))
            {
                return new DocumentationLink(DocumentationLinkKind.Missing, href, AssetPath: fullPath);
            }

            return new DocumentationLink(DocumentationLinkKind.Asset, href, AssetPath: fullPath);
        }

        public static string NormaliseDocsPath(string path)
        {
            return path.Replace('\\', '/').TrimStart('/');
        }

        internal static string NormaliseAnchor(string anchor)
        {
            return string.IsNullOrWhiteSpace(anchor) ? "" : anchor.Trim().TrimStart('#');
        }

        /// <summary>
        /// file: URIs are treated as local, so only other absolute schemes count as external.
        /// </summary>
        private static bool TryCreateExternalUri(string href, out Uri? uri)
        {
            if (Uri.TryCreate(href, UriKind.Absolute, out uri)
                && !string.Equals(uri.Scheme, Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
                return true;

            uri = null;
            return false;
        }

        private static (string PathPart, string Anchor) SplitAnchor(string href)
        {
            var hashIndex = href.IndexOf('#');
            return hashIndex < 0
                ? (href, "")
                : (href[..hashIndex], href[(hashIndex + 1)..]);
        }

        /// <summary>
        /// A leading '/' means root-relative. Otherwise the path is joined to the current page's
        /// folder and "." and ".." are folded, and ".." beyond the root is simply dropped. For
        /// example, "guide/a.md" with "../../x.png" gives "x.png".
        /// </summary>
        private static string NormaliseRelativePath(string currentPagePath, string pathPart)
        {
            pathPart = pathPart.Replace('\\', '/');
            if (pathPart.StartsWith('/'))
                return NormaliseDocsPath(pathPart);

            var currentDirectory = Path.GetDirectoryName(NormaliseDocsPath(currentPagePath))?
                .Replace('\\', '/') ?? "";
            var combined = string.IsNullOrEmpty(currentDirectory)
                ? pathPart
                : currentDirectory + "/" + pathPart;

            var parts = new List<string>();
            foreach (var part in combined.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == ".")
                    continue;
                if (part == "..")
                {
                    if (parts.Count > 0)
                        parts.RemoveAt(parts.Count - 1);
                    continue;
                }

                parts.Add(part);
            }

            return string.Join('/', parts);
        }

        private static bool IsUnderDirectory(string path, string directory)
        {
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            // The appended separator stops a sibling such as "/docs2" from counting as being under
            // "/docs"; the comparison ignores case only on Windows.
            var withSeparator = Path.EndsInDirectorySeparator(directory)
                ? directory
                : directory + Path.DirectorySeparatorChar;
            return path.Equals(directory, comparison)
                   || path.StartsWith(withSeparator, comparison);
        }

        private static string AddMarkdownExtension(string path)
        {
            return string.IsNullOrWhiteSpace(Path.GetExtension(path))
                ? path + ".md"
                : path;
        }
    }
}
