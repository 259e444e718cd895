using Telsaren.StdLib.Web.Controls;

namespace Telsaren.StdLib.Web;

/// <summary>A validated, metadata-free property emission from one browser event. Every kind, including
/// list kinds, round-trips exactly with the corresponding metadata-free `WebPropertyValue`.</summary>
public sealed class WebBrowserEventValue(
    string name,
    WebControlValueKind kind,
    string stringValue = "",
    bool booleanValue = false,
    long integerValue = 0,
    double doubleValue = 0,
    Guid controlReferenceValue = default,
    IReadOnlyList<string>? stringListValue = null,
    IReadOnlyList<long>? integerListValue = null)
{
    public string Name { get; } = name;
    public WebControlValueKind Kind { get; } = kind;
    public string StringValue { get; } = stringValue;
    public bool BooleanValue { get; } = booleanValue;
    public long IntegerValue { get; } = integerValue;
    public double DoubleValue { get; } = doubleValue;
    public Guid ControlReferenceValue { get; } = controlReferenceValue;
    public IReadOnlyList<string> StringListValue { get; } = stringListValue ?? [];
    public IReadOnlyList<long> IntegerListValue { get; } = integerListValue ?? [];

    /// <summary>Converts using established property-kind normalisation and bounds. Enum values admitted
    /// here were against metadata; converting onto a later renderer schema can still be rejected by the
    /// renderer's own metadata-aware coercion.</summary>
    public WebPropertyValue ToPropertyValue(WebControlPropertyDescriptor descriptor) => Kind switch
    {
        WebControlValueKind.String => WebPropertyValue.String(StringValue, descriptor.MaximumStringLength),
        WebControlValueKind.Boolean => WebPropertyValue.Boolean(BooleanValue),
        WebControlValueKind.Integer => WebPropertyValue.Integer(IntegerValue),
        WebControlValueKind.Double => WebPropertyValue.Double(DoubleValue),
        WebControlValueKind.Colour => WebPropertyValue.Colour(StringValue),
        WebControlValueKind.Date => WebPropertyValue.Date(StringValue),
        WebControlValueKind.Time => WebPropertyValue.Time(StringValue),
        WebControlValueKind.Enum => WebPropertyValue.Enum(StringValue, descriptor.AllowedEnumValues),
        WebControlValueKind.ControlReference => WebPropertyValue.ControlReference(ControlReferenceValue),
        WebControlValueKind.StringList => WebPropertyValue.StringList(StringListValue),
        WebControlValueKind.IntegerList => WebPropertyValue.IntegerList(IntegerListValue),
        _ => throw new InvalidOperationException($"Unknown Web value kind '{Kind}'."),
    };
}
