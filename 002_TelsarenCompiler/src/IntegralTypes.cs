using Telsaren.Runtime.Abstractions;

namespace Telsaren.Compiler;

public static class IntegralTypes {
    /// <summary>
    /// Accepts a long literal, possibly parenthesized and possibly negated once, so "-(5)" yields
    /// -5 and "-x" yields false.
    /// </summary>
    public static bool TryGetLiteral(Expression expression, out long value) {
        while (expression is GroupingExpression grouping)
            expression = grouping.Inner;

        if (expression is LiteralExpression { Value: long literal }) {
            value = literal;
            return true;
        }

        if (expression is UnaryExpression { Operator.Type: TokenType.Minus } unary) {
            Expression operand = unary.Operand;

            while (operand is GroupingExpression grouping)
                operand = grouping.Inner;

            if (operand is LiteralExpression { Value: long magnitude }) {
                // Negation can overflow only for long.MinValue, which is not a positive literal
                // magnitude.
                value = -magnitude;
                return true;
            }
        }

        value = 0;
        return false;
    }

    // The fixed 32-bit storage widths.
    public static bool IsFixedWidth(string name) => name is "Integer32" or "UInteger32";
    public static bool IsIntegral(string name) => name == "Integer" || IsFixedWidth(name);
    public static bool IsNumber(string name) => IsIntegral(name) || name is "Double" or "Number";

    /// <summary>
    /// Double wins unless dividing integrally; matching fixed widths keep their width, so Integer32
    /// with UInteger32 gives Integer.
    /// </summary>
    public static string Promote(string left, string right, bool integerDivision = false) =>
        !integerDivision && (left == "Double" || right == "Double") ? "Double" :
        left == right && IsFixedWidth(left) ? left : "Integer";

    // A value fits a storage type when it round-trips to it with no wrap.
    public static bool Fits(long value, string type) => type switch {
        "Integer32" => value >= int.MinValue && value <= int.MaxValue,
        "UInteger32" => value >= 0 && value <= uint.MaxValue,
        "Integer" => true,
        _ => false
    };

    // Value-preserving widenings: integral -> Double/Decimal, and the fixed
    // widths -> Integer.
    public static bool CanWiden(string source, string target) =>
        IsIntegral(source) && target is "Double" or "Decimal" ||
        IsFixedWidth(source) && target == "Integer";

    // The 32-bit result of an operation; the storage type supplies the
    // signedness.
    public static long FromBits(long value, bool unsigned) => unsigned ? (uint)value : (int)value;

    // Applies a binary operation and stores it back as the storage type's
    // 32-bit value.
    public static long Apply(TokenType op, long left, long right, bool unsigned) {
        // Computed in 64 bits before truncation, so 0x7FFFFFFF + 1 becomes int.MinValue when
        // signed and 2147483648 when unsigned.
        long value = op switch {
            TokenType.Plus => left + right,
            TokenType.Minus => left - right,
            TokenType.Star => left * right,
            TokenType.Backslash => left / right,
            TokenType.Mod => left % right,
            _ => throw new ArgumentException("Unsupported fixed-width integral operator.", nameof(op))
        };

        // Division by zero throws here before any truncation happens.
        return FromBits(value, unsigned);
    }
}
