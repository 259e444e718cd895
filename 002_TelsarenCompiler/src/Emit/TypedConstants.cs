/*
 * Wraps compile-time constants of special types in small record structs whose ToString gives an
 * invariant-culture text form.
 */
using System.Collections.Frozen;

namespace Telsaren.Compiler.Emit;

public readonly record struct ColourConstant(long Argb);
public readonly record struct CurrencyConstant(long Raw)
{
    /// <summary>
    /// Raw counts ten-thousandths: Raw 12345 prints as 1.2345 and Raw 15000 as 1.5, because the
    /// format drops trailing zeros.
    /// </summary>
    public override string ToString() =>
        (Raw / 10_000m).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
}
public readonly record struct DecimalConstant(decimal Value)
{
    public override string ToString() =>
        Value.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture);
}
public readonly record struct DurationConstant(long Ticks)
{
    public override string ToString() => $"Duration({DurationMath.ToInvariantString(Ticks)})";
}
public readonly record struct Integer32Constant
{
    public long Value { get; }
    public bool IsUnsigned { get; }
    public string TypeName => IsUnsigned ? "UInteger32" : "Integer32";

    /// <summary>
    /// Value is a long so one type covers both signed and unsigned 32-bit ranges;
    /// ArgumentOutOfRangeException is thrown when IntegralTypes.Fits rejects the value for the
    /// chosen type name.
    /// </summary>
    public Integer32Constant(long value, bool isUnsigned)
    {
        if (!IntegralTypes.Fits(value, isUnsigned ? "UInteger32" : "Integer32"))
            throw new ArgumentOutOfRangeException(nameof(value));
        Value = value;
        IsUnsigned = isUnsigned;
    }

    public override string ToString() => $"{TypeName}({Value})";
}
