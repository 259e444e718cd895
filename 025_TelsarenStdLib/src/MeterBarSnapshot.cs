/*
 * Holds an immutable meter bar state, either one value or a stack of segments, and derives the
 * displayed value, fractions, colours and text from it. Most properties have private init setters,
 * so changes go through the With methods, which validate input and return a copy. Thresholds are
 * kept sorted by minimum, which ActiveThreshold relies on. Errors get the prefix "MeterBar: ".
 */
using System.Globalization;
using Telsaren.VM;
namespace Telsaren.StdLib;
public sealed record MeterBarSnapshot
{
    public const int MaximumItems = 32; public double Minimum { get; private init; } = 0;
    public double Maximum { get; private init; } = 100; public double SingleValue { get; private init; } = 0;
    public double Thickness { get; private init; } = 12; public bool ShowValue { get; init; } = true;
    public bool Segmented { get; init; } public string LabelPosition { get; private init; } = "Above";
    public string ValueText { get; private init; } = ""; public string Caption { get; private init; } = "";
    public uint? FillColour { get; private init; } public uint? TrackColour { get; private init; } public uint? TextColour { get; private init; }
    public IReadOnlyList<MeterSegment> Segments { get; private init; } = Array.AsReadOnly(Array.Empty<MeterSegment>());
    public IReadOnlyList<MeterThreshold> Thresholds { get; private init; } = Array.AsReadOnly(Array.Empty<MeterThreshold>());
    /// <summary>
    /// When Segmented, Value is Minimum plus the segment total, clamped to the range. For example,
    /// range 0 to 100 with segments 60 and 70 gives 100.
    /// </summary>
    public double TotalAmount => Segments.Sum(s => s.Amount); public double Value => Segmented ? Math.Clamp(Minimum + TotalAmount, Minimum, Maximum) : SingleValue;
    /// <summary>
    /// LastOrDefault picks the highest threshold at or below Value because thresholds are stored in
    /// ascending order. If no threshold is reached, FillColour applies.
    /// </summary>
    public double Fraction => FractionAt(Value); public MeterThreshold? ActiveThreshold => Thresholds.LastOrDefault(t => Value >= t.Minimum); public uint? EffectiveFillColour => ActiveThreshold?.Colour ?? FillColour;
    public string DisplayValue => ValueText.Length > 0 ? ValueText : Number(Segmented ? TotalAmount : Value); public string DisplayCaption => string.Join(" · ", new[] { Caption, ActiveThreshold?.Label ?? "" }.Where(s => s.Length > 0));
    /// <summary>
    /// Over capacity means the segment total exceeds the span, e.g. 130 on 0 to 100.
    /// </summary>
    public string AccessibleText => $"{DisplayValue}; value {Number(Value)}, range {Number(Minimum)} to {Number(Maximum)}" + (DisplayCaption.Length > 0 ? "; " + DisplayCaption : "") + (Segmented ? "; segments: " + string.Join("; ", Segments.Select(s => s.Label + ": " + Number(s.Amount))) + (TotalAmount > Maximum - Minimum ? "; over capacity" : "") : "");
    /// <summary>
    /// An empty range gives 0. If Maximum minus Minimum overflows to infinity, halving each term
    /// keeps the ratio finite. For example, range 0 to 200 with value 50 gives 0.25.
    /// </summary>
    public double FractionAt(double value) { if (Minimum == Maximum || value <= Minimum) return 0; if (value >= Maximum) return 1; var span = Maximum - Minimum; return double.IsFinite(span) ? (value - Minimum) / span : (value / 2 - Minimum / 2) / (Maximum / 2 - Minimum / 2); }
    /// <summary>
    /// Each segment takes only what remains of the bar, so the fractions sum to at most 1. For
    /// example, span 100 with amounts 60 and 70 yields 0.6 and 0.4.
    /// </summary>
    public double[] SegmentFractions() { var span = Maximum - Minimum; var left = 1.0; return Segments.Select(s => { var wanted = span == 0 ? 0 : double.IsFinite(span) ? s.Amount / span : s.Amount / 2 / (Maximum / 2 - Minimum / 2); var used = Math.Min(left, wanted); left = Math.Max(0, left - used); return used; }).ToArray(); }
    /// <summary>
    /// Moving one bound past the other drags the other along and reclamps SingleValue. For example,
    /// setting Minimum to 150 while Maximum is 100 makes both 150. A non-positive Thickness throws.
    /// </summary>
    public MeterBarSnapshot WithNumber(string name, double value) { if (!double.IsFinite(value)) throw Invalid(name + " must be finite."); return name switch { "Minimum" => this with { Minimum = value, Maximum = Math.Max(value, Maximum), SingleValue = Math.Clamp(SingleValue, value, Math.Max(value, Maximum)) }, "Maximum" => this with { Maximum = value, Minimum = Math.Min(value, Minimum), SingleValue = Math.Clamp(SingleValue, Math.Min(value, Minimum), value) }, "Value" when !Segmented => this with { SingleValue = Math.Clamp(value, Minimum, Maximum) }, "Value" => throw Invalid("Value is derived while Segmented is True. Edit the segment amounts instead."), "Thickness" when value > 0 => this with { Thickness = value }, _ => throw Invalid("Invalid " + name + ".") }; }
    public MeterBarSnapshot WithText(string name, string value) { Text(value, 1024); return name switch { "Caption" => this with { Caption = value }, "ValueText" => this with { ValueText = value }, "LabelPosition" when value is "Above" or "Below" => this with { LabelPosition = value }, _ => throw Invalid("Invalid " + name + "; LabelPosition must be Above or Below.") }; }
    public MeterBarSnapshot WithColour(string name, uint? value) => name switch { "FillColour" => this with { FillColour = value }, "TrackColour" => this with { TrackColour = value }, "TextColour" => this with { TextColour = value }, _ => throw Invalid("Unknown colour " + name + ".") };
    /// <summary>
    /// Taking one more than the limit detects excess items without reading the rest. The running
    /// total is checked because finite amounts can sum to infinity.
    /// </summary>
    public MeterBarSnapshot WithSegments(IEnumerable<MeterSegment> values) { var items = values.Take(MaximumItems + 1).ToArray(); if (items.Length > MaximumItems) throw Invalid($"At most {MaximumItems} segments are allowed."); double total = 0; foreach (var s in items) { if (s is null || !double.IsFinite(s.Amount) || s.Amount < 0) throw Invalid("Segment amounts must be finite and non-negative."); Text(s.Label, 128); Text(s.Tag, 128); total += s.Amount; if (!double.IsFinite(total)) throw Invalid("The segment total must be finite."); } return this with { Segments = Array.AsReadOnly(items) }; }
    /// <summary>
    /// Bounds must be finite and distinct, and the validated list is then stored in ascending
    /// order.
    /// </summary>
    public MeterBarSnapshot WithThresholds(IEnumerable<MeterThreshold> values) { var items = values.Take(MaximumItems + 1).ToArray(); if (items.Length > MaximumItems) throw Invalid($"At most {MaximumItems} thresholds are allowed."); foreach (var t in items) { if (t is null || !double.IsFinite(t.Minimum)) throw Invalid("Threshold bounds must be finite."); Text(t.Label, 128); } if (items.Select(t => t.Minimum).Distinct().Count() != items.Length) throw Invalid("Threshold bounds must be distinct."); return this with { Thresholds = Array.AsReadOnly(items.OrderBy(t => t.Minimum).ToArray()) }; }
    /// <summary>
    /// The range check runs before narrowing long to int, so the cast cannot truncate.
    /// </summary>
    public static int Index(long index, int count) { if (index < 0 || index >= count) throw Invalid("Index is outside the collection."); return (int)index; }
    static void Text(string value, int limit) { if (value is null || value.Length > limit) throw Invalid($"Text is limited to {limit} characters."); }
    /// <summary>
    /// At most six significant digits, with a period, e.g. 1234567 becomes 1.23457E+06.
    /// </summary>
    public static string Number(double value) => value.ToString("G6", CultureInfo.InvariantCulture); internal static RuntimeError Invalid(string message) => RangeColourRules.Invalid("MeterBar: " + message);
}
