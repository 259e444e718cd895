using Telsaren.StdLib;

namespace Telsaren.StdLib.Web.MarkdownViewer;

internal static class MarkdownSectionSource
{
    /// <summary>The Markdown of all sections as one document: each section a block, a blank line between them.</summary>
    public static string JoinSource(this IReadOnlyList<MarkdownSectionSnapshot> sections)
        => string.Join("\n\n", sections.Select(section => section.Markdown));
}
