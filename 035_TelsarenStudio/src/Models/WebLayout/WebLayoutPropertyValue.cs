/*
 * Carries one Web control property value in a form the layout file can persist: a Kind tag plus
 * one field per value shape, of which only the field matching Kind is filled. FromRuntime copies a
 * WebHost runtime value into a new carrier. ToRuntime turns it back through the WebPropertyValue
 * factory for its kind, passing the descriptor's string length, allowed enum values or
 * large-collection flag where that kind takes one. FromRuntime and DeepClone copy list contents
 * into new arrays, so a carrier shares no list with its source. For each known kind,
 * ContentEquals, Equals and GetHashCode look only at Kind and its matching field.
 */
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.Models.WebLayout;

/// <summary>Serializable, deep-cloned property value for persisted Web layouts.</summary>
public sealed class WebLayoutPropertyValue
{
    /// <summary>
    /// Private so that instances come only from FromRuntime and DeepClone, which fix Kind here and
    /// set a single value through the private init accessors. Every other field keeps its default
    /// of an empty string, an empty array, false, zero or Guid.Empty.
    /// </summary>
    private WebLayoutPropertyValue(WebControlValueKind kind) => Kind = kind;

    /// <summary>Value kind discriminator.</summary>
    public WebControlValueKind Kind { get; }

    /// <summary>String or colour value.</summary>
    public string StringValue { get; private init; } = "";

    /// <summary>String list value.</summary>
    public IReadOnlyList<string> StringListValue { get; private init; } = Array.Empty<string>();

    /// <summary>Integer list value.</summary>
    public IReadOnlyList<long> IntegerListValue { get; private init; } = Array.Empty<long>();

    /// <summary>Boolean value.</summary>
    public bool BooleanValue { get; private init; }

    /// <summary>Integer value.</summary>
    public long IntegerValue { get; private init; }

    /// <summary>Double value.</summary>
    public double DoubleValue { get; private init; }

    /// <summary>Control reference identifier; Guid.Empty when none is selected.</summary>
    public Guid ControlReferenceValue { get; private init; }

    /// <summary>Projects a WebHost runtime value onto this serializable carrier.</summary>
    public static WebLayoutPropertyValue FromRuntime(WebPropertyValue value) => value.Kind switch
    {
        WebControlValueKind.String or WebControlValueKind.Colour or WebControlValueKind.Date or
            WebControlValueKind.Time or WebControlValueKind.Enum => new WebLayoutPropertyValue(value.Kind)
            {
                StringValue = value.StringValue
            },
        WebControlValueKind.Boolean => new WebLayoutPropertyValue(value.Kind)
        {
            BooleanValue = value.BooleanValue
        },
        WebControlValueKind.Integer => new WebLayoutPropertyValue(value.Kind)
        {
            IntegerValue = value.IntegerValue
        },
        WebControlValueKind.Double => new WebLayoutPropertyValue(value.Kind)
        {
            DoubleValue = value.DoubleValue
        },
        WebControlValueKind.ControlReference => new WebLayoutPropertyValue(value.Kind)
        {
            ControlReferenceValue = value.ControlReferenceValue
        },
        WebControlValueKind.StringList => new WebLayoutPropertyValue(value.Kind)
        {
            StringListValue = value.StringListValue.ToArray()
        },
        WebControlValueKind.IntegerList => new WebLayoutPropertyValue(value.Kind)
        {
            IntegerListValue = value.IntegerListValue.ToArray()
        },
        _ => throw new InvalidOperationException($"Unknown Web value kind '{value.Kind}'.")
    };

    /// <summary>Converts this carrier back to a validated WebHost runtime value.</summary>
    public WebPropertyValue ToRuntime(WebControlPropertyDescriptor descriptor) => Kind switch
    {
        WebControlValueKind.String => WebPropertyValue.String(StringValue, descriptor.MaximumStringLength),
        WebControlValueKind.Boolean => WebPropertyValue.Boolean(BooleanValue),
        WebControlValueKind.Integer => WebPropertyValue.Integer(IntegerValue),
        WebControlValueKind.Double => WebPropertyValue.Double(DoubleValue),
        WebControlValueKind.Colour => WebPropertyValue.Colour(StringValue),
        WebControlValueKind.Date => WebPropertyValue.Date(StringValue),
        WebControlValueKind.Time => WebPropertyValue.Time(StringValue),
        WebControlValueKind.Enum => WebPropertyValue.Enum(StringValue, descriptor.AllowedEnumValues),
        WebControlValueKind.ControlReference => ControlReferenceValue == Guid.Empty
            ? WebPropertyValue.NoControlReference()
            : WebPropertyValue.ControlReference(ControlReferenceValue),
        WebControlValueKind.StringList => WebPropertyValue.StringList(
            StringListValue, descriptor.AllowsLargeCollection),
        WebControlValueKind.IntegerList => WebPropertyValue.IntegerList(IntegerListValue),
        _ => throw new InvalidOperationException($"Unknown Web value kind '{Kind}'.")
    };

    /// <summary>Creates an independent deep copy.</summary>
    public WebLayoutPropertyValue DeepClone() => Kind switch
    {
        WebControlValueKind.String or WebControlValueKind.Colour or WebControlValueKind.Date or
            WebControlValueKind.Time or WebControlValueKind.Enum => new WebLayoutPropertyValue(Kind)
            {
                StringValue = StringValue
            },
        WebControlValueKind.Boolean => new WebLayoutPropertyValue(Kind) { BooleanValue = BooleanValue },
        WebControlValueKind.Integer => new WebLayoutPropertyValue(Kind) { IntegerValue = IntegerValue },
        WebControlValueKind.Double => new WebLayoutPropertyValue(Kind) { DoubleValue = DoubleValue },
        WebControlValueKind.ControlReference => new WebLayoutPropertyValue(Kind)
        {
            ControlReferenceValue = ControlReferenceValue
        },
        WebControlValueKind.StringList => new WebLayoutPropertyValue(Kind)
        {
            StringListValue = StringListValue.ToArray()
        },
        WebControlValueKind.IntegerList => new WebLayoutPropertyValue(Kind)
        {
            IntegerListValue = IntegerListValue.ToArray()
        },
        _ => throw new InvalidOperationException($"Unknown Web value kind '{Kind}'.")
    };

    /// <summary>Structural content comparison for idempotent round trips.</summary>
    public bool ContentEquals(WebLayoutPropertyValue? other) => other is not null && Kind == other.Kind && Kind switch
    {
        WebControlValueKind.String or WebControlValueKind.Colour or WebControlValueKind.Date or
            WebControlValueKind.Time or WebControlValueKind.Enum => StringValue == other.StringValue,
        WebControlValueKind.Boolean => BooleanValue == other.BooleanValue,
        WebControlValueKind.Integer => IntegerValue == other.IntegerValue,
        WebControlValueKind.Double => DoubleValue.Equals(other.DoubleValue),
        WebControlValueKind.ControlReference => ControlReferenceValue == other.ControlReferenceValue,
        WebControlValueKind.StringList => StringListValue.SequenceEqual(other.StringListValue),
        WebControlValueKind.IntegerList => IntegerListValue.SequenceEqual(other.IntegerListValue),
        _ => false
    };

    /// <summary>Value equality.</summary>
    public override bool Equals(object? obj) => obj is WebLayoutPropertyValue value && ContentEquals(value);

    /// <summary>Hash code aligned with value equality.</summary>
    public override int GetHashCode()
    {
        // HashCode folds values in the order they are added, so the order of the Add calls below
        // is part of the result.
        var hash = new HashCode();
        // Kind goes in first so that carriers of different kinds rarely collide even when their
        // stored values coincide, for example Integer 1 and Boolean true.
        hash.Add(Kind);
        // Only the field that ContentEquals compares for this kind is hashed, so equal carriers
        // always produce the same hash and unused default fields add nothing.
        switch (Kind)
        {
            case WebControlValueKind.String:
            case WebControlValueKind.Colour:
            case WebControlValueKind.Date:
            case WebControlValueKind.Time:
            case WebControlValueKind.Enum:
                // An ordinal comparer matches the string == used by ContentEquals, which is also
                // ordinal, so "abc" and "ABC" stay unequal and may hash differently.
                hash.Add(StringValue, StringComparer.Ordinal);
                break;
            case WebControlValueKind.Boolean:
                hash.Add(BooleanValue);
                break;
            case WebControlValueKind.Integer:
                hash.Add(IntegerValue);
                break;
            // ContentEquals compares doubles with Equals rather than ==, and double's own hash
            // agrees with its Equals, so equal doubles always hash alike.
            case WebControlValueKind.Double:
                hash.Add(DoubleValue);
                break;
            case WebControlValueKind.ControlReference:
                hash.Add(ControlReferenceValue);
                break;
            case WebControlValueKind.StringList:
                // Each element is added in list order, matching the order-sensitive SequenceEqual
                // in ContentEquals; ["a","b"] and ["b","a"] are unequal and usually hash
                // differently.
                foreach (var value in StringListValue)
                {
                    hash.Add(value, StringComparer.Ordinal);
                }

                // An empty list adds nothing after Kind, so every empty StringList carrier hashes
                // the same, as SequenceEqual also treats them as equal.
                break;
            // Follows the same in-order scheme as the string list, with the default long hash per
            // element instead of an ordinal string comparer.
            case WebControlValueKind.IntegerList:
                foreach (var value in IntegerListValue)
                {
                    hash.Add(value);
                }

                break;
        }

        // The hash reflects only the current contents. The value fields have private init
        // accessors, so a carrier's hash stays stable while it is stored in a dictionary or set.
        return hash.ToHashCode();
    }
}
