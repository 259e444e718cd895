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
}
