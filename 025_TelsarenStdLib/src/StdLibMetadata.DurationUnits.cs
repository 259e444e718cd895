/*
 * Registers unit methods on a numeric type so that its values can be turned into Duration values.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{

    /// <summary>
    /// Takes the target type by name, so the same five units can go on any numeric type; each unit
    /// has no parameters and returns a Duration.
    /// </summary>
    static void RegisterDurationUnitMethods(BuiltInTypeRegistry r, string numericType)
    {
        r.RegisterMethod(numericType, "Milliseconds", [], TypeSymbol.Duration, false, "Returns this many milliseconds as a Duration.");
        r.RegisterMethod(numericType, "Seconds", [], TypeSymbol.Duration, false, "Returns this many seconds as a Duration.");
        r.RegisterMethod(numericType, "Minutes", [], TypeSymbol.Duration, false, "Returns this many minutes as a Duration.");
        r.RegisterMethod(numericType, "Hours", [], TypeSymbol.Duration, false, "Returns this many hours as a Duration.");
        r.RegisterMethod(numericType, "Days", [], TypeSymbol.Duration, false, "Returns this many days as a Duration.");
    }
}
