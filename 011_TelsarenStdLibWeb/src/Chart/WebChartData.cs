/*
 * Holds the state behind one chart control: its numeric type, its ordered series, its category
 * labels and a revision counter. Each mutator builds a candidate copy of that state and passes it
 * to ValidateDataset with the next revision. Only if validation passes does the mutator swap the
 * candidate in and bump Revision, so a rejected change leaves everything as it was. CreateSnapshot
 * copies the current state into a payload for a given control id. TryResolveActivation maps a
 * revision, series id and value index back to a series name and value, and accepts only the
 * current revision.
 */
using Telsaren.Compiler;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.Chart;

internal sealed class WebChartData
{
    /// <summary>
    /// Series keep the Id they were given at creation. Ids come from _nextSeriesId starting at 1
    /// and are not reused after a removal.
    /// </summary>
    private List<Series> _series = new();
    private string[] _labels = Array.Empty<string>();
    private int _nextSeriesId = 1;

    /// <summary>
    /// Bumped by one with unchecked arithmetic on each accepted change, so it wraps from
    /// long.MaxValue to long.MinValue. TryResolveActivation compares it for exact equality.
    /// </summary>
    public long Revision
    {
        get;
        private set;
    }

    public int Type
    {
        get;
        private set;
    }

    public void SetType(int type)
    {
        // Only 0 to 7 are accepted. Setting the type it already has returns without validating or
        // bumping the revision.
        if (type is < 0 or > 7)
        {
            throw Invalid("Type must be a ChartType value.");
        }

        if (type == Type)
        {
            return;
        }

        // The existing data is revalidated under the new type, because types 3 and 4 reject
        // negative values and types 6 and 7 get a stacked-total check that other types skip.
        ValidateDataset(_series, _labels, type, unchecked(Revision + 1L));
        Type = type;
        Revision = unchecked(Revision + 1L);
    }

    public void AddSeries(string name, IReadOnlyList<double> values)
    {
        ValidateText(name, "series name");
        // The values are copied, so later changes to the caller's list do not reach the stored
        // series.
        var copiedValues = values.ToArray();
        var candidate = _series.ToList();
        candidate.Add(new Series(_nextSeriesId, name, copiedValues, null));
        ValidateDataset(candidate, _labels, Type, unchecked(Revision + 1L));
        _series = candidate;
        // The id counter advances only after validation passes, so a rejected add does not use up
        // an id.
        _nextSeriesId = unchecked(_nextSeriesId + 1);
        Revision = unchecked(Revision + 1L);
    }

    public void RemoveSeries(string name)
    {
        ValidateText(name, "series name");
        // Drops every series whose name matches without regard to case, so duplicate names all go
        // at once. If nothing matches, the revision is still bumped.
        var candidate = _series.Where(series => !series.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        ValidateDataset(candidate, _labels, Type, unchecked(Revision + 1L));
        _series = candidate;
        Revision = unchecked(Revision + 1L);
    }

    public void ClearSeries()
    {
        ValidateDataset(Array.Empty<Series>(), _labels, Type, unchecked(Revision + 1L));
        _series = new List<Series>();
        Revision = unchecked(Revision + 1L);
    }

    public void SetLabels(IReadOnlyList<string> labels)
    {
        var candidate = labels.ToArray();
        foreach (var label in candidate)
        {
            ValidateText(label, "label");
        }

        ValidateDataset(_series, candidate, Type, unchecked(Revision + 1L));
        _labels = candidate;
        Revision = unchecked(Revision + 1L);
    }

    public void SetSeriesColour(string name, string colour)
    {
        ValidateText(name, "series name");
        var candidate = _series.ToList();
        // Only the first case-insensitive match is recoloured. If no series matches, the data is
        // unchanged but the revision still advances.
        var index = candidate.FindIndex(series => series.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            candidate[index] = candidate[index] with { Colour = colour };
        }

        ValidateDataset(candidate, _labels, Type, unchecked(Revision + 1L));
        _series = candidate;
        Revision = unchecked(Revision + 1L);
    }

    /// <summary>
    /// Changes no data. It only advances the revision, so activations tied to the old revision stop
    /// resolving.
    /// </summary>
    public void Refresh() => Revision = unchecked(Revision + 1L);

    public WebChartSnapshot CreateSnapshot(Guid controlId) =>
        new(controlId, CreatePayload(Revision, _series, _labels));

    /// <summary>
    /// Both ids are bounded to 1..int.MaxValue or 0..int.MaxValue before the int casts below. For
    /// example, revision equal to Revision, seriesId 2 and index 3 on a series holding four values
    /// returns that series' name and Values[3]. Index 4 would return false.
    /// </summary>
    public bool TryResolveActivation(long revision, long seriesId, long index, out string name, out double value)
    {
        name = "";
        value = 0;
        if (revision != Revision ||
            seriesId is < 1 or > int.MaxValue ||
            index is < 0 or > int.MaxValue)
        {
            return false;
        }

        var series = _series.FirstOrDefault(candidate => candidate.Id == (int)seriesId);
        if (series is null || index >= series.Values.Length)
        {
            return false;
        }

        name = series.Name;
        value = series.Values[(int)index];
        return true;
    }

    /// <summary>
    /// Limits are checked in this order: 64 series, 10,000 labels, 10,000 values per series,
    /// 100,000 values in total, finite values and extents, then the encoded size. Any failure
    /// throws the RuntimeError built by Invalid.
    /// </summary>
    private static void ValidateDataset(
        IReadOnlyList<Series> series,
        IReadOnlyList<string> labels,
        int type,
        long revision)
    {
        if (series.Count > 64)
        {
            throw Invalid($"A Chart may contain at most {64} series.");
        }

        if (labels.Count > 10_000)
        {
            throw Invalid($"A Chart may contain at most {10_000:N0} labels.");
        }

        var totalValues = 0;
        var minimum = double.PositiveInfinity;
        var maximum = double.NegativeInfinity;
        foreach (var item in series)
        {
            ValidateText(item.Name, "series name");
            if (item.Values.Length > 10_000)
            {
                throw Invalid($"A Chart series may contain at most {10_000:N0} values.");
            }

            // Totals are checked per series as they accumulate, so the 100,000 limit is caught on
            // the series that crosses it.
            totalValues = checked(totalValues + item.Values.Length);
            if (totalValues > 100_000)
            {
                throw Invalid($"A Chart may contain at most {100_000:N0} values in total.");
            }

            var sum = 0.0;
            foreach (var value in item.Values)
            {
                if (!double.IsFinite(value))
                {
                    throw Invalid("Chart values must be finite Doubles.");
                }

                // For type 3 or 4, a value of -0.5 is rejected here. A value of 0 is allowed.
                if ((type is 3 or 4) && value < 0)
                {
                    throw Invalid("Pie and Doughnut charts do not accept negative values.");
                }

                minimum = Math.Min(minimum, value);
                maximum = Math.Max(maximum, value);
                // For type 3 or 4, the running sum is per series. Two values of 1e308 in one
                // series sum to infinity and are rejected.
                if (type is 3 or 4)
                {
                    sum += value;
                    if (!double.IsFinite(sum))
                    {
                        throw Invalid("Chart values have an overflow-prone extent.");
                    }
                }
            }
        }

        // The spread across all series must stay finite. For example, a minimum of -1e308 and a
        // maximum of 1e308 give 2e308, which overflows to infinity and is rejected. An empty
        // dataset skips this because its minimum and maximum are still the infinities they started
        // as.
        if (totalValues > 0 && !double.IsFinite(maximum - minimum))
        {
            throw Invalid("Chart values have an overflow-prone extent.");
        }

        if (type is 6 or 7)
        {
            ValidateStackedTotals(series);
        }

        // Serializes the payload exactly as a snapshot would, using the pending revision, so the
        // size limit measures real encoded bytes.
        var payload = CreatePayload(revision, series, labels);
        var encoded = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload, WebChartProtocol.JsonOptions);
        if (encoded.Length > 8_388_608)
        {
            // 8,388,608 divided by 1,048,576 gives the 8 shown in the message.
            throw Invalid($"The encoded Chart snapshot exceeds {8_388_608 / (1024 * 1024)} MiB.");
        }
    }

    /// <summary>
    /// Series may differ in length. Each category index runs up to the longest series, and a series
    /// too short for an index is skipped. Positives and negatives are summed apart. For example,
    /// series [1e308, 1] and [1e308] put 2e308 in the positive sum at index 0, which is infinite
    /// and is rejected.
    /// </summary>
    private static void ValidateStackedTotals(IReadOnlyList<Series> series)
    {
        var categories = 0;
        foreach (var item in series)
        {
            categories = Math.Max(categories, item.Values.Length);
        }

        for (var category = 0; category < categories; category++)
        {
            var positive = 0.0;
            var negative = 0.0;
            foreach (var item in series)
            {
                if (category >= item.Values.Length)
                {
                    continue;
                }

                var value = item.Values[category];
                if (value > 0)
                {
                    positive += value;
                }
                else if (value < 0)
                {
                    negative += value;
                }
            }

            if (!double.IsFinite(positive) || !double.IsFinite(negative))
            {
                throw Invalid("Chart values have an overflow-prone stacked total.");
            }
        }
    }

    /// <summary>
    /// The leading 1 is passed as-is. Labels are copied and each series' values cloned, so a
    /// payload never shares arrays with the stored state.
    /// </summary>
    private static WebChartSnapshotPayload CreatePayload(
        long revision,
        IReadOnlyList<Series> series,
        IReadOnlyList<string> labels) =>
        new(1,
            revision,
            labels.ToArray(),
            series.Select(item => new WebChartSeriesSnapshot(item.Id, item.Name, (double[])item.Values.Clone(), item.Colour)).ToArray());

    private static void ValidateText(string value, string description)
    {
        // Null and anything over 1,024 characters are rejected, while an empty string passes. The
        // message mentions length even when the value is null.
        if (value is null || value.Length > 1_024)
        {
            throw Invalid($"A Chart {description} may contain at most {1_024:N0} characters.");
        }
    }

    private static RuntimeError Invalid(string message) =>
        new(message, SourceLocation.None, ErrorCategory.InvalidArgument);

    /// <summary>
    /// SetSeriesColour's with expression creates a new record that shares this Values array.
    /// </summary>
    private sealed record Series(int Id, string Name, double[] Values, string? Colour);
}
