/*
 * Builds and compares source ranges inside a single file, keeping offsets only when both ends know
 * them. The constructor enforces the offset rules and the same-file rule. FromText derives the end
 * location by walking the text through Advance, and FromBounds joins two spans, dropping the
 * offsets when either side lacks them.
 */
namespace Telsaren.Compiler;

/// <summary>
/// A source range with optional offsets.
/// Both offsets are unknown (-1) or both are known.
/// </summary>
public readonly struct SourceSpan : IEquatable<SourceSpan>
{
    public static readonly SourceSpan None = new(SourceLocation.None, SourceLocation.None, -1, -1);

    public SourceLocation Start { get; }

    public SourceLocation End { get; }

    public int StartOffset { get; }

    public int EndOffset { get; }

    /// <summary>
    /// A span without offsets reports length zero, the same as an empty span.
    /// </summary>
    public int Length => HasOffsets ? EndOffset - StartOffset : 0;

    public string File => Start.File;

    public bool HasOffsets => StartOffset >= 0 && EndOffset >= StartOffset;

    public SourceSpan(SourceLocation start, SourceLocation end, int startOffset, int endOffset)
    {
        if (startOffset < -1) throw new ArgumentOutOfRangeException(nameof(startOffset));
        if (endOffset < -1) throw new ArgumentOutOfRangeException(nameof(endOffset));
        // Mixing -1 with a real offset is rejected, so the offsets are either both known or both
        // unknown.
        if ((startOffset == -1) != (endOffset == -1)) throw new ArgumentException("Source-span offsets must either both be known or both be unknown.");
        if (startOffset >= 0 && endOffset < startOffset) throw new ArgumentOutOfRangeException(nameof(endOffset));
        // Only the file names are compared; the order of start and end lines or columns is not
        // checked.
        if (!string.Equals(start.File, end.File, StringComparison.Ordinal)) throw new ArgumentException("A source span cannot cross source files.");

        Start = start;
        End = end;
        StartOffset = startOffset;
        EndOffset = endOffset;
    }

    /// <summary>Builds a span covering the given text. Line endings advance the resulting end location.</summary>
    public static SourceSpan FromText(SourceLocation start, int startOffset, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A start offset of -1 keeps the end unknown as well. Otherwise the end is the start plus
        // the text length, and checked arithmetic throws OverflowException past int.MaxValue. For
        // example, start 10 with text "ab\ncd" gives an end offset of 15.
        return new SourceSpan(start, Advance(start, text), startOffset, startOffset < 0 ? -1 : checked(startOffset + text.Length));
    }

    /// <summary>Spans two existing spans; offsets are preserved only when both endpoints know them.</summary>
    public static SourceSpan FromBounds(SourceSpan first, SourceSpan last)
    {
        if (!string.Equals(first.File, last.File, StringComparison.Ordinal)) throw new ArgumentException("A source span cannot cross source files.");
        bool known = first.HasOffsets && last.HasOffsets;
        // For example, spans [4..7) and [12..20) give [4..20); if either span lacks offsets, the
        // result keeps only the two locations.
        return new SourceSpan(first.Start, last.End, known ? first.StartOffset : -1, known ? last.EndOffset : -1);
    }

    public static SourceLocation Advance(SourceLocation start, string text)
    {
        var line = start.Line;
        var column = start.Column;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r')
            {
                if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                line++;
                column = 1;
            }
            else if (text[i] == '\n')
            {
                line++;
                column = 1;
            }
            else
            {
                // Each UTF-16 char counts as one column, so a surrogate pair advances the column
                // by two.
                column++;
            }
        }

        return new SourceLocation(start.File, line, column);
    }

    public bool Equals(SourceSpan other) =>
        Start == other.Start &&
        End == other.End &&
        StartOffset == other.StartOffset &&
        EndOffset == other.EndOffset;

    public override bool Equals(object? obj) => obj is SourceSpan other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Start, End, StartOffset, EndOffset);

    public override string ToString() => HasOffsets ? $"{Start}-{End} [{StartOffset}..{EndOffset})" : $"{Start}-{End}";

    public static bool operator ==(SourceSpan left, SourceSpan right) => left.Equals(right);

    public static bool operator !=(SourceSpan left, SourceSpan right) => !left.Equals(right);
}
