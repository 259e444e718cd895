using System.Globalization;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>How Round settles a value exactly halfway between two results (the script's RoundingMode codes).</summary>
internal enum RoundingMode
{
    MidpointToEven = 0,
    MidpointAwayFromZero = 1
}

/// <summary>Formatting with a pattern and culture, and the culture a Locale value names.</summary>
internal static class FormattingSupport
{
    /// <summary>Formats the value; an invalid pattern is a script argument error naming the type.</summary>
    public static string Apply<T>(T value, string? format, CultureInfo culture, string typeName, Func<T, string?, IFormatProvider, string> formatter)
    {
        try
        {
            return formatter(value, format, culture);
        }
        catch (FormatException)
        {
            throw new RuntimeError($"'{format}' is not a {typeName} format.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>The culture of a Locale argument, read from its identifier.</summary>
    public static CultureInfo RequireCulture(Value locale, string parameterName) =>
        locale.IsObject && locale.AsObject.TryGetField("$identifier", out var identifier) && identifier.IsString
            ? CultureInfo.GetCultureInfo(identifier.AsString)
            : throw new RuntimeError($"The {parameterName} argument must be a Locale.", SourceLocation.None, ErrorCategory.TypeMismatch);
}

/// <summary>
/// Rounding of Doubles to a number of fractional digits under a RoundingMode, and the operators of
/// the Currency, Decimal and Duration value types.
/// </summary>
internal static class NumericHelpers
{
    private static readonly (string Name, Func<int, bool> Holds)[] Comparisons =
    [
        ("Equal", static order => order == 0), ("NotEqual", static order => order != 0),
        ("LessThan", static order => order < 0), ("GreaterThan", static order => order > 0),
        ("LessThanOrEqual", static order => order <= 0), ("GreaterThanOrEqual", static order => order >= 0),
    ];

    /// <summary>
    /// Registers a value type's operators as the runtime looks them up on its class: shared natives
    /// named Operator_Add/2 … taking both operands, the six comparisons over compare, and unary
    /// minus as Operator_Negate/1.
    /// </summary>
    public static void RegisterOperators(IExecutionNativeRegistry registry, string type, Func<Value, Value, int> compare,
        Func<Value, Value> negate, params (string Name, Func<Value, Value, Value> Apply)[] arithmetic)
    {
        foreach (var (name, apply) in arithmetic)
            registry.RegisterNativeSharedMethod(type, "Operator_" + name, 2, (_, args) => apply(args[0], args[1]));
        foreach (var (name, holds) in Comparisons)
            registry.RegisterNativeSharedMethod(type, "Operator_" + name, 2, (_, args) => Value.Bool(holds(compare(args[0], args[1]))));
        registry.RegisterNativeSharedMethod(type, "Operator_Negate", 1, (_, args) => negate(args[0]));
    }

    public static double RoundMode(double value, int digits, RoundingMode mode, string member)
    {
        if (digits is < 0 or > 15)
            throw new RuntimeError($"{member} takes 0 to 15 fractional digits, not {digits}.", SourceLocation.None, ErrorCategory.InvalidArgument);
        return Math.Round(value, digits, mode == RoundingMode.MidpointAwayFromZero ? MidpointRounding.AwayFromZero : MidpointRounding.ToEven);
    }
}

internal static partial class DoubleMethods
{
    private static RoundingMode ToModeDouble(Value mode) => mode.IsIntegral && Enum.IsDefined(typeof(RoundingMode), (int)mode.AsIntegral)
        ? (RoundingMode)(int)mode.AsIntegral
        : throw new RuntimeError($"Invalid RoundingMode value '{(mode.IsIntegral ? mode.AsIntegral : 0)}'.", SourceLocation.None, ErrorCategory.InvalidArgument);

    /// <summary>The culture of a locale code such as "en-GB".</summary>
    private static CultureInfo CultureForCode(string code)
    {
        try
        {
            return CultureInfo.GetCultureInfo(code);
        }
        catch (CultureNotFoundException)
        {
            throw new RuntimeError($"Unknown locale '{code}'.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>Writes a Double through a ByRef argument; true, so it can follow a successful TryParse.</summary>
    private static bool SetDouble(Value reference, double value)
    {
        reference.AsRef.Value = Value.Dbl(value);
        return true;
    }
}
