/*
 * Exposes the script Currency type as natives on a registry. Each value is carried as a long count
 * of ten-thousandths. ToAmount or Amount turns it into a decimal, the work is done in decimal, and
 * FromAmount brings the result back by rounding to the nearest ten-thousandth and refusing
 * anything outside the long range. Arithmetic turns decimal overflow into a range error, and
 * Quotient adds the zero-divisor check. Parse and TryParse share one helper that returns null
 * instead of throwing, so each entry point chooses between raising an error and writing a ByRef
 * result.
 */
using System.Globalization;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Currency: a fixed-point amount stored as a 64-bit count of ten-thousandths. Arithmetic runs in
/// decimal and results are rounded to four places with banker's rounding; a result that does not
/// fit raises an error.
/// </summary>
internal static class CurrencyMethods
{
    /// <summary>
    /// Ten-thousandths per unit: a raw count of 12,345 is an amount of 1.2345.
    /// </summary>
    private const decimal ScaleFactor = 10_000m;

    /// <summary>
    /// The VM overload only wraps the VM in a registry, so both overloads register the same
    /// natives.
    /// </summary>
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        const string type = "Currency";
        // A value type is made by its class's shared Constructor natives, given the arguments alone.
        registry.RegisterNativeSharedMethod(type, "Constructor", 0, static (_, _) => Value.Currency(0));
        // The one-argument constructor accepts any operand Amount can read, so an Integer 3 gives
        // a raw count of 30,000 and a Double is rounded to four places.
        registry.RegisterNativeSharedMethod(type, "Constructor", 1, static (_, args) => FromAmount(Amount(args[0])));
        // Currency plus or minus Currency, scaled by a number, divided by a number (a Currency) or by
        // Currency (their ratio, a Double).
        NumericHelpers.RegisterOperators(registry, type, static (left, right) => Amount(left).CompareTo(Amount(right)),
            static value => FromAmount(-ToAmount(value)),
            ("Add", static (left, right) => FromAmount(Arithmetic(() => Amount(left) + Amount(right)))),
            ("Subtract", static (left, right) => FromAmount(Arithmetic(() => Amount(left) - Amount(right)))),
            ("Multiply", static (left, right) => FromAmount(Arithmetic(() => Amount(left) * Amount(right)))),
            ("Divide", static (left, right) => left.IsCurrency && right.IsCurrency
                ? Value.Dbl((double)Quotient(ToAmount(left), ToAmount(right)))
                : FromAmount(Quotient(Amount(left), Amount(right)))));
        // ScaledValue exposes the raw count, so an amount of 1.5 reads as 15,000.
        registry.RegisterNativeProperty(type, "ScaledValue", static (_, args) => Value.Int(args[0].AsCurrency));
        registry.RegisterNativeSharedProperty(type, "Zero", static (_, _) => Value.Currency(0));
        // MinValue and MaxValue are the long extremes, amounts of -922337203685477.5808 and
        // 922337203685477.5807.
        registry.RegisterNativeSharedProperty(type, "MinValue", static (_, _) => Value.Currency(long.MinValue));
        registry.RegisterNativeSharedProperty(type, "MaxValue", static (_, _) => Value.Currency(long.MaxValue));
        // The number of decimal places every amount carries, matching ScaleFactor.
        registry.RegisterNativeSharedProperty(type, "Scale", static (_, _) => Value.Int(4));

        // The 0.#### pattern drops trailing zeros, and drops the point when nothing follows it, so
        // 1.5000 prints as 1.5 and 2 as 2, always with a dot as separator.
        registry.RegisterNativeMethod(type, "ToString", 0, static (_, args) => Value.Str(ToAmount(args[0]).ToString("0.####", CultureInfo.InvariantCulture)));
        // A .NET numeric format is applied to the decimal amount; a format it cannot use surfaces
        // as the InvalidArgument error raised in Format.
        registry.RegisterNativeMethod(type, "ToString", 1, static (_, args) => Value.Str(Format(args[0], args[1].AsString, CultureInfo.InvariantCulture)));
        registry.RegisterNativeMethod(type, "ToString", 2, static (_, args) => Value.Str(Format(args[0], args[1].AsString, IntegerMethods.Culture(args[2]))));
        registry.RegisterNativeMethod(type, "ToDouble", 0, static (_, args) => Value.Dbl((double)ToAmount(args[0])));
        registry.RegisterNativeMethod(type, "Abs", 0, static (_, args) => FromAmount(Math.Abs(ToAmount(args[0]))));
        // With no arguments the amount is rounded to a whole value with banker's rounding: 2.5
        // becomes 2 and 3.5 becomes 4.
        registry.RegisterNativeMethod(type, "Round", 0, static (_, args) => FromAmount(Math.Round(ToAmount(args[0]), 0, MidpointRounding.ToEven)));
        // Round(mode) is keyed by its signature, as Double's is, apart from Round(decimalPlaces).
        registry.RegisterNativeMethod(type, "Round", 1, static (_, args) =>
            FromAmount(Math.Round(ToAmount(args[0]), Places(args[1]), MidpointRounding.ToEven)));
        // NumericRounding turns the mode argument into a MidpointRounding, and the amount is
        // rounded to a whole value with it.
        registry.RegisterNativeMethod(type, "Round/RoundingMode", 1, static (_, args) =>
            FromAmount(Math.Round(ToAmount(args[0]), 0, NumericRounding.ToMidpointRounding(args[1]))));
        // Places and mode together: the amount is rounded to the given 0 to 4 places using the
        // mode's midpoint rule.
        registry.RegisterNativeMethod(type, "Round", 2, static (_, args) =>
            FromAmount(Math.Round(ToAmount(args[0]), Places(args[1]), NumericRounding.ToMidpointRounding(args[2]))));
        registry.RegisterNativeMethod(type, "Multiply", 1, static (_, args) =>
        {
            // Both operands are read before the lambda, so a wrong receiver or a non-numeric
            // factor reports its type error directly, while overflow in the product becomes the
            // range error.
            decimal amount = ToAmount(args[0]), factor = Amount(args[1]);
            return FromAmount(Arithmetic(() => amount * factor));
        });
        // This method takes any numeric divisor and always answers a Currency, unlike the operator
        // on two Currencies: 10 divided by 3 gives 3.33333…, rounded by FromAmount to 3.3333.
        registry.RegisterNativeMethod(type, "Divide", 1, static (_, args) => FromAmount(Quotient(ToAmount(args[0]), Amount(args[1]))));
        // Two Currency values share one scale, so their raw counts compare in the same order as
        // their amounts; any other operand goes through the exact decimal comparison.
        registry.RegisterNativeMethod(type, "CompareTo", 1, static (_, args) => args[1].IsCurrency
            ? Value.Int(args[0].AsCurrency.CompareTo(args[1].AsCurrency))
            : Value.Int(ToAmount(args[0]).CompareTo(Amount(args[1]))));

        // Parse raises an InvalidArgument error for any text the helper rejects: not a number,
        // more than four decimals, or out of range.
        registry.RegisterNativeSharedMethod(type, "Parse", 1, static (_, args) => Parse(args[0].AsString, CultureInfo.InvariantCulture) is { } parsed
            ? FromAmount(parsed)
            : throw new RuntimeError($"Cannot parse '{args[0].AsString}' as Currency.", SourceLocation.None, ErrorCategory.InvalidArgument));
        registry.RegisterNativeSharedMethod(type, "Parse", 2, static (_, args) => Parse(args[0].AsString, IntegerMethods.Culture(args[1])) is { } parsed
            ? FromAmount(parsed)
            : throw new RuntimeError($"Cannot parse '{args[0].AsString}' as Currency.", SourceLocation.None, ErrorCategory.InvalidArgument));
        // TryParse writes the parsed value (zero on failure) through its ByRef argument.
        registry.RegisterNativeSharedMethod(type, "TryParse", 2, static (execution, args) => TryParse(execution, Parse(args[0].AsString, CultureInfo.InvariantCulture), args[1]));
        registry.RegisterNativeSharedMethod(type, "TryParse", 3, static (execution, args) => TryParse(execution, Parse(args[0].AsString, IntegerMethods.Culture(args[1])), args[2]));
        registry.RegisterNativeSharedMethod(type, "FromDouble", 1, static (_, args) =>
        {
            // NaN and infinities are refused with their own message. A finite double too large for
            // decimal overflows in the cast and becomes the range error. Any other value is
            // rounded to four places, so 0.12345 scales to 1234.5 and rounds to 1234, an amount of
            // 0.1234.
            var value = args[0].AsNumber;
            return double.IsFinite(value)
                ? FromAmount(Arithmetic(() => (decimal)value))
                : throw new RuntimeError("Currency.FromDouble needs a finite number.", SourceLocation.None, ErrorCategory.InvalidArgument);
        });
    }

    /// <summary>
    /// ToAmount insists on a Currency receiver; dividing the raw count by the scale is exact in
    /// decimal, so 15,000 gives 1.5 with no rounding.
    /// </summary>
    private static decimal ToAmount(Value value) => value.IsCurrency
        ? value.AsCurrency / ScaleFactor
        : throw new RuntimeError($"Expected Currency, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>A Number, Decimal or Currency operand as an exact decimal amount.</summary>
    private static decimal Amount(Value value) => value.IsCurrency ? ToAmount(value)
        : value.IsDecimal ? value.AsDecimal
        : value.IsIntegral ? value.AsIntegral
        : value.IsDouble && double.IsFinite(value.AsDouble) ? (decimal)value.AsDouble
        : throw new RuntimeError($"Expected a number, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>
    /// FromAmount is the single route back to a Currency. It scales by ten thousand, rounds half to
    /// even and keeps the result only if it fits a long: 1.23455 scales to 12345.5 and becomes
    /// 12346, and 0.00005 scales to 0.5 and becomes 0.
    /// </summary>
    private static Value FromAmount(decimal amount)
    {
        var scaled = Math.Round(amount * ScaleFactor, 0, MidpointRounding.ToEven);
        // The range test is made on the decimal before the cast, because an explicit
        // decimal-to-long cast out of range would throw OverflowException here, outside
        // Arithmetic.
        return scaled is >= long.MinValue and <= long.MaxValue
            ? Value.Currency((long)scaled)
            : throw new RuntimeError("Currency result is out of range.", SourceLocation.None, ErrorCategory.InvalidArgument);
    }

    /// <summary>
    /// Arithmetic runs a decimal operation and turns the OverflowException that decimal raises on
    /// overflow into the script's range error.
    /// </summary>
    private static decimal Arithmetic(Func<decimal> operation)
    {
        try
        {
            return operation();
        }
        catch (OverflowException)
        {
            throw new RuntimeError("Currency result is out of range.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>
    /// Decimal division by zero throws DivideByZeroException, which Arithmetic does not catch, so
    /// the divisor is checked first to give the DivisionByZero category.
    /// </summary>
    private static decimal Quotient(decimal amount, decimal divisor) => divisor == 0
        ? throw new RuntimeError("Currency division by zero.", SourceLocation.None, ErrorCategory.DivisionByZero)
        : Arithmetic(() => amount / divisor);

    /// <summary>
    /// Only 0 to 4 places are accepted, since an amount never holds more than four; 5 or -1 raises
    /// an error that names the value.
    /// </summary>
    private static int Places(Value value) => value.AsInt is >= 0 and <= 4
        ? (int)value.AsInt
        : throw new RuntimeError($"Currency rounds to 0-4 decimal places, not {value.AsInt}.", SourceLocation.None, ErrorCategory.InvalidArgument);

    /// <summary>
    /// A FormatException from the format string becomes an InvalidArgument error; ToAmount still
    /// rejects a non-Currency receiver with its own type error.
    /// </summary>
    private static string Format(Value value, string format, CultureInfo culture)
    {
        try
        {
            return ToAmount(value).ToString(format, culture);
        }
        catch (FormatException)
        {
            throw new RuntimeError($"'{format}' is not a Currency format.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>
    /// Text is trimmed and read with NumberStyles.Number, which takes a sign, group separators and
    /// the culture's decimal point but no currency symbol. An amount that changes when rounded to
    /// four places is refused, so 1.23456 gives null while 1.23450 is accepted. The scaled amount
    /// must also fit a long, and every failure yields null.
    /// </summary>
    private static decimal? Parse(string text, CultureInfo culture) =>
        decimal.TryParse(text.Trim(), NumberStyles.Number, culture, out var amount) && Math.Round(amount, 4) == amount
            && amount * ScaleFactor is >= long.MinValue and <= long.MaxValue
            ? amount
            : null;

    /// <summary>
    /// On failure the ByRef target receives a zero Currency, and the returned Bool tells the script
    /// which case occurred.
    /// </summary>
    private static Value TryParse(ITelsarenExecution execution, decimal? parsed, Value target)
    {
        execution.SetByRefValueFromNative(target, parsed is { } amount ? FromAmount(amount) : Value.Currency(0));
        return Value.Bool(parsed.HasValue);
    }
}
