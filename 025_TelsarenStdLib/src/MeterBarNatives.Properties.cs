using Telsaren.VM;

namespace Telsaren.StdLib;

public static partial class MeterBarNatives
{
    /// <summary>A MeterBar property as the script reads it from the current snapshot.</summary>
    private static Value GetProperty(string name, MeterBarSnapshot snapshot) => name switch
    {
        "Caption" => Value.Str(snapshot.Caption),
        "LabelPosition" => Value.Str(snapshot.LabelPosition),
        "ValueText" => Value.Str(snapshot.ValueText),
        "Minimum" => Value.Dbl(snapshot.Minimum),
        "Maximum" => Value.Dbl(snapshot.Maximum),
        "Value" => Value.Dbl(snapshot.Value),
        "Thickness" => Value.Dbl(snapshot.Thickness),
        "TotalAmount" => Value.Dbl(snapshot.TotalAmount),
        "SegmentCount" => Value.Int(snapshot.Segments.Count),
        "ThresholdCount" => Value.Int(snapshot.Thresholds.Count),
        "Segmented" => Value.Bool(snapshot.Segmented),
        "ShowValue" => Value.Bool(snapshot.ShowValue),
        "FillColour" => Value.Colour(snapshot.FillColour ?? 0),
        "TrackColour" => Value.Colour(snapshot.TrackColour ?? 0),
        "TextColour" => Value.Colour(snapshot.TextColour ?? 0),
        _ => throw MeterBarSnapshot.Invalid("Unknown property " + name + "."),
    };

    /// <summary>The snapshot with one property assigned; the snapshot validates the value.</summary>
    private static MeterBarSnapshot SetProperty(string name, MeterBarSnapshot snapshot, Value value) => name switch
    {
        "Caption" or "LabelPosition" or "ValueText" => snapshot.WithText(name, value.AsString),
        "Minimum" or "Maximum" or "Value" or "Thickness" => snapshot.WithNumber(name, value.AsNumber),
        "FillColour" or "TrackColour" or "TextColour" => snapshot.WithColour(name, (uint)value.AsColour),
        "Segmented" => snapshot with { Segmented = value.AsBool },
        "ShowValue" => snapshot with { ShowValue = value.AsBool },
        _ => throw MeterBarSnapshot.Invalid("Unknown property " + name + "."),
    };
}
