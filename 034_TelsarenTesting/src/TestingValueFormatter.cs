/*
 * Turns runtime values into text by switching on their runtime type. Format shows a string at the
 * top level as it is. Quote is used for the items inside arrays and dictionaries, and it calls
 * back into Format, so nested collections render recursively. TypeName gives a type label for
 * assertion messages.
 */
using System.Globalization;
using Telsaren.VM;

namespace Telsaren.Testing;

/// <summary>Renders runtime values for assertion reports and Test.Log.</summary>
internal static class TestingValueFormatter
{
    public static string Format(TestingRuntimeServices vm, Value value) => value.Type switch
    {
        TelsarenType.Nothing => "Nothing",
        TelsarenType.Boolean => value.AsBool ? "True" : "False",
        TelsarenType.String => value.AsString,
        TelsarenType.Integer or TelsarenType.Integer32 or TelsarenType.UInteger32 => value.AsIntegral.ToString(CultureInfo.InvariantCulture),
        TelsarenType.Double => value.AsDouble.ToString(CultureInfo.InvariantCulture),
        TelsarenType.Decimal => value.AsDecimal.ToString(CultureInfo.InvariantCulture),
        TelsarenType.Array => "[" + string.Join(", ", value.AsArray.Select(item => Quote(vm, item))) + "]",
        TelsarenType.Dictionary => "{" + string.Join(", ", value.AsDictionary.Keys.Select(key => Quote(vm, key))) + "}",
        TelsarenType.Object => value.AsObject.Class?.Name ?? "Object",
        TelsarenType.Class => value.AsClass.Name,
        _ => TypeName(value),
    };

    /// <summary>
    /// Only Object, Integer and Double get explicit labels. Every other type, Integer32 for
    /// example, uses its enum member name.
    /// </summary>
    public static string TypeName(Value value) => value.Type switch
    {
        TelsarenType.Object => value.AsObject.Class?.Name ?? "Object",
        TelsarenType.Integer => "Integer",
        TelsarenType.Double => "Double",
        _ => value.Type.ToString(),
    };

    /// <summary>Strings inside a collection are quoted so "1" and 1 read differently.</summary>
    private static string Quote(TestingRuntimeServices vm, Value value) =>
        value.IsString ? "\"" + value.AsString + "\"" : Format(vm, value);
}
