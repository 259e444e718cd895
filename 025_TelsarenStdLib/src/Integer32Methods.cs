/*
 * Registers the native members of two 32-bit integer script types, signed Integer32 and unsigned
 * UInteger32, from one body run once per signedness flag. Local helpers capture that flag and the
 * type name: number checks an argument's exact type and widens it to a long, make rebuilds a
 * result through IntegralValues.FromBits, and format and parse wrap the .NET routines. Each
 * registered lambda goes through these helpers and computes in 64 bits. Instance methods get the
 * receiver as args[0], so a registered arity of 1 reads args[1].
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class Integer32Methods
{
    public static void Register(VM.VM vm)
    {
        // Wraps the VM in a registry adapter so both entry points share the registry-based path.
        Register(new VmNativeRegistry(vm));
    }

    internal static void Register(IExecutionNativeRegistry registry)
    {
        // Each call builds its own closures, so the signed and unsigned members never share a
        // captured flag or type name.
        RegisterType(registry, false);
        RegisterType(registry, true);
    }

    private static void RegisterType(IExecutionNativeRegistry registry, bool unsigned)
    {
        string type = unsigned ? "UInteger32" : "Integer32";
        Value make(long value) => IntegralValues.FromBits(value, unsigned);
        // Demands the exact current type, so a UInteger32 member given an Integer32 argument
        // throws TypeMismatch.
        long number(Value value)
        {
            if (unsigned ? !value.IsUInt32 : !value.IsInt32)
                throw new RuntimeError($"Expected {type}, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);
            return value.AsIntegral;
        }
        string format(Value value, string? format, System.Globalization.CultureInfo culture)
            => unsigned
                ? FormattingSupport.Apply((uint)number(value), format, culture, type,
                    (value, pattern, provider) => value.ToString(pattern, provider))
                : FormattingSupport.Apply((int)number(value), format, culture, type,
                    (value, pattern, provider) => value.ToString(pattern, provider));
        // Parses into a long and then range-checks it for the current type. The invariant path
        // allows only a leading sign, so callers trim first. The locale path also accepts
        // surrounding whitespace and thousands separators.
        Value parse(string text, System.Globalization.CultureInfo culture, bool locale, bool tryParse, out bool success)
        {
            long fastValue;
            var parsed = locale
                ? long.TryParse(text, System.Globalization.NumberStyles.AllowLeadingWhite
                      | System.Globalization.NumberStyles.AllowTrailingWhite
                      | System.Globalization.NumberStyles.AllowLeadingSign
                      | System.Globalization.NumberStyles.AllowThousands,
                      culture, out fastValue)
                : long.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out fastValue);
            // Example: "4294967295" parses as a long but fails Fits for Integer32, while
            // UInteger32 accepts it.
            success = parsed && IntegralTypes.Fits(fastValue, type);
            // Only the Parse forms throw; the TryParse forms fall through and get zero with
            // success false.
            if (!success && !tryParse) throw new RuntimeError($"Cannot parse '{text}' as {type}.", SourceLocation.None, ErrorCategory.InvalidArgument);
            return make(success ? fastValue : 0);
        }
        registry.RegisterNativeSharedProperty(type, "MinValue", (_, _) => make(unsigned ? 0 : int.MinValue));
        registry.RegisterNativeSharedProperty(type, "MaxValue", (_, _) => make(unsigned ? uint.MaxValue : int.MaxValue));
        registry.RegisterNativeSharedProperty(type, "Zero", (_, _) => make(0));
        // number requires a value already of this type, so FromBits rebuilds that value through
        // make.
        registry.RegisterNativeSharedMethod(type, "FromBits", 1, (_, args) => make(number(args[0])));
        registry.RegisterNativeSharedMethod(type, "Parse", 1, (execution, args) => parse(args[0].AsString.Trim(), System.Globalization.CultureInfo.InvariantCulture, false, false, out _));
        registry.RegisterNativeSharedMethod(type, "Parse", 2, (execution, args) => parse(args[0].AsString, FormattingSupport.RequireCulture(args[1], "locale"), true, false, out _));
        // TryParse writes the parsed value (zero on failure) through its ByRef argument and returns
        // whether the text parsed.
        registry.RegisterNativeSharedMethod(type, "TryParse", 2, (execution, args) =>
        {
            // args[1] is the ByRef target that receives the parsed value.
            execution.SetByRefValueFromNative(args[1], parse(args[0].AsString.Trim(), System.Globalization.CultureInfo.InvariantCulture, false, true, out var success));
            return Value.Bool(success);
        });
        registry.RegisterNativeSharedMethod(type, "TryParse", 3, (execution, args) =>
        {
            execution.SetByRefValueFromNative(args[2], parse(args[0].AsString, FormattingSupport.RequireCulture(args[1], "locale"), true, true, out var success));
            return Value.Bool(success);
        });
        registry.RegisterNativeMethod(type, "ToInteger", 0, (_, args) => Value.Int(number(args[0])));
        registry.RegisterNativeMethod(type, "ToDouble", 0, (_, args) => Value.Dbl(number(args[0])));
        // The uint cast shows negative Integer32 values in two's complement, so -1 gives
        // "FFFFFFFF". ToBinary likewise gives 32 ones rather than a sign.
        registry.RegisterNativeMethod(type, "ToHex", 0, (_, args) => Value.Str(((uint)number(args[0])).ToString("X")));
        registry.RegisterNativeMethod(type, "ToBinary", 0, (_, args) => Value.Str(Convert.ToString((long)(uint)number(args[0]), 2)));
        // A string argument is taken as a format pattern with invariant culture; any other
        // argument must be a culture and leaves the pattern null.
        registry.RegisterNativeMethod(type, "ToString", 1, (_, args) => Value.Str(format(args[0], args[1].IsString ? args[1].AsString : null, args[1].IsString ? System.Globalization.CultureInfo.InvariantCulture : FormattingSupport.RequireCulture(args[1], "locale"))));
        registry.RegisterNativeMethod(type, "ToString", 2, (_, args) => Value.Str(format(args[0], args[1].AsString, FormattingSupport.RequireCulture(args[2], "locale"))));
        // The foreach variable is fresh per iteration, so each lambda compares against its own
        // operation name.
        foreach (var operation in new[] { "BitAnd", "BitOr", "BitXor" })
        registry.RegisterNativeMethod(type, operation, 1, (_, args) => { long a = number(args[0]), b = number(args[1]);
            return make(operation == "BitAnd" ? a & b : operation == "BitOr" ? a | b : a ^ b);
        });
        registry.RegisterNativeMethod(type, "BitNot", 0, (_, args) => make(~number(args[0])));
        foreach (var operation in new[] { "ShiftLeft", "ShiftRight" })
            registry.RegisterNativeMethod(type, operation, 1, (_, args) => make(operation == "ShiftLeft" ? number(args[0]) << (int)(number(args[1]) & 31) : number(args[0]) >> (int)(number(args[1]) & 31)));
        registry.RegisterNativeMethod(type, "Abs", 0, (_, args) => { long value = number(args[0]);
            // int.MinValue has no positive Integer32 counterpart, and unsigned values are never
            // negative.
            if (!unsigned && value == int.MinValue) throw new RuntimeError($"{type}.Abs() result is out of range.", SourceLocation.None, ErrorCategory.InvalidArgument);
            return make(Math.Abs(value));
        });
        // The receiver is args[0], so the two declared arguments, min and max, are args[1] and
        // args[2], and both must be of this type.
        registry.RegisterNativeMethod(type, "Clamp", 2, (_, args) => { long value = number(args[0]), min = number(args[1]), max = number(args[2]);
            if (min > max) throw new RuntimeError($"{type}.Clamp() minimum exceeds maximum.", SourceLocation.None, ErrorCategory.InvalidArgument);
            return make(Math.Clamp(value, min, max));
        });
        // The 64-bit difference of two 32-bit values cannot overflow, so Sign yields -1, 0 or 1.
        registry.RegisterNativeMethod(type, "CompareTo", 1, (_, args) => Value.Int(Math.Sign(number(args[0]) - number(args[1]))));
        registry.RegisterNativeMethod(type, "Sign", 0, (_, args) => Value.Int(Math.Sign(number(args[0]))));
        registry.RegisterNativeMethod(type, "IsEven", 0, (_, args) => Value.Bool((number(args[0]) & 1) == 0));
        registry.RegisterNativeMethod(type, "IsOdd", 0, (_, args) => Value.Bool((number(args[0]) & 1) != 0));
        // A negative Integer32 gives NaN, and Pow reads its exponent as a double.
        registry.RegisterNativeMethod(type, "Sqrt", 0, (_, args) => Value.Dbl(Math.Sqrt(number(args[0]))));
        registry.RegisterNativeMethod(type, "Pow", 1, (_, args) => Value.Dbl(Math.Pow(number(args[0]), args[1].AsDouble)));
    }
}
