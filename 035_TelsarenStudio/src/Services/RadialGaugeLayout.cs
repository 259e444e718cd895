using System.Globalization;
using Telsaren.StdLib;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.Services;

/// <summary>
/// The web designer's radial gauge: the runtime snapshot a RadialGauge control's properties give
/// (its preview, and the check the layout writer runs), and the CSS colours the web theme and the
/// colour editors hand over, as the runtime's ARGB colour values.
/// </summary>
public static class RadialGaugeLayout
{
    /// <summary>The gauge as the runtime draws it; an invalid setting raises the runtime's error.</summary>
    public static RadialGaugeSnapshot Preview(WebControlModel c)
    {
        var snapshot = new RadialGaugeSnapshot()
            .WithNumber("Maximum", c.GetDouble("Maximum"))
            .WithNumber("Minimum", c.GetDouble("Minimum"))
            .WithNumber("Value", c.GetDouble("Value"))
            .WithNumber("StartAngle", c.GetDouble("StartAngle"))
            .WithNumber("SweepAngle", c.GetDouble("SweepAngle"))
            .WithNumber("Thickness", c.GetDouble("Thickness"))
            .WithText("Caption", c.GetString("Caption"))
            .WithText("ValueText", c.GetString("ValueText"))
            .WithText("Thresholds", c.GetString("Thresholds")) with
        {
            ShowValue = c.GetBoolean("ShowValue"),
        };
        // Only explicit colours replace the snapshot's theme defaults.
        foreach (var property in new[] { "FillColour", "TrackColour", "TextColour" })
            if (c.HasExplicitProperty(property))
                snapshot = snapshot.WithColour(property, ParseCss(c.GetString(property)));
        return snapshot;
    }

    /// <summary>
    /// #RGB, #RRGGBB, #RRGGBBAA or rgb()/rgba() as 0xAARRGGBB; anything else is a FormatException.
    /// </summary>
    public static uint ParseCss(string css)
    {
        var text = (css ?? "").Trim();
        if (text.StartsWith('#'))
        {
            var hex = text[1..];
            if (hex.Length == 3) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
            if (hex.Length == 6) hex += "FF";
            if (hex.Length == 8 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgba))
                return (rgba >> 8) | ((rgba & 0xFF) << 24);
        }
        else if ((text.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase) || text.StartsWith("rgba(", StringComparison.OrdinalIgnoreCase)) && text.EndsWith(')'))
        {
            var parts = text[(text.IndexOf('(') + 1)..^1].Split(',', StringSplitOptions.TrimEntries);
            if (parts.Length is 3 or 4 &&
                parts.Take(3).All(p => byte.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
            {
                var alpha = 1.0;
                if (parts.Length == 4 && (!double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out alpha) || alpha is < 0 or > 1))
                    throw new FormatException($"Invalid colour '{css}'.");
                uint Channel(int i) => byte.Parse(parts[i], CultureInfo.InvariantCulture);
                return ((uint)Math.Round(alpha * 255) << 24) | (Channel(0) << 16) | (Channel(1) << 8) | Channel(2);
            }
        }
        throw new FormatException($"Invalid colour '{css}'.");
    }
}
