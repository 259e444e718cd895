namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// The host's view of a projected Markdown document: its text runs (with the block group each run
/// belongs to), its links and images by index, and the sections that carry a copy action.
/// Selections are (run, offset) positions into <see cref="Runs"/>.
/// </summary>
public sealed record WebMarkdownProjection
{
    public IReadOnlyList<string> Runs { get; init; } = [];
    public IReadOnlyList<int> RunGroups { get; init; } = [];
    public IReadOnlyList<string> LinkUrls { get; init; } = [];
    public IReadOnlyList<(string Url, string AlternativeText)> Images { get; init; } = [];
    public IReadOnlySet<int> CopySections { get; init; } = new HashSet<int>();

    /// <summary>
    /// The selected text from (startRun, startOffset) to (endRun, endOffset), with a line break
    /// wherever the selection crosses from one block group into another.
    /// </summary>
    public string CanonicalSelectedText(int startRun, int startOffset, int endRun, int endOffset)
    {
        if ((startRun, startOffset).CompareTo((endRun, endOffset)) > 0)
            (startRun, startOffset, endRun, endOffset) = (endRun, endOffset, startRun, startOffset);
        var builder = new System.Text.StringBuilder();
        for (var run = startRun; run <= endRun && run < Runs.Count; run++)
        {
            var text = Runs[run];
            var from = run == startRun ? Math.Min(startOffset, text.Length) : 0;
            var to = run == endRun ? Math.Min(endOffset, text.Length) : text.Length;
            if (run > startRun && run < RunGroups.Count && RunGroups[run] != RunGroups[run - 1])
                builder.Append('\n');
            if (to > from) builder.Append(text, from, to - from);
        }
        return builder.ToString();
    }
}
