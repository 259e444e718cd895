/*
 * Builds literal expressions marked as plain values, with a factory that picks each type's zero
 * through a chain of type checks and falls back to null for any type it does not list.
 */
namespace Telsaren.Compiler;

public sealed record BoundLiteral(object? Value, BoundValueType ValueType, BoundSourcePoint Point)
    : BoundExpression(ValueType, Point, BoundOwnership.Value)
{
    /// <summary>
    /// Enums yield their declared default only when one exists, otherwise null; currency, duration
    /// and date-time share the integral zero 0L.
    /// </summary>
    public static BoundLiteral Default(BoundValueType type, BoundSourcePoint point)
    {
        // Zero-initialised value of the given type.
        object? zero =
            type.IsEnum              ? type.HasEnumDefault ? type.EnumDefault : null
            : type.IsIntegral        ? 0L
            : type == BoundValueType.Double    ? 0.0
            : type == BoundValueType.Decimal   ? (object)0m
            : type == BoundValueType.Currency ||
              type == BoundValueType.Duration ||
              type == BoundValueType.DateTime  ? 0L
            : type == BoundValueType.Colour    ? 4278190080L
            : type == BoundValueType.Boolean   ? false
            : type == BoundValueType.String    ? ""
            : null;

        return new(zero, type, point);
    }
}
