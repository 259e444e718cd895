/*
 * Walks an expression tree once, inferring a type name for each node, and records in the returned
 * map each whole-number literal that should be emitted at the fixed width its neighbour expects:
 * the other operand, the other branch or the matched parameter. Variable types and member
 * signatures come from the two callbacks. A null type means unknown and blocks narrowing above
 * that node. Past 4096 visited nodes or 128 levels of nesting the walk stops typing, and the map
 * keeps what was recorded so far.
 */
namespace Telsaren.Compiler;

/// <summary>Emission-only typing for fixed-width context (G39):
/// a width-constrained Integer context (declaration type, argument type,
/// assignment target) reads a matching WHOLE-number literal as that
/// width. Non-literals and non-fitting values stay Integer (wraps).</summary>
public static class FixedWidthExpressionContext
{
    /// <summary>
    /// A member's result type and its parameter type names in order, as returned by the member
    /// callback.
    /// </summary>
    public sealed record Member(string Type, IReadOnlyList<string> Parameters);

    /// <summary>
    /// The member callback receives the receiver type, the member name and an argument count; a
    /// plain member access passes -1.
    /// </summary>
    public static IReadOnlyDictionary<Expression, string> Collect(
        Expression root,
        Func<string, string?> variableType,
        Func<string, string, int, Member?> member)
    {
        var casts = new Dictionary<Expression, string>();
        var nodes = 0;
        typed(root);
        return casts;

        string? typed(Expression syntax, int depth = 0)
        {
            // The node counter is shared by the whole walk, so once it passes the limit every
            // later node returns null and nothing more is recorded.
            if (++nodes > 4096 || depth > 128) return null;
            string? child(Expression child) => typed(child, depth + 1);
            // Narrows only when this node is Integer, the expected type is fixed-width and the
            // literal's value fits it. For example, with a fixed-width variable x in x + 5, if 5
            // fits that type it is recorded at that width and typed as it.
            string? literal(Expression expression, string? actual, string? expected)
            {
                if (actual == "Integer" && expected != null && IntegralTypes.IsFixedWidth(expected)
                    && IntegralTypes.TryGetLiteral(expression, out var value)
                    && IntegralTypes.Fits(value, expected))
                {
                    casts[expression] = expected;
                    return expected;
                }
                return actual;
            }
            switch (syntax)
            {
                case LiteralExpression constant:
                    return constant.Value switch { long => "Integer", double => "Double", decimal => "Decimal", _ => null };
                case VariableExpression variable: return variableType(variable.Name.Lexeme);
                case GroupingExpression grouping: return child(grouping.Inner);
                case UnaryExpression unary: return child(unary.Operand);
                case BinaryExpression binary:
                {
                    var left = child(binary.Left); var right = child(binary.Right);
                    // Left is narrowed against right's type first, then right against the possibly
                    // updated left. Two plain literals stay Integer, since neither side is
                    // fixed-width.
                    left = literal(binary.Left, left, right); right = literal(binary.Right, right, left);
                    if (left == null || right == null) return null;
                    if (binary.Operator.Type is TokenType.Equal or TokenType.NotEqual
                        or TokenType.Greater or TokenType.GreaterEqual or TokenType.Less or TokenType.LessEqual
                        or TokenType.IsA) return "Boolean";
                    // Slash and Caret always yield Double, whatever the operand types.
                    if (binary.Operator.Type is TokenType.Slash or TokenType.Caret) return "Double";
                    // The Backslash flag tells Promote the operator is Backslash.
                    return IntegralTypes.IsNumber(left) && IntegralTypes.IsNumber(right)
                        ? IntegralTypes.Promote(left, right, binary.Operator.Type == TokenType.Backslash) : null;
                }
                case ConditionalExpression conditional:
                {
                    child(conditional.Condition);
                    var then = child(conditional.ThenBranch); var otherwise = child(conditional.ElseBranch);
                    then = literal(conditional.ThenBranch, then, otherwise);
                    otherwise = literal(conditional.ElseBranch, otherwise, then);
                    // The branches must agree after narrowing, or the result is unknown.
                    return then == otherwise ? then : null;
                }
                case LogicalExpression logical: child(logical.Left); child(logical.Right); return "Boolean";
                case GetExpression get:
                {
                    var type = child(get.Object);
                    return type == null ? null : member(type, get.Name.Lexeme, -1)?.Type;
                }
                case CallExpression call:
                {
                    var arguments = call.Arguments.Select(child).ToArray();
                    // A one-argument call to a built-in integral conversion name yields that type,
                    // and its argument has already been visited.
                    if (call.Callee is VariableExpression variable && call.Arguments.Count == 1
                        && TypeSymbol.FromBuiltInName(variable.Name.Lexeme) is { } conversion
                        && IntegralTypes.IsIntegral(conversion.Name)) return conversion.Name;
                    if (call.Callee is GetExpression get && child(get.Object) is string receiver
                        && member(receiver, get.Name.Lexeme, arguments.Length) is { } candidate)
                    {
                        // Arguments beyond the parameter list are left unnarrowed.
                        for (var i = 0; i < arguments.Length && i < candidate.Parameters.Count; i++)
                            literal(call.Arguments[i], arguments[i], candidate.Parameters[i]);
                        return candidate.Type;
                    }
                    child(call.Callee);
                    return null;
                }
                // These nodes yield no type, but their children are still visited so nested
                // literals can be recorded.
                case IndexExpression index: child(index.Object); foreach (var i in index.Indices) child(i); return null;
                case ArrayLiteralExpression array: foreach (var e in array.Elements) child(e); return null;
                case DictionaryLiteralExpression dictionary: foreach (var e in dictionary.Entries) { child(e.Key); child(e.Value); } return null;
                case InterpolatedStringExpression text: foreach (var p in text.Parts) child(p); return "String";
                case NewExpression construction: foreach (var a in construction.Arguments) child(a); return null;
                case InlineFunctionExpression inline: child(inline.Body); return null;
                default: return null;
            }
        }
    }
}
