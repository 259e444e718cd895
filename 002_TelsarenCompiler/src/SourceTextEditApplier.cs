/*
 * Applies a fix's text edits to one source string all or nothing. Any failed check returns
 * Rejected with the untouched source and a message, and only a fully validated set yields Applied
 * with the new text. Edits are sorted by start offset and checked in that order for file, bounds,
 * staleness and overlap. They are then written back to front, with line endings matched to the
 * source.
 */
using System.Text;

namespace Telsaren.Compiler;

public static class SourceTextEditApplier
{
    public static SourceTextEditApplyResult Apply(
        string file,
        string source,
        IReadOnlyList<DiagnosticSourceEdit> edits,
        long? documentVersion = null,
        bool isGeneratedSource = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(edits);
        if (isGeneratedSource || file.StartsWith("<generated:", StringComparison.OrdinalIgnoreCase))
            return SourceTextEditApplyResult.Rejected(source, $"Cannot apply fixes to generated source '{file}'. Reanalyse after editing the original source.");
        if (edits.Count == 0) return SourceTextEditApplyResult.Rejected(source, "The fix contains no source edits.");

        // Each edit is paired with its position in the caller's list so messages can name that
        // index. ThenBy keeps edits with equal starts in input order.
        var ordered = edits.Select((edit, index) => (edit, index)).OrderBy(item => item.edit.StartOffset).ThenBy(item => item.index).ToArray();
        DiagnosticSourceEdit? previous = null;
        foreach (var item in ordered)
        {
            var edit = item.edit;
            var index = item.index;
            if (!string.Equals(edit.File, file, StringComparison.OrdinalIgnoreCase))
                return SourceTextEditApplyResult.Rejected(source, $"Text edit {index} targets '{edit.File}', not '{file}'.");
            // The check is written as a subtraction so StartOffset + Length cannot overflow an
            // int. An edit ending exactly at source.Length, such as an append, is allowed.
            if (edit.StartOffset > source.Length || edit.Length > source.Length - edit.StartOffset)
                return SourceTextEditApplyResult.Rejected(source, $"Text edit {index} is outside '{file}'. Reanalyse before applying the fix.");
            // A versioned edit needs the caller's version to match, and an unversioned one must
            // carry ExpectedText, so every edit gets at least one staleness check.
            if (edit.DocumentVersion is { } expectedVersion)
            {
                if (documentVersion is null || documentVersion.Value != expectedVersion)
                    return SourceTextEditApplyResult.Rejected(source, $"The source changed after analysis (expected version {expectedVersion}). Reanalyse before applying the fix.");
            }
            else if (edit.ExpectedText is null)
            {
                return SourceTextEditApplyResult.Rejected(source, $"Text edit {index} has no source version or expected text for stale-edit validation.");
            }

            if (edit.ExpectedText is not null && !source.AsSpan(edit.StartOffset, edit.Length).SequenceEqual(edit.ExpectedText.AsSpan()))
                return SourceTextEditApplyResult.Rejected(source, $"The source text at edit {index} no longer matches the analysed text. Reanalyse before applying the fix.");
            // Because of the sort, only the previous edit can collide. After an edit covering
            // 2..6, a start of 5 overlaps while a start of 6 is accepted. Two insertions at the
            // same offset are refused.
            if (previous is not null && (edit.StartOffset < previous.EndOffset || edit.StartOffset == previous.StartOffset))
                return SourceTextEditApplyResult.Rejected(source, $"Text edits overlap or begin at the same offset in '{file}'.");
            previous = edit;
        }

        var lineEnding = DetectLineEnding(source);
        var result = new StringBuilder(source);
        // Working from the last edit backwards keeps earlier offsets valid, since each change only
        // shifts text after it.
        for (var i = ordered.Length - 1; i >= 0; i--)
        {
            var edit = ordered[i].edit;
            var replacement = lineEnding is null ? edit.ReplacementText : edit.ReplacementText.ReplaceLineEndings(lineEnding);
            result.Remove(edit.StartOffset, edit.Length);
            result.Insert(edit.StartOffset, replacement);
        }

        return SourceTextEditApplyResult.Applied(result.ToString());
    }

    // Replacement text follows the source document's line-ending convention:
    // CRLF -> CRLF, CR -> CR, LF -> LF; with no newline the text is left unchanged.
    private static string? DetectLineEnding(string source)
    {
        var firstLineFeed = source.IndexOf('\n');
        var firstCarriageReturn = source.IndexOf('\r');
        if (firstLineFeed < 0 && firstCarriageReturn < 0) return null;
        // The first break found decides: "a\r\nb" gives CRLF, and "a\rb\nc" gives CR.
        if (firstCarriageReturn >= 0 && (firstLineFeed < 0 || firstCarriageReturn < firstLineFeed))
            return firstCarriageReturn + 1 < source.Length && source[firstCarriageReturn + 1] == '\n' ? "\r\n" : "\r";
        return "\n";
    }
}
