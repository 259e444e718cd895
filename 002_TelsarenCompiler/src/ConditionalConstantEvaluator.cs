/*
 * Computes the value of a conditional-compilation expression at compile time. TryParse lexes and
 * parses the text as the initializer of a synthetic Const declaration. Evaluate then walks the
 * resulting tree recursively, passing dotted names to a caller-supplied resolver and returning a
 * ConditionalConstantEvaluation that holds either a value or the first error met. For binary
 * operators, ContextualiseLiteral adjusts the operands, then TryEvaluateBinaryValue tries
 * fixed-width, Decimal, Integer, Double, String and equality rules in that order, and overflow or
 * divide-by-zero exceptions become failures. IsValueCompatibleWithDeclaredType and
 * GetValueTypeName let callers check a result against a declared constant type and name its type.
 * No state is shared between calls.
 */
using Telsaren.Compiler.Emit;

namespace Telsaren.Compiler;

/// <summary>
/// The outcome of evaluating a constant-only expression.
/// </summary>
/// <remarks>
/// The evaluator deliberately returns a <see cref="System.Boolean"/> for
/// truth-valued conditional expressions, while the calling preprocessor is
/// responsible for applying the B4X truthiness rule: only <c>True</c> is true.
/// </remarks>
internal readonly record struct ConditionalConstantEvaluation(
    bool Success,
    object? Value,
    string Error)
{
    /// <summary>
    /// Error is left null on success, so callers must test Success before reading Error.
    /// </summary>
    public static ConditionalConstantEvaluation Succeeded(object? value) =>
        new(true, value, null!);

    /// <summary>
    /// Value is always null on failure; a null Value on success instead means the expression
    /// evaluated to Nothing.
    /// </summary>
    public static ConditionalConstantEvaluation Failed(string error) =>
        new(false, null, error);
}

/// <summary>
/// Parses and evaluates conditional-compilation expressions without going
/// through host runtime support.
/// </summary>
/// <remarks>
/// This evaluator is intentionally independent from <c>B4XRuntime</c>.  It
/// permits only compile-time literals and resolved constants, preserves fixed
/// integer types, and never performs implicit primitive type conversion.
/// </remarks>
internal static class ConditionalConstantExpression
{
    /// <summary>
    /// Only the initializer of this declaration is kept, so the declared Boolean type never
    /// constrains the evaluated value.
    /// </summary>
    private const string WrapperName = "Const __CONDITIONAL_VALUE As Boolean";

    /// <summary>
    /// Parses an isolated expression using the normal B4X lexer and parser.
    /// </summary>
    /// <remarks>
    /// Wrapping the text as the initializer of a synthetic constant allows the
    /// ordinary expression grammar to be reused.
    /// </remarks>
    public static bool TryParse(
        string expressionText,
        string file,
        out Expression expression,
        out string error)
    {
        // The trailing newline ends the synthetic statement so the parser sees exactly one
        // complete Const line; for "A = 1" the text becomes the wrapper, " = ", "A = 1" and a
        // newline.
        var wrapper = WrapperName + " = " + expressionText + "\n";
        // The lexer runs as a release build over already-preprocessed text, so it does not try to
        // apply conditional directives to the wrapper itself.
        var lexer = new Lexer(
            wrapper,
            file,
            CompilationOptions.ReleaseBuild,
            sourceIsPreprocessed: true);
        var tokens = lexer.Tokenize();
        // Only the first lexer error is reported, and parsing is skipped because the token stream
        // may be incomplete.
        if (lexer.HasErrors)
        {
            expression = null!;
            error = lexer.Errors[0].Message;
            return false;
        }

        // The parser consumes the whole wrapped line; its first error is returned the same way as
        // a lexer error.
        var parser = new Parser(tokens);
        var statements = parser.Parse();
        if (parser.HasErrors)
        {
            expression = null!;
            error = parser.Errors[0].Message;
            return false;
        }

        // Text that parses into anything other than exactly one Const declaration is rejected, for
        // example input that produces extra statements.
        if (statements.Count != 1
            || statements[0] is not ConstDeclaration declaration)
        {
            expression = null!;
            error = "Expected a constant expression.";
            return false;
        }

        // The caller receives only the initializer expression; on success the error is the empty
        // string rather than null.
        expression = declaration.Initializer;
        error = "";
        return true;
    }

    /// <summary>
    /// Evaluates an expression syntax tree.
    /// </summary>
    /// <remarks>
    /// The caller supplies name resolution for declared constants.  Ordinary
    /// variables, object members, calls, object construction, arrays and
    /// dictionaries are rejected because they require runtime objects or a
    /// program instance.
    /// </remarks>
    public static ConditionalConstantEvaluation Evaluate(
        Expression expression,
        Func<string, ConditionalConstantEvaluation> resolveConstant)
    {
        // Each case either produces a value, recurses into child expressions, or fails with a
        // message naming the construct that needs runtime support.
        switch (expression)
        {
            case LiteralExpression literal:
                return ConditionalConstantEvaluation.Succeeded(literal.Value);

            case BooleanExpression boolean:
                return ConditionalConstantEvaluation.Succeeded(boolean.Value);

            case NothingExpression:
                return ConditionalConstantEvaluation.Succeeded(null);

            // Parentheses have no effect on the value, but they are kept in the tree so that
            // IsIntegerLiteral can still see through them later.
            case GroupingExpression grouping:
                return Evaluate(grouping.Inner, resolveConstant);

            // This guarded case must stay before the next one. Names such as "Debug" or chains
            // such as "Config.Target" become dotted paths for the resolver, and whatever the
            // resolver returns, success or failure, is passed up unchanged.
            case VariableExpression or GetExpression
                when TryGetReferencePath(expression, out var referencePath):
                return resolveConstant(referencePath);

            // Reached only when the chain does not bottom out in a plain name, for example a
            // member of a call result.
            case VariableExpression or GetExpression:
                return ConditionalConstantEvaluation.Failed(
                    "Runtime member access is not permitted in " +
                    "conditional-compilation expressions.");

            case UnaryExpression unary:
                return EvaluateUnary(unary, resolveConstant);

            case BinaryExpression binary:
                return EvaluateBinary(binary, resolveConstant);

            case LogicalExpression logical:
                return EvaluateLogical(logical, resolveConstant);

            case CallExpression:
                return ConditionalConstantEvaluation.Failed(
                    "Method and function calls are not permitted in " +
                    "conditional-compilation expressions.");

            case NewExpression:
                return ConditionalConstantEvaluation.Failed(
                    "Object construction is not permitted in " +
                    "conditional-compilation expressions.");

            case ArrayLiteralExpression or DictionaryLiteralExpression:
                return ConditionalConstantEvaluation.Failed(
                    "Array and dictionary values are not permitted in " +
                    "conditional-compilation expressions.");

            case InterpolatedStringExpression:
                return ConditionalConstantEvaluation.Failed(
                    "Interpolated strings are not permitted in " +
                    "conditional-compilation expressions.");

            // Any expression kind not listed above fails here instead of throwing.
            default:
                return ConditionalConstantEvaluation.Failed(
                    "This expression cannot be evaluated at compile time.");
        }
    }

    /// <summary>
    /// Returns the B4X literal shape for a constant conditional value.
    /// </summary>
    public static string GetValueTypeName(object? value) => value switch
    {
        null => "Nothing",
        bool => "Boolean",
        Integer32Constant integer => integer.TypeName,
        long => "Integer",
        double => "Double",
        decimal => "Decimal",
        string => "String",
        _ => value.GetType().Name,
    };

    /// <summary>
    /// Determines whether a constant value may initialise a typed constant.
    /// </summary>
    /// <remarks>
    /// Integer32Constant values retain their exact type. An Integer value only
    /// becomes a fixed-width integer when it comes from an integer literal that
    /// fits the declared type; Double and Decimal constants accept Integer values.
    /// </remarks>
    public static bool IsValueCompatibleWithDeclaredType(
        object? value,
        string declaredType,
        out object? convertedValue,
        Expression? initializer)
    {
        // By default the value is passed through unchanged; only the integer-widening cases below
        // replace it.
        convertedValue = value;
        // The declared name is canonicalised when it is a built-in type name and otherwise used as
        // written; the later Boolean, Integer and similar checks compare declaredType itself,
        // case-insensitively.
        var canonicalType = TypeSymbol.FromBuiltInName(declaredType)?.Name
            ?? declaredType;
        // Fixed-width declarations accept only an already typed constant of exactly the same type,
        // or a bare integer literal that fits.
        if (IntegralTypes.IsFixedWidth(canonicalType))
        {
            // A typed constant of a different fixed width is refused even if its numeric value
            // would fit.
            if (value is Integer32Constant typedInteger)
                return typedInteger.TypeName == canonicalType;

            // A plain Integer value qualifies only when it came straight from an integer literal,
            // so a computed expression such as 1 + 2 is refused even though 3 fits.
            if (value is long integerLiteral
                && IsIntegerLiteral(initializer)
                && IntegralTypes.Fits(integerLiteral, canonicalType))
            {
                // Only the canonical name "UInteger32" produces an unsigned constant; every other
                // fixed-width name yields a signed one.
                convertedValue = new Integer32Constant(
                    integerLiteral,
                    canonicalType == "UInteger32");
                return true;
            }

            return false;
        }

        // For non-fixed declarations a typed constant is unwrapped to its underlying long, so it
        // can initialise an Integer, Double or Decimal constant.
        if (value is Integer32Constant typedValue)
        {
            value = typedValue.Value;
            convertedValue = value;
        }

        // Boolean and String require an exact runtime type match, and Nothing (null) matches none
        // of the declared types handled here.
        if (declaredType.Equals("Boolean", StringComparison.OrdinalIgnoreCase))
            return value is bool;

        if (declaredType.Equals("Integer", StringComparison.OrdinalIgnoreCase))
            return value is long;

        // An Integer widens to Double (5 becomes 5.0), but a Decimal is never accepted for a
        // Double constant.
        if (declaredType.Equals("Double", StringComparison.OrdinalIgnoreCase))
        {
            if (value is long integer)
            {
                convertedValue = (double)integer;
                return true;
            }

            return value is double;
        }

        if (declaredType.Equals("Decimal", StringComparison.OrdinalIgnoreCase))
        {
            if (value is long integer)
            {
                convertedValue = (decimal)integer;
                return true;
            }

            return value is decimal;
        }

        if (declaredType.Equals("String", StringComparison.OrdinalIgnoreCase))
            return value is string;

        return false;
    }

    /// <summary>
    /// Negation works on a typed constant, Integer, Double or Decimal; Not works only on Boolean.
    /// Any other pairing produces a type-named error.
    /// </summary>
    private static ConditionalConstantEvaluation EvaluateUnary(
        UnaryExpression unary,
        Func<string, ConditionalConstantEvaluation> resolveConstant)
    {
        // The operand is evaluated first so that its own error, such as an unresolved name, takes
        // priority over an operator mismatch.
        var operand = Evaluate(unary.Operand, resolveConstant);
        if (!operand.Success)
            return operand;

        // An unsigned typed constant falls through to the error arm, because negation is only
        // defined for the signed fixed-width form, whose result is rebuilt through
        // IntegralTypes.FromBits.
        return unary.Operator.Type switch
        {
            TokenType.Not when operand.Value is bool value =>
                ConditionalConstantEvaluation.Succeeded(!value),
            TokenType.Minus when
                operand.Value is Integer32Constant integer && !integer.IsUnsigned =>
                ConditionalConstantEvaluation.Succeeded(new Integer32Constant(
                    IntegralTypes.FromBits(-integer.Value, false),
                    false)),
            TokenType.Minus when operand.Value is long value =>
                ConditionalConstantEvaluation.Succeeded(-value),
            TokenType.Minus when operand.Value is double value =>
                ConditionalConstantEvaluation.Succeeded(-value),
            TokenType.Minus when operand.Value is decimal value =>
                ConditionalConstantEvaluation.Succeeded(-value),
            _ => ConditionalConstantEvaluation.Failed(
                $"Operator '{unary.Operator.Lexeme}' cannot be evaluated at compile time " +
                $"for {GetValueTypeName(operand.Value)}.")
        };
    }

    /// <summary>
    /// Both operands are always evaluated, left first, and the first failure is returned before any
    /// operator logic runs.
    /// </summary>
    private static ConditionalConstantEvaluation EvaluateBinary(
        BinaryExpression binary,
        Func<string, ConditionalConstantEvaluation> resolveConstant)
    {
        var left = Evaluate(binary.Left, resolveConstant);
        if (!left.Success)
            return left;

        var right = Evaluate(binary.Right, resolveConstant);
        if (!right.Success)
            return right;

        try
        {
            // Each side is checked against the other's value so that a bare integer literal next
            // to a typed constant takes on that constant's signedness. Nothing (null) passes
            // through unchanged and can only reach the equality rules.
            var operandLeft = ContextualiseLiteral(left.Value!, binary.Left, right.Value!);
            var operandRight = ContextualiseLiteral(right.Value!, binary.Right, left.Value!);
            // A false return means no rule in TryEvaluateBinaryValue covered the operand types and
            // operator; control then falls to the type-mismatch message below.
            if (TryEvaluateBinaryValue(
                operandLeft,
                operandRight,
                binary.Operator.Type,
                out var result))
            {
                return ConditionalConstantEvaluation.Succeeded(result);
            }
        }
        catch (ArithmeticException)
        {
            // Checked Integer overflow, Decimal overflow and the explicit divide-by-zero throws
            // are all ArithmeticException subtypes, so each one ends up here.
            return ConditionalConstantEvaluation.Failed(
                $"Operator '{binary.Operator.Lexeme}' overflows or divides by zero " +
                "at compile time.");
        }

        // The message names the original operand types rather than the contextualised ones, so a
        // literal that was retyped is still reported as Integer.
        return ConditionalConstantEvaluation.Failed(
            $"Operator '{binary.Operator.Lexeme}' cannot be evaluated at compile time " +
            $"for {GetValueTypeName(left.Value)} and {GetValueTypeName(right.Value)}.");
    }

    /// <summary>
    /// Logical operators are not short-circuited. In "False And X", X must still resolve and be
    /// Boolean, or the whole expression fails.
    /// </summary>
    private static ConditionalConstantEvaluation EvaluateLogical(
        LogicalExpression logical,
        Func<string, ConditionalConstantEvaluation> resolveConstant)
    {
        var left = Evaluate(logical.Left, resolveConstant);
        if (!left.Success)
            return left;

        var right = Evaluate(logical.Right, resolveConstant);
        if (!right.Success)
            return right;

        // Truthiness is strict: only bool values are accepted, so 1 And True fails rather than
        // treating 1 as true.
        if (left.Value is not bool booleanLeft || right.Value is not bool booleanRight)
        {
            return ConditionalConstantEvaluation.Failed(
                "Operator '" + logical.Operator.Lexeme + "' requires Boolean compile-time values.");
        }

        // Xor is true when the two sides differ: True Xor False gives True, and True Xor True
        // gives False.
        return logical.Operator.Type switch
        {
            TokenType.And => ConditionalConstantEvaluation.Succeeded(
                booleanLeft && booleanRight),
            TokenType.Or => ConditionalConstantEvaluation.Succeeded(
                booleanLeft || booleanRight),
            TokenType.Xor => ConditionalConstantEvaluation.Succeeded(
                booleanLeft != booleanRight),
            _ => ConditionalConstantEvaluation.Failed(
                "Unsupported compile-time operator '" + logical.Operator.Lexeme + "'.")
        };
    }

    /// <summary>
    /// The rules are tried in a fixed order, and the first branch whose types match and whose
    /// switch handles the operator returns. An operator the branch does not handle drops through to
    /// later branches, ending with a generic equality test.
    /// </summary>
    private static bool TryEvaluateBinaryValue(
        object left,
        object right,
        TokenType op,
        out object? value)
    {
        value = null;

        // Fixed-width arithmetic stays fixed-width only when both sides share signedness; mixed
        // signedness, or an operator outside this list such as / or =, goes on to the unwrapped
        // Integer rules.
        if (left is Integer32Constant fixedLeft
            && right is Integer32Constant fixedRight
            && fixedLeft.IsUnsigned == fixedRight.IsUnsigned)
        {
            if (op is TokenType.Plus or TokenType.Minus or TokenType.Star
                or TokenType.Backslash or TokenType.Mod)
            {
                value = new Integer32Constant(
                    IntegralTypes.Apply(
                        op,
                        fixedLeft.Value,
                        fixedRight.Value,
                        fixedLeft.IsUnsigned),
                    fixedLeft.IsUnsigned);
                return true;
            }
        }

        // From here on, typed constants are compared and combined as plain longs, so a signed 5
        // plus an unsigned 5 yields the Integer 10.
        if (left is Integer32Constant typedLeft)
            left = typedLeft.Value;
        if (right is Integer32Constant typedRight)
            right = typedRight.Value;

        // Decimal arithmetic applies when at least one side is Decimal and the other is Decimal or
        // Integer, for example 1.5 as Decimal plus 2 giving 3.5. A Decimal mixed with a Double
        // matches none of the numeric branches.
        if (TryGetDecimal(left, out var decimalLeft)
            && TryGetDecimal(right, out var decimalRight)
            && (left is decimal || right is decimal))
        {
            // Backslash and Caret have no Decimal case, so a Decimal operand with those operators
            // ends without a result.
            switch (op)
            {
                case TokenType.Plus:
                    value = decimalLeft + decimalRight;
                    return true;
                case TokenType.Minus:
                    value = decimalLeft - decimalRight;
                    return true;
                case TokenType.Star:
                    value = decimalLeft * decimalRight;
                    return true;
                case TokenType.Slash:
                    if (decimalRight == 0M)
                        throw new DivideByZeroException();
                    value = decimalLeft / decimalRight;
                    return true;
                case TokenType.Mod:
                    if (decimalRight == 0M)
                        throw new DivideByZeroException();
                    value = decimalLeft % decimalRight;
                    return true;
                case TokenType.Equal:
                    value = decimalLeft == decimalRight;
                    return true;
                case TokenType.NotEqual:
                    value = decimalLeft != decimalRight;
                    return true;
                case TokenType.Less:
                    value = decimalLeft < decimalRight;
                    return true;
                case TokenType.Greater:
                    value = decimalLeft > decimalRight;
                    return true;
                case TokenType.LessEqual:
                    value = decimalLeft <= decimalRight;
                    return true;
                case TokenType.GreaterEqual:
                    value = decimalLeft >= decimalRight;
                    return true;
            }
        }

        // Integer arithmetic is checked, so a sum beyond the long range throws and is reported as
        // overflow.
        if (left is long integerLeft && right is long integerRight)
        {
            switch (op)
            {
                case TokenType.Plus:
                    value = checked(integerLeft + integerRight);
                    return true;
                case TokenType.Minus:
                    value = checked(integerLeft - integerRight);
                    return true;
                case TokenType.Star:
                    value = checked(integerLeft * integerRight);
                    return true;
                // / between two Integers always yields a Double: 7 / 2 gives 3.5, while 7 \ 2
                // gives 3 and 7 Mod 2 gives 1.
                case TokenType.Slash:
                    if (integerRight == 0L)
                        throw new DivideByZeroException();
                    value = (double)integerLeft / integerRight;
                    return true;
                case TokenType.Backslash:
                    if (integerRight == 0L)
                        throw new DivideByZeroException();
                    value = integerLeft / integerRight;
                    return true;
                case TokenType.Mod:
                    if (integerRight == 0L)
                        throw new DivideByZeroException();
                    value = integerLeft % integerRight;
                    return true;
                // Exponentiation always produces a Double, even for whole operands: 2 ^ 3 gives
                // 8.0.
                case TokenType.Caret:
                    value = Math.Pow(integerLeft, integerRight);
                    return true;
                case TokenType.Equal:
                    value = integerLeft == integerRight;
                    return true;
                case TokenType.NotEqual:
                    value = integerLeft != integerRight;
                    return true;
                case TokenType.Less:
                    value = integerLeft < integerRight;
                    return true;
                case TokenType.Greater:
                    value = integerLeft > integerRight;
                    return true;
                case TokenType.LessEqual:
                    value = integerLeft <= integerRight;
                    return true;
                case TokenType.GreaterEqual:
                    value = integerLeft >= integerRight;
                    return true;
            }
        }

        // Mixed Integer and Double operands, or two Doubles, are widened to double here; two
        // Integers never reach this branch for operators handled above.
        if ((left is long || left is double)
            && (right is long || right is double))
        {
            double leftDouble = left is long leftLong ? leftLong : (double)left;
            double rightDouble = right is long rightLong ? rightLong : (double)right;
            switch (op)
            {
                case TokenType.Plus:
                    value = leftDouble + rightDouble;
                    return true;
                case TokenType.Minus:
                    value = leftDouble - rightDouble;
                    return true;
                case TokenType.Star:
                    value = leftDouble * rightDouble;
                    return true;
                case TokenType.Slash:
                    if (rightDouble == 0D)
                        throw new DivideByZeroException();
                    value = leftDouble / rightDouble;
                    return true;
                // Integer division truncates both sides to long first: 7.9 \ 2.5 becomes 7 / 2 =
                // 3, and a divisor of 0.5 truncates to 0 and throws.
                case TokenType.Backslash:
                    long integerDivisor = (long)rightDouble;
                    if (integerDivisor == 0L)
                        throw new DivideByZeroException();
                    value = (long)leftDouble / integerDivisor;
                    return true;
                case TokenType.Mod:
                    if (rightDouble == 0D)
                        throw new DivideByZeroException();
                    value = leftDouble % rightDouble;
                    return true;
                case TokenType.Caret:
                    value = Math.Pow(leftDouble, rightDouble);
                    return true;
                case TokenType.Equal:
                    value = leftDouble == rightDouble;
                    return true;
                case TokenType.NotEqual:
                    value = leftDouble != rightDouble;
                    return true;
                case TokenType.Less:
                    value = leftDouble < rightDouble;
                    return true;
                case TokenType.Greater:
                    value = leftDouble > rightDouble;
                    return true;
                case TokenType.LessEqual:
                    value = leftDouble <= rightDouble;
                    return true;
                case TokenType.GreaterEqual:
                    value = leftDouble >= rightDouble;
                    return true;
            }
        }

        // Strings support only concatenation and comparison. All comparisons ignore case, so "abc"
        // = "ABC" is True and "a" < "B" is True.
        if (left is string leftString && right is string rightString)
        {
            int comparison = string.Compare(
                leftString,
                rightString,
                StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case TokenType.Plus:
                    value = leftString + rightString;
                    return true;
                case TokenType.Equal:
                    value = comparison == 0;
                    return true;
                case TokenType.NotEqual:
                    value = comparison != 0;
                    return true;
                case TokenType.Less:
                    value = comparison < 0;
                    return true;
                case TokenType.Greater:
                    value = comparison > 0;
                    return true;
                case TokenType.LessEqual:
                    value = comparison <= 0;
                    return true;
                case TokenType.GreaterEqual:
                    value = comparison >= 0;
                    return true;
            }
        }

        // Equality is the last option and applies to any remaining pair, including Booleans and
        // Nothing, via AreEqual.
        if (op is TokenType.Equal or TokenType.NotEqual)
        {
            bool equal = AreEqual(left, right);
            value = op == TokenType.Equal ? equal : !equal;
            return true;
        }

        // Ordering or arithmetic between unrelated types, such as a String plus an Integer,
        // returns no result.
        return false;
    }

    /// <summary>
    /// Only Decimal and Integer values convert; a Double is refused, which keeps Double operands
    /// out of Decimal arithmetic.
    /// </summary>
    private static bool TryGetDecimal(object? value, out decimal result)
    {
        switch (value)
        {
            case decimal decimalValue:
                result = decimalValue;
                return true;
            case long integer:
                result = integer;
                return true;
            default:
                result = default;
                return false;
        }
    }

    /// <summary>
    /// Accepts 5, (5), -5, -(5) and (-5), but not --5, because a negated operand must itself be a
    /// plain or parenthesised literal.
    /// </summary>
    private static bool IsIntegerLiteral(Expression? expression)
    {
        return expression switch
        {
            GroupingExpression grouping => IsIntegerLiteral(grouping.Inner),
            LiteralExpression { Value: long } => true,
            UnaryExpression
            {
                Operator.Type: TokenType.Minus,
                Operand: var operand
            } => IsPositiveIntegerLiteral(operand),
            _ => false,
        };
    }

    private static bool IsPositiveIntegerLiteral(Expression? expression)
    {
        return expression switch
        {
            GroupingExpression grouping => IsPositiveIntegerLiteral(grouping.Inner),
            LiteralExpression { Value: long } => true,
            _ => false,
        };
    }

    /// <summary>
    /// For example, in Flag + 1 where Flag is a typed constant, the literal 1 becomes a typed
    /// constant with Flag's signedness, so the sum stays fixed-width instead of dropping to
    /// Integer. A literal that does not fit the type is left as Integer.
    /// </summary>
    private static object ContextualiseLiteral(
        object value,
        Expression? syntax,
        object? counterpart)
    {
        if (value is long integer
            && counterpart is Integer32Constant typedInteger
            && IsIntegerLiteral(syntax)
            && IntegralTypes.Fits(integer, typedInteger.TypeName))
        {
            return new Integer32Constant(integer, typedInteger.IsUnsigned);
        }

        return value;
    }

    /// <summary>
    /// Provides equality for pairs the earlier branches did not handle.
    /// </summary>
    private static bool AreEqual(object? left, object? right)
    {
        // Nothing equals only Nothing: Nothing = Nothing is True, while Nothing = 0 is False.
        if (left is null || right is null)
            return left is null && right is null;

        // Integer and Double are compared as doubles, so 2 = 2.0 is True.
        if ((left is long || left is double)
            && (right is long || right is double))
        {
            double leftValue = left is long leftLong ? leftLong : (double)left;
            double rightValue = right is long rightLong ? rightLong : (double)right;
            return leftValue == rightValue;
        }

        if (TryGetDecimal(left, out var decimalLeft)
            && TryGetDecimal(right, out var decimalRight)
            && (left is decimal || right is decimal))
        {
            return decimalLeft == decimalRight;
        }

        if (left is string leftString && right is string rightString)
            return string.Equals(leftString, rightString, StringComparison.OrdinalIgnoreCase);

        // Remaining pairs, such as two Booleans, fall back to object equality on the boxed values.
        return Equals(left, right);
    }

    /// <summary>
    /// Builds the dotted path by recursing down the object side of each member access until it
    /// reaches a plain variable.
    /// </summary>
    private static bool TryGetReferencePath(
        Expression expression,
        out string path)
    {
        switch (expression)
        {
            case VariableExpression variable:
                path = variable.Name.Lexeme;
                return true;

            // The path is assembled left to right: A.B.C recurses to A, then appends ".B" and
            // ".C". A chain whose root is not a variable makes the whole lookup fail.
            case GetExpression get
                when TryGetReferencePath(get.Object, out var objectPath):
                path = objectPath + "." + get.Name.Lexeme;
                return true;

            default:
                path = "";
                return false;
        }
    }
}
