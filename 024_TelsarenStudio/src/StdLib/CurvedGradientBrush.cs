using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Metadata;

namespace Telsaren.StdLib.Brushes;

/// <summary>
/// The description of a gradient that sweeps round its centre from Angle, with CenterPointColor
/// where its stops meet (App.axaml's DragTabItemCenterBrush resource).
/// </summary>
public class CurvedGradientBrush : AvaloniaObject
{
    public static readonly StyledProperty<Color> CenterPointColorProperty =
        AvaloniaProperty.Register<CurvedGradientBrush, Color>(nameof(CenterPointColor));

    public static readonly StyledProperty<double> AngleProperty =
        AvaloniaProperty.Register<CurvedGradientBrush, double>(nameof(Angle));

    public Color CenterPointColor
    {
        get => GetValue(CenterPointColorProperty);
        set => SetValue(CenterPointColorProperty, value);
    }

    public double Angle
    {
        get => GetValue(AngleProperty);
        set => SetValue(AngleProperty, value);
    }

    [Content]
    public AvaloniaList<GradientStop> GradientStops { get; } = new();
}
