/*
 * Holds the viewport ranges, grid column counts and preview widths for each web breakpoint, and
 * maps a breakpoint to its column count or preview width by switch, throwing for any value outside
 * the enum. All lists Compact, Medium and Wide, while Known also includes ExtraWide, which shares
 * Wide's column count.
 */
namespace Telsaren.Studio.Models.WebLayout;

public static class WebBreakpointInfo
{
    /// <summary>
    /// The ranges are inclusive and adjoin one another: a 599 px viewport is Compact and a 600 px
    /// one is Medium, while Wide has no upper bound.
    /// </summary>
    public const int CompactMinimumViewport = 0;
    public const int CompactMaximumViewport = 599;
    public const int MediumMinimumViewport = 600;
    public const int MediumMaximumViewport = 1023;
    public const int WideMinimumViewport = 1024;
    public const int CompactColumnCount = 4;
    public const int MediumColumnCount = 8;
    public const int WideColumnCount = 12;
    public const int CompactPreviewWidth = 390;
    public const int MediumPreviewWidth = 768;
    public const int WidePreviewWidth = 1280;

    /// <summary>The configured <see cref="WebBreakpoint"/> values, lowest to highest.</summary>
    public static readonly WebBreakpoint[] All =
    {
        WebBreakpoint.Compact,
        WebBreakpoint.Medium,
        WebBreakpoint.Wide
    };

    /// <summary>Every known <see cref="WebBreakpoint"/>, lowest to highest.</summary>
    public static readonly WebBreakpoint[] Known = [.. All, WebBreakpoint.ExtraWide];

    public static int ColumnCount(WebBreakpoint breakpoint)
        => breakpoint switch
        {
            WebBreakpoint.Compact => CompactColumnCount,
            WebBreakpoint.Medium => MediumColumnCount,
            WebBreakpoint.Wide or WebBreakpoint.ExtraWide => WideColumnCount,
            _ => throw new ArgumentOutOfRangeException(nameof(breakpoint))
        };

    /// <summary>
    /// ExtraWide differs from Wide only here, previewing at 1440 instead of 1280.
    /// </summary>
    public static int PreviewWidth(WebBreakpoint breakpoint)
        => breakpoint switch
        {
            WebBreakpoint.Compact => CompactPreviewWidth,
            WebBreakpoint.Medium => MediumPreviewWidth,
            WebBreakpoint.Wide => WidePreviewWidth,
            WebBreakpoint.ExtraWide => 1440,
            _ => throw new ArgumentOutOfRangeException(nameof(breakpoint))
        };

    /// <summary>Parses a case-insensitive exact <see cref="WebBreakpoint"/> name without using enum default behaviour.</summary>
    public static bool TryParse(string? value, out WebBreakpoint breakpoint)
    {
        if (!Enum.TryParse(value, ignoreCase: true, out breakpoint))
        {
            // An input Enum.TryParse cannot read, including null, leaves the out value as Compact.
            breakpoint = WebBreakpoint.Compact;
            return false;
        }

        // Enum.TryParse also accepts numbers and comma-separated lists, so "1" or "Compact,
        // Medium" parse but fail this name comparison, and IsDefined rejects numbers outside the
        // enum.
        return Enum.IsDefined(breakpoint) && string.Equals(value, breakpoint.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}
