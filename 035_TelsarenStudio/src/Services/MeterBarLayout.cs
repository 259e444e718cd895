/*
 * Reads and writes the segment and threshold lists of a meter bar as JSON arrays, builds
 * MeterBarSnapshot previews from either a designer view model or a web control model, and emits
 * script lines that rebuild a meter. Every path through parsing goes through Parse and then
 * through MeterBarSnapshot's normaliser. Parse rejects oversized text, unknown JSON members and a
 * null array with FormatException. The serialise methods re-parse their own output, so invalid
 * data fails when it is written, not later when it is loaded.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.StdLib;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Serialises meter segment and threshold collections as JSON.
/// </summary>
public static class MeterBarLayout
{
    private static readonly JsonSerializerOptions Options = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    // A meter collection is bounded to 64 KiB of text.
    private static T[] Parse<T>(string text)
    {
        try
        {
            // This FormatException is outside the JsonException handler and reaches the caller
            // unchanged. A JSON "null" literal deserialises to null and is rejected by the next
            // line.
            if (text.Length > 65536) throw new FormatException("Meter collection is too large.");
            return JsonSerializer.Deserialize<T[]>(text, Options)
                ?? throw new FormatException("A meter collection is required.");
        }
        catch (JsonException ex)
        {
            throw new FormatException("Invalid meter collection: " + ex.Message, ex);
        }
    }

    public static MeterSegment[] Segments(string text)
    {
        // Validate fields through the snapshot's numeric/colour normaliser.
        var segments = Parse<MeterSegment>(text);
        // The snapshot is built only for its checks and then discarded, so the parsed array is
        // returned as-is. Thresholds, by contrast, returns the array as the snapshot holds it.
        new MeterBarSnapshot().WithSegments(segments);
        return segments;
    }

    public static MeterThreshold[] Thresholds(string text)
        => new MeterBarSnapshot().WithThresholds(Parse<MeterThreshold>(text)).Thresholds.ToArray();

    public static string SerialiseSegments(IEnumerable<MeterSegment> items)
    {
        // The JSON is parsed back immediately, so an invalid item throws FormatException here and
        // no JSON is returned.
        var json = JsonSerializer.Serialize(items);
        Segments(json);
        return json;
    }

    public static string SerialiseThresholds(IEnumerable<MeterThreshold> items)
    {
        var json = JsonSerializer.Serialize(items);
        Thresholds(json);
        return json;
    }

    public static MeterBarSnapshot Preview(DesignerControlViewModel c) => new MeterBarSnapshot()
        .WithNumber(nameof(DesignerControlViewModel.Maximum), c.Maximum)
        .WithNumber(nameof(DesignerControlViewModel.Minimum), c.Minimum)
        .WithNumber(nameof(DesignerControlViewModel.Value), c.Value)
        .WithNumber("Thickness", c.GaugeThickness)
        .WithText("Caption", c.GaugeCaption)
        .WithText("ValueText", c.GaugeValueText)
        .WithText("LabelPosition", c.MeterLabelPosition)
        .WithColour("FillColour", Colour(c.GaugeFillColour))
        .WithColour("TrackColour", Colour(c.GaugeTrackColour))
        .WithColour("TextColour", Colour(c.GaugeTextColour))
        .WithSegments(Segments(c.MeterSegments))
        .WithThresholds(Thresholds(c.MeterThresholds)) with
    {
        ShowValue = c.GaugeShowValue,
        Segmented = c.MeterSegmented,
    };

    public static MeterBarSnapshot Preview(WebControlModel c)
    {
        var snapshot = new MeterBarSnapshot()
            .WithNumber(nameof(DesignerControlViewModel.Maximum), c.GetDouble(nameof(DesignerControlViewModel.Maximum)))
            .WithNumber(nameof(DesignerControlViewModel.Minimum), c.GetDouble(nameof(DesignerControlViewModel.Minimum)))
            .WithNumber(nameof(DesignerControlViewModel.Value), c.GetDouble(nameof(DesignerControlViewModel.Value)))
            .WithNumber("Thickness", c.GetDouble("Thickness"))
            .WithText("Caption", c.GetString("Caption"))
            .WithText("ValueText", c.GetString("ValueText"))
            .WithText("LabelPosition", c.GetString("LabelPosition"))
            .WithSegments(Segments(c.GetString("Segments")))
            .WithThresholds(Thresholds(c.GetString("Thresholds"))) with
        {
            ShowValue = c.GetBoolean("ShowValue"),
            Segmented = c.GetBoolean("Segmented"),
        };
        // Colours are set only when the property is explicitly present on the control, so unset
        // colours keep the snapshot's defaults instead of a parsed value.
        foreach (var property in new[] { "FillColour", "TrackColour", "TextColour" })
            if (c.HasExplicitProperty(property))
                snapshot = snapshot.WithColour(property,
                    RadialGaugeLayout.ParseCss(c.GetString(property)));
        return snapshot;
    }

    public static void Emit(
        StringBuilder source,
        string name,
        string segments,
        string thresholds,
        bool segmented)
    {
        // The input is parsed and checked before any line is appended. Text values are escaped
        // because they are placed inside double-quoted literals.
        foreach (var segment in Segments(segments))
            source.AppendLine(
                $"{name}.AddSegment({Number(segment.Amount)}, {ColourLiteral(segment.Colour)}, \"{Escape(segment.Label)}\", \"{Escape(segment.Tag)}\")");
        foreach (var threshold in Thresholds(thresholds))
            source.AppendLine(
                $"{name}.AddThreshold({Number(threshold.Minimum)}, {ColourLiteral(threshold.Colour)}, \"{Escape(threshold.Label)}\")");
        if (segmented) source.AppendLine($"{name}.Segmented = True");
    }

    private static string Number(double value)
        => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Unpacks an alpha-first packed colour. For example, 0x80FF0000 gives Colour.RGBA(255, 0, 0,
    /// 128).
    /// </summary>
    private static string ColourLiteral(uint c)
        => $"Colour.RGBA({(c >> 16) & 255}, {(c >> 8) & 255}, {c & 255}, {c >> 24})";

    /// <summary>
    /// Reinterprets the signed bits as unsigned, so a negative int with the high bit set keeps its
    /// alpha byte.
    /// </summary>
    private static uint? Colour(int? colour) => colour is null ? null : (uint)colour.Value;

    /// <summary>
    /// Backslashes are escaped first. Otherwise the backslashes added by the later replacements
    /// would be doubled as well.
    /// </summary>
    private static string Escape(string text) => text
        .Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r")
        .Replace("\n", "\\n").Replace("\t", "\\t").Replace("\0", "\\0");
}
