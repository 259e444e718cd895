using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telsaren.Studio.Views;

public partial class ProjectSettingsWindow
{
    private partial class XamlClosure_33
    {
        // One row of the button table: the same three columns as Build_13's headers.
        public static object Build_14(IServiceProvider serviceProvider) => CreateBuiltInTextRow();

        // One row of the slider table; the slider rows bind the same row view model.
        public static object Build_15(IServiceProvider serviceProvider) => CreateBuiltInTextRow();

        private static Grid CreateBuiltInTextRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110,170,*"),
                ColumnSpacing = 10
            };

            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            grid.Children.Add(label);

            var builtInDefault = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            builtInDefault.Bind(TextBlock.TextProperty, new Binding("BuiltInDefault"));
            builtInDefault.Bind(TextBlock.ForegroundProperty, builtInDefault.GetResourceObservable("SecondaryText"));
            Grid.SetColumn(builtInDefault, 1);
            grid.Children.Add(builtInDefault);

            var translation = new TextBox();
            translation.Bind(TextBox.TextProperty, new Binding("Cell.Value") { Mode = BindingMode.TwoWay });
            translation.Bind(TextBox.IsReadOnlyProperty, new Binding("!Cell.CanWrite"));
            translation.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            Grid.SetColumn(translation, 2);
            grid.Children.Add(translation);

            return grid;
        }
    }
}
