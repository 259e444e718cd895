using System.Globalization;
using System.Numerics;

namespace Telsaren.Compiler;

/// <summary>
/// Converts a B4X Decimal literal into the runtime's 16-byte decimal value.
/// </summary>
internal static class DecimalLiteralParser
{
    /// <summary>
    /// Equals decimal.MaxValue, the largest coefficient a 96-bit decimal mantissa holds.
    /// </summary>
    private static readonly BigInteger MaxCoefficient =
        BigInteger.Parse("79228162514264337593543950335",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses digits with an optional fraction and exponent ("1.25", "3e-2") exactly: the value
    /// must fit the 96-bit coefficient with a scale of at most 28, else the literal is refused.
    /// </summary>
    public static bool TryParse(string text, out decimal value)
    {
        value = 0m;
        int exponentIndex = text.IndexOfAny(['e', 'E']);
        int exponent = 0;
        if (exponentIndex >= 0 && !int.TryParse(text[(exponentIndex + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent))
            return false;
        string mantissa = exponentIndex >= 0 ? text[..exponentIndex] : text;
        int dot = mantissa.IndexOf('.');
        string digits = dot >= 0 ? mantissa.Remove(dot, 1) : mantissa;
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit))
            return false;
        int scale = (dot >= 0 ? mantissa.Length - dot - 1 : 0) - exponent;
        BigInteger coefficient = BigInteger.Parse(digits, CultureInfo.InvariantCulture);
        for (; scale < 0; scale++)
            coefficient *= 10;
        // Trailing zeros beyond the largest scale are dropped; other digits there cannot be held.
        for (; scale > 28; scale--)
        {
            if (!coefficient.IsZero && coefficient % 10 != 0)
                return false;
            coefficient /= 10;
        }
        if (coefficient > MaxCoefficient)
            return false;
        var bytes = coefficient.ToByteArray(isUnsigned: true, isBigEndian: false);
        Array.Resize(ref bytes, 12);
        value = new decimal(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4), BitConverter.ToInt32(bytes, 8), false, (byte)scale);
        return true;
    }
}
