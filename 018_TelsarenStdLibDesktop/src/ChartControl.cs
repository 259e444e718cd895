/*
 * Draws a chart from a ChartSnapshot in Render. It fills the background, draws an optional
 * backdrop image, centres the title and subtitle at the top and lays out a one-row legend at the
 * bottom. The remaining plot rectangle goes to DrawPie or DrawAxes. While drawing, it records each
 * value's hit rectangle in _hits; pointer moves use these for tooltips and presses for
 * SeriesClicked. _hits is rebuilt on every Render, so it always matches the last frame.
 * SetSnapshot requests a redraw, but the settings properties only store values. Negative values
 * are drawn as zero throughout.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The desktop Chart view: its title and subtitle, the snapshot's series drawn as the chart Type
/// asks (grouped or stacked bars, either way up, lines, points, a pie or a doughnut) over their
/// labels, with grid, values and legend as set. The Studio's theme preview shows it too.
/// </summary>
internal sealed class ChartControl : Control
{
    /// <summary>
    /// Colours cycle by index modulo 8, so the ninth series or slice reuses the first colour.
    /// </summary>
    private static readonly Color[] Palette =
        [Colors.DodgerBlue, Colors.OrangeRed, Colors.SeaGreen, Colors.Goldenrod, Colors.MediumPurple, Colors.Teal, Colors.Crimson, Colors.SlateGray];

    private ChartSnapshot _snapshot = new();

    /// <summary>Where each drawn value sat in the last frame: its series and label index.</summary>
    private readonly List<(Rect Area, int Series, int Index)> _hits = [];

    public ChartControl()
    {
        ClipToBounds = true;
        // The tooltip is cleared when tooltips are off or the pointer is over no value.
        PointerMoved += (_, e) => ToolTip.SetTip(this, ShowTooltips && HitAt(e.GetPosition(this)) is { } hit ? Describe(hit) : null);
        PointerPressed += (_, e) =>
        {
            if (HitAt(e.GetPosition(this)) is { } hit) SeriesClicked?.Invoke(hit.Series, hit.Index);
        };
    }

    /// <summary>Raised on the UI thread when a drawn value is pressed: its series and label index.</summary>
    internal event Action<int, int>? SeriesClicked;

    internal ChartSnapshot Snapshot => _snapshot;

    internal int Type { get; set; } = ChartTypeMethods.Bar;
    internal string Title { get; set; } = "";
    internal string Subtitle { get; set; } = "";
    internal string TitleFontName { get; set; } = "";
    internal double TitleFontSize { get; set; } = 15;
    internal string LegendFontName { get; set; } = "";
    internal double LegendFontSize { get; set; } = 11;
    internal Color? BackgroundColour { get; set; }
    internal IImage? Backdrop { get; set; }
    internal Stretch BackdropStretch { get; set; } = Stretch.Uniform;
    internal double LabelAngle { get; set; }
    internal bool ShowLegend { get; set; } = true;
    internal bool ShowGrid { get; set; } = true;
    internal bool ShowValues { get; set; }
    internal bool ShowTooltips { get; set; } = true;

    internal void SetSnapshot(ChartSnapshot snapshot)
    {
        _snapshot = snapshot;
        InvalidateVisual();
    }

    private (Rect Area, int Series, int Index)? HitAt(Point point)
    {
        // The first matching rectangle in drawing order wins.
        foreach (var hit in _hits)
            if (hit.Area.Contains(point)) return hit;
        return null;
    }

    private string Describe((Rect Area, int Series, int Index) hit)
    {
        var series = _snapshot.Series[hit.Series];
        // A value without a label is named by its 1-based index.
        var label = hit.Index < _snapshot.Labels.Count ? _snapshot.Labels[hit.Index] : (hit.Index + 1).ToString(CultureInfo.CurrentCulture);
        return $"{series.Name}: {label} = {Number(series.Values[hit.Index])}";
    }

    private static string Number(double value) => value.ToString("G6", CultureInfo.CurrentCulture);

    /// <summary>
    /// An empty font name selects the default family, and sizes below 1 are raised to 1.
    /// </summary>
    private FormattedText Text(string text, string font, double size, IBrush brush, bool bold = false) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(font.Length == 0 ? FontFamily.Default : new FontFamily(font), FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal),
            Math.Max(1, size), brush);

    public override void Render(DrawingContext context)
    {
        _hits.Clear();
        var bounds = new Rect(Bounds.Size);
        // A zero-sized control draws nothing and keeps no hits.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        // Text uses the inherited foreground, or black when none is set.
        var ink = GetValue(TextElement.ForegroundProperty) ?? Brushes.Black;
        context.FillRectangle(BackgroundColour is { } background ? new SolidColorBrush(background) : Brushes.Transparent, bounds);
        if (Backdrop is { } backdrop && backdrop.Size is { Width: > 0, Height: > 0 } size)
        {
            // The backdrop is sized by BackdropStretch and centred within the bounds.
            var fitted = BackdropStretch.CalculateSize(bounds.Size, size);
            context.DrawImage(backdrop, new Rect(size), new Rect((bounds.Width - fitted.Width) / 2, (bounds.Height - fitted.Height) / 2, fitted.Width, fitted.Height));
        }
        double top = 4, bottom = bounds.Height - 4;
        // The title is bold at TitleFontSize and the subtitle is 75 % of it. Each one pushes top
        // down by its height plus 2.
        foreach (var (text, scale, bold) in new[] { (Title, 1.0, true), (Subtitle, 0.75, false) })
        {
            if (text.Length == 0) continue;
            var formatted = Text(text, TitleFontName, TitleFontSize * scale, ink, bold);
            context.DrawText(formatted, new Point((bounds.Width - formatted.Width) / 2, top));
            top += formatted.Height + 2;
        }
        var series = _snapshot.Series;
        var pie = Type is ChartTypeMethods.Pie or ChartTypeMethods.Doughnut;
        if (ShowLegend && series.Count > 0)
        {
            // A pie's legend names its slices, the other charts' their series.
            var entries = pie ? _snapshot.Labels.Select((label, i) => (label, Palette[i % Palette.Length])).ToList()
                : series.Select((s, i) => (s.Name, Palette[i % Palette.Length])).ToList();
            // The legend row height is measured from sample text. Entries run left to right on one
            // row without wrapping.
            var height = Text("Ag", LegendFontName, LegendFontSize, ink).Height;
            double x = 8;
            bottom -= height;
            foreach (var (name, colour) in entries)
            {
                // Each swatch is half the row height and centred vertically in the row.
                context.FillRectangle(new SolidColorBrush(colour), new Rect(x, bottom + height / 4, height / 2, height / 2));
                var formatted = Text(name, LegendFontName, LegendFontSize, ink);
                context.DrawText(formatted, new Point(x + height * 0.75, bottom));
                x += height * 1.5 + formatted.Width;
            }
            bottom -= 4;
        }
        // The plot fills the space between the headings and the legend, with 8-pixel side margins.
        var plot = new Rect(8, top + 4, Math.Max(0, bounds.Width - 16), Math.Max(0, bottom - top - 4));
        if (series.Count == 0 || plot.Width <= 0 || plot.Height <= 0) return;
        // A pie or doughnut draws only the first series.
        if (pie) DrawPie(context, plot, series[0], ink);
        else DrawAxes(context, plot, series, ink);
    }

    private void DrawPie(DrawingContext context, Rect plot, ChartSeriesSnapshot series, IBrush ink)
    {
        // Slices share the sum of the positive values. Example: values 1, 1 and 2 give a total of
        // 4 and sweeps of 90°, 90° and 180°, starting at the top (-π/2) and running clockwise.
        var total = series.Values.Sum(value => Math.Max(0, value));
        if (total <= 0) return;
        var radius = Math.Min(plot.Width, plot.Height) / 2;
        var centre = plot.Center;
        double angle = -Math.PI / 2;
        Point At(double a, double r) => new(centre.X + r * Math.Cos(a), centre.Y + r * Math.Sin(a));
        for (var i = 0; i < series.Values.Count; i++)
        {
            var sweep = 2 * Math.PI * Math.Max(0, series.Values[i]) / total;
            if (sweep <= 0) continue;
            var slice = new StreamGeometry();
            using (var figure = slice.Open())
            {
                figure.BeginFigure(centre, true);
                figure.LineTo(At(angle, radius));
                // The sweep is capped just under a full circle, because an arc ending where it
                // starts has no path. The large-arc flag is set once a slice exceeds half a
                // circle.
                figure.ArcTo(At(angle + Math.Min(sweep, 2 * Math.PI - 1e-4), radius), new Size(radius, radius), 0, sweep > Math.PI, SweepDirection.Clockwise);
                figure.EndFigure(true);
            }
            context.DrawGeometry(new SolidColorBrush(Palette[i % Palette.Length]), new Pen(Brushes.White, 1), slice);
            // The hit spot and label sit at 0.6 of the radius in a pie, or 0.78 in a doughnut,
            // which places them inside the ring outside the 0.55 hole.
            var middle = At(angle + sweep / 2, radius * (Type == ChartTypeMethods.Doughnut ? 0.78 : 0.6));
            _hits.Add((new Rect(middle.X - 12, middle.Y - 12, 24, 24), 0, i));
            if (ShowValues)
            {
                // Percentages are rounded, so one value out of three equal ones shows 33%.
                var text = Text($"{Math.Round(100 * Math.Max(0, series.Values[i]) / total)}%", LegendFontName, LegendFontSize, Brushes.White);
                context.DrawText(text, new Point(middle.X - text.Width / 2, middle.Y - text.Height / 2));
            }
            angle += sweep;
        }
        if (Type == ChartTypeMethods.Doughnut)
            context.DrawEllipse(BackgroundColour is { } background ? new SolidColorBrush(background) : Brushes.White, null, centre, radius * 0.55, radius * 0.55);
    }

    private void DrawAxes(DrawingContext context, Rect plot, IReadOnlyList<ChartSeriesSnapshot> series, IBrush ink)
    {
        var horizontal = Type is ChartTypeMethods.HorizontalBar or ChartTypeMethods.StackedHorizontalBar;
        var stacked = Type is ChartTypeMethods.StackedBar or ChartTypeMethods.StackedHorizontalBar;
        // There is one group per label or per value of the longest series, whichever count is
        // larger.
        var groups = Math.Max(_snapshot.Labels.Count, series.Max(s => s.Values.Count));
        double max = 0;
        for (var g = 0; g < groups; g++)
        {
            var values = series.Select(s => g < s.Values.Count ? Math.Max(0, s.Values[g]) : 0).ToList();
            // The scale's maximum is the largest group sum when stacked, or else the largest
            // single value. Example: a group of 3 and 5 gives 8 stacked and 5 grouped.
            max = Math.Max(max, stacked ? values.Sum() : values.Max());
        }
        // When every value is zero or less, nothing is drawn, not even the axes.
        if (max <= 0 || groups == 0) return;
        // Room for the labels along the category axis.
        var labels = _snapshot.Labels.Select(label => Text(label, LegendFontName, LegendFontSize, ink)).ToList();
        var turn = Matrix.CreateRotation(LabelAngle * Math.PI / 180);
        // Horizontal charts reserve the widest label's width. Vertical charts reserve the tallest
        // bounding-box height of a label rotated by LabelAngle, so 90° reserves each label's
        // width.
        var labelSize = labels.Count == 0 ? 0 : labels.Max(label => horizontal ? label.Width : new Rect(0, 0, label.Width, label.Height).TransformToAABB(turn).Height);
        plot = horizontal ? new Rect(plot.X + labelSize + 4, plot.Y, Math.Max(1, plot.Width - labelSize - 4), plot.Height)
            : new Rect(plot.X, plot.Y, plot.Width, Math.Max(1, plot.Height - labelSize - 4));
        var axis = new Pen(Brushes.Gray, 1);
        // Grid lines mark quarters of the maximum.
        if (ShowGrid)
            for (var line = 1; line <= 4; line++)
            {
                var at = line / 4.0;
                var grid = new Pen(new SolidColorBrush(Colors.Gray, 0.35), 1);
                if (horizontal) context.DrawLine(grid, new Point(plot.X + plot.Width * at, plot.Y), new Point(plot.X + plot.Width * at, plot.Bottom));
                else context.DrawLine(grid, new Point(plot.X, plot.Bottom - plot.Height * at), new Point(plot.Right, plot.Bottom - plot.Height * at));
            }
        context.DrawLine(axis, horizontal ? plot.TopLeft : plot.BottomLeft, plot.BottomRight);
        // Each group gets an equal band along the category axis.
        var band = (horizontal ? plot.Height : plot.Width) / groups;
        // Vertical labels are centred on their own width, rotated about their top centre, then
        // moved under the centre of their band.
        for (var g = 0; g < labels.Count && g < groups; g++)
        {
            var label = labels[g];
            if (horizontal) context.DrawText(label, new Point(plot.X - 4 - label.Width, plot.Y + band * (g + 0.5) - label.Height / 2));
            else
                using (context.PushTransform(Matrix.CreateTranslation(-label.Width / 2, 0) * turn * Matrix.CreateTranslation(plot.X + band * (g + 0.5), plot.Bottom + 4)))
                    context.DrawText(label, new Point());
        }
        Point? previous;
        for (var s = 0; s < series.Count; s++)
        {
            var brush = new SolidColorBrush(Palette[s % Palette.Length]);
            previous = null;
            for (var g = 0; g < series[s].Values.Count && g < groups; g++)
            {
                var value = Math.Max(0, series[s].Values[g]);
                // Stacking starts each bar above the sum of the earlier series' values in that
                // group.
                var below = stacked ? series.Take(s).Sum(other => g < other.Values.Count ? Math.Max(0, other.Values[g]) : 0) : 0;
                Rect area;
                if (Type is ChartTypeMethods.Line or ChartTypeMethods.Scatter)
                {
                    // Line and scatter points sit at the band centre, scaled against max. Stacking
                    // offsets do not apply to them.
                    var point = new Point(plot.X + band * (g + 0.5), plot.Bottom - plot.Height * value / max);
                    // previous is reset for each series, so separate series are never joined.
                    if (Type == ChartTypeMethods.Line && previous is { } from) context.DrawLine(new Pen(brush, 2), from, point);
                    context.DrawEllipse(brush, null, point, 4, 4);
                    previous = point;
                    area = new Rect(point.X - 5, point.Y - 5, 10, 10);
                }
                else
                {
                    // Bars take 80 % of the band, split among the series when grouped. Example: a
                    // band of 100 with two series gives bars 40 wide at offsets 10 and 50.
                    var thickness = stacked ? band * 0.8 : band * 0.8 / series.Count;
                    var offset = band * g + band * 0.1 + (stacked ? 0 : s * thickness);
                    // start is used only by vertical bars; horizontal bars compute their offset
                    // from below inline.
                    var start = plot.Height * below / max;
                    var length = (horizontal ? plot.Width : plot.Height) * value / max;
                    area = horizontal
                        ? new Rect(plot.X + plot.Width * below / max, plot.Y + offset, length, thickness)
                        : new Rect(plot.X + offset, plot.Bottom - start - length, thickness, length);
                    context.FillRectangle(brush, area);
                }
                _hits.Add((area, s, g));
                if (ShowValues)
                {
                    var text = Text(Number(series[s].Values[g]), LegendFontName, LegendFontSize, ink);
                    // The label shows the raw value, negatives included, beyond the bar's end or
                    // above its top.
                    context.DrawText(text, horizontal ? new Point(area.Right + 2, area.Center.Y - text.Height / 2) : new Point(area.Center.X - text.Width / 2, area.Top - text.Height));
                }
            }
        }
    }
}

/// <summary>The data a ChartControl shows: one label per group and the series' values.</summary>
internal sealed record ChartSnapshot
{
    /// <summary>
    /// An empty snapshot draws only the headings.
    /// </summary>
    public IReadOnlyList<string> Labels { get; init; } = [];

    public IReadOnlyList<ChartSeriesSnapshot> Series { get; init; } = [];
}

/// <summary>One named series of a chart: a value per label.</summary>
internal sealed record ChartSeriesSnapshot
{
    public string Name { get; init; } = "";

    public IReadOnlyList<double> Values { get; init; } = [];
}
