/*
 * Scans source text in which '#' starts a comment, strings are double-quoted with backslash
 * escapes, a '$' prefix is scanned like a plain string, and a '%' prefix marks strings where a
 * doubled quote stands for a quote. Three quotes ending a line open a multiline string, which a
 * line holding only three quotes closes. Each public method walks a line from left to right,
 * skipping string literals so that '#' or quotes inside them are not misread. An
 * in-multiline-string flag is carried from one line to the next. From this the methods report
 * whether an offset lies in a string or comment, strip trailing comments, and find the lines that
 * belong to multiline strings.
 */
using System;
using System.Collections.Generic;

namespace Telsaren.Studio.Services;

internal readonly record struct TelsarenLexicalContext(bool IsInsideString, bool IsInsideComment);

internal static class TelsarenLexicalHelper
{
    /// <summary>
    /// The offset is clamped into the source. Each earlier line goes through StripComment only to
    /// advance the multiline flag, and the line holding the offset is judged from its text up to
    /// the offset. Lines end at \n, \r or \r\n.
    /// </summary>
    public static TelsarenLexicalContext GetContextAtOffset(string source, int offset)
    {
        offset = Math.Clamp(offset, 0, source.Length);
        var inMultilineString = false;
        var lineStart = 0;
        while (lineStart <= source.Length)
        {
            var lineEnd = lineStart;
            while (lineEnd < source.Length && source[lineEnd] != '\n' && source[lineEnd] != '\r')
            {
                lineEnd++;
            }

            // An offset between the \r and \n of a CRLF pair lies before the next line's start, so
            // offsetOnLine is negative, and Math.Max turns it into an empty prefix. Example:
            // source "a\r\nb" with offset 2 ends line one at 1, starts the next line at 3, and
            // gives offsetOnLine -1.
            var offsetOnLine = offset <= lineEnd ? offset - lineStart : lineEnd - lineStart;
            var context = GetContextInLine(source.Substring(lineStart, Math.Max(0, offsetOnLine)), inMultilineString);
            if (offset <= lineEnd)
            {
                return context;
            }
            // Called only for its effect on inMultilineString; the stripped text is discarded.
            StripComment(source[lineStart..lineEnd], ref inMultilineString);

            if (lineEnd >= source.Length)
            {
                break;
            }

            if (source[lineEnd] == '\r' && lineEnd + 1 < source.Length && source[lineEnd + 1] == '\n')
            {
                lineStart = lineEnd + 2;
            }
            else
            {
                lineStart = lineEnd + 1;
            }
        }

        return new TelsarenLexicalContext(inMultilineString, false);
    }

    /// <summary>
    /// Treats the line as outside any multiline string; the ref overload keeps that state across
    /// consecutive lines.
    /// </summary>
    public static string StripComment(string line)
    {
        var inMultilineString = false;
        return StripComment(line, ref inMultilineString);
    }

    /// <summary>
    /// Lines inside a multiline string, the closing line included, yield an empty string, and an
    /// opening line is cut just after its delimiter, so string content is never searched for '#'.
    /// Example: x = "a#b" # note returns x = "a#b" plus the trailing space.
    /// </summary>
    public static string StripComment(string line, ref bool inMultilineString)
    {
        if (inMultilineString)
        {
            if (IsMultilineStringClosingLine(line))
            {
                inMultilineString = false;
            }
            return "";
        }

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '#')
            {
                return line[..i];
            }

            // The $""" check must come before the $" branch, which would otherwise read the first
            // two quotes as an empty string.
            if (IsInterpolatedMultilineStringStart(line, i))
            {
                inMultilineString = true;
                return line[..(i + 4)];
            }

            if (IsMultilineStringStart(line, i))
            {
                inMultilineString = true;
                return line[..(i + 3)];
            }

            // Skip helpers return the index after the closing quote, and the loop's i++ lands on
            // it; an unterminated literal returns length + 1, which ends the loop.
            if (c == '$' && i + 1 < line.Length && line[i + 1] == '"')
            {
                i = SkipStringLiteral(line, i + 1) - 1;
            }
            else if (c == '%' && i + 1 < line.Length && line[i + 1] == '"')
            {
                i = SkipVerbatimStringLiteral(line, i + 1) - 1;
            }
            else if (c == '"')
            {
                i = SkipStringLiteral(line, i) - 1;
            }
        }

        return line;
    }

    /// <summary>
    /// Returns the 1-based numbers of every line that opens, lies inside or closes a multiline
    /// string. Example: the lines x = """, text and """ give {1, 2, 3}.
    /// </summary>
    public static HashSet<int> GetMultilineStringLineNumbers(string source)
    {
        var result = new HashSet<int>();
        var inMultilineString = false;
        var lineNumber = 1;
        var lineStart = 0;
        while (lineStart <= source.Length)
        {
            var lineEnd = lineStart;
            while (lineEnd < source.Length && source[lineEnd] != '\n' && source[lineEnd] != '\r')
            {
                lineEnd++;
            }

            var line = source[lineStart..lineEnd];
            var wasInMultilineString = inMultilineString;
            var startsMultilineString = false;

            if (inMultilineString)
            {
                result.Add(lineNumber);
                if (IsMultilineStringClosingLine(line))
                {
                    inMultilineString = false;
                }
            }
            else
            {
                for (var i = 0; i < line.Length; i++)
                {
                    if (IsInterpolatedMultilineStringStart(line, i))
                    {
                        startsMultilineString = true;
                        inMultilineString = true;
                        result.Add(lineNumber);
                        break;
                    }
                    if (IsMultilineStringStart(line, i))
                    {
                        startsMultilineString = true;
                        inMultilineString = true;
                        result.Add(lineNumber);
                        break;
                    }
                    if (line[i] == '$' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        i = SkipStringLiteral(line, i + 1) - 1;
                    }
                    else if (line[i] == '%' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        i = SkipVerbatimStringLiteral(line, i + 1) - 1;
                    }
                    else if (line[i] == '"')
                    {
                        i = SkipStringLiteral(line, i) - 1;
                    }
                    else if (line[i] == '#')
                    {
                        break;
                    }
                }
            }

            if (wasInMultilineString || startsMultilineString)
            {
                result.Add(lineNumber);
            }

            if (lineEnd >= source.Length)
            {
                break;
            }

            if (source[lineEnd] == '\r' && lineEnd + 1 < source.Length && source[lineEnd + 1] == '\n')
            {
                lineStart = lineEnd + 2;
            }
            else
            {
                lineStart = lineEnd + 1;
            }
            lineNumber++;
        }

        return result;
    }

    public static bool ContainsMultilineStringDelimiter(string line)
    {
        var inMultilineString = false;
        return ContainsMultilineStringDelimiter(line, ref inMultilineString);
    }

    /// <summary>
    /// Returns true for every line that opens, lies inside or closes a multiline string, and
    /// updates the flag the same way StripComment does; a delimiter after '#' does not count.
    /// </summary>
    public static bool ContainsMultilineStringDelimiter(string line, ref bool inMultilineString)
    {
        if (inMultilineString)
        {
            if (IsMultilineStringClosingLine(line))
            {
                inMultilineString = false;
            }
            return true;
        }

        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '#')
            {
                return false;
            }
            if (IsInterpolatedMultilineStringStart(line, i))
            {
                inMultilineString = true;
                return true;
            }
            if (IsMultilineStringStart(line, i))
            {
                inMultilineString = true;
                return true;
            }
            if (line[i] == '$' && i + 1 < line.Length && line[i + 1] == '"')
            {
                i = SkipStringLiteral(line, i + 1) - 1;
            }
            else if (line[i] == '%' && i + 1 < line.Length && line[i + 1] == '"')
            {
                i = SkipVerbatimStringLiteral(line, i + 1) - 1;
            }
            else if (line[i] == '"')
            {
                i = SkipStringLiteral(line, i) - 1;
            }
        }

        return false;
    }

    /// <summary>
    /// Here line holds only the text before the offset, so a literal still open at its end means
    /// the offset is inside that literal. Example: for the prefix print("ab, SkipStringLiteral
    /// returns length + 1, so IsInsideString is true.
    /// </summary>
    private static TelsarenLexicalContext GetContextInLine(string line, bool inMultilineString)
    {
        if (inMultilineString)
        {
            return new TelsarenLexicalContext(true, false);
        }

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '#')
            {
                return new TelsarenLexicalContext(false, true);
            }
            if (IsInterpolatedMultilineStringStart(line, i))
            {
                return new TelsarenLexicalContext(true, false);
            }
            if (IsMultilineStringStart(line, i))
            {
                return new TelsarenLexicalContext(true, false);
            }
            if (c == '$' && i + 1 < line.Length && line[i + 1] == '"')
            {
                var end = SkipStringLiteral(line, i + 1);
                if (end > line.Length)
                {
                    return new TelsarenLexicalContext(true, false);
                }
                i = end - 1;
            }
            else if (c == '%' && i + 1 < line.Length && line[i + 1] == '"')
            {
                var end = SkipVerbatimStringLiteral(line, i + 1);
                if (end > line.Length)
                {
                    return new TelsarenLexicalContext(true, false);
                }
                i = end - 1;
            }
            else if (c == '"')
            {
                var end = SkipStringLiteral(line, i);
                if (end > line.Length)
                {
                    return new TelsarenLexicalContext(true, false);
                }
                i = end - 1;
            }
        }

        return new TelsarenLexicalContext(false, false);
    }

    private static bool IsInterpolatedMultilineStringStart(string line, int dollarIndex)
        => dollarIndex >= 0 && dollarIndex < line.Length && line[dollarIndex] == '$' && IsMultilineStringStart(line, dollarIndex + 1);

    /// <summary>
    /// Three quotes open a multiline string only when nothing but spaces or tabs follows them. For
    /// x = """abc, the scan therefore sees an empty string followed by an unclosed one.
    /// </summary>
    private static bool IsMultilineStringStart(string line, int quoteIndex)
    {
        if (quoteIndex < 0 || quoteIndex + 2 >= line.Length)
        {
            return false;
        }
        if (line[quoteIndex] != '"' || line[quoteIndex + 1] != '"' || line[quoteIndex + 2] != '"')
        {
            return false;
        }

        for (var i = quoteIndex + 3; i < line.Length; i++)
        {
            var c = line[i];
            if (c != '\t' && c != ' ')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A closing line holds the three quotes with only spaces or tabs around them, so any other
    /// text on the line keeps the string open.
    /// </summary>
    private static bool IsMultilineStringClosingLine(string line)
    {
        var index = 0;
        while (index < line.Length && (line[index] == '\t' || line[index] == ' '))
        {
            index++;
        }

        if (index + 2 >= line.Length ||
            line[index] != '"' ||
            line[index + 1] != '"' ||
            line[index + 2] != '"')
        {
            return false;
        }

        index += 3;
        for (; index < line.Length; index++)
        {
            var c = line[index];
            if (c != '\t' && c != ' ')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A backslash skips the next character, so an escaped quote does not close the literal, but a
    /// backslash at the very end of the line skips nothing. Returns the index after the closing
    /// quote, or line.Length + 1 if the line ends first. Example: "a\"b" from index 0 returns 6.
    /// </summary>
    private static int SkipStringLiteral(string line, int quoteIndex)
    {
        var i = quoteIndex + 1;
        while (i < line.Length)
        {
            if (line[i] == '\\' && i + 1 < line.Length)
            {
                i += 2;
                continue;
            }
            if (line[i] == '"')
            {
                return i + 1;
            }
            i++;
        }

        return line.Length + 1;
    }

    /// <summary>
    /// A doubled quote is part of the content and backslashes are ordinary characters. Example:
    /// %"a""b" with its quote at index 1 returns 7, and an unclosed literal returns line.Length +
    /// 1.
    /// </summary>
    private static int SkipVerbatimStringLiteral(string line, int quoteIndex)
    {
        var i = quoteIndex + 1;
        while (i < line.Length)
        {
            if (line[i] != '"')
            {
                i++;
                continue;
            }
            if (i + 1 < line.Length && line[i + 1] == '"')
            {
                i += 2;
                continue;
            }
            return i + 1;
        }

        return line.Length + 1;
    }
}
