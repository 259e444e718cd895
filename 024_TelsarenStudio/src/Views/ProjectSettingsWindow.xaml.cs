/*
 * Builds the row layout that both translatable-string lists use; each template calls the same
 * builder, so their rows look alike. Each row is a three-column grid that shows an item's Label,
 * its BuiltInDefault and an editable Translation, all bound by property name to the row's data
 * item.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telsaren.Studio.Views;

public partial class ProjectSettingsWindow : Window
{
    // Row template for the first list of translatable strings.
    private static readonly IDataTemplate TranslationRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTranslationRow());

    // Row template for the second list of translatable strings.
    private static readonly IDataTemplate SecondaryTranslationRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTranslationRow());

    /// <summary>
    /// A template needs new controls for each item, so every call builds a fresh grid. The first
    /// two columns are fixed at 110 and 170 pixels, and the text box takes the rest.
    /// </summary>
    private static Grid BuildTranslationRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(170, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            ColumnSpacing = 10,
            Margin = new Thickness(0, 0, 0, 6)
        };

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(label, 0);
        // ReflectionBinding looks up "Label" by name on the row's data context at runtime, so a
        // renamed property is not caught at compile time.
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
        grid.Children.Add(label);

        var builtInDefault = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(builtInDefault, 1);
        builtInDefault.Bind(TextBlock.TextProperty, new ReflectionBinding("BuiltInDefault"));
        // Binding to the resource observable keeps the colour in step if the SecondaryText
        // resource changes.
        builtInDefault.Bind(TextBlock.ForegroundProperty, builtInDefault.GetResourceObservable("SecondaryText"));
        grid.Children.Add(builtInDefault);

        var translation = new TextBox
        {
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(translation, 2);
        // TwoWay sends each edit back into the item's Translation property.
        translation.Bind(TextBox.TextProperty, new ReflectionBinding("Translation") { Mode = BindingMode.TwoWay });
        translation.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Label"));
        ToolTip.SetTip(translation, "Leave empty to use the existing locale fallback.");
        // An empty box shows the built-in default as its placeholder, which matches the tooltip's
        // fallback rule.
        translation.Bind(TextBox.PlaceholderTextProperty, new ReflectionBinding("BuiltInDefault"));
        grid.Children.Add(translation);

        return grid;
    }
}
