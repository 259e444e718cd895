/*
 * Supplies two code-built item templates for the debugger panel, one showing a pausable item's
 * name with an accent dot and one showing a source location as a line of text. Each template
 * builds a new control tree for every item and links it to the item's DataContext through bindings
 * that look up properties by name. The accent and secondary-text colours come from a
 * theme-resource helper, so they follow resource changes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telsaren.Studio.Views;

#nullable disable
public partial class DebuggerPanelView : global::Avalonia.Controls.UserControl
{
    /// <summary>
    /// The builder ignores both of its arguments, so the item reaches the controls only through
    /// DataContext.
    /// </summary>
    internal static readonly IDataTemplate PausableItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildPausableItem());

    internal static readonly IDataTemplate SourceLocationTemplate =
        new FuncDataTemplate<object>((_, _) => BuildSourceLocation());

    private static Control BuildPausableItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var indicator = new Ellipse { Width = 7, Height = 7 };
        indicator.Bind(Shape.FillProperty, DynamicResource(indicator, "SystemAccentColor"));
        // The dot is visible only while IsPaused is true.
        indicator.Bind(IsVisibleProperty, new ReflectionBinding("IsPaused"));
        panel.Children.Add(indicator);

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
        panel.Children.Add(name);

        return panel;
    }

    /// <summary>
    /// With Name "Main", File "App.cs" and DisplayLine 12, the text reads "Main  -  App.cs : 12".
    /// The doubled spaces come from the space strings placed around the runs.
    /// </summary>
    private static Control BuildSourceLocation()
    {
        var text = new TextBlock();

        var name = new Run();
        name.Bind(Run.TextProperty, new ReflectionBinding("Name"));
        text.Inlines.Add(name);
        text.Inlines.Add(" ");

        text.Inlines.Add(Secondary(new Run { Text = " - " }));
        text.Inlines.Add(" ");

        var file = new Run();
        file.Bind(Run.TextProperty, new ReflectionBinding("File"));
        text.Inlines.Add(Secondary(file));
        text.Inlines.Add(" ");

        text.Inlines.Add(Secondary(new Run { Text = ":" }));
        text.Inlines.Add(" ");

        var line = new Run();
        line.Bind(Run.TextProperty, new ReflectionBinding("DisplayLine"));
        text.Inlines.Add(Secondary(line));

        return text;
    }

    /// <summary>
    /// Changes the given run in place and returns it, so a call can wrap a run as it is added.
    /// </summary>
    private static Run Secondary(Run run)
    {
        run.Bind(TextElement.ForegroundProperty, DynamicResource(run, "SecondaryText"));
        return run;
    }

    /// <summary>
    /// Resources stored as a Color are wrapped in a SolidColorBrush, so brush properties can use
    /// them. Any other value passes through unchanged.
    /// </summary>
    private static IObservable<object> DynamicResource(IResourceHost host, string key) =>
        host.GetResourceObservable(key, value => value is Color color ? new SolidColorBrush(color) : value);
}
