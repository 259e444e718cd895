using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Telsaren.Compiler;

/// <summary>
/// Maps offsets in compiler-rewritten Telsaren source back to the original
/// developer source.  The analysis pipeline deliberately keeps original
/// Telsaren offsets stable by replacing each macro construct with trivia of
/// exactly the same length; this compact interval table lets either the
/// integration or the C# discovery layer recover the complete original
/// source span when diagnosing a particular call site.
/// </summary>
public sealed class SourceEditOffsetMap
{
    // For every source file, store the cumulative generated-minus-original
    // delta after each replacement.  Diagnostics for another module leave
    // this document's table untouched.  The table also permits binary search,
    // avoiding an O(diagnostics × edits) rescan across a large suite.
    private readonly Dictionary<string, (int EndOffset, int Delta)[]> _files;

    /// <summary>
    /// Edits are grouped per file, so an edit for one file never changes the offsets mapped in
    /// another.
    /// </summary>
    public SourceEditOffsetMap(IReadOnlyList<DiagnosticSourceEdit> edits)
    {
        _files = edits.GroupBy(e => e.File)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    // The delta is running, so each entry holds the total shift of all edits
                    // ending at or before it. For example, a 3-character span replaced by 5
                    // characters, then a 4-character span replaced by 1 character, gives deltas of
                    // 2 and then -1.
                    int delta = 0;
                    return g.OrderBy(e => e.EndOffset)
                        .Select(e => (e.EndOffset, delta += e.ReplacementText.Length - e.Length))
                        .ToArray();
                });
    }

    /// <summary>
    /// A file with no recorded edits maps every offset unchanged.
    /// </summary>
    public int Map(string file, int offset)
    {
        if (!_files.TryGetValue(file, out var edits)) return offset;

        // An edit occupies the half-open source span [Start, End).
        // Offsets exactly at End must include that edit, so keep probing only
        // when the upper EndOffset is still before or equal to the offset.
        int low = 0, high = edits.Length;
        // This finds the first edit whose EndOffset is past the offset, so low counts the edits
        // that end at or before it.
        while (low < high)
        {
            int mid = low + (high - low) / 2;
            if (edits[mid].EndOffset <= offset) low = mid + 1;
            else high = mid;
        }

        // Only offsets before the first edit's end have no preceding delta and stay unchanged.
        return offset + (low > 0 ? edits[low - 1].Delta : 0);
    }
}
