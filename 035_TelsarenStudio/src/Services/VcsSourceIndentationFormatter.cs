/*
 * Both public methods split the text into lines that keep their original endings and ask
 * TelsarenIndentationEngine for one level per line. They then rebuild the text line by line, so
 * line endings are reproduced exactly.
 */
namespace Telsaren.Studio.Services;

/// <summary>
/// Applies the active compiler's reversible 2-space indentation convention to the
/// ordinary lines of a version snapshot only. Removal requires the projected prefix
/// to match that compiler-derived artificial guide; ordinary leading spaces are
/// retained.
/// </summary>
public static class VcsSourceIndentationFormatter
{
    public static string Add(string source)
    {
        if (string.IsNullOrEmpty(source)) return source;
        var lines = SplitLines(source);
        // The snapshot arrays are read at index + 1, one position past the zero-based line index.
        var snapshot = TelsarenIndentationEngine.Calculate(lines.Select(line => line.Text).ToArray());
        var output = new System.Text.StringBuilder(source.Length);
        for (var index = 0; index < lines.Count; index++)
        {
            var (text, ending) = lines[index];
            // Two spaces per level are added in front of any whitespace the line already has, so
            // level 2 adds four spaces.
            if (IsProjectable(text, snapshot, index))
                output.Append(' ', snapshot.Levels[index + 1] * 2);
            output.Append(text).Append(ending);
        }
        return output.ToString();
    }

    public static string Remove(string source)
    {
        if (string.IsNullOrEmpty(source)) return source;
        var lines = SplitLines(source);
        // Levels come from the text passed in here, not from the text as it was before Add.
        var snapshot = TelsarenIndentationEngine.Calculate(lines.Select(line => line.Text).ToArray());
        var output = new System.Text.StringBuilder(source.Length);
        for (var index = 0; index < lines.Count; index++)
        {
            var (text, ending) = lines[index];
            var candidate = text;
            if (IsProjectable(text, snapshot, index))
            {
                var expected = snapshot.Levels[index + 1] * 2;
                // Only a line that starts with at least the expected number of spaces is trimmed,
                // so level 1 removes two. A line with fewer spaces keeps all of them, and level 0
                // removes nothing.
                if (expected > 0 && HasLeadingSpaces(text, expected))
                    candidate = text[expected..];
            }
            output.Append(candidate).Append(ending);
        }
        return output.ToString();
    }

    /// <summary>
    /// Blank lines, and lines that start inside a multiline string, are left untouched.
    /// </summary>
    private static bool IsProjectable(string text, TelsarenIndentationSnapshot snapshot, int zeroBasedIndex) =>
        !string.IsNullOrWhiteSpace(text) && !snapshot.StartsInsideMultilineString[zeroBasedIndex + 1];

    /// <summary>
    /// Callers pass only non-blank lines, so the loop meets a non-space character before the end
    /// and cannot index past the text.
    /// </summary>
    private static bool HasLeadingSpaces(string text, int count)
    {
        for (var index = 0; index < count; index++)
            if (text[index] != ' ') return false;
        return true;
    }

    /// <summary>
    /// A \n, a \r\n or a lone \r each end a line and are kept as its ending, so "a\r\nb\rc" gives
    /// ("a","\r\n"), ("b","\r"), ("c",""). A trailing line break adds no empty last line.
    /// </summary>
    private static List<(string Text, string Ending)> SplitLines(string source)
    {
        var lines = new List<(string Text, string Ending)>();
        var start = 0;
        for (var index = 0; index < source.Length;)
        {
            if (source[index] == '\n')
            {
                lines.Add((source[start..index], "\n"));
                index++;
                start = index;
            }
            else if (source[index] == '\r')
            {
                // The look-ahead makes \r\n one ending rather than a \r line followed by an empty
                // \n line.
                var length = index + 1 < source.Length && source[index + 1] == '\n' ? 2 : 1;
                lines.Add((source[start..index], source[index..(index + length)]));
                index += length;
                start = index;
            }
            else index++;
        }
        if (start < source.Length) lines.Add((source[start..], ""));
        return lines;
    }
}
