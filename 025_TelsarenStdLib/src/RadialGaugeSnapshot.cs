/*
 * Holds an immutable snapshot of a radial gauge's settings and derives what a renderer needs from
 * it. Each With* method checks one named setting and returns a changed copy through a
 * with-expression, so the range and angle rules hold after every change made through them. The
 * fraction, the display and accessible text, and the threshold fill colour are computed on each
 * read, and Fit turns a layout size into a ring geometry.
 */
using System.Globalization;

namespace Telsaren.StdLib;

public sealed record RadialGaugeSnapshot
{
    public readonly record struct Geometry(double CentreX, double CentreY, double Radius, double Thickness, double TextSide);

    public double Minimum { get; private init; }
    public double Maximum { get; private init; } = 100;
    public double Value { get; private init; }
    public double StartAngle { get; private init; }
    public double SweepAngle { get; private init; } = 360;
    public double Thickness { get; private init; } = 12;
    public bool ShowValue { get; init; } = true;
    public string ValueText { get; private init; } = "";
    public string Caption { get; private init; } = "";
    public RangeColourRules Thresholds { get; private init; } = RangeColourRules.Empty;
    public uint? FillColour { get; private init; }
    public uint? TrackColour { get; private init; }
    public uint? TextColour { get; private init; }
    public string DisplayValue => ValueText.Length > 0 ? ValueText : Number(Value);
    /// <summary>
    /// For Value 50, range 0 to 100 and Caption "CPU" this gives "50; value 50, range 0 to 100;
    /// CPU", and the caption part is dropped when it is empty.
    /// </summary>
    public string AccessibleText => DisplayValue + $"; value {Number(Value)}, range {Number(Minimum)} to {Number(Maximum)}" + (Caption.Length == 0 ? "" : "; " + Caption);
    /// <summary>
    /// A colour from a reached threshold wins, and FillColour is used only when no rule's lower
    /// bound is reached.
    /// </summary>
    public uint? EffectiveFillColour => Thresholds.ColourAt(Value) ?? FillColour;
    /// <summary>
    /// Gives 0 for an empty range or a value at or below Minimum, and 1 at or above Maximum. When
    /// Maximum - Minimum overflows, every term is halved first, so Minimum -1e308, Maximum 1e308
    /// and Value 0 give 0.5.
    /// </summary>
    public double Fraction => Maximum == Minimum || Value <= Minimum ? 0 : Value >= Maximum ? 1 :
        (Maximum - Minimum is var range && double.IsFinite(range) ? (Value - Minimum) / range : (Value / 2 - Minimum / 2) / (Maximum / 2 - Minimum / 2));

    public RadialGaugeSnapshot WithNumber(string name, double value)
    {
        // NaN and infinities are rejected before the name is matched.
        if (!double.IsFinite(value)) throw RangeColourRules.Invalid($"RadialGauge.{name} must be finite.");
        // Minimum and Maximum push each other to keep Minimum <= Maximum and re-clamp Value, so
        // setting Minimum 120 on 0..100 with Value 50 gives 120..120 with Value 120. StartAngle
        // wraps into [0, 360), so -90 becomes 270.
        return name switch
        {
            "Minimum" => this with { Minimum = value, Maximum = Math.Max(value, Maximum), Value = Math.Clamp(Value, value, Math.Max(value, Maximum)) },
            "Maximum" => this with { Maximum = value, Minimum = Math.Min(value, Minimum), Value = Math.Clamp(Value, Math.Min(value, Minimum), value) },
            "Value" => this with { Value = Math.Clamp(value, Minimum, Maximum) },
            "StartAngle" => this with { StartAngle = ((value % 360) + 360) % 360 },
            "SweepAngle" when value is >= 0 and <= 360 => this with { SweepAngle = value },
            "Thickness" when value > 0 => this with { Thickness = value },
            _ => throw RangeColourRules.Invalid($"Invalid RadialGauge.{name}: {value}.")
        };
    }

    public RadialGaugeSnapshot WithText(string name, string value)
    {
        // Thresholds skips the 4096-character check and is limited only by
        // RangeColourRules.MaximumTextLength.
        if (name == "Thresholds") return this with { Thresholds = RangeColourRules.Parse(value) };
        if (value.Length > 4096) throw RangeColourRules.Invalid($"RadialGauge.{name} is limited to 4096 characters.");
        return name switch { "Caption" => this with { Caption = value }, "ValueText" => this with { ValueText = value }, _ => throw RangeColourRules.Invalid($"Unknown RadialGauge text property {name}.") };
    }

    public RadialGaugeSnapshot WithColour(string name, uint? value) => name switch { "FillColour" => this with { FillColour = value }, "TrackColour" => this with { TrackColour = value }, "TextColour" => this with { TextColour = value }, _ => throw RangeColourRules.Invalid($"Unknown RadialGauge colour property {name}.") };
    /// <summary>
    /// Six significant digits and invariant culture, so 1234567 prints as "1.23457E+06".
    /// </summary>
    public static string Number(double value) => value.ToString("G6", CultureInfo.InvariantCulture);
    public Geometry Fit(double width, double height)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) return default;

        var diameter = Math.Min(width, height);
        // Capping the stroke at a quarter of the smaller side keeps the inner radius at least a
        // quarter of that side.
        var thickness = Math.Min(Thickness, diameter / 4);
        var radius = (diameter - thickness) / 2;
        // TextSide is the side of the square inscribed in the inner circle, minus a 4-unit margin.
        // For 200x100 with Thickness 12, radius is 44 and TextSide is 38 * 1.414 - 4, about 49.7.
        return new(width / 2, height / 2, radius, thickness, Math.Max(0, (radius - thickness / 2) * Math.Sqrt(2) - 4));
    }
}
