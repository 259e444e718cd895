/*
 * Checks the arguments of Picture.FromSymbol and builds an SVG string that draws one path, filled
 * with a packed colour, in a square view box at the requested size. ValidateSymbol and
 * ValidatePointSize throw RuntimeError on bad input. BuildSvgMarkup formats sizes through
 * FormatSize and escapes the path data through EscapeAttribute before placing them in
 * single-quoted attributes.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class SystemSymbolPictureSupport
{
    internal const double DefaultPointSize = 24.0;
    /// <summary>
    /// ValidatePointSize rejects sizes above this value; it does not clamp them.
    /// </summary>
    internal const double MaximumPointSize = 4096.0;

    internal static int ValidateSymbol(long value)
    {
        // Values outside the int range, such as -1, become 0 without calling Normalise, so they
        // fail the same check as a symbol that normalises to 0.
        var symbol = value is >= 0 and <= int.MaxValue
            ? SystemSymbolRegistry.Normalise((int)value)
            : 0;
        if (symbol == 0)
        {
            throw new RuntimeError("Picture.FromSymbol requires a named system symbol, not SystemSymbol.None.", SourceLocation.None);
        }
        return symbol;
    }

    internal static void ValidatePointSize(double pointSize)
    {
        if (!double.IsFinite(pointSize) || pointSize <= 0)
        {
            throw new RuntimeError("Picture.FromSymbol requires pointSize to be a finite number greater than zero.", SourceLocation.None);
        }
        if (pointSize > MaximumPointSize)
        {
            throw new RuntimeError(
                $"Picture.FromSymbol pointSize {FormatSize(pointSize)} exceeds the maximum " +
                $"of {FormatSize(MaximumPointSize)} points.",
                SourceLocation.None);
        }
    }

    internal static string BuildSvgMarkup(
        int sourceSize,
        string pathData,
        long packedColour,
        double pointSize)
    {
        // Only the low 32 bits are kept and read as ARGB. For example, 0x80FF0000 gives fill
        // #FF0000 and alpha 0x80, so fill-opacity is 128/255 ≈ 0.50196.
        var colour = unchecked((uint)(packedColour & uint.MaxValue));
        var red = (colour >> 16) & 0xFF;
        var green = (colour >> 8) & 0xFF;
        var blue = colour & 0xFF;
        var fill = $"#{red:X2}{green:X2}{blue:X2}";
        var alpha = (colour >> 24) & 0xFF;
        // A fully opaque colour adds no fill-opacity attribute, and an alpha of 0 writes
        // fill-opacity='0'.
        var opacity = alpha == 0xFF ? string.Empty :
            $" fill-opacity='{(alpha / 255.0).ToString(System.Globalization.CultureInfo.InvariantCulture)}'";
        return $"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {sourceSize} {sourceSize}' " +
               $"width='{FormatSize(pointSize)}' height='{FormatSize(pointSize)}'>" +
               $"<path d='{EscapeAttribute(pathData)}' fill='{fill}'{opacity}/></svg>";
    }

    /// <summary>
    /// Whole numbers below 1e15 print without a fraction, so 24.0 becomes "24". Other values use
    /// round-trip format. The invariant culture keeps a dot as the decimal separator.
    /// </summary>
    private static string FormatSize(double value) =>
        value == Math.Truncate(value) && Math.Abs(value) < 1e15
            ? ((long)value).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The ampersand is replaced first, so the entities added by the later replacements are not
    /// escaped a second time.
    /// </summary>
    private static string EscapeAttribute(string value) =>
        value.Replace("&", "&amp;", StringComparison.Ordinal)
             .Replace("<", "&lt;", StringComparison.Ordinal)
             .Replace("\"", "&quot;", StringComparison.Ordinal)
             .Replace("'", "&apos;", StringComparison.Ordinal);
}
