/*
 * Normalises picker inputs: numeric ranges, slider values snapped to an increment, yyyy-MM-dd date
 * ranges in which an empty bound means unbounded, and HH:mm or HH:mm:ss times snapped to a minute
 * increment. When bounds are inverted, the bound that did not change is moved onto the one that
 * did. The IsCanonical checks run the same normalisation and pass only when the input is already
 * in its normalised form.
 */
using System.Globalization;

namespace Telsaren.StdLib.Web.Controls;

/// <summary>
/// Client-side constructor normalization is shared, testable and pure
/// .NET so it cannot drift from the native dispatcher's invariants.
/// </summary>
public static class WebPickerValueRules
{
    public static (double Value, double Minimum, double Maximum) NormaliseRange(
        double value, double minimum, double maximum, bool maximumChanged)
    {
        if (!double.IsFinite(value) || !double.IsFinite(minimum) || !double.IsFinite(maximum))
            throw new ArgumentOutOfRangeException(nameof(value), "Web range values must be finite.");
        if (minimum > maximum)
        {
            // Example: minimum 10 and maximum 5 after a Maximum change gives 5..5; otherwise the
            // result is 10..10.
            if (maximumChanged) minimum = maximum;
            else maximum = minimum;
        }
        return (Math.Clamp(value, minimum, maximum), minimum, maximum);
    }

    public static double NormaliseSliderValue(
        double value, double minimum, double maximum, double increment)
    {
        if (!double.IsFinite(increment) || increment <= 0)
            throw new ArgumentOutOfRangeException(nameof(increment), "Slider.Increment must be positive.");
        // Passing false keeps Minimum as the anchor when the bounds are inverted.
        var (clamped, min, max) = NormaliseRange(value, minimum, maximum, false);
        var steps = (clamped - min) / increment;
        // With a tiny increment over a wide range the step count can become infinite; the value is
        // then returned clamped but not snapped.
        if (!double.IsFinite(steps)) return clamped;
        // Example: value 7.4, minimum 0, increment 2 gives 3.7 steps, which rounds to 4 and yields
        // 8; clamping catches rounding past the maximum.
        return Math.Clamp(min + Math.Round(steps, MidpointRounding.AwayFromZero) * increment, min, max);
    }

    public static bool IsCanonicalSliderValue(
        double value, double minimum, double maximum, double increment)
    {
        if (!double.IsFinite(value)) return false;
        var canonical = NormaliseSliderValue(value, minimum, maximum, increment);
        // The tolerance scales with large values and never drops below 1e-12 near zero.
        var tolerance = Math.Max(1e-12, Math.Abs(value) * 1e-12);
        return Math.Abs(canonical - value) <= tolerance;
    }

    public static (string Date, string Minimum, string Maximum) NormaliseDateRange(
        string selected, string start, string end, bool endChanged)
    {
        // An empty bound compares as DateOnly's extreme value but is returned as empty again.
        var unboundedStart = start.Length == 0;
        var unboundedEnd = end.Length == 0;
        var startValue = unboundedStart ? DateOnly.MinValue : ParseDate(start);
        var endValue = unboundedEnd ? DateOnly.MaxValue : ParseDate(end);
        if (startValue > endValue)
        {
            if (endChanged) { startValue = endValue; unboundedStart = false; }
            else { endValue = startValue; unboundedEnd = false; }
        }
        // An empty selection stays empty; otherwise it is clamped into the range and reformatted
        // as yyyy-MM-dd.
        if (selected.Length > 0)
        {
            var date = ParseDate(selected);
            date = date < startValue ? startValue : date > endValue ? endValue : date;
            selected = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        return (selected,
            unboundedStart ? "" : startValue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            unboundedEnd ? "" : endValue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    public static string NormaliseTime(string value, int minuteIncrement, bool useSeconds)
    {
        // An empty value returns before the increment is checked.
        if (value.Length == 0) return "";
        if (minuteIncrement is < 1 or > 59) throw new ArgumentOutOfRangeException(nameof(minuteIncrement));
        if (!TimeOnly.TryParseExact(value, ["HH:mm", "HH:mm:ss"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            throw new ArgumentOutOfRangeException(nameof(value));
        var minutes = time.Hour * 60 + time.Minute;
        // Rounds to the nearest step but caps it at the last step within the day; for example,
        // 23:55 with increment 15 rounds to 1440 minutes and is capped at 1425, which is 23:45.
        var stepped = Math.Min((1439 / minuteIncrement) * minuteIncrement,
            (int)Math.Round(minutes / (double)minuteIncrement, MidpointRounding.AwayFromZero) * minuteIncrement);
        var h = stepped / 60;
        var m = stepped % 60;
        // Seconds are kept unchanged when requested and dropped otherwise.
        return useSeconds
            ? $"{h:00}:{m:00}:{time.Second:00}"
            : $"{h:00}:{m:00}";
    }

    public static bool IsCanonicalTime(string value, int minuteIncrement, bool useSeconds) =>
        string.Equals(value, NormaliseTime(value, minuteIncrement, useSeconds), StringComparison.Ordinal);

    private static DateOnly ParseDate(string value) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date)
            ? date
            : throw new ArgumentOutOfRangeException(nameof(value));
}
