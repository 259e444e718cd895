/*
 * Finds the end offset of a numeric literal that starts at startOffset, one past its last
 * character, without computing its value. Hex and binary forms return right after their digits.
 * Decimal forms may add a fraction, an exponent and one trailing D or d.
 */
namespace Telsaren.Compiler;

public static class NumericLiteralScanner
{
    public static int FindEnd(string source, int startOffset)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The unsigned cast catches negative and past-the-end offsets in one comparison, because
        // -1 becomes a very large uint.
        if ((uint)startOffset >= (uint)source.Length) throw new ArgumentOutOfRangeException(nameof(startOffset));
        if (!IsDecimalDigit(source[startOffset]))
        {
            throw new ArgumentException("A numeric literal must begin with an ASCII decimal digit.",
                nameof(startOffset));
        }
        var cursor = startOffset + 1;
        // A prefix is checked only after a leading 0 that has a following character.
        if (source[startOffset] == '0' && cursor < source.Length)
        {
            if (source[cursor] is 'X' or 'x')
            {
                // Returns even if no hex digits follow, so source "0xg" from 0 gives 2. Hex and
                // binary literals never take a fraction, an exponent or a suffix.
                cursor++;
                while (cursor < source.Length && IsHexDigit(source[cursor])) cursor++;
                return cursor;
            }
            if (source[cursor] is 'B' or 'b')
            {
                cursor++;
                while (cursor < source.Length && source[cursor] is '0' or '1') cursor++;
                return cursor;
            }
        }
        while (cursor < source.Length && IsDecimalDigit(source[cursor])) cursor++;
        // A '.' is consumed only when a digit follows, so in "3.x" the literal ends at offset 1.
        if (cursor + 1 < source.Length
            && source[cursor] == '.'
            && IsDecimalDigit(source[cursor + 1]))
        {
            cursor++;
            while (cursor < source.Length && IsDecimalDigit(source[cursor])) cursor++;
        }
        // The exponent letter and sign are consumed even without digits after them. For "12.5e-3d"
        // from 0, the digits reach 2, the fraction reaches 4, the exponent reaches 7, and the
        // suffix gives 8.
        if (cursor < source.Length && source[cursor] is 'E' or 'e')
        {
            cursor++;
            if (cursor < source.Length && source[cursor] is '+' or '-') cursor++;
            while (cursor < source.Length && IsDecimalDigit(source[cursor])) cursor++;
        }
        if (cursor < source.Length && source[cursor] is 'D' or 'd') cursor++;
        return cursor;
    }
    private static bool IsDecimalDigit(char ch) => ch is >= '0' and <= '9';
    private static bool IsHexDigit(char ch)
        => ch is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f';
}
