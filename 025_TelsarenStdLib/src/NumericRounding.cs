namespace Telsaren.StdLib;

using System;
using Telsaren.Compiler;
using Telsaren.VM;

/// <summary>
/// Shared implementation for Round and RoundTo. The two builtins differ only in
/// parameter handling and return type, but they must return identical doubles.
/// </summary>
internal static class NumericRounding
{
    /// <summary>
    /// Values up to 15 are passed to Math.Round unchanged. Negative values round to tens, hundreds
    /// and so on.
    /// </summary>
    private const int MaxFractionalDecimalPlaces = 15;
    private const int MaxPowerOfTenExponent = 308;

    private static readonly double[] PowersOfTen = CreatePowersOfTen();

    public static double Round(
        double value,
        long decimals,
        MidpointRounding mode = MidpointRounding.ToEven) =>
        decimals > MaxFractionalDecimalPlaces
            ? throw new RuntimeError(
                $"Round() supports at most {MaxFractionalDecimalPlaces} fractional decimal places.",
                SourceLocation.None,
                ErrorCategory.TypeMismatch)
            : double.IsNaN(value) || double.IsInfinity(value)
                ? value
                : decimals >= 0
                    ? Math.Round(value, (int)decimals, mode)
                    : decimals < -MaxPowerOfTenExponent
                        // |decimals| > 308 is outside the lookup table and beyond the
                        // range of IEEE 754 doubles, so round-to-zero is exact.
                        ? Math.CopySign(0, value)
                        : (Math.Round(value / PowersOfTen[-(int)decimals], mode) *
                           PowersOfTen[-(int)decimals]);

    /// <summary>
    /// Only 0 and 1 are accepted. Any other mode value is a runtime type error.
    /// </summary>
    public static MidpointRounding ToMidpointRounding(Value mode) =>
        mode.AsInt switch
        {
            0 => MidpointRounding.ToEven,
            1 => MidpointRounding.AwayFromZero,
            _ => throw new RuntimeError(
                $"Invalid RoundingMode value '{mode.AsInt}'.",
                SourceLocation.None,
                ErrorCategory.TypeMismatch)
        };

    private static double[] CreatePowersOfTen()
    {
        // The table holds 309 entries, 10^0 through 10^308, matching MaxPowerOfTenExponent.
        double[] powers = new double[309];
        for (int index = 0; index < powers.Length; index++)
        {
            powers[index] = Math.Pow(10, index);
        }

        return powers;
    }
}
