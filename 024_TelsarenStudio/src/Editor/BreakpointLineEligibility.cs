using System;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Editor;

/// <summary>
/// A breakpoint may sit only on a line that holds code, not on a blank or comment-only line.
/// </summary>
internal static class BreakpointLineEligibility
{
    public static bool IsEligible(ReadOnlySpan<char> lineText) =>
        !string.IsNullOrWhiteSpace(TelsarenLexicalHelper.StripComment(lineText.ToString()));

    /// <summary>Line is one-based; a line outside the code is not eligible.</summary>
    public static bool IsEligible(string code, int line)
    {
        var lines = code.Replace("\r\n", "\n").Split('\n');
        if (line < 1 || line > lines.Length)
            return false;
        return IsEligible(lines[line - 1].AsSpan());
    }
}
