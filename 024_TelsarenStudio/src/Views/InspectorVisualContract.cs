using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telsaren.Studio.Views;

/// <summary>
/// The shared look of the Studio's inspectors (desktop, web and mobile): section expanders,
/// label/editor rows and the standard editors, so every inspector lays out and commits edits the
/// same way. A row is a two-column grid: the label column has a fixed width and the editor fills
/// the rest.
/// </summary>
internal static class InspectorVisualContract
{
    private const double DefaultLabelWidth = 110;

    /// <summary>
    /// A collapsible inspector section; Content holds its rows and Order its place among the
    /// other sections.
    /// </summary>
    internal sealed class Section
    {
        private Section(Expander expander, StackPanel content)
        {
            Expander = expander;
            Content = content;
        }

        public Expander Expander { get; }
        public StackPanel Content { get; }
        public int Order { get; set; }

        public static Section Create(string title, bool isExpanded, Action<bool> expandedChanged)
        {
            var content = new StackPanel { Spacing = 4 };
            var expander = new Expander
            {
                Header = CreateHeader(title),
                Content = content,
                IsExpanded = isExpanded,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            expander.PropertyChanged += (_, e) =>
            {
                if (e.Property == Expander.IsExpandedProperty)
                    expandedChanged(expander.IsExpanded);
            };
            return new Section(expander, content);
        }
    }

    public static TextBlock CreateHeader(string text) => new()
    {
        Text = text,
        FontWeight = FontWeight.SemiBold,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    public static ColumnDefinitions CreatePropertyColumnDefinitions(bool fillHeight, double width) =>
        [new ColumnDefinition(width, GridUnitType.Pixel), new ColumnDefinition(1, GridUnitType.Star)];

    /// <summary>
    /// fillHeight tops the label for editors taller than one line (multiline text, lists).
    /// </summary>
    public static Grid CreatePropertyRow(string label, Control editor, bool fillHeight = false, double width = DefaultLabelWidth)
    {
        var row = new Grid { ColumnDefinitions = CreatePropertyColumnDefinitions(fillHeight, width), ColumnSpacing = 6 };
        var text = new TextBlock
        {
            Text = label,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = fillHeight ? VerticalAlignment.Top : VerticalAlignment.Center,
            Margin = fillHeight ? new Thickness(0, 4, 0, 0) : default,
        };
        ToolTip.SetTip(text, label);
        row.Children.Add(text);
        Grid.SetColumn(editor, 1);
        row.Children.Add(editor);
        return row;
    }

    public static (Grid Row, TextBlock Value) CreateReadOnlyRow(string label, string value)
    {
        var text = new TextBlock { Text = value, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        return (CreatePropertyRow(label, text), text);
    }

    /// <summary>
    /// An action button placed in the editor column, under the labels of the rows above it.
    /// </summary>
    public static Grid CreateActionRow(Control button) => CreatePropertyRow("", button);

    public static TextBox CreateTextBox(string? text, bool multiline = false, string? placeholder = null, double? width = null)
    {
        var box = new TextBox
        {
            Text = text ?? "",
            PlaceholderText = placeholder,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinHeight = multiline ? 60 : 0,
            HorizontalAlignment = width is null ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
        };
        if (width is { } fixedWidth)
            box.Width = fixedWidth;
        return box;
    }

    /// <summary>
    /// A two-state box, or a three-state one showing indeterminate when the value is mixed or
    /// unset.
    /// </summary>
    public static CheckBox CreateCheckBox(bool? value, bool indeterminate) => new()
    {
        IsThreeState = indeterminate,
        IsChecked = indeterminate ? null : value ?? false,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static ComboBox CreateComboBox(IEnumerable items, object? selected) => new()
    {
        ItemsSource = items,
        SelectedItem = selected,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>
    /// Commits when the box loses focus or Enter is pressed in a single-line box, and with
    /// commitOnTextChanged on every text change too.
    /// </summary>
    public static void AttachTextCommitHandlers(TextBox box, Action commit, bool commitOnTextChanged = false)
    {
        box.LostFocus += (_, _) => commit();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !box.AcceptsReturn)
            {
                commit();
                e.Handled = true;
            }
        };
        if (commitOnTextChanged)
            box.TextChanged += (_, _) => commit();
    }

    /// <summary>
    /// The commit of one entry of a list editor (rows, tags, tabs): on Enter or leaving the box.
    /// </summary>
    public static void AttachCollectionTextCommitHandlers(TextBox box, Action commit) =>
        AttachTextCommitHandlers(box, commit);

    public static Button CreateCollectionAddButton(string name, string content) => new()
    {
        Name = name,
        Content = content,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>
    /// A small × button; allowTransparent lets it take no background until hovered.
    /// </summary>
    public static Button CreateCollectionDeleteButton(string toolTip, Thickness? margin = null, bool allowTransparent = true)
    {
        var button = new Button
        {
            Content = "×",
            Padding = new Thickness(6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = margin ?? default,
        };
        if (allowTransparent)
            button.Background = Brushes.Transparent;
        ToolTip.SetTip(button, toolTip);
        Avalonia.Automation.AutomationProperties.SetName(button, toolTip);
        return button;
    }

    public static Border CreateColourSwatch(Color colour, IBrush border) => new()
    {
        Width = 20,
        Height = 20,
        CornerRadius = new CornerRadius(3),
        BorderThickness = new Thickness(1),
        BorderBrush = border,
        Background = new SolidColorBrush(colour),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// "Default" when no selected control sets the colour, "Custom" when all do, "Mixed" otherwise.
    /// </summary>
    public static string ColourDefaultState(IEnumerable<bool> hasExplicitValue)
    {
        var values = hasExplicitValue.Distinct().ToArray();
        return values.Length switch
        {
            0 => "Default",
            1 => values[0] ? "Custom" : "Default",
            _ => "Mixed",
        };
    }

    /// <summary>
    /// Adds a line under a colour row that says whether the colour is the default and offers
    /// "Use Default"; the returned action refreshes it after the colour changes.
    /// </summary>
    public static Action CreateColourDefaultFooter(Grid row, string label, Func<string> getDefaultState, Action useDefault)
    {
        var state = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        var reset = new Button { Content = "Use Default", FontSize = 11, Padding = new Thickness(6, 1) };
        Avalonia.Automation.AutomationProperties.SetName(reset, $"Use default {label}");
        reset.Click += (_, _) => useDefault();
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 2, 0, 0) };
        footer.Children.Add(state);
        footer.Children.Add(reset);
        row.RowDefinitions = [new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)];
        Grid.SetRow(footer, 1);
        Grid.SetColumn(footer, 1);
        row.Children.Add(footer);

        void Refresh()
        {
            var text = getDefaultState();
            state.Text = text;
            reset.IsEnabled = text != "Default";
        }
        Refresh();
        return Refresh;
    }

    /// <summary>
    /// Adds a titled section holding one panel, such as a list editor, to an inspector.
    /// </summary>
    public static void AppendPanelToSection(
        Panel editorPanel,
        string key,
        string title,
        Control content,
        HorizontalAlignment horizontalAlignment = HorizontalAlignment.Stretch,
        Control? headerContent = null)
    {
        content.HorizontalAlignment = horizontalAlignment;
        var expander = new Expander
        {
            Name = key,
            Header = headerContent ?? CreateHeader(title),
            Content = content,
            IsExpanded = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        editorPanel.Children.Add(expander);
    }

    public static IBrush GetBrush(Control host, string key, IBrush fallback) =>
        host.TryFindResource(key, host.ActualThemeVariant, out var value) && value is IBrush brush ? brush : fallback;
}
