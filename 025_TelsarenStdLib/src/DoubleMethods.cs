/*
 * Registers the script-visible Double members with a native registry: instance methods whose
 * receiver arrives in args[0], shared methods and properties on the type itself, and, when the
 * registry supports it, a second set of direct unary fast paths. The VM overload wraps the VM in a
 * VmNativeRegistry and hands it to the interface overload, so both routes register the same table.
 */
using System.Globalization;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>Native methods and shared properties for the Double type.</summary>
internal static partial class DoubleMethods
{
    public static void Register(VM.VM vm)
    {
        Register((IExecutionNativeRegistry)new VmNativeRegistry(vm));
    }

    internal static void Register(IExecutionNativeRegistry vm)
    {
        // For instance methods the count excludes the receiver: args[0] is the Double itself, so
        // Clamp with count 2 reads its bounds from args[1] and args[2].
        vm.RegisterNativeMethod("Double", "Abs", 0, (_, args) => Value.Dbl(Math.Abs(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Ceiling", 0, (_, args) => Value.Dbl(Math.Ceiling(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Floor", 0, (_, args) => Value.Dbl(Math.Floor(args[0].AsDouble)));
        // Halves round away from zero here, so 2.5 gives 3 and -2.5 gives -3.
        vm.RegisterNativeMethod("Double", "Round", 0, (_, args) => Value.Dbl(NumericHelpers.RoundMode(args[0].AsDouble, 0, RoundingMode.MidpointAwayFromZero, "Double.Round")));
        // Math.Round with a digit count uses its default to-even midpoint rule, so 2.5 with 0
        // digits gives 2. Math.Round rejects digit counts outside 0 to 15, and the checked cast
        // throws if the integer does not fit in an int.
        vm.RegisterNativeMethod("Double", "Round", 1, (_, args) => Value.Dbl(Math.Round(args[0].AsDouble, checked((int)args[1].AsInt)!)));
        // A distinct name keeps this mode overload from sharing a key with the one-argument digits
        // overload; here args[1] becomes a rounding mode instead of a digit count.
        vm.RegisterNativeMethod("Double", "Round/RoundingMode", 1, (_, args) => Value.Dbl(NumericHelpers.RoundMode(args[0].AsDouble, 0, ToModeDouble(args[1]), "Double.Round(RoundingMode)")));
        vm.RegisterNativeMethod("Double", "Round", 2, (_, args) => Value.Dbl(NumericHelpers.RoundMode(args[0].AsDouble, checked((int)args[1].AsInt)!, ToModeDouble(args[2]), "Double.Round")));
        vm.RegisterNativeMethod("Double", "Clamp", 2, (_, args) => Value.Dbl(Math.Clamp(args[0].AsDouble, args[1].AsDouble, args[2].AsDouble)));
        vm.RegisterNativeMethod("Double", "ToString", 1, (_, args) => Value.Str(args[0].AsDouble.ToString(args[1].AsString, CultureInfo.InvariantCulture)));
        vm.RegisterNativeMethod("Double", "ToString", 2, (_, args) => Value.Str(args[0].AsDouble.ToString(args[1].AsString, CultureForCode(args[2].AsString))));
        // The checked conversion throws OverflowException for NaN, infinities and values beyond
        // the long range; otherwise it truncates toward zero, so 3.9 gives 3 and -3.9 gives -3.
        vm.RegisterNativeMethod("Double", "ToInteger", 0, (_, args) => Value.Int(checked((long)args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "CompareTo", 1, (_, args) => Value.Int(args[0].AsDouble.CompareTo(args[1].AsDouble)));
        vm.RegisterNativeMethod("Double", "Sin", 0, (_, args) => Value.Dbl(Math.Sin(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Cos", 0, (_, args) => Value.Dbl(Math.Cos(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Tan", 0, (_, args) => Value.Dbl(Math.Tan(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Asin", 0, (_, args) => Value.Dbl(Math.Asin(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Acos", 0, (_, args) => Value.Dbl(Math.Acos(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Atan", 0, (_, args) => Value.Dbl(Math.Atan(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Sqrt", 0, (_, args) => Value.Dbl(Math.Sqrt(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Cbrt", 0, (_, args) => Value.Dbl(Math.Cbrt(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Log", 0, (_, args) => Value.Dbl(Math.Log(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Log10", 0, (_, args) => Value.Dbl(Math.Log10(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Log2", 0, (_, args) => Value.Dbl(Math.Log2(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Exp", 0, (_, args) => Value.Dbl(Math.Exp(args[0].AsDouble)));
        // Math.Sign throws ArithmeticException when the value is NaN.
        vm.RegisterNativeMethod("Double", "Sign", 0, (_, args) => Value.Int(Math.Sign(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "Truncate", 0, (_, args) => Value.Dbl(Math.Truncate(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "IsNaN", 0, (_, args) => Value.Bool(double.IsNaN(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "IsInfinity", 0, (_, args) => Value.Bool(double.IsInfinity(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "IsFinite", 0, (_, args) => Value.Bool(double.IsFinite(args[0].AsDouble)));
        vm.RegisterNativeMethod("Double", "ToRadians", 0, (_, args) => Value.Dbl(args[0].AsDouble * Math.PI / 180.0));
        vm.RegisterNativeMethod("Double", "ToDegrees", 0, (_, args) => Value.Dbl(args[0].AsDouble * 180.0 / Math.PI));
        // Shared methods have no receiver, so args[0] is already the first argument and the count
        // includes it. Parse's default style also allows thousands separators, so "1,000" parses
        // here but fails in TryParse, which uses NumberStyles.Float alone.
        vm.RegisterNativeSharedMethod("Double", "Parse", 1, (_, args) => Value.Dbl(double.Parse(args[0].AsString, CultureInfo.InvariantCulture)));
        vm.RegisterNativeSharedMethod("Double", "Parse", 2, (_, args) => Value.Dbl(double.Parse(args[0].AsString, CultureForCode(args[1].AsString))));
        // The && short-circuits, so the output argument is written only when parsing succeeds.
        vm.RegisterNativeSharedMethod("Double", "TryParse", 2, (_, args) => Value.Bool(double.TryParse(args[0].AsString, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && SetDouble(args[1], parsed)));
        vm.RegisterNativeSharedMethod("Double", "TryParse", 3, (_, args) => Value.Bool(double.TryParse(args[0].AsString, NumberStyles.Float, CultureForCode(args[1].AsString), out double parsed) && SetDouble(args[2], parsed)));
        vm.RegisterNativeSharedProperty("Double", "Zero", (_, _) => Value.Dbl(0));
        vm.RegisterNativeSharedProperty("Double", "MaxValue", (_, _) => Value.Dbl(double.MaxValue));
        vm.RegisterNativeSharedProperty("Double", "MinValue", (_, _) => Value.Dbl(double.MinValue));
        // Max and Min return the same values as MaxValue and MinValue; MinValue is the most
        // negative finite double, not the smallest positive one.
        vm.RegisterNativeSharedProperty("Double", "Max", (_, _) => Value.Dbl(double.MaxValue));
        vm.RegisterNativeSharedProperty("Double", "Min", (_, _) => Value.Dbl(double.MinValue));
        vm.RegisterNativeSharedProperty("Double", "NaN", (_, _) => Value.Dbl(double.NaN));
        vm.RegisterNativeSharedProperty("Double", "Infinity", (_, _) => Value.Dbl(double.PositiveInfinity));

        // Registries that also implement IExecutionDoubleUnaryRegistry get these operations again
        // as delegates taking the double directly rather than an argument array; each shares its
        // name with a method registered above.
        if (vm is IExecutionDoubleUnaryRegistry unary)
        {
            unary.RegisterDoubleUnary("Abs", x => Value.Dbl(Math.Abs(x)));
            unary.RegisterDoubleUnary("Ceiling", x => Value.Dbl(Math.Ceiling(x)));
            unary.RegisterDoubleUnary("Floor", x => Value.Dbl(Math.Floor(x)));
            unary.RegisterDoubleUnary("Truncate", x => Value.Dbl(Math.Truncate(x)));
            unary.RegisterDoubleUnary("Sqrt", x => Value.Dbl(Math.Sqrt(x)));
            unary.RegisterDoubleUnary("ToInteger", x => Value.Int((long)x));
        }
    }
}
