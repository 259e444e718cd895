/*
 * Registers the natives of the script Decimal type with an execution registry: constructors,
 * operators, constants, conversions, rounding, formatting and parsing. Instance natives get the
 * receiver as args[0] and check it with Number, which accepts only a Decimal. Operands and
 * converted arguments go through From, which widens Integer, Currency and finite Double values.
 * Arithmetic, conversion and formatting turn .NET overflow, division-by-zero and format exceptions
 * into RuntimeErrors with a category. Parse and TryParse share one nullable helper, which trims
 * the text and accepts thousands separators and exponents.
 */
using System.Globalization;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Decimal: exact 96-bit decimal values, their conversions (rejecting what does not fit),
/// rounding, formatting and parsing.
/// </summary>
internal static class DecimalMethods
{
    /// <summary>
    /// The public entry wraps the VM in a VmNativeRegistry. The internal overload does the
    /// registering against any IExecutionNativeRegistry.
    /// </summary>
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        const string type = "Decimal";
        // A value type is made by its class's shared Constructor natives, given the arguments alone.
        registry.RegisterNativeSharedMethod(type, "Constructor", 0, static (_, _) => Value.Decimal(0m));
        // Constructor(x) converts through From, so an Integer, a Currency or a finite Double each
        // give a Decimal. Any other type is a TypeMismatch.
        registry.RegisterNativeSharedMethod(type, "Constructor", 1, static (_, args) => Value.Decimal(From(args[0])));
        // A Decimal with an Integer, a Double or another Decimal.
        NumericHelpers.RegisterOperators(registry, type, static (left, right) => From(left).CompareTo(From(right)),
            static value => Value.Decimal(-Number(value)),
            ("Add", static (left, right) => Arithmetic(() => From(left) + From(right))),
            ("Subtract", static (left, right) => Arithmetic(() => From(left) - From(right))),
            ("Multiply", static (left, right) => Arithmetic(() => From(left) * From(right))),
            ("Divide", static (left, right) => Arithmetic(() => From(left) / From(right))),
            ("Modulo", static (left, right) => Arithmetic(() => From(left) % From(right))));
        registry.RegisterNativeSharedProperty(type, "Zero", static (_, _) => Value.Decimal(0m));
        registry.RegisterNativeSharedProperty(type, "One", static (_, _) => Value.Decimal(1m));
        registry.RegisterNativeSharedProperty(type, "MinValue", static (_, _) => Value.Decimal(decimal.MinValue));
        registry.RegisterNativeSharedProperty(type, "MaxValue", static (_, _) => Value.Decimal(decimal.MaxValue));
        // MaxScale is the largest number of decimal places a .NET decimal can carry. It is the
        // same bound that Places enforces for Round.
        registry.RegisterNativeSharedProperty(type, "MaxScale", static (_, _) => Value.Int(28));
        // Scale reads the stored number of decimal places, which trailing zeros keep: 1.50 has
        // Scale 2 and 1.5 has Scale 1.
        registry.RegisterNativeProperty(type, "Scale", static (_, args) => Value.Int(Number(args[0]).Scale));

        // Without a culture argument the invariant culture is used, so the decimal separator is
        // '.' whatever the host's locale.
        registry.RegisterNativeMethod(type, "ToString", 0, static (_, args) => Value.Str(Number(args[0]).ToString(CultureInfo.InvariantCulture)));
        registry.RegisterNativeMethod(type, "ToString", 1, static (_, args) => Value.Str(Format(Number(args[0]), args[1].AsString, CultureInfo.InvariantCulture)));
        // IntegerMethods.Culture turns the script's culture argument into a CultureInfo. Format
        // maps an invalid format string to InvalidArgument.
        registry.RegisterNativeMethod(type, "ToString", 2, static (_, args) => Value.Str(Format(Number(args[0]), args[1].AsString, IntegerMethods.Culture(args[2]))));
        // The cast to Double may lose digits: 0.1m becomes the nearest Double.
        registry.RegisterNativeMethod(type, "ToDouble", 0, static (_, args) => Value.Dbl((double)Number(args[0])));
        registry.RegisterNativeMethod(type, "ToInteger", 0, static (_, args) =>
        {
            // Truncate drops the fraction toward zero before the range check, so 2.9 gives 2 and
            // -2.9 gives -2. The call fails only when the whole part is beyond the 64-bit range.
            var whole = decimal.Truncate(Number(args[0]));
            return whole is >= long.MinValue and <= long.MaxValue
                ? Value.Int((long)whole)
                : throw new RuntimeError($"Decimal {whole} is out of the Integer range.", SourceLocation.None, ErrorCategory.InvalidArgument);
        });
        registry.RegisterNativeMethod(type, "ToCurrency", 0, static (_, args) =>
        {
            var value = Number(args[0]);
            // Currency holds a long count of ten-thousandths, and From divides it by 10,000, so
            // the value is scaled up here and must come out whole. For example, 1.2345 becomes
            // 12345 and fits, while 1.23456 becomes 12345.6 and is rejected rather than rounded.
            var scaled = value * 10_000m;
            return decimal.Truncate(scaled) == scaled && scaled is >= long.MinValue and <= long.MaxValue
                ? Value.Currency((long)scaled)
                : throw new RuntimeError($"Decimal {value} does not fit Currency exactly.", SourceLocation.None, ErrorCategory.InvalidArgument);
        });
        registry.RegisterNativeMethod(type, "Abs", 0, static (_, args) => Value.Decimal(Math.Abs(Number(args[0]))));
        registry.RegisterNativeMethod(type, "Ceiling", 0, static (_, args) => Value.Decimal(decimal.Ceiling(Number(args[0]))));
        registry.RegisterNativeMethod(type, "Floor", 0, static (_, args) => Value.Decimal(decimal.Floor(Number(args[0]))));
        registry.RegisterNativeMethod(type, "Truncate", 0, static (_, args) => Value.Decimal(decimal.Truncate(Number(args[0]))));
        // Sign returns -1, 0 or 1 as an Integer.
        registry.RegisterNativeMethod(type, "Sign", 0, static (_, args) => Value.Int(Math.Sign(Number(args[0]))));
        registry.RegisterNativeMethod(type, "Clamp", 2, static (_, args) =>
        {
            // args[0] is the receiver, so Clamp's two script arguments are args[1] and args[2].
            // All three must be Decimals, because Number does not widen.
            decimal value = Number(args[0]), min = Number(args[1]), max = Number(args[2]);
            // The order check comes first because Math.Clamp throws an ArgumentException when min
            // exceeds max. Here that case becomes an InvalidArgument RuntimeError instead.
            if (min > max) throw new RuntimeError("Decimal.Clamp() minimum exceeds maximum.", SourceLocation.None, ErrorCategory.InvalidArgument);
            return Value.Decimal(Math.Clamp(value, min, max));
        });
        // With no mode, rounding is to even: 2.5 becomes 2 and 3.5 becomes 4.
        registry.RegisterNativeMethod(type, "Round", 0, static (_, args) => Value.Decimal(Math.Round(Number(args[0]), 0, MidpointRounding.ToEven)));
        // Round(mode) is keyed by its signature, as Double's is, apart from Round(decimalPlaces).
        registry.RegisterNativeMethod(type, "Round", 1, static (_, args) => Value.Decimal(Math.Round(Number(args[0]), Places(args[1]), MidpointRounding.ToEven)));
        // NumericRounding.ToMidpointRounding converts the script's RoundingMode value, and the
        // number is rounded to a whole value.
        registry.RegisterNativeMethod(type, "Round/RoundingMode", 1, static (_, args) =>
            Value.Decimal(Math.Round(Number(args[0]), 0, NumericRounding.ToMidpointRounding(args[1]))));
        // Arguments are evaluated left to right, so an out-of-range place count fails before the
        // mode is converted.
        registry.RegisterNativeMethod(type, "Round", 2, static (_, args) =>
            Value.Decimal(Math.Round(Number(args[0]), Places(args[1]), NumericRounding.ToMidpointRounding(args[2]))));
        // The receiver must be a Decimal, but the other side goes through From, so comparing with
        // an Integer or a Currency works. The result is negative, zero or positive.
        registry.RegisterNativeMethod(type, "CompareTo", 1, static (_, args) => Value.Int(Number(args[0]).CompareTo(From(args[1]))));

        // When the helper returns null, Parse throws InvalidArgument and quotes the text as given,
        // before trimming.
        registry.RegisterNativeSharedMethod(type, "Parse", 1, static (_, args) => Value.Decimal(Parse(args[0].AsString, CultureInfo.InvariantCulture)
            ?? throw new RuntimeError($"Cannot parse '{args[0].AsString}' as Decimal.", SourceLocation.None, ErrorCategory.InvalidArgument)));
        registry.RegisterNativeSharedMethod(type, "Parse", 2, static (_, args) => Value.Decimal(Parse(args[0].AsString, IntegerMethods.Culture(args[1]))
            ?? throw new RuntimeError($"Cannot parse '{args[0].AsString}' as Decimal.", SourceLocation.None, ErrorCategory.InvalidArgument)));
        // TryParse writes the parsed value (zero on failure) through its ByRef argument.
        registry.RegisterNativeSharedMethod(type, "TryParse", 2, static (execution, args) => TryParse(execution, Parse(args[0].AsString, CultureInfo.InvariantCulture), args[1]));
        registry.RegisterNativeSharedMethod(type, "TryParse", 3, static (execution, args) => TryParse(execution, Parse(args[0].AsString, IntegerMethods.Culture(args[1])), args[2]));
        // FromDouble and FromCurrency share From, so each also accepts an Integer or a Decimal. A
        // NaN, an infinity or a Double that is too large gives InvalidArgument.
        registry.RegisterNativeSharedMethod(type, "FromDouble", 1, static (_, args) => Value.Decimal(From(args[0])));
        registry.RegisterNativeSharedMethod(type, "FromCurrency", 1, static (_, args) => Value.Decimal(From(args[0])));
    }

    /// <summary>
    /// Number requires an actual Decimal and never converts. It guards the receiver of the instance
    /// natives and the operand of negation.
    /// </summary>
    private static decimal Number(Value value) => value.IsDecimal
        ? value.AsDecimal
        : throw new RuntimeError($"Expected Decimal, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>An Integer, Double, Currency or Decimal as a Decimal; a Double must be finite and in range.</summary>
    private static decimal From(Value value)
    {
        if (value.IsDecimal) return value.AsDecimal;
        // An Integer converts exactly, because every 64-bit value fits in a decimal.
        if (value.IsIntegral) return value.AsIntegral;
        // Currency is a count of ten-thousandths, so 12345 becomes 1.2345.
        if (value.IsCurrency) return value.AsCurrency / 10_000m;
        if (value.IsDouble)
        {
            try
            {
                // A NaN or an infinity takes the same OverflowException path as an out-of-range
                // finite Double such as 1e30. All three give one InvalidArgument message.
                return double.IsFinite(value.AsDouble) ? (decimal)value.AsDouble : throw new OverflowException();
            }
            catch (OverflowException)
            {
                throw new RuntimeError($"{value.AsDouble} is outside the Decimal range.", SourceLocation.None, ErrorCategory.InvalidArgument);
            }
        }
        // Any other type is a TypeMismatch. Strings are not parsed here.
        throw new RuntimeError($"Cannot convert {value.TypeName} to Decimal.", SourceLocation.None, ErrorCategory.TypeMismatch);
    }

    /// <summary>
    /// The operation runs lazily, so both From's conversions and the decimal operator run inside
    /// the try. Only divide-by-zero and overflow are translated, so a TypeMismatch raised by From
    /// passes through unchanged.
    /// </summary>
    private static Value Arithmetic(Func<decimal> operation)
    {
        try
        {
            return Value.Decimal(operation());
        }
        catch (DivideByZeroException)
        {
            // Both / and % by zero end up here.
            throw new RuntimeError("Division by zero.", SourceLocation.None, ErrorCategory.DivisionByZero);
        }
        catch (OverflowException)
        {
            // Overflow happens, for example, when decimal.MaxValue + 1 exceeds the 96-bit range.
            throw new RuntimeError("Decimal result is out of range.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>
    /// The range is checked on the 64-bit value before the cast, so a huge count such as 2^40
    /// cannot wrap into range.
    /// </summary>
    private static int Places(Value value) => value.AsInt is >= 0 and <= 28
        ? (int)value.AsInt
        : throw new RuntimeError($"Decimal rounds to 0-28 decimal places, not {value.AsInt}.", SourceLocation.None, ErrorCategory.InvalidArgument);

    private static string Format(decimal value, string format, CultureInfo culture)
    {
        try
        {
            return value.ToString(format, culture);
        }
        catch (FormatException)
        {
            throw new RuntimeError($"'{format}' is not a Decimal format.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>
    /// NumberStyles.Number allows a sign, thousands separators and a decimal point. AllowExponent
    /// adds forms such as 1.5E3, which yields 1500. Text that cannot be read returns null.
    /// </summary>
    private static decimal? Parse(string text, CultureInfo culture) =>
        decimal.TryParse(text.Trim(), NumberStyles.Number | NumberStyles.AllowExponent, culture, out var value) ? value : null;

    private static Value TryParse(ITelsarenExecution execution, decimal? parsed, Value target)
    {
        // The target is written on both paths, so after a failed TryParse the script's variable
        // never keeps its earlier value.
        execution.SetByRefValueFromNative(target, Value.Decimal(parsed ?? 0m));
        return Value.Bool(parsed.HasValue);
    }
}
