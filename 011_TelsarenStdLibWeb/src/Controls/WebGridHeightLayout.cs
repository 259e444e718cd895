namespace Telsaren.StdLib.Web.Controls;

/// <summary>
/// Measures a container's body once and shares its FillRemaining extra
/// height equally across every spanned row boundary.
/// </summary>
public sealed class WebGridHeightLayout
{
    private readonly (int Start, int End)[] _bands;
    private readonly double _extraPerRow;
    private readonly IReadOnlyDictionary<int, double> _fittedTracks;

    public WebGridHeightLayout(
        IEnumerable<(int Row, int Span, WebHeightMode Mode)> placements,
        double availableHeight,
        IReadOnlyDictionary<int, double>? fittedTracks = null)
    {
        // FitContent rows grow by their measured overshoot, keyed by the row that grows.
        _fittedTracks = fittedTracks ?? new Dictionary<int, double>();
        var all = placements.ToArray();
        // RowCount is the first row past every placement; checked makes an overflowing Row + Span
        // throw.
        RowCount = all.Length == 0 ? 0 : all.Max(p => checked(p.Row + p.Span));

        // Fixed placements keep their normal footprint. Contiguous
        // FillRemaining placements share the total extra height across
        // every measured row boundary they span.
        var raw = new List<(int Start, int End)>();
        // Sorting by Row lets each FillRemaining placement either extend the last band or open a
        // new one, so overlapping or touching spans merge into one band.
        foreach (var p in all.Where(p => p.Mode == WebHeightMode.FillRemaining)
                             .OrderBy(p => p.Row))
        {
            var end = checked(p.Row + p.Span);
            if (raw.Count > 0 && raw[^1].End >= p.Row)
                raw[^1] = (raw[^1].Start, Math.Max(raw[^1].End, end));
            else
                raw.Add((p.Row, end));
        }
        _bands = raw.ToArray();

        // Each band contributes one share per row it covers, so a band of rows 2 to 4 counts as 2
        // shares.
        var interiorBoundaries = _bands.Sum(b => b.End - b.Start);
        var baseHeight = RowCount == 0 ? 0d : WebSlotGeometry.HeightForSpan(RowCount) + FittedAbove(RowCount);
        // Extra height is never negative; when the content already fills the container, fill rows
        // keep their normal height.
        _extraPerRow = interiorBoundaries == 0
            ? 0d
            : Math.Max(0d, availableHeight - baseHeight) / interiorBoundaries;
        ContentHeight = baseHeight + _extraPerRow * interiorBoundaries;
    }

    public int RowCount { get; }
    public double ContentHeight { get; }

    /// <summary>
    /// A row's top moves down by one share for every fill row above it. Example with one band from
    /// 1 to 3 and 10 extra per row: Top(3) = 150 + 20 = 170.
    /// </summary>
    public double Top(int row)
    {
        return row * (double)WebSlotGeometry.RowPitch +
            _extraPerRow * _bands.Sum(b => Math.Clamp(row - b.Start, 0, b.End - b.Start)) +
            FittedAbove(row);
    }

    private double FittedAbove(int row) => _fittedTracks.Where(t => t.Key < row).Sum(t => t.Value);

    public double RowHeight(int row) =>
        WebSlotGeometry.RowHeight +
        (_bands.Any(b => row >= b.Start && row < b.End) ? _extraPerRow : 0d) +
        _fittedTracks.GetValueOrDefault(row);

    public double Height(int row, int span, WebHeightMode mode)
    {
        // A fit-content control's own overshoot is added by the caller that measured it.
        if (mode is WebHeightMode.Fixed or WebHeightMode.FitContent)
            return WebSlotGeometry.HeightForSpan(span);

        // Subtracting RowGap keeps the gap below the last spanned row out of the control's height.
        return Top(row + span) - Top(row) - WebSlotGeometry.RowGap;
    }
}
