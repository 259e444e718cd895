/*
 * Opens a modal editor for the items of a SegmentedButton layout string, showing one grid row per
 * item, and returns the re-serialised string when OK is pressed. The constructor parses the value
 * into a list, builds the list of image choices, adds the footer buttons and calls Rebuild. A
 * change that affects other fields, the order or the row count replaces the item's record with a
 * with-expression and then calls Rebuild, which throws away and recreates every row. Caption and
 * tag edits update the list without rebuilding. Cancel closes the window with no result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

/// <summary>Editor for the items of a SegmentedButton.</summary>
internal sealed class SegmentedButtonItemsDialog : Window
{
    /// <summary>
    /// Header and item rows share these seven column widths so their cells line up: star widths for
    /// the text columns and fixed widths for Enabled, Selected and Order.
    /// </summary>
    private const string ItemColumns = "2*,2.5*,2*,70,70,*,100";
    private readonly List<SegmentedButtonItem> _items;
    private readonly StackPanel _rows = new() { Spacing = 8 };
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap };
    private readonly bool _multiple;
    private readonly string[] _imageAssets;

    public SegmentedButtonItemsDialog(string value, bool multiple, IEnumerable<string>? imageAssets = null)
    {
        _items = SegmentedButtonLayout.Parse(value).ToList();
        _multiple = multiple;
        // Adds assets already used by items, so an item's current asset appears even if it is not
        // in the supplied list. Blanks are dropped and duplicates are removed ignoring case,
        // keeping the first one seen. For example, supplied ["b.png","A.png"] plus an item using
        // "a.png" gives ["A.png","b.png"].
        _imageAssets = (imageAssets ?? [])
            .Concat(_items.Select(item => item.IconAsset ?? ""))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        Title = "SegmentedButton Items";
        Width = 1040;
        Height = 520;
        MinWidth = 880;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16), LastChildFill = true };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var add = new Button { Content = "Add Item", Name = "AddSegmentItem" };
        add.Click += (_, _) =>
        {
            // Caps the list at 128 items; further clicks do nothing.
            if (_items.Count >= 128)
                return;
            // The default caption is numbered from the current count, so three existing items give
            // "Item 4".
            _items.Add(new SegmentedButtonItem("Item " + (_items.Count + 1), "None", true, false, "", null));
            Rebuild();
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => Close();
        var ok = new Button { Content = "OK", IsDefault = true };
        ok.Click += (_, _) =>
        {
            try
            {
                // Passes the serialised string back as the dialog result; the Cancel button's
                // plain Close() returns no result.
                Close(SegmentedButtonLayout.Serialise(_items));
            }
            catch (FormatException exception)
            {
                // Only a FormatException from serialisation is caught; its message is shown and
                // the window stays open for correction.
                _error.Text = exception.Message;
            }
        };
        actions.Children.Add(add);
        actions.Children.Add(cancel);
        actions.Children.Add(ok);
        var footer = new StackPanel { Spacing = 8 };
        footer.Children.Add(_error);
        footer.Children.Add(actions);
        // The footer is docked and added before the scroll viewer, so LastChildFill gives the
        // remaining height to the item list.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        // With horizontal scrolling disabled, the star columns shrink to the window width instead
        // of growing sideways.
        root.Children.Add(new ScrollViewer { Content = _rows, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        Content = root;
        Rebuild();
    }

    private void Rebuild()
    {
        _rows.Children.Clear();
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions(ItemColumns), ColumnSpacing = 8 };
        var headings = new[] { "Caption", "Symbol", "Image Asset", "Enabled", "Selected", "Tag", "Order" };
        for (var column = 0; column < headings.Length; column++)
        {
            // Centres the headings of columns 3, 4 and 6 to match their centred checkboxes and
            // buttons.
            var text = new TextBlock { Text = headings[column], TextAlignment = column is >= 3 and <= 4 or 6 ? TextAlignment.Center : TextAlignment.Left };
            Grid.SetColumn(text, column);
            header.Children.Add(text);
        }
        _rows.Children.Add(header);
        for (var position = 0; position < _items.Count; position++)
        {
            // The position is copied so each handler captures its own row. That index holds only
            // until the next Rebuild, which every reorder or removal triggers.
            var index = position;
            var item = _items[index];
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions(ItemColumns), ColumnSpacing = 8 };
            var caption = new TextBox { Text = item.Text, MaxLength = 1024, Name = "SegmentCaption" + index };
            // No Rebuild here, so the TextBox being typed in is not replaced on each keystroke.
            caption.PropertyChanged += (_, change) =>
            {
                if (change.Property == TextBox.TextProperty)
                    _items[index] = _items[index] with { Text = caption.Text ?? "" };
            };
            var symbol = new SystemSymbolInspectorField
            {
                Symbol = item.Symbol,
                Name = "SegmentSymbol" + index,
                LabelPlacement = SystemSymbolLabelPlacement.Hidden
            };
            var images = new ComboBox
            {
                ItemsSource = new[] { "(None)" }.Concat(_imageAssets).ToArray(),
                SelectedItem = string.IsNullOrEmpty(item.IconAsset) ? "(None)" : item.IconAsset,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Name = "SegmentImage" + index
            };
            // A real symbol clears the image asset, while choosing "None" keeps it; together with
            // the image handler below, a symbol and an image are not both set.
            symbol.SelectionConfirmed += (_, selection) =>
            {
                _items[index] = _items[index] with
                {
                    Symbol = selection.Symbol,
                    IconAsset = selection.Symbol == "None" ? _items[index].IconAsset : null
                };
                Rebuild();
            };
            // Picking an asset sets the symbol to "None". Picking "(None)" clears the asset and
            // leaves the symbol as it was.
            images.SelectionChanged += (_, _) =>
            {
                var selected = images.SelectedItem as string;
                _items[index] = _items[index] with
                {
                    IconAsset = selected == "(None)" ? null : selected,
                    Symbol = selected == "(None)" ? _items[index].Symbol : "None"
                };
                Rebuild();
            };
            var enabled = new CheckBox { IsChecked = item.Enabled, HorizontalAlignment = HorizontalAlignment.Center };
            // Unchecking Enabled also clears Selected; the rebuild then shows that row's Selected
            // box as disabled.
            enabled.IsCheckedChanged += (_, _) =>
            {
                _items[index] = _items[index] with
                {
                    Enabled = enabled.IsChecked == true,
                    Selected = enabled.IsChecked == true && _items[index].Selected
                };
                Rebuild();
            };
            var selected = new CheckBox { IsChecked = item.Selected, IsEnabled = item.Enabled, HorizontalAlignment = HorizontalAlignment.Center };
            selected.IsCheckedChanged += (_, _) =>
            {
                // In single-selection mode, checking a box first clears every item. Unchecking
                // leaves the other items untouched.
                if (!_multiple && selected.IsChecked == true)
                    for (var other = 0; other < _items.Count; other++)
                        _items[other] = _items[other] with { Selected = false };
                _items[index] = _items[index] with { Selected = selected.IsChecked == true };
                Rebuild();
            };
            var tag = new TextBox { Text = item.Tag, MaxLength = 1024 };
            tag.PropertyChanged += (_, change) =>
            {
                if (change.Property == TextBox.TextProperty)
                    _items[index] = _items[index] with { Tag = tag.Text ?? "" };
            };
            var order = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
            // Up is disabled on the first row and Down on the last, which keeps index-1 and
            // index+1 inside the list in the swap handlers.
            var up = new Button { Content = "↑", Padding = new Thickness(5), IsEnabled = index > 0 };
            var down = new Button { Content = "↓", Padding = new Thickness(5), IsEnabled = index + 1 < _items.Count };
            var remove = new Button { Content = "×", Padding = new Thickness(5) };
            up.Click += (_, _) => { (_items[index - 1], _items[index]) = (_items[index], _items[index - 1]); Rebuild(); };
            down.Click += (_, _) => { (_items[index + 1], _items[index]) = (_items[index], _items[index + 1]); Rebuild(); };
            // Removal shifts later items down; the rebuild gives their rows fresh indices.
            remove.Click += (_, _) => { _items.RemoveAt(index); Rebuild(); };
            order.Children.Add(up);
            order.Children.Add(down);
            order.Children.Add(remove);
            // Cell order must match the headings array and ItemColumns.
            Control[] cells = [caption, symbol, images, enabled, selected, tag, order];
            for (var column = 0; column < cells.Length; column++)
            {
                cells[column].VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(cells[column], column);
                row.Children.Add(cells[column]);
            }
            _rows.Children.Add(row);
        }
    }
}
