using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Stand-in for the desktop Chart view, which the project does not hold: it draws the snapshot's
/// series as grouped bars over its labels. The Studio's theme preview is its only user.
/// </summary>
internal sealed class ChartControl : Control
{
    private ChartSnapshot _snapshot = new();

    internal void SetSnapshot(ChartSnapshot snapshot)
    {
        _snapshot = snapshot;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var bounds = Bounds;
        int groups = _snapshot.Labels.Count;
        int seriesCount = _snapshot.Series.Count;
        if (groups == 0 || seriesCount == 0 || bounds.Width <= 0 || bounds.Height <= 0)
            return;
        double max = 0;
        foreach (var series in _snapshot.Series)
            foreach (var value in series.Values)
                max = Math.Max(max, value);
        if (max <= 0)
            return;
        double groupWidth = bounds.Width / groups;
        double barWidth = groupWidth * 0.8 / seriesCount;
        var axis = new Pen(Brushes.Gray, 1);
        context.DrawLine(axis, new Point(0, bounds.Height), new Point(bounds.Width, bounds.Height));
        for (int s = 0; s < seriesCount; s++)
        {
            var brush = new SolidColorBrush(Color.FromRgb((byte)(40 + 70 * s % 200), 120, 215));
            var values = _snapshot.Series[s].Values;
            for (int g = 0; g < groups && g < values.Count; g++)
            {
                double height = bounds.Height * Math.Max(0, values[g]) / max;
                double x = g * groupWidth + groupWidth * 0.1 + s * barWidth;
                context.FillRectangle(brush, new Rect(x, bounds.Height - height, barWidth, height));
            }
        }
    }
}

/// <summary>The data a ChartControl shows: one label per group and the series' values.</summary>
internal sealed record ChartSnapshot
{
    public IReadOnlyList<string> Labels { get; init; } = [];

    public IReadOnlyList<ChartSeriesSnapshot> Series { get; init; } = [];
}

/// <summary>One named series of a chart: a value per label.</summary>
internal sealed record ChartSeriesSnapshot
{
    public string Name { get; init; } = "";

    public IReadOnlyList<double> Values { get; init; } = [];
}
