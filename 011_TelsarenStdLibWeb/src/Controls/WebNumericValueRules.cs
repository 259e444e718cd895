namespace Telsaren.StdLib.Web.Controls;

/// <summary>
/// Shared native/client numeric constructor invariants. Both sides
/// treat bounds as inclusive and coerce invalid metadata to safe values.
/// </summary>
public static class WebNumericValueRules
{
    public const int MinimumDecimalPlaces = 0;
    public const int MaximumDecimalPlaces = 15;

    public static double Clamp(double value, double minimum, double maximum)
    {
        // Non-finite input throws instead of clamping, so NaN or infinity never reaches the wire.
        if (!double.IsFinite(value) || !double.IsFinite(minimum) || !double.IsFinite(maximum))
            throw new ArgumentOutOfRangeException(nameof(value), "NumericTextField values and bounds must be finite.");
        if (minimum > maximum)
            throw new ArgumentOutOfRangeException(nameof(minimum), "NumericTextField.Minimum cannot exceed Maximum.");

        var clamped = Math.Clamp(value, minimum, maximum);

        // Negative zero crosses native/browser serialisation boundaries.
        // Canonicalise it without disturbing ordinary numeric values.
        return clamped == 0d ? 0d : clamped;
    }

    /// <summary>
    /// Any non-finite, zero or negative increment falls back to 1.
    /// </summary>
    public static double CoerceIncrement(double increment) =>
        double.IsFinite(increment) && increment > 0d ? increment : 1d;

    /// <summary>
    /// Takes a long so out-of-range metadata clamps into 0 to 15 instead of overflowing on the
    /// cast.
    /// </summary>
    public static int CoerceDecimalPlaces(long decimalPlaces) =>
        (int)Math.Clamp(decimalPlaces, MinimumDecimalPlaces, MaximumDecimalPlaces);

    public static bool IsInRange(
        double value,
        double minimum,
        double maximum)
    {
        // Bad bounds or non-finite input report out of range instead of throwing, unlike Clamp.
        if (!double.IsFinite(value) ||
            !double.IsFinite(minimum) ||
            !double.IsFinite(maximum) ||
            minimum > maximum)
            return false;

        // Keep a tiny absolute floor for values near zero and a tight
        // relative tolerance for decimal serialisation of large numbers.
        var tolerance = Math.Max(1e-12, Math.Abs(value) * 1e-12);
        return value >= minimum - tolerance && value <= maximum + tolerance;
    }
}
