/*
 * Describes RadialGauge's scripting members: one parameterless Constructor and thirteen typed
 * properties, each with help text. RadialGaugeNatives walks this list to register a getter and a
 * setter for every Property entry. A property added here therefore also needs a case in that
 * class's GetProperty switch, or reading it raises an unknown-property error.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// The RadialGauge's scripting surface: the properties RadialGaugeSnapshot holds. RadialGaugeNatives
/// registers a getter for each and a setter for each writable one.
/// </summary>
public static class RadialGaugeApi
{
    /// <summary>
    /// Only entries whose Kind is Property become natives through this list. The Constructor entry
    /// only describes the member, which RadialGaugeNatives registers on its own. The list order is
    /// the registration order.
    /// </summary>
    public static IReadOnlyList<WebApiMemberDescriptor> Members { get; } = new[]
    {
        WebApiMemberDescriptor.Method("Constructor", TypeSymbol.RadialGauge, Array.Empty<ParameterDescriptor>(), "Creates a display-only circular gauge with range 0 to 100."),
        WebApiMemberDescriptor.Property("Minimum", TypeSymbol.Double, "The lower end of the range. Raising it above Maximum moves Maximum with it."),
        WebApiMemberDescriptor.Property("Maximum", TypeSymbol.Double, "The upper end of the range. Default is 100."),
        WebApiMemberDescriptor.Property("Value", TypeSymbol.Double, "The value shown, clamped to the range."),
        WebApiMemberDescriptor.Property("StartAngle", TypeSymbol.Double, "Where the arc starts, in degrees clockwise from the top."),
        WebApiMemberDescriptor.Property("SweepAngle", TypeSymbol.Double, "The arc's length in degrees, from 0 to 360 (default)."),
        WebApiMemberDescriptor.Property("Thickness", TypeSymbol.Double, "The ring's thickness. Default is 12."),
        WebApiMemberDescriptor.Property("ShowValue", TypeSymbol.Boolean, "Whether the value is shown in the centre. Default is True."),
        WebApiMemberDescriptor.Property("ValueText", TypeSymbol.String, "Text shown instead of the number, limited to 4096 characters; empty shows the value."),
        WebApiMemberDescriptor.Property("Caption", TypeSymbol.String, "The caption, limited to 4096 characters."),
        WebApiMemberDescriptor.Property("Thresholds", TypeSymbol.String, "Inclusive lower bounds with colours; the reached threshold's colour replaces FillColour."),
        WebApiMemberDescriptor.Property("FillColour", TypeSymbol.Colour, "The arc's fill. Follows the theme accent until assigned."),
        WebApiMemberDescriptor.Property("TrackColour", TypeSymbol.Colour, "The unfilled track. Follows the theme until assigned."),
        WebApiMemberDescriptor.Property("TextColour", TypeSymbol.Colour, "The value and caption text colour. Follows the theme until assigned."),
    };
}
