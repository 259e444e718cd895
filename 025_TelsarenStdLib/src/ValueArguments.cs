using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Argument checks the native groups share, in the forms their callers use: a number as Double,
/// an Array argument, an Integer element.
/// </summary>
internal static class ValueArguments
{
    /// <summary>An Integer, Double or Decimal as a Double; False for any other value.</summary>
    public static bool TryToDouble(this Value value, out double number)
    {
        if (value.IsNumber) { number = value.AsNumber; return true; }
        if (value.IsDecimal) { number = (double)value.AsDecimal; return true; }
        number = 0;
        return false;
    }

    public static void RequireList(this ITelsarenExecution execution, Value value, string member, string parameter,
        int minimumCount, out TelsarenArray list)
    {
        list = value.IsArray
            ? value.AsArray
            : throw new RuntimeError($"{member}: {parameter} must be an Array, not {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);
        if (list.Count < minimumCount)
            throw new RuntimeError($"{member}: {parameter} needs at least {minimumCount} elements.", SourceLocation.None, ErrorCategory.InvalidArgument);
    }

    public static void RequireIntElement(this ITelsarenExecution execution, Value element, string member, string name, out long value)
        => value = element.IsIntegral
            ? element.AsIntegral
            : element.IsColour
                ? element.AsColour
                : throw new RuntimeError($"{member}: {name} must be an Integer, not {element.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);
}
