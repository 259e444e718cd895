// The parts a search field adds to its text box, written from their callers (the toolbar search field
// and the studio's toolbar preview): a magnifier at the leading edge and a clear button at the end.
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telsaren.StdLib.Desktop;

internal static class SearchFieldMethods
{
    private static readonly Geometry Magnifier = Geometry.Parse("M6.5,1 A5.5,5.5 0 1 1 6.5,12 A5.5,5.5 0 1 1 6.5,1 Z M10.5,10.5 L15,15");
    private static readonly Geometry Cross = Geometry.Parse("M1,1 L9,9 M9,1 L1,9");

    internal static Control CreateMagnifierIcon(TextBox field)
    {
        var icon = new Path
        {
            Data = Magnifier,
            StrokeThickness = 1.5,
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // The magnifier takes the field's text colour, so it follows the theme.
        icon.Bind(Shape.StrokeProperty, field.GetObservable(TemplatedControl.ForegroundProperty));
        icon.Opacity = 0.7;
        return icon;
    }

    internal static Button CreateClearButton(TextBox field, bool isVisible, Action clear)
    {
        var cross = new Path { Data = Cross, StrokeThickness = 1.5, Width = 10, Height = 10, Stretch = Stretch.Uniform };
        cross.Bind(Shape.StrokeProperty, field.GetObservable(TemplatedControl.ForegroundProperty));
        var button = new Button
        {
            Content = cross,
            IsVisible = isVisible,
            Focusable = false,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6),
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(button, "Clear");
        button.Click += (_, _) => clear();
        return button;
    }
}
