namespace Telsaren.Studio.Services.Automation;

/// <summary>
/// Converts between text offsets and 1-based line and column numbers. A line ends at "\r\n",
/// "\n" or "\r"; the terminator belongs to no line's length.
/// </summary>
internal static class AutomationTextCoordinates
{
    /// <summary>
    /// The 1-based line and column of an offset; an offset outside the text is clamped to it.
    /// </summary>
    public static (int Line, int Column) GetLineAndColumn(string text, int offset)
    {
        offset = Math.Clamp(offset, 0, text.Length);
        int line = 1;
        int lineStart = 0;
        for (int i = 0; i < offset; i++)
        {
            char c = text[i];
            if (c == '\n' || (c == '\r' && (i + 1 >= text.Length || text[i + 1] != '\n')))
            {
                line++;
                lineStart = i + 1;
            }
        }

        return (line, offset - lineStart + 1);
    }

    /// <summary>
    /// The start offset and length of a 1-based line; false when the text has no such line.
    /// </summary>
    public static bool TryGetLineBounds(string text, int line, out int lineStart, out int lineLength)
    {
        lineStart = 0;
        lineLength = 0;
        if (line < 1)
            return false;

        int current = 1;
        int i = 0;
        while (current < line)
        {
            if (i >= text.Length)
                return false;
            char c = text[i++];
            if (c == '\r' && i < text.Length && text[i] == '\n')
                i++;
            if (c == '\n' || c == '\r')
                current++;
        }

        lineStart = i;
        while (i < text.Length && text[i] != '\n' && text[i] != '\r')
            i++;
        lineLength = i - lineStart;
        return true;
    }
}
