/*
 * Native members of the 64-bit Integer type. Instance members take the receiver in args[0] and
 * further arguments after it. Number checks each operand is integral, and Checked turns a .NET
 * overflow into a script InvalidArgument error. Parse, TryParse, FromHex and FromBinary are shared
 * methods. They accept an optional Locale, which Culture turns into a .NET CultureInfo by reading
 * the Locale's "$identifier" field.
 */
using System.Globalization;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Integer (64-bit): arithmetic helpers, bit operations, conversions, formatting and parsing.
/// Results that do not fit an Integer raise an error instead of wrapping.
/// </summary>
internal static class IntegerMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        const string type = "Integer";
        registry.RegisterNativeSharedProperty(type, "Zero", static (_, _) => Value.Int(0));
        registry.RegisterNativeSharedProperty(type, "MaxValue", static (_, _) => Value.Int(long.MaxValue));
        registry.RegisterNativeSharedProperty(type, "MinValue", static (_, _) => Value.Int(long.MinValue));
        // Aliases that return the same bounds as MaxValue and MinValue.
        registry.RegisterNativeSharedProperty(type, "Max", static (_, _) => Value.Int(long.MaxValue));
        registry.RegisterNativeSharedProperty(type, "Min", static (_, _) => Value.Int(long.MinValue));

        registry.RegisterNativeMethod(type, "Abs", 0, static (_, args) =>
        {
            var value = Number(args[0]);
            // Math.Abs throws OverflowException for long.MinValue, which has no positive
            // counterpart, so Abs(MinValue) raises an error.
            return Value.Int(Checked(() => Math.Abs(value), "Abs"));
        });
        registry.RegisterNativeMethod(type, "Clamp", 2, static (_, args) =>
        {
            long value = Number(args[0]), min = Number(args[1]), max = Number(args[2]);
            // Checked here because Math.Clamp would otherwise throw its own ArgumentException.
            if (min > max) throw new RuntimeError("Integer.Clamp() minimum exceeds maximum.", SourceLocation.None, ErrorCategory.InvalidArgument);
            return Value.Int(Math.Clamp(value, min, max));
        });
        // Format strings are .NET numeric formats, so "N0" on 1234567 gives "1,234,567" in the
        // invariant culture.
        registry.RegisterNativeMethod(type, "ToString", 1, static (_, args) => Value.Str(Number(args[0]).ToString(args[1].AsString, CultureInfo.InvariantCulture)));
        registry.RegisterNativeMethod(type, "ToString", 2, static (_, args) => Value.Str(Number(args[0]).ToString(args[1].AsString, Culture(args[2]))));
        // Negatives come out in 64-bit two's complement, so -1 gives "FFFFFFFFFFFFFFFF".
        registry.RegisterNativeMethod(type, "ToHex", 0, static (_, args) => Value.Str(Number(args[0]).ToString("X", CultureInfo.InvariantCulture)));
        registry.RegisterNativeMethod(type, "ToBinary", 0, static (_, args) => Value.Str(Convert.ToString(Number(args[0]), 2)));
        // Values beyond 2^53 may not convert exactly.
        registry.RegisterNativeMethod(type, "ToDouble", 0, static (_, args) => Value.Dbl(Number(args[0])));
        registry.RegisterNativeMethod(type, "BitAnd", 1, static (_, args) => Value.Int(Number(args[0]) & Number(args[1])));
        registry.RegisterNativeMethod(type, "BitOr", 1, static (_, args) => Value.Int(Number(args[0]) | Number(args[1])));
        registry.RegisterNativeMethod(type, "BitXor", 1, static (_, args) => Value.Int(Number(args[0]) ^ Number(args[1])));
        registry.RegisterNativeMethod(type, "BitNot", 0, static (_, args) => Value.Int(~Number(args[0])));
        // Only the low six bits of the count are used, as for 64-bit shifts in general.
        registry.RegisterNativeMethod(type, "ShiftLeft", 1, static (_, args) => Value.Int(Number(args[0]) << (int)(Number(args[1]) & 63)));
        // A right shift of a signed long keeps the sign, so -8 shifted by 1 gives -4.
        registry.RegisterNativeMethod(type, "ShiftRight", 1, static (_, args) => Value.Int(Number(args[0]) >> (int)(Number(args[1]) & 63)));
        registry.RegisterNativeMethod(type, "CompareTo", 1, static (_, args) => Value.Int(args[1].IsIntegral
            ? Number(args[0]).CompareTo(args[1].AsIntegral)
            : args[1].IsNumber
                ? ((double)Number(args[0])).CompareTo(args[1].AsNumber)
                : throw new RuntimeError($"Cannot compare Integer with {args[1].TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch)));
        // A negative receiver gives NaN.
        registry.RegisterNativeMethod(type, "Sqrt", 0, static (_, args) => Value.Dbl(Math.Sqrt(Number(args[0]))));
        registry.RegisterNativeMethod(type, "Sign", 0, static (_, args) => Value.Int(Math.Sign(Number(args[0]))));
        registry.RegisterNativeMethod(type, "Pow", 1, static (_, args) =>
        {
            long value = Number(args[0]), exponent = Number(args[1]);
            if (exponent < 0) throw new RuntimeError("Integer.Pow() needs a non-negative exponent.", SourceLocation.None, ErrorCategory.InvalidArgument);
            return Value.Int(Checked(() =>
            {
                long result = 1;
                // Repeated checked multiplication. For example, 2^10 gives 1024, and 2^63
                // overflows into an error. Exponent 0 gives 1, and a zero result ends the loop
                // early.
                for (long i = 0; i < exponent && result != 0; i++)
                    result = checked(result * value);
                return result;
            }, "Pow"));
        });
        registry.RegisterNativeMethod(type, "IsEven", 0, static (_, args) => Value.Bool((Number(args[0]) & 1) == 0));
        registry.RegisterNativeMethod(type, "IsOdd", 0, static (_, args) => Value.Bool((Number(args[0]) & 1) != 0));

        // Whitespace is trimmed and a leading sign and thousands separators are allowed, so "
        // -1,234 " parses to -1234. A decimal point is rejected.
        registry.RegisterNativeSharedMethod(type, "Parse", 1, static (_, args) => Value.Int(Parse(args[0].AsString.Trim(), CultureInfo.InvariantCulture)
            ?? throw new RuntimeError($"Cannot parse '{args[0].AsString}' as an Integer.", SourceLocation.None, ErrorCategory.InvalidArgument)));
        registry.RegisterNativeSharedMethod(type, "Parse", 2, static (_, args) => Value.Int(Parse(args[0].AsString, Culture(args[1]))
            ?? throw new RuntimeError($"Cannot parse '{args[0].AsString}' as an Integer.", SourceLocation.None, ErrorCategory.InvalidArgument)));
        // TryParse writes the parsed value (zero on failure) through its ByRef argument.
        registry.RegisterNativeSharedMethod(type, "TryParse", 2, static (execution, args) =>
            TryParse(execution, Parse(args[0].AsString.Trim(), CultureInfo.InvariantCulture), args[1]));
        registry.RegisterNativeSharedMethod(type, "TryParse", 3, static (execution, args) =>
            TryParse(execution, Parse(args[0].AsString, Culture(args[1])), args[2]));
        registry.RegisterNativeSharedMethod(type, "FromHex", 1, static (_, args) => Value.Int(FromBase(args[0].AsString, "0x", 16)));
        registry.RegisterNativeSharedMethod(type, "FromBinary", 1, static (_, args) => Value.Int(FromBase(args[0].AsString, "0b", 2)));
    }

    private static long Number(Value value) => value.IsIntegral
        ? value.AsIntegral
        : throw new RuntimeError($"Expected Integer, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static long Checked(Func<long> operation, string member)
    {
        try
        {
            return operation();
        }
        catch (OverflowException)
        {
            throw new RuntimeError($"Integer.{member}() result is out of range.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    private static long? Parse(string text, CultureInfo culture) =>
        long.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands,
            culture, out var value) ? value : null;

    private static Value TryParse(ITelsarenExecution execution, long? parsed, Value target)
    {
        // The ByRef target receives 0 on failure, and the Boolean result reports whether parsing
        // succeeded.
        execution.SetByRefValueFromNative(target, Value.Int(parsed ?? 0));
        return Value.Bool(parsed.HasValue);
    }

    /// <summary>Digits in the base, with or without the literal's prefix ("0xFF", "FF"; "0b101", "101").</summary>
    private static long FromBase(string text, string prefix, int numberBase)
    {
        var digits = text.Trim();
        // The prefix is compared case-insensitively, so "0XFF" also gives 255.
        if (digits.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) digits = digits[prefix.Length..];
        try
        {
            // An empty or prefix-only string is routed through the same error as invalid digits.
            // Convert reads a full-width hex value as two's complement, so "FFFFFFFFFFFFFFFF"
            // gives -1.
            return digits.Length > 0 ? Convert.ToInt64(digits, numberBase) : throw new FormatException();
        }
        catch (Exception error) when (error is FormatException or OverflowException or ArgumentException)
        {
            throw new RuntimeError($"'{text}' is not a base-{numberBase} Integer.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>The culture a Locale value names.</summary>
    internal static CultureInfo Culture(Value locale) =>
        locale.IsObject && locale.AsObject.TryGetField("$identifier", out var identifier) && identifier.IsString
            ? CultureInfo.GetCultureInfo(identifier.AsString)
            : throw new RuntimeError("Expected a Locale.", SourceLocation.None, ErrorCategory.TypeMismatch);
}
