using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.Studio.Services.Printing;

namespace Telsaren.Studio.Services;

/// <summary>
/// Tokenises normalised editor source once and turns it into per-line colour
/// spans. Comments and pragma lines (<c>#Pragma Type</c>) are found by
/// scanning the source text itself.
/// </summary>
internal static class SourcePrintColouriser
{
    private const string PragmaKeyword = "Pragma";

    private static readonly HashSet<TokenType> TypeKeywordTokens = new()
    {
        TokenType.StringType, TokenType.Color, TokenType.TwoDLayout, TokenType.Sound, TokenType.Map, TokenType.Class,
    };

    private static readonly HashSet<TokenType> LiteralTokens = new()
    {
        TokenType.Nil, TokenType.Yes, TokenType.No,
    };

    // An identifier colours as a type name only right after one of these
    // tokens.
    private static readonly HashSet<TokenType> TypePositionTriggers = new()
    {
        TokenType.Name, TokenType.With, TokenType.As, TokenType.Type, TokenType.Of, TokenType.Called,
    };

    public static IReadOnlyList<IReadOnlyList<PrintColourSpan>> Colourise(string normalisedSource)
    {
        var lineStarts = ComputeLineStarts(normalisedSource);
        var spansByLine = new List<PrintColourSpan>[lineStarts.Length];
        for (var index = 0; index < spansByLine.Length; index++)
        {
            spansByLine[index] = new List<PrintColourSpan>();
        }

        var tokens = TryTokenise(normalisedSource);
        // Comments are found by a text scan rather than from tokens, so string ranges are needed
        // to skip a # inside a string. If lexing fails, the list is empty and every # counts.
        var stringRanges = ExtractStringRanges(tokens);

        // Comment spans are added before token spans. After the sort, the first overlapping span
        // in sort order wins, so the order added only settles spans that share a start.
        foreach (var region in FindCommentRegions(normalisedSource, stringRanges))
        {
            if (region.IsPragma)
            {
                // Only the `#` marker and the type name are coloured.
                AddSpan(spansByLine, lineStarts, region.Start, 1, "CompilerDirective");
                if (region.TypeNameLength > 0)
                {
                    // The type name starts after the #, the keyword, and any spaces or tabs that
                    // follow it; this must match the skip in IsPragmaDirective.
                    AddSpan(spansByLine, lineStarts, region.Start + 1 + PragmaKeyword.Length + RegionLeadingSpaces(normalisedSource, region), region.TypeNameLength, "PragmaType");
                }
            }
            else
            {
                AddSpan(spansByLine, lineStarts, region.Start, region.End - region.Start, "Comment");
            }
        }

        if (tokens is not null)
        {
            TokenType? previousMeaningful = null;
            foreach (var token in tokens)
            {
                var tokenName = MapToken(token, previousMeaningful);
                if (tokenName is not null)
                {
                    AddSpan(spansByLine, lineStarts, token.StartOffset, token.Length, tokenName);
                }

                // Newlines are skipped, so a type-position trigger at the end of a line still
                // applies to the first identifier on the next line.
                if (token.Type is not (TokenType.Newline or TokenType.EOF))
                {
                    previousMeaningful = token.Type;
                }
            }
        }

        // Spans must be ascending and non-overlapping per line: sort, then
        // keep the first of any overlapping spans.
        foreach (var lineSpans in spansByLine)
        {
            lineSpans.Sort((a, b) => a.Start.CompareTo(b.Start));
            var cleaned = new List<PrintColourSpan>(lineSpans.Count);
            foreach (var span in lineSpans)
            {
                // A span is dropped when it starts inside the kept span before it, so the renderer
                // never draws the same characters twice.
                if (cleaned.Count == 0 || span.Start >= cleaned[^1].Start + cleaned[^1].Length)
                {
                    cleaned.Add(span);
                }
            }

            lineSpans.Clear();
            lineSpans.AddRange(cleaned);
        }

        return spansByLine;
    }

    private static List<Token>? TryTokenise(string source)
    {
        try
        {
            return new Lexer(source, "<print>", null, true, null).Tokenize();
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Comments come from the region scan; the lexed tokens map to colour
    // names here.
    private static string? MapToken(Token token, TokenType? previousMeaningful)
    {
        switch (token.Type)
        {
            case TokenType.String:
            case TokenType.StringStart:
            case TokenType.StringPart:
            case TokenType.StringMiddle:
            case TokenType.StringEnd:
                return "String";

            case TokenType.Integer:
            case TokenType.HexNumber:
            case TokenType.Double:
                return "Number";

            case TokenType.Identifier:
                // An identifier gets no colour unless the previous meaningful token is a
                // type-position trigger.
                return previousMeaningful is { } previous && TypePositionTriggers.Contains(previous) ? "TypeKeyword" : null;

            case TokenType.Newline:
            case TokenType.EOF:
            case TokenType.Unknown:
                return null;
        }

        if (TypeKeywordTokens.Contains(token.Type))
        {
            return "TypeKeyword";
        }

        if (LiteralTokens.Contains(token.Type))
        {
            return "Literal";
        }

        // Keyword colouring relies on all keyword token types lying in the range FirstKeyword to
        // LastKeyword of the enum.
        return token.Type is >= TokenType.FirstKeyword and <= TokenType.LastKeyword ? "Keyword" : null;
    }

    private static List<(int Start, int End)> ExtractStringRanges(List<Token>? tokens)
    {
        var ranges = new List<(int Start, int End)>();
        if (tokens is null)
        {
            return ranges;
        }

        foreach (var token in tokens)
        {
            if (token.Type is TokenType.String or TokenType.StringStart or TokenType.StringPart or TokenType.StringMiddle or TokenType.StringEnd)
            {
                ranges.Add((token.StartOffset, token.EndOffset));
            }
        }

        return ranges;
    }

    /// <summary>
    /// Scans for <c>#</c> not inside a string; the rest of the line is a
    /// comment. A <c>#</c> directly followed by the word <c>Pragma</c> starts
    /// a pragma line instead.
    /// </summary>
    private static List<CommentRegion> FindCommentRegions(string source, List<(int Start, int End)> stringRanges)
    {
        var regions = new List<CommentRegion>();
        var index = 0;
        while (index < source.Length)
        {
            var hashIndex = source.IndexOf('#', index);
            if (hashIndex < 0)
            {
                break;
            }

            if (IsInsideString(stringRanges, hashIndex))
            {
                index = hashIndex + 1;
                continue;
            }

            var lineEnd = source.IndexOf('\n', hashIndex);
            if (lineEnd < 0)
            {
                lineEnd = source.Length;
            }

            if (IsPragmaDirective(source, hashIndex, lineEnd, out var typeNameLength))
            {
                regions.Add(new CommentRegion(hashIndex, hashIndex + 1 + PragmaKeyword.Length + typeNameLength, true, typeNameLength));
            }
            else
            {
                regions.Add(new CommentRegion(hashIndex, lineEnd, false, 0));
            }

            // Scanning resumes at the newline, so further # characters on a line already taken as
            // a comment are ignored.
            index = lineEnd;
        }

        return regions;
    }

    /// <summary>
    /// True when the <c>#</c> at <paramref name="hashIndex"/> introduces a
    /// pragma line: the body after the marker starts with the <c>Pragma</c>
    /// keyword as a whole word, and <paramref name="typeNameLength"/>
    /// is the length of the type name following it (0 when absent).
    /// </summary>
    private static bool IsPragmaDirective(string source, int hashIndex, int lineEnd, out int typeNameLength)
    {
        typeNameLength = 0;
        var bodyStart = hashIndex + 1;
        if (bodyStart + PragmaKeyword.Length > lineEnd)
        {
            return false;
        }

        if (string.Compare(source, bodyStart, PragmaKeyword, 0, PragmaKeyword.Length, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return false;
        }

        var afterKeyword = bodyStart + PragmaKeyword.Length;
        if (afterKeyword < lineEnd && IsIdentiferCharacter(source[afterKeyword]))
        {
            return false; // `#Pragmatic` is a comment, not a pragma
        }

        var typeStart = afterKeyword;
        while (typeStart < lineEnd && (source[typeStart] == ' ' || source[typeStart] == '\t'))
        {
            typeStart++;
        }

        var typeEnd = typeStart;
        while (typeEnd < lineEnd && IsIdentiferCharacter(source[typeEnd]))
        {
            typeEnd++;
        }

        typeNameLength = typeEnd - typeStart;
        return true;
    }

    /// <summary>
    /// Length of the whitespace between the <c>Pragma</c> keyword and the type
    /// name — uncoloured, but part of the scan arithmetic (the name span start).
    /// </summary>
    private static int RegionLeadingSpaces(string source, CommentRegion region)
    {
        var index = region.Start + 1 + PragmaKeyword.Length;
        var count = 0;
        while (index + count < source.Length && (source[index + count] == ' ' || source[index + count] == '\t'))
        {
            count++;
        }

        return count;
    }

    private static bool IsInsideString(List<(int Start, int End)> ranges, int offset)
    {
        foreach (var range in ranges)
        {
            if (offset >= range.Start && offset < range.End)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsIdentiferCharacter(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Adds a span for an absolute range, split at line boundaries (tokens
    /// and strings can span several lines).
    /// </summary>
    private static void AddSpan(List<PrintColourSpan>[] spansByLine, int[] lineStarts, int offset, int length, string tokenName)
    {
        if (length <= 0)
        {
            return;
        }

        var lineIndex = Array.BinarySearch(lineStarts, offset);
        if (lineIndex < 0)
        {
            // A negative result is the complement of the insertion point; one less gives the line
            // whose start lies before the offset. Because lineStarts[0] is 0, this is never
            // negative.
            lineIndex = ~lineIndex - 1;
        }

        var remaining = length;
        var position = offset;
        while (remaining > 0 && lineIndex < spansByLine.Length)
        {
            var nextLineStart = lineIndex + 1 < lineStarts.Length ? lineStarts[lineIndex + 1] : int.MaxValue;
            // The piece stops at the next line start, so the newline character belongs to the line
            // it ends.
            var piece = Math.Min(position + remaining, nextLineStart) - position;
            spansByLine[lineIndex].Add(new PrintColourSpan(position - lineStarts[lineIndex], piece, tokenName));
            remaining -= piece;
            position += piece;
            lineIndex++;
        }
    }

    private static int[] ComputeLineStarts(string source)
    {
        // There is always at least one line, so empty source still yields one empty span list.
        var starts = new List<int> {0};
        for (var index = 0; index < source.Length; index++)
        {
            if (source[index] == '\n')
            {
                starts.Add(index + 1);
            }
        }

        return starts.ToArray();
    }

    // One comment/pragma region, extracted once per colourise (immutable).
    private readonly record struct CommentRegion(int Start, int End, bool IsPragma, int TypeNameLength);
}
