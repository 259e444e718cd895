/*
 * Publishes the scripting-facing description of the MeterBar control to the compiler's built-in
 * type registry. A static table of member descriptors lists the constructor, properties and
 * methods with their types, parameters and user-facing text. RegisterMetadata creates the MeterBar
 * type, gives it the Control base name and then walks that table in order, sending each entry to
 * the property or method registration call. MemoryBlockState is a separate small holder for a byte
 * array.
 */
namespace Telsaren.StdLib;
using Telsaren.Compiler;

/// <summary>
/// Holds one byte array for whoever creates it; nothing else in this file reads or writes it.
/// </summary>
internal sealed class MemoryBlockState
{
    /// <summary>
    /// Stores the array reference as given, so later changes to the caller's array are seen through
    /// Data.
    /// </summary>
    public MemoryBlockState(byte[] data)
        => this.Data = data;

    /// <summary>
    /// Get-only, so the reference cannot be swapped after construction, though the bytes inside
    /// stay writable.
    /// </summary>
    public byte[] Data { get; }
}

/// <summary>
/// Holds only static data and a registration step, with no per-instance state.
/// </summary>
public static class MeterBarApi
{
    /// <summary>
    /// Short builder that keeps the parameter lists in the Members table to one line per method.
    /// </summary>
    private static ParameterDescriptor P(string name, TypeSymbol type)
        => new ParameterDescriptor { Name = name, Type = type };

    /// <summary>
    /// Must run against a registry before scripts can use MeterBar members, because every
    /// registration below refers to the type by the string "MeterBar".
    /// </summary>
    internal static void RegisterMetadata(BuiltInTypeRegistry registry)
    {
        // Creates or finds the type entry first, since the property and method calls below attach
        // to it by the same name.
        registry.EnsureType("MeterBar");
        // Records "Control" as the base name, placing MeterBar under that type in the registry.
        registry.SetTypeBaseName("MeterBar", "Control");
        // Entries are registered in table order, so the constructor goes first and the threshold
        // accessors last.
        foreach (var member in Members)
        {
            // Anything that is not a Property, including the "Constructor" entry, takes the method
            // path. Properties pass IsReadonly through, while methods get a fresh List copied from
            // the descriptor's parameters on each registration.
            if (member.Kind == WebApiMemberKind.Property)
                registry.RegisterProperty("MeterBar", member.Name, member.Type, member.IsReadonly,
                    description: member.Description);
            else
                registry.RegisterMethod("MeterBar", member.Name, member.Parameters.ToList(),
                    member.Type, false, member.Description);
        }
    }

    /// <summary>
    /// Built once when the class is first used and shared by every call to RegisterMetadata.
    /// SegmentCount, ThresholdCount and TotalAmount are the only entries that pass true and
    /// WebApiExecutionSide.Server. The other properties use the three-argument overload and take
    /// whatever defaults it sets. The description strings are the text the registry receives for
    /// each member, so changing limits such as 1024, 128 or 32 here changes only that wording, not
    /// any checks.
    /// </summary>
    public static IReadOnlyList<WebApiMemberDescriptor> Members { get; } = new[]
    {
        WebApiMemberDescriptor.Method("Constructor", TypeSymbol.MeterBar, Array.Empty<ParameterDescriptor>(), "Creates a display-only horizontal meter with range 0 to 100."),
        WebApiMemberDescriptor.Property("Caption", TypeSymbol.String, "The caption, limited to 1024 characters. The active threshold label is appended."),
        WebApiMemberDescriptor.Property("FillColour", TypeSymbol.Colour, "Single-value fill below the first threshold. Follows the theme accent until assigned."),
        WebApiMemberDescriptor.Property("LabelPosition", TypeSymbol.String, "Above (default) or Below the track. Text never overlaps moving fills."),
        WebApiMemberDescriptor.Property("Maximum", TypeSymbol.Double, "Finite upper bound. Lowering it below Minimum lowers Minimum and clips the single value. Default 100."),
        WebApiMemberDescriptor.Property("Minimum", TypeSymbol.Double, "Finite lower bound. Raising it above Maximum raises Maximum and clips the single value. Default 0."),
        WebApiMemberDescriptor.Property("SegmentCount", TypeSymbol.Integer, "The number of segments, at most 32.", true, WebApiExecutionSide.Server),
        WebApiMemberDescriptor.Property("Segmented", TypeSymbol.Boolean, "Use ordered segment amounts within Maximum minus Minimum capacity. Overflow is clipped in order. Default False."),
        WebApiMemberDescriptor.Property("ShowValue", TypeSymbol.Boolean, "Show the value label. Accessibility always includes the numeric range. Default True."),
        WebApiMemberDescriptor.Property("TextColour", TypeSymbol.Colour, "Label colour. Follows the theme foreground until assigned."),
        WebApiMemberDescriptor.Property("Thickness", TypeSymbol.Double, "Positive track thickness in logical pixels, reduced to fit. Default 12."),
        WebApiMemberDescriptor.Property("ThresholdCount", TypeSymbol.Integer, "The number of inclusive lower-bound thresholds, at most 32.", true, WebApiExecutionSide.Server),
        WebApiMemberDescriptor.Property("TotalAmount", TypeSymbol.Double, "The sum of segment amounts, including overflow.", true, WebApiExecutionSide.Server),
        WebApiMemberDescriptor.Property("TrackColour", TypeSymbol.Colour, "Unused capacity colour. Follows the theme border until assigned."),
        WebApiMemberDescriptor.Property("Value", TypeSymbol.Double, "Finite value clipped to the range. Derived as clipped Minimum plus TotalAmount in segmented mode; assignments in that mode raise InvalidArgumentException."),
        WebApiMemberDescriptor.Property("ValueText", TypeSymbol.String, "Literal custom value label, at most 1024 characters. Empty shows the value, or total segment amount, with six significant digits."),
        WebApiMemberDescriptor.Method("AddSegment", TypeSymbol.Void, new[] { P("amount", TypeSymbol.Double), P("colour", TypeSymbol.Colour), P("label", TypeSymbol.String), P("tag", TypeSymbol.String) }, "Appends a non-negative finite amount. Label and string tag are limited to 128 characters each; the total must stay finite."),
        WebApiMemberDescriptor.Method("UpdateSegment", TypeSymbol.Void, new[] { P("index", TypeSymbol.Integer), P("amount", TypeSymbol.Double), P("colour", TypeSymbol.Colour), P("label", TypeSymbol.String), P("tag", TypeSymbol.String) }, "Atomically replaces a zero-based segment. Invalid data leaves the collection unchanged."),
        WebApiMemberDescriptor.Method("MoveSegment", TypeSymbol.Void, new[] { P("index", TypeSymbol.Integer), P("destination", TypeSymbol.Integer) }, "Moves a segment to another existing zero-based position."),
        WebApiMemberDescriptor.Method("RemoveSegment", TypeSymbol.Void, new[] { P("index", TypeSymbol.Integer) }, "Removes a zero-based segment and shifts later indices down."),
        WebApiMemberDescriptor.Method("ClearSegments", TypeSymbol.Void, Array.Empty<ParameterDescriptor>(), "Removes all segments, retaining the selected mode and single value."),
        WebApiMemberDescriptor.Method("SegmentAmount", TypeSymbol.Double, new[] { P("index", TypeSymbol.Integer) }, "Returns a zero-based segment amount."),
        WebApiMemberDescriptor.Method("SegmentColour", TypeSymbol.Colour, new[] { P("index", TypeSymbol.Integer) }, "Returns a zero-based segment colour."),
        WebApiMemberDescriptor.Method("SegmentLabel", TypeSymbol.String, new[] { P("index", TypeSymbol.Integer) }, "Returns a zero-based segment label."),
        WebApiMemberDescriptor.Method("SegmentTag", TypeSymbol.String, new[] { P("index", TypeSymbol.Integer) }, "Returns a zero-based segment string tag."),
        WebApiMemberDescriptor.Method("AddThreshold", TypeSymbol.Void, new[] { P("minimum", TypeSymbol.Double), P("colour", TypeSymbol.Colour), P("label", TypeSymbol.String) }, "Adds a distinct finite inclusive lower bound and severity label (at most 128 characters). Sorted on insertion; the highest matching bound wins."),
        WebApiMemberDescriptor.Method("RemoveThreshold", TypeSymbol.Void, new[] { P("index", TypeSymbol.Integer) }, "Removes a zero-based threshold in ascending bound order."),
        WebApiMemberDescriptor.Method("ClearThresholds", TypeSymbol.Void, Array.Empty<ParameterDescriptor>(), "Removes all thresholds."),
        WebApiMemberDescriptor.Method("ThresholdMinimum", TypeSymbol.Double, new[] { P("index", TypeSymbol.Integer) }, "Returns an ascending zero-based threshold bound."),
        WebApiMemberDescriptor.Method("ThresholdColour", TypeSymbol.Colour, new[] { P("index", TypeSymbol.Integer) }, "Returns an ascending zero-based threshold colour."),
        WebApiMemberDescriptor.Method("ThresholdLabel", TypeSymbol.String, new[] { P("index", TypeSymbol.Integer) }, "Returns an ascending zero-based threshold severity label."),
    };
}
