/*
 * Builds in code the visual row for one watch entry: a six-column grid whose children take their
 * text, tooltip and visibility by reflection from the row's data context (Expression, Type, Value,
 * Error, CanEvaluateOnce). Both buttons carry the data item itself in Tag, so whichever watch
 * raised Click can be read from the sender. Theme colours come from resource observables, so they
 * follow resource changes after the row is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Telsaren.Studio.Views
{
    public partial class DebuggerPanelView : UserControl
    {
        /// <summary>
        /// Row layout for a single watch entry: expression, type, "=", value
        /// (with the error as tooltip), an "Evaluate once" button and a remove button.
        /// </summary>
        private Grid BuildWatchRow()
        {
            // Column 0 takes two star shares and column 3 one; with 300 px left after the fixed
            // and Auto columns, expression gets 200 px and value 100 px.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,80,Auto,*,Auto,Auto"),
                ColumnSpacing = 6,
                MinHeight = 22,
            };

            var expressionText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(expressionText, 0);
            expressionText.Bind(TextBlock.TextProperty, new ReflectionBinding("Expression"));
            row.Children.Add(expressionText);

            var typeText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(typeText, 1);
            typeText.Bind(TextBlock.TextProperty, new ReflectionBinding("Type"));
            // GetResourceObservable keeps the foreground tied to the resource, so a changed
            // "SecondaryText" value updates the text without rebuilding the row.
            typeText.Bind(TextBlock.ForegroundProperty, typeText.GetResourceObservable("SecondaryText"));
            row.Children.Add(typeText);

            var equalsText = new TextBlock
            {
                Text = "=",
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(equalsText, 2);
            equalsText.Bind(TextBlock.ForegroundProperty, equalsText.GetResourceObservable("SecondaryText"));
            row.Children.Add(equalsText);

            var valueText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(valueText, 3);
            valueText.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
            // The tooltip holds the error message, while the trimmed value text stays in its own
            // column.
            valueText.Bind(ToolTip.TipProperty, new ReflectionBinding("Error"));
            row.Children.Add(valueText);

            var evaluateOnceButton = new Button
            {
                Content = "Evaluate once",
                Padding = new Thickness(5, 1),
                MinHeight = 0,
                FontSize = 11,
            };
            Grid.SetColumn(evaluateOnceButton, 4);
            // The button shows only while CanEvaluateOnce is true, so its Auto column stays empty
            // for other watches.
            evaluateOnceButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanEvaluateOnce"));
            evaluateOnceButton.Click += OnEvaluateWatchOnceClick;
            // A binding with no path yields the whole data context, so Tag holds the watch item
            // rather than one of its properties.
            evaluateOnceButton.Bind(Control.TagProperty, new ReflectionBinding());
            row.Children.Add(evaluateOnceButton);

            var removeButton = new Button
            {
                Width = 18,
                Height = 18,
                MinHeight = 0,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(removeButton, 5);
            removeButton.Click += OnRemoveWatchClick;
            removeButton.Bind(Control.TagProperty, new ReflectionBinding());
            ToolTip.SetTip(removeButton, "Remove watch");

            var removeIcon = new Path
            {
                Data = Geometry.Parse("M 3,3 L 11,11 M 11,3 L 3,11"),
                StrokeThickness = 1.5,
                Stretch = Stretch.Uniform,
                Width = 9,
                Height = 9,
            };
            // The path has no fill, so the X is drawn only through this stroke brush.
            removeIcon.Bind(Shape.StrokeProperty, removeIcon.GetResourceObservable("IconStroke"));
            removeButton.Content = removeIcon;
            row.Children.Add(removeButton);

            return row;
        }
    }
}
