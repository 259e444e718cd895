/*
 * Builds one watchpoint row in code, with no markup. Every control binds to the row's data
 * context, so the row keeps no state of its own. The remove button carries that item in its Tag
 * for OnRemoveWatchpointClick. Colours and the code font come from resources, so they update when
 * those resources change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Telsaren.Studio.Views;

public partial class DebuggerPanelView : UserControl
{
    // Row for a single watchpoint. From left to right it shows an enable toggle, the name
    // above the expression, a box for the expected value, the last value and a remove button.
    private Control BuildWatchpointRow()
    {
        // The column order is checkbox (Auto), labels (*, which takes the spare width), expected
        // box (120), last value (80) and remove button (Auto). The SetColumn indexes below must
        // match it.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,120,80,Auto"),
            ColumnSpacing = 6,
            Margin = new Thickness(2),
        };

        var enabledCheck = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(enabledCheck, 0);
        // The binding is two-way, so clicking the checkbox writes back to IsEnabled on the item.
        enabledCheck.Bind(CheckBox.IsCheckedProperty, new Binding("IsEnabled") { Mode = BindingMode.TwoWay });
        grid.Children.Add(enabledCheck);

        var labels = new StackPanel();
        Grid.SetColumn(labels, 1);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        labels.Children.Add(nameText);

        var expressionText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        expressionText.Bind(TextBlock.TextProperty, new Binding("Expression"));
        // A resource observable, unlike a one-time lookup, changes the brush whenever
        // SecondaryText changes.
        expressionText.Bind(TextBlock.ForegroundProperty, expressionText.GetResourceObservable("SecondaryText"));
        labels.Children.Add(expressionText);

        grid.Children.Add(labels);

        var expectedBox = new TextBox
        {
            FontSize = 11,
        };
        Grid.SetColumn(expectedBox, 2);
        // The binding is two-way, so edits flow back into ExpectedExpression.
        expectedBox.Bind(TextBox.TextProperty, new Binding("ExpectedExpression") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(expectedBox, "Break when equal to");
        expectedBox.Bind(TextBox.FontFamilyProperty, expectedBox.GetResourceObservable("EditorCodeFontFamily"));
        grid.Children.Add(expectedBox);

        var lastValueText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(lastValueText, 3);
        lastValueText.Bind(TextBlock.TextProperty, new Binding("LastValue"));
        // When HasLastValue is false, the text is hidden, but column 3 still keeps its fixed 80
        // width.
        lastValueText.Bind(Visual.IsVisibleProperty, new Binding("HasLastValue"));
        grid.Children.Add(lastValueText);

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
        Grid.SetColumn(removeButton, 4);
        removeButton.Click += OnRemoveWatchpointClick;
        // A binding with no path binds Tag to the data context itself, so the item is reachable
        // from the sender in the click handler.
        removeButton.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(removeButton, "Remove watchpoint");

        var removeIcon = new Path
        {
            Data = Geometry.Parse("M 3,3 L 11,11 M 11,3 L 3,11"),
            StrokeThickness = 1.5,
            Stretch = Stretch.Uniform,
            Width = 9,
            Height = 9,
        };
        removeIcon.Bind(Shape.StrokeProperty, removeIcon.GetResourceObservable("IconStroke"));
        removeButton.Content = removeIcon;

        grid.Children.Add(removeButton);

        return grid;
    }
}
