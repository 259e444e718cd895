/*
 * Each factory builds a value of a single WebControlValueKind after checking its input, and throws
 * instead of storing anything invalid. The value fills only the properties its Kind uses; the
 * others keep their defaults, and Enum fills both StringValue and IntegerValue. Collections are
 * copied into arrays when the value is built, so later changes to the source are not seen. Colour,
 * Date and Time route through CanonicalString, which checks the exact text form. ContentEquals
 * compares Kind first, then only the data for that kind.
 */
using System.Globalization;
using System.Text;

namespace Telsaren.StdLib.Web.Controls;

/// <summary>
/// The portable typed-property union shared by native Web hosts and the
/// browser client. Every constructor validates the same invariants, so
/// either side can consume the value without defensive reinterpretation.
/// </summary>
public sealed class WebPropertyValue
{
    /// <summary>
    /// Private, so every instance comes from one of the factories below.
    /// </summary>
    private WebPropertyValue(WebControlValueKind kind) => Kind = kind;
    public WebControlValueKind Kind { get; }
    public bool BooleanValue { get; private init; }
    public long IntegerValue { get; private init; }
    public double DoubleValue { get; private init; }
    public string StringValue { get; private init; } = "";
    public Guid ControlReferenceValue { get; private init; }
    /// <summary>
    /// These empty defaults mean non-list kinds expose empty lists, not null.
    /// </summary>
    public IReadOnlyList<string> StringListValue { get; private init; } = [];
    public IReadOnlyList<long> IntegerListValue { get; private init; } = [];
    public IReadOnlyList<bool> BooleanListValue { get; private init; } = [];

    public static WebPropertyValue String(
        string value, int maximumLength = 65_536)
    {
        ArgumentNullException.ThrowIfNull(value);
        // A negative maximumLength rejects every value, including the empty string.
        if (maximumLength < 0 || value.Length > maximumLength)
            throw new ArgumentOutOfRangeException(
                nameof(value), $"String value exceeds {maximumLength} characters.");
        return new WebPropertyValue(WebControlValueKind.String) { StringValue = value };
    }

    public static WebPropertyValue Boolean(bool value) =>
        new(WebControlValueKind.Boolean) { BooleanValue = value };

    public static WebPropertyValue Integer(long value) =>
        new(WebControlValueKind.Integer) { IntegerValue = value };

    public static WebPropertyValue Double(double value)
    {
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(
                nameof(value), "Web Double values must be finite.");
        return new WebPropertyValue(WebControlValueKind.Double) { DoubleValue = value };
    }

    public static WebPropertyValue Colour(string value)
    {
        var canonical = CanonicalString(
            WebControlValueKind.Colour, value, IsCanonicalColour,
            "#RRGGBB or #RRGGBBAA colour");
        // Validation accepts either hex case, but the stored text is upper-cased, so #a1b2c3 is
        // kept as #A1B2C3.
        return new WebPropertyValue(WebControlValueKind.Colour) {
            StringValue = canonical.StringValue.ToUpperInvariant()
        };
    }

    /// <summary>
    /// An empty string is accepted as no date; any other text must parse exactly as yyyy-MM-dd and
    /// is stored unchanged.
    /// </summary>
    public static WebPropertyValue Date(string value) =>
        CanonicalString(WebControlValueKind.Date, value,
            candidate => candidate.Length == 0 || DateOnly.TryParseExact(
                candidate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _),
            "empty or yyyy-MM-dd date");

    public static WebPropertyValue Time(string value) =>
        CanonicalString(WebControlValueKind.Time, value,
            candidate => candidate.Length == 0 || TimeOnly.TryParseExact(
                candidate, ["HH:mm", "HH:mm:ss"], CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _),
            "empty, HH:mm, or HH:mm:ss time");

    public static WebPropertyValue Enum(
        string value, IReadOnlyCollection<string> allowedValues)
    {
        ArgumentNullException.ThrowIfNull(allowedValues);
        // The match is ordinal, so the case must agree exactly.
        if (!allowedValues.Contains(value, StringComparer.Ordinal))
            throw new ArgumentOutOfRangeException(
                nameof(value), "The Web enum value is not allowed by its descriptor.");
        return new WebPropertyValue(WebControlValueKind.Enum) {
            StringValue = value, IntegerValue = allowedValues.ToList().IndexOf(value)
        };
    }

    public static WebPropertyValue ControlReference(Guid value)
    {
        // Guid.Empty is kept for NoControlReference, so this factory refuses it.
        if (value == Guid.Empty)
            throw new ArgumentOutOfRangeException(
                nameof(value), "A Web control reference cannot be empty.");
        return new WebPropertyValue(WebControlValueKind.ControlReference) {
            ControlReferenceValue = value
        };
    }

    public static WebPropertyValue NoControlReference() =>
        new(WebControlValueKind.ControlReference) { ControlReferenceValue = Guid.Empty };

    public static WebPropertyValue StringList(
        IEnumerable<string> values, bool allowLargeCollection = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The sequence is enumerated once, and the stored array is separate from the caller's
        // collection.
        var copy = values.ToArray();
        // allowLargeCollection lifts the 1,000-item and 128 KiB totals, but not the null check or
        // the 1,024-character limit on each item.
        if (!allowLargeCollection && copy.Length > 1_000)
            throw new ArgumentOutOfRangeException(nameof(values), "The Web String collection has too many items.");
        int utf8Bytes = 0;
        foreach (var item in copy)
        {
            if (item is null || item.Length > 1_024)
                throw new ArgumentOutOfRangeException(nameof(values), "A Web String collection item is invalid or too long.");
            // The total counts UTF-8 bytes, so non-ASCII text reaches the limit sooner; checked
            // turns overflow into an exception when large collections are allowed.
            utf8Bytes = checked(utf8Bytes + Encoding.UTF8.GetByteCount(item));
            if (!allowLargeCollection && utf8Bytes > 128 * 1024)
                throw new ArgumentOutOfRangeException(nameof(values), "The Web String collection is too large.");
        }
        return new WebPropertyValue(WebControlValueKind.StringList) { StringListValue = copy };
    }

    public static WebPropertyValue IntegerList(IEnumerable<long> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var copy = values.ToArray();
        if (copy.Length > 1_000)
            throw new ArgumentOutOfRangeException(nameof(values), "The Web Integer collection has too many items.");
        return new WebPropertyValue(WebControlValueKind.IntegerList) { IntegerListValue = copy };
    }

    public static WebPropertyValue BooleanList(IEnumerable<bool> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var copy = values.ToArray();
        if (copy.Length > 1_000)
            throw new ArgumentOutOfRangeException(nameof(values), "The Web Boolean collection has too many items.");
        return new WebPropertyValue(WebControlValueKind.BooleanList) { BooleanListValue = copy };
    }

    public static WebPropertyValue Object() =>
        new(WebControlValueKind.Object);

    public bool ContentEquals(WebPropertyValue? other)
    {
        // Values of different kinds are never equal, even when their stored fields match.
        if (other is null || Kind != other.Kind) return false;
        return Kind switch
        {
            WebControlValueKind.String or WebControlValueKind.Colour or
                WebControlValueKind.Date or WebControlValueKind.Time or
                WebControlValueKind.Enum =>
                    string.Equals(StringValue, other.StringValue, StringComparison.Ordinal),
            WebControlValueKind.Boolean => BooleanValue == other.BooleanValue,
            WebControlValueKind.Integer => IntegerValue == other.IntegerValue,
            WebControlValueKind.Double => DoubleValue.Equals(other.DoubleValue),
            WebControlValueKind.ControlReference => ControlReferenceValue == other.ControlReferenceValue,
            WebControlValueKind.StringList => StringListValue.SequenceEqual(
                other.StringListValue, StringComparer.Ordinal),
            WebControlValueKind.IntegerList => IntegerListValue.SequenceEqual(other.IntegerListValue),
            WebControlValueKind.BooleanList => BooleanListValue.SequenceEqual(other.BooleanListValue),
            WebControlValueKind.Object => true,
            _ => false
        };
    }

    private static WebPropertyValue CanonicalString(
        WebControlValueKind kind, string value, Func<string, bool> validate, string expected)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Once validate accepts the text, it is stored exactly as given.
        if (!validate(value))
            throw new ArgumentOutOfRangeException(nameof(value), $"Expected a canonical {expected}.");
        return new WebPropertyValue(kind) { StringValue = value };
    }

    private static bool IsCanonicalColour(string value) =>
        value.Length is 7 or 9 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);
}
