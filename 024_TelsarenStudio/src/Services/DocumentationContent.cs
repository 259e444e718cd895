/*
 * Splits an explicit anchor suffix, written as {#id} or :id=id, off a heading title, and strips
 * such suffixes from Markdown heading lines. It also defines the immutable records for
 * documentation links, headings, pages and search results. A page's anchor set is built from the
 * anchors of all its headings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Telsaren.Studio.Services;

internal static partial class DocumentationHeadingSyntax
{
    /// <summary>
    /// A title such as "Intro {#start}" gives ("Intro", "start"). A title with no suffix comes back
    /// trimmed, with an empty anchor.
    /// </summary>
    internal static (string Title, string Anchor) ParseTitle(string rawTitle)
    {
        var match = ExplicitAnchorSuffixRegex().Match(rawTitle);
        if (!match.Success)
            return (rawTitle.Trim(), "");

        return (rawTitle[..match.Index].TrimEnd(), match.Groups["anchor"].Value);
    }

    internal static string RemoveExplicitAnchors(string markdown)
    {
        // Only lines that start with one to six '#' characters and whitespace are changed, so "##
        // Setup {#setup}" becomes "## Setup". Any trailing carriage return is kept.
        return HeadingWithExplicitAnchorRegex().Replace(markdown, "$1");
    }

    [GeneratedRegex(@"\s+(?:\{#(?<anchor>[A-Za-z0-9_-]+)\}|:id=(?<anchor>[A-Za-z0-9_-]+))\s*$")]
    private static partial Regex ExplicitAnchorSuffixRegex();

    [GeneratedRegex(@"^(#{1,6}\s+.+?)[ \t]+(?:\{#[A-Za-z0-9_-]+\}|:id=[A-Za-z0-9_-]+)[ \t]*(?=\r?$)", RegexOptions.Multiline)]
    private static partial Regex HeadingWithExplicitAnchorRegex();
}

internal sealed record DocumentationLink(
    DocumentationLinkKind Kind,
    string OriginalHref,
    string? PagePath = null,
    string? Anchor = null,
    Uri? ExternalUri = null,
    string? AssetPath = null);

internal sealed record DocumentationHeading(int Level, string Title, string Anchor, IReadOnlyList<string> Anchors);

internal sealed record DocumentationPage(
    string RelativePath,
    string Title,
    string Markdown,
    IReadOnlyList<DocumentationHeading> Headings)
{
    /// <summary>
    /// Filled once, when the record is built. Matching ignores case, so anchors that differ only in
    /// case count as one.
    /// </summary>
    public IReadOnlySet<string> Anchors { get; } = Headings
        .SelectMany(heading => heading.Anchors)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
}

internal sealed record DocumentationSearchResult(
    string Title,
    string PagePath,
    string Anchor,
    string Snippet,
    int Score);
