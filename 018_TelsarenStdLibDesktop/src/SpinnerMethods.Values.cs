/*
 * Helpers for Spinner values: shared constant values, the error text for a rejected colour, and
 * TryReadColourArgb, which accepts either a Colour value or an eight-digit hex ARGB string.
 */
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

internal static partial class SpinnerMethods
{
    private static readonly Value TrueValue = Value.True;
    private static readonly Value FalseValue = Value.False;
    private static readonly Value NilValue = Value.NothingValue;

    private const string ColourContract = "Spinner.Colour requires a Colour, or an ARGB string such as \"0xFF3B82F6\".";

    private static Value StringObj(string text) => Value.Str(text);

    /// <summary>A Colour value, or the eight-digit hex ARGB text the getter gives, as ARGB.</summary>
    private static bool TryReadColourArgb(Value value, out uint argb)
    {
        argb = 0;
        if (value.IsColour)
        {
            argb = (uint)value.AsColour;
            return true;
        }
        if (!value.IsString) return false;
        var text = value.AsString.Trim();
        // " 0xFF3B82F6 " is trimmed, loses its 0x prefix and parses as eight digits; "FF3B82F6"
        // without a prefix also parses, while seven digits fail.
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || text.StartsWith("&h", StringComparison.OrdinalIgnoreCase)) text = text[2..];
        return text.Length == 8 && uint.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out argb);
    }
}
