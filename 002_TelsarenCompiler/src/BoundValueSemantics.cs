/*
 * Decides which bound expressions count as compile-time constants, and which combinations of
 * binary operator, operand types and result type are legal. IsLiteral checks that a literal's
 * stored runtime value (long, double, decimal, bool, string or null) suits its bound type.
 * IsFieldDefault builds on it to accept negated literals, integral conversions of constants, array
 * literals and a fixed set of static native properties as field initialisers. IsBinarySupported
 * tries its rules in a fixed order and uses OperatorName to find which operators can dispatch to a
 * named method.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace Telsaren.Compiler;

public static class BoundValueSemantics
{
    public static bool IsLiteral(BoundLiteral value)
    {
        var type = value.Type;
        // Fixed-width integral types are tested first, so their literal must be a long inside that
        // type's range even if a later arm would match. Integer, Currency, Duration, DateTime and
        // Colour all store their values as long.
        return type switch {
            _ when IntegralTypes.IsFixedWidth(type.Name) => value.Value is long l && IntegralTypes.Fits(l, type.Name),
            BoundValueType t when t == BoundValueType.Number => value.Value is null or long or double,
            { IsEnum: true } t => value.Value is long || (!t.HasEnumDefault && value.Value is null),
            BoundValueType t when t == BoundValueType.Integer || t == BoundValueType.Currency || t == BoundValueType.Duration || t == BoundValueType.DateTime || t == BoundValueType.Colour => value.Value is long,
            BoundValueType t when t == BoundValueType.Double => value.Value is double,
            BoundValueType t when t == BoundValueType.Decimal => value.Value is decimal,
            BoundValueType t when t == BoundValueType.Boolean => value.Value is bool,
            BoundValueType t when t == BoundValueType.String => value.Value is string,
            { IsReference: true, IsArray: false } => value.Value is null,
            BoundValueType t when t == BoundValueType.Nothing || t == BoundValueType.Void => value.Value is null,
            _ => false
        };
    }

    /// <summary>
    /// A negated literal passes only when negation keeps the operand's type and that type is
    /// numeric, Currency or Decimal. A conversion passes only from an integral constant that widens
    /// or, for a fixed-width target, fits its range. Native properties must be static (no receiver)
    /// and typed as their declaring type, and their names are matched case-insensitively.
    /// </summary>
    public static bool IsFieldDefault(BoundExpression value) => value switch {
        BoundLiteral literal => IsLiteral(literal),
        BoundArrayLiteral array => array.Type.IsArray && !array.Elements.IsDefault && array.Elements.All(IsFieldDefault),
        BoundUnary { Operator: TokenType.Minus, Operand: BoundLiteral number } unary => IsLiteral(number) && number.Value is long or double or decimal && unary.Type == number.Type && (unary.Type.IsNumeric || unary.Type == BoundValueType.Currency || unary.Type == BoundValueType.Decimal),
        BoundConversion { Operand: BoundLiteral or BoundUnary } conversion => IsFieldDefault(conversion.Operand) && conversion.Operand.Type.IsIntegral && (IntegralTypes.CanWiden(conversion.Operand.Type.Name, conversion.Type.Name) || (IntegralTypes.IsFixedWidth(conversion.Type.Name) && ConstantFits(conversion.Operand, conversion.Type.Name))),
        BoundNativeProperty property when property.Receiver is null && !string.IsNullOrEmpty(property.Name) && property.Type.Name == property.DeclaringType => property.DeclaringType switch {
            "Colour" => property.Name.ToUpperInvariant() switch { "BLACK" or "WHITE" or "RED" or "GREEN" or "BLUE" or "YELLOW" or "CYAN" or "MAGENTA" or "ORANGE" or "PURPLE" or "BROWN" or "PINK" or "GREY" or "LIGHTGREY" or "DARKGREY" or "TRANSPARENT" => true, _ => false },
            "Currency" => property.Name.ToUpperInvariant() is "ZERO" or "MINVALUE" or "MAXVALUE",
            "Integer32" or "UInteger32" => property.Name.ToUpperInvariant() is "ZERO" or "MINVALUE" or "MAXVALUE",
            "Duration" => property.Name.ToUpperInvariant() is "ZERO" or "INFINITE",
            _ => false
        },
        _ => false
    };

    /// <summary>
    /// The first matching branch returns, so equality with a Boolean result is accepted for any
    /// pair of types that reaches it. For example, Currency / Currency must yield Double, Currency
    /// times a numeric type yields Currency, and numeric * Duration yields Duration.
    /// </summary>
    public static bool IsBinarySupported(TokenType op, BoundValueType left, BoundValueType right, BoundValueType result)
    {
        bool compare = op is TokenType.Equal or TokenType.NotEqual or TokenType.Less or TokenType.Greater or TokenType.LessEqual or TokenType.GreaterEqual;
        bool equality = op is TokenType.Equal or TokenType.NotEqual;
        bool numeric = left.IsNumeric && right.IsNumeric;
        bool same = left == right;
        // These types dispatch to named operator methods, so any operator OperatorName maps is
        // allowed here. Comparisons must return Boolean, and other operators need a non-void
        // primitive or reference result. Backslash and Caret have no name and fall through.
        if ((left is { Name: "Vector2" or "Matrix" } || right is { Name: "Vector2" or "Matrix" } || left.IsClass || right.IsClass || left.IsTypeParameter || right.IsTypeParameter) && OperatorName(op) is not null)
            return compare ? result == BoundValueType.Boolean : result != BoundValueType.Void && (result.IsPrimitive || result.IsReference);
        // Accepts Mod and every TokenType value from Plus through GreaterEqual, so this depends on
        // the enum's declaration order.
        if (left == BoundValueType.Object || right == BoundValueType.Object)
            return ((result == BoundValueType.Object || result == BoundValueType.Boolean || result == BoundValueType.String) && (op is (>= TokenType.Plus and <= TokenType.GreaterEqual) or TokenType.Mod));
        if (equality && result == BoundValueType.Boolean) return true;
        if (compare) return result == BoundValueType.Boolean && ((numeric || (same && (left == BoundValueType.DateTime || left == BoundValueType.Currency || left == BoundValueType.Duration))) || IsDecimalPair(left, right));
        if (op == TokenType.Plus && (left == BoundValueType.String || right == BoundValueType.String)) return result == BoundValueType.String;
        if (numeric)
        {
            return op switch
            {
                TokenType.Slash or TokenType.Caret => result == BoundValueType.Double,
                TokenType.Backslash => result.Name == IntegralTypes.Promote(left.Name, right.Name, true),
                TokenType.Plus or TokenType.Minus or TokenType.Star or TokenType.Mod => result.Name == IntegralTypes.Promote(left.Name, right.Name, false),
                _ => false
            };
        }
        if (IsDecimalPair(left, right))
            return result == BoundValueType.Decimal && op is TokenType.Plus or TokenType.Minus or TokenType.Star or TokenType.Slash or TokenType.Mod;
        if (left == BoundValueType.Currency || left == BoundValueType.Duration)
        {
            if (same) return op switch { TokenType.Plus or TokenType.Minus => result == left, TokenType.Slash => result == BoundValueType.Double, _ => false };
            if (right.IsNumeric && result == left) return op is TokenType.Star or TokenType.Slash;
        }
        return left.IsNumeric && right == BoundValueType.Duration && result == right && op == TokenType.Star;
    }

    public static string? OperatorName(TokenType op) => op switch
    {
        TokenType.Plus => "Operator_Add", TokenType.Minus => "Operator_Subtract", TokenType.Star => "Operator_Multiply",
        TokenType.Slash => "Operator_Divide", TokenType.Mod => "Operator_Modulo", TokenType.Equal => "Operator_Equal",
        TokenType.NotEqual => "Operator_NotEqual", TokenType.Less => "Operator_LessThan", TokenType.Greater => "Operator_GreaterThan",
        TokenType.LessEqual => "Operator_LessThanOrEqual", TokenType.GreaterEqual => "Operator_GreaterThanOrEqual", _ => null
    };

    /// <summary>
    /// Only a literal or a negated literal holding a long is checked against the target range; any
    /// other shape is rejected.
    /// </summary>
    private static bool ConstantFits(BoundExpression operand, string typeName) => operand switch {
        BoundLiteral { Value: long l } => IntegralTypes.Fits(l, typeName),
        BoundUnary { Operator: TokenType.Minus, Operand: BoundLiteral { Value: long n } } => IntegralTypes.Fits(unchecked(-n), typeName),
        _ => false
    };

    /// <summary>
    /// True when at least one side is Decimal and each side is either Decimal or an integral type.
    /// </summary>
    private static bool IsDecimalPair(BoundValueType left, BoundValueType right) =>
        (left == BoundValueType.Decimal || right == BoundValueType.Decimal) &&
        (left == BoundValueType.Decimal || left.IsIntegral) && (right == BoundValueType.Decimal || right.IsIntegral);
}
