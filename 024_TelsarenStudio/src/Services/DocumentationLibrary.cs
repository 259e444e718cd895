/*
 * Builds an in-memory model of a Markdown documentation folder: it reads every page once, keeps
 * them keyed by a normalised relative path, and turns the sidebar file's indented bullet list into
 * a navigation tree. Pages are parsed for headings, which supply titles, anchors and search
 * targets. Search scores titles, paths, headings and body text against lowercase query tokens and
 * returns ranked, de-duplicated hits with snippets. Link and image resolution is delegated to
 * DocumentationLinkResolver, with the loaded page keys acting as the set of known pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Telsaren.Studio.Services
{
    /// <summary>
    /// Loads Telsaren's Docsify-style Markdown documentation from disk and exposes the
    /// navigation model that its sidebar file defines.
    /// </summary>
    internal sealed partial class DocumentationLibrary
    {
        public const string HomePagePath = "README.md";
        public const string SidebarFileName = "_sidebar.md";
        public const string OnlineDocumentationUrl = "https://docs.example";
        private const string DocsDirectoryName = "Docs";

        /// <summary>
        /// Keys are forward-slash paths relative to the root, compared case-insensitively, so
        /// "Guide/Setup.md" and "guide/setup.md" address the same page.
        /// </summary>
        private readonly Dictionary<string, DocumentationPage> _pages;

        public DocumentationLibrary(string rootDirectory)
        {
            // The order matters: the folder is validated first, then all pages are loaded, and
            // only then is the sidebar read, because it is known to exist at that point.
            RootDirectory = Path.GetFullPath(rootDirectory);
            if (!IsDocsDirectory(RootDirectory))
                throw new DirectoryNotFoundException("The documentation folder could not be found: " + RootDirectory);

            _pages = LoadPages(RootDirectory);
            var sidebarMarkdown = File.ReadAllText(Path.Combine(RootDirectory, SidebarFileName));
            Navigation = ParseSidebar(sidebarMarkdown);
        }

        public string RootDirectory { get; }
        public IReadOnlyList<DocumentationNavNode> Navigation { get; }
        public IReadOnlyCollection<DocumentationPage> Pages => _pages.Values;

        /// <summary>
        /// Because IsDocsDirectory requires the home page file, it normally loads; the alphabetical
        /// first page is only a fallback if it cannot be looked up.
        /// </summary>
        public DocumentationPage HomePage => GetPage(HomePagePath) ?? _pages.Values.OrderBy(p => p.RelativePath).First();

        public static DocumentationLibrary? TryLoadDefault()
        {
            var root = FindDefaultDocsRoot();
            return root is null ? null : new DocumentationLibrary(root);
        }

        /// <summary>
        /// Tries a Docs folder beside the running executable, then one under a sibling Resources
        /// folder, and returns the first that has both required files, or null.
        /// </summary>
        public static string? FindDefaultDocsRoot()
        {
            var baseDir = AppContext.BaseDirectory;
            var candidates = new[]
            {
                Path.Combine(baseDir, DocsDirectoryName),
                Path.GetFullPath(Path.Combine(baseDir, "..", "Resources", DocsDirectoryName)),
            };

            return candidates.FirstOrDefault(IsDocsDirectory);
        }

        internal static bool IsDocsDirectory(string directory)
        {
            return Directory.Exists(directory)
                   && File.Exists(Path.Combine(directory, HomePagePath))
                   && File.Exists(Path.Combine(directory, SidebarFileName));
        }

        /// <summary>
        /// Normalising first lets "\guide\a.md" and "/guide/a.md" both find the page stored as
        /// "guide/a.md".
        /// </summary>
        public DocumentationPage? GetPage(string relativePath)
        {
            var normalized = DocumentationLinkResolver.NormaliseDocsPath(relativePath);
            return _pages.GetValueOrDefault(normalized);
        }

        /// <summary>
        /// Each page can contribute a page hit (title or path match), one hit per matching heading,
        /// and a body hit only when the title and path scored nothing. For example, the query
        /// "build config" against a page titled "Build" gives 100 for the exact match plus 0, so
        /// the hit scores 130.
        /// </summary>
        public IReadOnlyList<DocumentationSearchResult> Search(string? query, int maxResults = 25)
        {
            var tokens = Tokenize(query);
            if (tokens.Count == 0)
                return Array.Empty<DocumentationSearchResult>();

            var results = new List<DocumentationSearchResult>();
            foreach (var page in _pages.Values)
            {
                var pageScore = ScoreText(page.Title, tokens) + ScoreText(page.RelativePath, tokens);
                if (pageScore > 0)
                {
                    results.Add(new DocumentationSearchResult(
                        page.Title,
                        page.RelativePath,
                        null,
                        BuildSnippet(page.Markdown, tokens),
                        pageScore + 30));
                }

                // The +50 bonus ranks heading hits above page hits with equal text scores, and
                // their anchors let the caller jump straight to the section.
                foreach (var heading in page.Headings)
                {
                    var headingScore = ScoreText(heading.Title, tokens);
                    if (headingScore <= 0)
                        continue;

                    results.Add(new DocumentationSearchResult(
                        page.Title + " > " + heading.Title,
                        page.RelativePath,
                        heading.Anchor,
                        BuildSnippet(page.Markdown, tokens),
                        headingScore + 50));
                }

                var bodyScore = ScoreText(StripMarkdownSyntax(page.Markdown), tokens);
                // Requiring pageScore == 0 stops a page whose title already matched from also
                // being listed again for its body text.
                if (bodyScore > 0 && pageScore == 0)
                {
                    results.Add(new DocumentationSearchResult(
                        page.Title,
                        page.RelativePath,
                        null,
                        BuildSnippet(page.Markdown, tokens),
                        bodyScore));
                }
            }

            // Hits are grouped by page plus anchor, and only the best of each group is kept, so
            // duplicate headings on one page collapse to one result; ties are then ordered by
            // title.
            return results
                .GroupBy(result => result.PagePath + "#" + result.Anchor, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(result => result.Score).First())
                .OrderByDescending(result => result.Score)
                .ThenBy(result => result.Title, StringComparer.CurrentCultureIgnoreCase)
                .Take(maxResults)
                .ToList();
        }

        /// <summary>
        /// A page link is tried first; the image check is only a fallback, and if it also fails,
        /// the page result is returned so the caller still sees the intended target path.
        /// </summary>
        public DocumentationLink ResolveLink(string? href, string currentPagePath)
        {
            var navigationLink = DocumentationLinkResolver.ResolveNavigationLink(href, currentPagePath, _pages.Keys);
            if (navigationLink.Kind != DocumentationLinkKind.Missing)
                return navigationLink;

            var assetLink = ResolveImage(href, currentPagePath);
            return assetLink.Kind == DocumentationLinkKind.Asset ? assetLink : navigationLink;
        }

        public DocumentationLink ResolveImage(string? href, string currentPagePath)
        {
            return DocumentationLinkResolver.ResolveAssetLink(RootDirectory, href, currentPagePath);
        }

        /// <summary>
        /// Builds the tree with a stack of open ancestors. Lines that are neither "- [title](path)"
        /// nor "- **group**" are skipped, and group entries have no path.
        /// </summary>
        internal static IReadOnlyList<DocumentationNavNode> ParseSidebar(string sidebarMarkdown)
        {
            var roots = new List<DocumentationNavNode>();
            var stack = new List<(int Indent, DocumentationNavNode Node)>();

            foreach (var rawLine in sidebarMarkdown.Split('\n'))
            {
                var line = rawLine.TrimEnd('\r');
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // The raw leading-whitespace count is used for nesting; the stored depth is that
                // count divided by two, so a tab counts as one character.
                var indent = line.TakeWhile(char.IsWhiteSpace).Count();
                var trimmed = line.Trim();
                string? title = null;
                string? relativePath = null;

                var linkMatch = SidebarLinkRegex().Match(trimmed);
                if (linkMatch.Success)
                {
                    title = linkMatch.Groups[1].Value.Trim();
                    relativePath = linkMatch.Groups[2].Value.Trim();
                }
                else
                {
                    var groupMatch = SidebarGroupRegex().Match(trimmed);
                    if (groupMatch.Success)
                        title = groupMatch.Groups[1].Value.Trim();
                }

                if (string.IsNullOrWhiteSpace(title))
                    continue;

                var node = new DocumentationNavNode(title, relativePath, indent / 2);
                // Popping every entry at the same or a deeper indent makes an equal-indent line a
                // sibling and a shallower line close its parents. For example, "- **Guide**" at 0
                // followed by "  - [Intro](intro.md)" at 2 makes Intro a child of Guide.
                while (stack.Count > 0 && stack[^1].Indent >= indent)
                    stack.RemoveAt(stack.Count - 1);

                if (stack.Count == 0)
                    roots.Add(node);
                else
                    stack[^1].Node.Children.Add(node);

                stack.Add((indent, node));
            }

            return roots;
        }

        /// <summary>
        /// The heading level is the number of leading '#' characters (1 to 6). Headings whose
        /// stripped title is empty, or that yield no anchor, are dropped.
        /// </summary>
        internal static IReadOnlyList<DocumentationHeading> ParseHeadings(string markdown)
        {
            var headings = new List<DocumentationHeading>();
            foreach (var rawLine in markdown.Split('\n'))
            {
                var match = HeadingRegex().Match(rawLine.TrimEnd('\r'));
                if (!match.Success)
                    continue;

                var parsed = DocumentationHeadingSyntax.ParseTitle(match.Groups[2].Value);
                var title = StripMarkdownSyntax(parsed.Title);
                if (title.Length == 0)
                    continue;

                var anchors = BuildHeadingAnchors(title, parsed.Anchor);
                if (anchors.Count == 0)
                    continue;

                // The first anchor becomes the primary one: an explicit anchor if present,
                // otherwise the generated slug. The full list is also kept so that links using
                // another slug form still match.
                headings.Add(new DocumentationHeading(
                    match.Groups[1].Value.Length,
                    title,
                    anchors[0],
                    anchors));
            }

            return headings;
        }

        /// <summary>
        /// Scans subdirectories as well. A page title is the first level-1 heading, or else the
        /// file name without its extension.
        /// </summary>
        private static Dictionary<string, DocumentationPage> LoadPages(string rootDirectory)
        {
            var pages = new Dictionary<string, DocumentationPage>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(rootDirectory, "*.md", SearchOption.AllDirectories))
            {
                // A file with this name anywhere in the tree is excluded from pages, navigation
                // targets and search.
                if (Path.GetFileName(file).Equals("AGENTS.md", StringComparison.OrdinalIgnoreCase))
                    continue;

                var relativePath = DocumentationLinkResolver.NormaliseDocsPath(Path.GetRelativePath(rootDirectory, file));
                var markdown = File.ReadAllText(file);
                var headings = ParseHeadings(markdown);
                var title = headings.FirstOrDefault(heading => heading.Level == 1)?.Title
                            ?? Path.GetFileNameWithoutExtension(relativePath);
                pages[relativePath] = new DocumentationPage(relativePath, title, markdown, headings);
            }

            return pages;
        }

        /// <summary>
        /// Each token adds 100 when the whole lowercased text equals it, or 20 when it only occurs
        /// inside the text. Tokens are already lowercase, so an ordinal comparison is enough.
        /// </summary>
        private static int ScoreText(string? text, IReadOnlyList<string> tokens)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;

            var lower = text.ToLowerInvariant();
            var score = 0;
            foreach (var token in tokens)
            {
                if (lower.Equals(token, StringComparison.Ordinal))
                    score += 100;
                else if (lower.Contains(token, StringComparison.Ordinal))
                    score += 20;
            }

            return score;
        }

        /// <summary>
        /// Picks the first non-heading line that contains any token (case-insensitively), falling
        /// back to the first line and then to "". Stripping happens before the '#' test, so heading
        /// lines are the ones excluded.
        /// </summary>
        private static string BuildSnippet(string markdown, IReadOnlyList<string> tokens)
        {
            var lines = markdown.Split('\n')
                .Select(line => StripMarkdownSyntax(line.Trim()))
                .Where(line => line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                .ToList();

            var match = lines.FirstOrDefault(line => tokens.Any(token => line.Contains(token, StringComparison.OrdinalIgnoreCase)))
                        ?? lines.FirstOrDefault()
                        ?? "";
            // Longer lines are cut to 177 characters plus "...", so a snippet never exceeds 180
            // characters.
            if (match.Length <= 180)
                return match;

            return match[..177] + "...";
        }

        /// <summary>
        /// Only runs of ASCII letters and digits count as tokens, and one-character tokens are
        /// dropped. For example, "C# API" yields just "api".
        /// </summary>
        private static List<string> Tokenize(string? query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return new List<string>();

            return TokenRegex().Matches(query.ToLowerInvariant())
                .Select(match => match.Value)
                .Where(token => token.Length >= 2)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Link syntax "[text](url)" is reduced to its text, then every backtick, asterisk and
        /// underscore is removed, so "my_var" becomes "myvar".
        /// </summary>
        private static string StripMarkdownSyntax(string text)
        {
            var withoutLinks = LinkTextRegex().Replace(text, "$1");
            var withoutMarkers = MarkdownMarkerRegex().Replace(withoutLinks, "");
            return withoutMarkers.Trim();
        }

        /// <summary>
        /// The order is explicit, then generated slug, then DocsIndex slug; empty values are
        /// removed and case-insensitive duplicates are collapsed.
        /// </summary>
        private static IReadOnlyList<string> BuildHeadingAnchors(string title, string explicitAnchor = "")
        {
            var modernAnchor = SlugifyDocsifyStyle(title);
            var legacyAnchor = DocsIndex.Slugify(title);
            return new[] { explicitAnchor, modernAnchor, legacyAnchor }
                .Where(anchor => anchor.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Letters and digits are kept, and whitespace, '&amp;', '-' or '/' between them become a
        /// single hyphen, while other characters are dropped with no separator. For example, "Build
        /// &amp; Run" becomes "build-run" and "v1.2" becomes "v12".
        /// </summary>
        private static string SlugifyDocsifyStyle(string text)
        {
            var lower = text.ToLowerInvariant();
            var builder = new StringBuilder(lower.Length);
            var pendingSeparator = false;

            foreach (var ch in lower)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    if (pendingSeparator && builder.Length > 0)
                        builder.Append('-');
                    builder.Append(ch);
                    pendingSeparator = false;
                    continue;
                }

                if (char.IsWhiteSpace(ch) || ch is '&' or '-' or '/')
                    pendingSeparator = true;
            }

            return builder.ToString().Trim('-');
        }

        [GeneratedRegex(@"^\s*(#{1,6})\s+(.+?)\s*$")]
        private static partial Regex HeadingRegex();

        /// <summary>
        /// Group 1 is the link text and group 2 the target; the whole trimmed line must be a single
        /// bullet link.
        /// </summary>
        [GeneratedRegex(@"^\s*-\s+\[(.+?)\]\((.+?)\)\s*$")]
        private static partial Regex SidebarLinkRegex();

        [GeneratedRegex(@"^\s*-\s+\*\*(.+?)\*\*\s*$")]
        private static partial Regex SidebarGroupRegex();

        [GeneratedRegex(@"[a-z0-9]+")]
        private static partial Regex TokenRegex();

        [GeneratedRegex(@"\[([^\]]+)\]\([^)]+\)")]
        private static partial Regex LinkTextRegex();

        [GeneratedRegex(@"[`*_]")]
        private static partial Regex MarkdownMarkerRegex();
    }
}
