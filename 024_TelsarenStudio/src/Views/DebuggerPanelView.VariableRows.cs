/*
 * Builds the rows of the debugger's variables tree and decides which entries can be expanded.
 * ShouldShowChildren checks a LocalVariableEntry's flags, its type name and its Children list.
 * BuildVariableRow stacks a group-header layer and a name/type/value layer in one panel, and the
 * entry's IsGroup flag shows exactly one of them. Each row ends with icon buttons made by
 * CreateRowButton, and all row content binds by reflection to the row's data context.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Telsaren.VM.Debugging;
using Path = Avalonia.Controls.Shapes.Path;

namespace Telsaren.Studio.Views;

public partial class DebuggerPanelView : UserControl
{
    /// <summary>True for value types that may have children to expand (lists, dicts, etc.)</summary>
    public static bool ShouldShowChildren(object? obj)
    {
        // Anything other than a LocalVariableEntry, including null, never shows children.
        if (obj is not ViewModels.LocalVariableEntry vm) return false;
        // HasChildren and IsGroup settle the answer before any type-name test, so a flagged entry
        // expands whatever its Type string is.
        if (vm.HasChildren) return true;
        if (vm.IsGroup) return true;
        // Also show container types that may have children even if not flagged
        return vm.Type == "List" || vm.Type == "Dict" || vm.Type == "Map" ||
               vm.Type == "Array" || vm.Type == "Set" || vm.Type == "Tuple" ||
               vm.Type == "Vec" || vm.Type == "Stack" || vm.Type == "Queue" ||
               vm.Type == "Deque" ||
               (vm.Children != null && vm.Children.Count > 0);
    }

    /// <summary>Builds the content of one row in the variables tree.</summary>
    private Control BuildVariableRow()
    {
        // A Panel lays its children on top of each other in one fixed 18-unit cell, so the group
        // label and the value row overlap and rely on their opposite visibility bindings.
        var row = new Panel { Height = 18 };

        var groupName = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        groupName.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        // The resource observable keeps the brush in step with the resource, so a theme change
        // updates the colour without rebuilding the row.
        groupName.Bind(TextBlock.ForegroundProperty, groupName.GetResourceObservable("SecondaryText"));
        // This binding and the "!IsGroup" binding below are complements, so for any entry exactly
        // one layer is visible.
        groupName.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsGroup"));
        row.Children.Add(groupName);

        var valueRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        valueRow.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsGroup"));
        row.Children.Add(valueRow);

        // MinWidth gives short names a shared column edge; a name wider than 80 pushes the type
        // and value right on that row only.
        var name = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            MinWidth = 80,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        valueRow.Children.Add(name);

        var type = new TextBlock
        {
            MinWidth = 50,
            VerticalAlignment = VerticalAlignment.Center
        };
        type.Bind(TextBlock.TextProperty, new ReflectionBinding("Type"));
        type.Bind(TextBlock.ForegroundProperty, type.GetResourceObservable("SecondaryText"));
        valueRow.Children.Add(type);

        var equals = new TextBlock
        {
            Text = "=",
            VerticalAlignment = VerticalAlignment.Center
        };
        equals.Bind(TextBlock.ForegroundProperty, equals.GetResourceObservable("SecondaryText"));
        valueRow.Children.Add(equals);

        var value = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        value.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
        valueRow.Children.Add(value);

        var watchIcon = new Path
        {
            Data = Geometry.Parse("M 1,7 C 3.5,3 5.5,2 7,2 C 8.5,2 10.5,3 13,7 C 10.5,11 8.5,12 7,12 C 5.5,12 3.5,11 1,7 Z M 5,7 C 5,5.9 5.9,5 7,5 C 8.1,5 9,5.9 9,7 C 9,8.1 8.1,9 7,9 C 5.9,9 5,8.1 5,7 Z"),
            StrokeThickness = 1,
            Stretch = Stretch.Uniform,
            Width = 10,
            Height = 10
        };
        watchIcon.Bind(Shape.StrokeProperty, watchIcon.GetResourceObservable("IconStroke"));
        // Each button's visibility comes from its own boolean on the entry, and their order here
        // is their left-to-right order after the value.
        valueRow.Children.Add(CreateRowButton("CanAddWatch", "Add to Watches", OnAddWatchClick, watchIcon));

        var watchpointIcon = new Path
        {
            Data = Geometry.Parse("M 7,1 L 7,13 M 1,7 L 13,7"),
            StrokeThickness = 1.5,
            Stretch = Stretch.Uniform,
            Width = 9,
            Height = 9
        };
        watchpointIcon.Bind(Shape.StrokeProperty, watchpointIcon.GetResourceObservable("IconStroke"));
        valueRow.Children.Add(CreateRowButton("CanAddWatchpoint", "Add watchpoint", OnAddWatchpointClick, watchpointIcon));

        var evaluateIcon = new Path
        {
            Data = Geometry.Parse("M 3,2 L 11,7 L 3,12 Z"),
            Stretch = Stretch.Uniform,
            Width = 9,
            Height = 9
        };
        evaluateIcon.Bind(Shape.FillProperty, evaluateIcon.GetResourceObservable("IconStroke"));
        valueRow.Children.Add(CreateRowButton("CanEvaluateComputedProperty", "Evaluate computed property", OnEvaluateComputedPropertyClick, evaluateIcon));

        var inspectIcon = new Path
        {
            Data = Geometry.Parse("M 6,1 C 8.8,1 11,3.2 11,6 C 11,8.8 8.8,11 6,11 C 3.2,11 1,8.8 1,6 C 1,3.2 3.2,1 6,1 Z M 9.5,9.5 L 13,13"),
            StrokeThickness = 1.5,
            Stretch = Stretch.Uniform,
            Width = 10,
            Height = 10
        };
        inspectIcon.Bind(Shape.StrokeProperty, inspectIcon.GetResourceObservable("IconStroke"));
        // IsString gates this button, so it appears only on string entries.
        valueRow.Children.Add(CreateRowButton("IsString", "View full string", OnInspectStringClick, inspectIcon));

        return row;
    }

    /// <summary>
    /// visibleWhen is a property path on the row's data context, resolved by reflection; a name the
    /// entry lacks leaves IsVisible at its default instead of hiding the button.
    /// </summary>
    private static Button CreateRowButton(string visibleWhen, string tip, EventHandler<RoutedEventArgs> onClick, Control icon)
    {
        var button = new Button
        {
            Width = 14,
            Height = 14,
            MinHeight = 0,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            Content = icon
        };
        // All four row buttons carry this class, so any style targeting it applies to every one of
        // them, not only the string viewer.
        button.Classes.Add("stringInspect");
        button.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibleWhen));
        button.Click += onClick;
        // A path-less binding targets the data context itself, so the Tag holds the row's entry
        // and the click handler can read it from the sender.
        button.Bind(Control.TagProperty, new ReflectionBinding());
        ToolTip.SetTip(button, tip);
        return button;
    }
}
