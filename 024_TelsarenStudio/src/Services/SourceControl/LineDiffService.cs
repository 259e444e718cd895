namespace Telsaren.Studio.Services.SourceControl;

/// <summary>
/// How each line of the current text differs from the committed text, for the editor gutter.
/// Lines outside the text read as unchanged.
/// </summary>
internal sealed class LineDiffResult
{
    private readonly GitLineChangeKind[] _lines;

    private LineDiffResult(GitLineChangeKind[] lines) => _lines = lines;

    /// <summary>A new source: every line is added.</summary>
    public static LineDiffResult Added(string current)
    {
        var lines = new GitLineChangeKind[LineDiffService.SplitLines(current).Length];
        Array.Fill(lines, GitLineChangeKind.Added);
        return new LineDiffResult(lines);
    }

    internal static LineDiffResult FromLines(GitLineChangeKind[] lines) => new(lines);

    public GitLineChangeKind GetChange(int oneBasedLine) =>
        oneBasedLine >= 1 && oneBasedLine <= _lines.Length ? _lines[oneBasedLine - 1] : GitLineChangeKind.Unchanged;
}

/// <summary>
/// Line diff by longest common subsequence over the part between the common head and tail. A
/// replaced run marks its current lines Modified (extra ones Added); a removed run marks the
/// current line beside it DeletionAdjacent. Past the line or cell limit the whole differing part
/// is marked Modified instead.
/// </summary>
internal sealed class LineDiffService : ILineDiffService
{
    private readonly int _maxLines;
    private readonly long _maxCells;

    public LineDiffService(int maxLines, long maxCells)
    {
        _maxLines = maxLines;
        _maxCells = maxCells;
    }

    public Task<LineDiffResult> CompareAsync(string baseline, string current, CancellationToken cancellationToken = default) =>
        Task.Run(() => Compare(baseline, current, cancellationToken), cancellationToken);

    internal static string[] SplitLines(string text) =>
        text.Length == 0 ? [] : text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

    private LineDiffResult Compare(string baseline, string current, CancellationToken cancellationToken)
    {
        var oldLines = SplitLines(baseline);
        var newLines = SplitLines(current);
        var kinds = new GitLineChangeKind[newLines.Length];
        int head = 0;
        while (head < oldLines.Length && head < newLines.Length && oldLines[head] == newLines[head])
            head++;
        int tail = 0;
        while (tail < oldLines.Length - head && tail < newLines.Length - head
               && oldLines[oldLines.Length - 1 - tail] == newLines[newLines.Length - 1 - tail])
            tail++;
        int oldCount = oldLines.Length - head - tail;
        int newCount = newLines.Length - head - tail;
        if (oldCount == 0 && newCount == 0)
            return LineDiffResult.FromLines(kinds);

        if (Math.Max(oldCount, newCount) > _maxLines || (long)(oldCount + 1) * (newCount + 1) > _maxCells)
        {
            MarkRun(kinds, head, oldCount, newCount);
            return LineDiffResult.FromLines(kinds);
        }

        // lcs[i, j] is the common-subsequence length of old[i..] and new[j..] within the middle part.
        var lcs = new int[oldCount + 1, newCount + 1];
        for (int i = oldCount - 1; i >= 0; i--)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int j = newCount - 1; j >= 0; j--)
                lcs[i, j] = oldLines[head + i] == newLines[head + j]
                    ? lcs[i + 1, j + 1] + 1
                    : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
        }

        int oi = 0, ni = 0, removed = 0, added = 0, runStart = head;
        while (oi < oldCount || ni < newCount)
        {
            if (oi < oldCount && ni < newCount && oldLines[head + oi] == newLines[head + ni])
            {
                MarkRun(kinds, runStart, removed, added);
                removed = added = 0;
                oi++;
                ni++;
                runStart = head + ni;
            }
            else if (ni < newCount && (oi == oldCount || lcs[oi, ni + 1] >= lcs[oi + 1, ni]))
            {
                added++;
                ni++;
            }
            else
            {
                removed++;
                oi++;
            }
        }
        MarkRun(kinds, runStart, removed, added);
        return LineDiffResult.FromLines(kinds);
    }

    private static void MarkRun(GitLineChangeKind[] kinds, int start, int removed, int added)
    {
        for (int k = 0; k < added; k++)
            kinds[start + k] |= k < removed ? GitLineChangeKind.Modified : GitLineChangeKind.Added;
        if (removed > 0 && added == 0 && kinds.Length > 0)
            kinds[Math.Min(start, kinds.Length - 1)] |= GitLineChangeKind.DeletionAdjacent;
    }
}
