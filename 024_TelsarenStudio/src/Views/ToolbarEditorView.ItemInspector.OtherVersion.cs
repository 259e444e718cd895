/*
 * Builds the toolbar editor's property inspector: with no node selected it shows the toolbar
 * document's settings, otherwise the selected node's settings, adding one labelled row per
 * property. Each row's callback routes through UpdateDocument or UpdateItem, and UpdateItem is
 * keyed by the node's Id. Text and number rows validate as the user types and call their setter
 * only on Enter or on focus loss. The overloads without a panel argument write into _inspector, so
 * it must be set before PopulateItemInspector runs.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.Views;

public partial class ToolbarEditorView : UserControl, IMenuToolbarClipboardEditor
{
    private void PopulateItemInspector(ToolbarNode? item)
    {
        // A null item stands for the toolbar document itself, and the early return keeps item rows
        // from being added.
        if (item == null)
        {
            AddBoolField("Visible", _document.Visible, value => UpdateDocument(document => document.Visible = value));
            // The choices come from Enum.GetNames and the chosen name goes back through
            // Enum.Parse, so the current value's ToString matches one of the listed names.
            AddEnumField("Density", _document.Density.ToString(), value => UpdateDocument(document => document.Density = Enum.Parse<ToolbarDocumentDensity>(value)), Enum.GetNames<ToolbarDocumentDensity>());
            AddEnumField("Label Position", _document.LabelPosition.ToString(), value => UpdateDocument(document => document.LabelPosition = Enum.Parse<ToolbarDocumentLabelPosition>(value)), Enum.GetNames<ToolbarDocumentLabelPosition>());
            AddEnumField("Overflow Button", _document.OverflowButtonVisibility.ToString(), value => UpdateDocument(document => document.OverflowButtonVisibility = Enum.Parse<ToolbarDocumentOverflowButtonVisibility>(value)), Enum.GetNames<ToolbarDocumentOverflowButtonVisibility>());
            return;
        }

        // The name is normalised against the other items, with this node excluded by its Id; a
        // non-empty validation message blocks the commit.
        AddTextField("Name", item.Name, value => UpdateItem(item.Id, node => node.Name = NormaliseUniqueToolbarItemName(value, node.Id)), getValidationMessage: value => GetToolbarItemNameValidationMessage(value, item.Id));
        AddBoolField("Visible", item.Visible, value => UpdateItem(item.Id, node => node.Visible = value));
        AddTextField("Tag", item.Tag, value => UpdateItem(item.Id, node => node.Tag = value));
        AddTextField("Text", item.Text, value => UpdateItem(item.Id, node => node.Text = value));
        AddBoolField("Enabled", item.Enabled, value => UpdateItem(item.Id, node => node.Enabled = value));
        AddTextField("Tooltip", item.Tooltip, value => UpdateItem(item.Id, node => node.Tooltip = value));
        AddImageField("Icon", item.IconAsset, value => UpdateItem(item.Id, node =>
        {
            // "(None)" is the image list's entry for no image and is stored as an empty string.
            // Choosing a real image resets Symbol to "None", so a node never keeps both an icon
            // and a symbol.
            node.IconAsset = value == "(None)" ? "" : value;
            if (!string.IsNullOrEmpty(node.IconAsset))
            {
                node.Symbol = "None";
            }
        }));

        // The symbol box reports changes through an event rather than a setter, so the handler is
        // attached here after the box has been added.
        var symbolBox = AddSystemSymbolField("Symbol SSiOS", item.Symbol);
        symbolBox.SymbolSelected += (_, args) => UpdateItem(item.Id, node =>
        {
            node.Symbol = args.Symbol;
            // This is the mirror of the icon rule: any symbol other than "None" (compared
            // case-insensitively) clears the icon.
            if (!args.Symbol.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                node.IconAsset = "";
            }
        });
        AddEnumField("Overflow", item.Overflow.ToString(), value => UpdateItem(item.Id, node => node.Overflow = Enum.Parse<ToolbarDocumentItemOverflow>(value)), Enum.GetNames<ToolbarDocumentItemOverflow>());
        AddNumberField("Priority", item.OverflowPriority, value => UpdateItem(item.Id, node => node.OverflowPriority = value));
        AddBoolField("Pressed", item.Pressed, value => UpdateItem(item.Id, node => node.Pressed = value));
        AddNumberField("Width", item.Width, value =>
        {
            // The check skips non-finite values so the clamping below never receives NaN or
            // infinity.
            if (double.IsFinite(value))
            {
                // User-defined views are only floored at 0. Search fields are clamped to 96..600
                // and every other kind to 0..600. For example, 50 becomes 96 on a search field,
                // 800 becomes 600 on a button, and 800 stays 800 on a user-defined view. The kind
                // is read from the captured item, not from node.
                UpdateItem(item.Id, node => node.Width = item.Kind == ToolbarNodeKind.UserDefinedView
                    ? Math.Max(0, value)
                    : Math.Clamp(value, item.Kind == ToolbarNodeKind.SearchField ? 96 : 0, 600));
            }
        });

        if (item.Kind == ToolbarNodeKind.SegmentedButton)
        {
            // A stored mode other than "Radio" or "Multiple" is displayed as "Radio". The enum row
            // only writes when the selection differs from that displayed value, so the stored
            // value changes only when the user picks a mode.
            AddEnumField("Selection", item.SelectionMode is "Radio" or "Multiple" ? item.SelectionMode : "Radio", value => UpdateItem(item.Id, node => node.SelectionMode = value), ["Radio", "Multiple"]);
            AddBoolField("Allow Empty", item.AllowEmptySelection, value => UpdateItem(item.Id, node => node.AllowEmptySelection = value));
            AddBoolField("Equal Widths", item.EqualSegmentWidths, value => UpdateItem(item.Id, node => node.EqualSegmentWidths = value));

            var editor = new Button
            {
                Content = "Edit…",
                MinWidth = 72,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            editor.Click += async (_, _) =>
            {
                // The modal dialog needs an owner Window; if the view is not hosted in one, the
                // click does nothing.
                if (Avalonia.Controls.TopLevel.GetTopLevel(this) is not Window window)
                {
                    return;
                }

                // The dialog receives the current segments, whether multiple selection is on, and
                // the image asset paths, which are null when no view model is subscribed. A null
                // result means the dialog was cancelled, so the segments stay unchanged.
                var selected = await new SegmentedButtonItemsDialog(
                    item.Segments,
                    item.SelectionMode == "Multiple",
                    _subscribedVm?.EffectiveImageAssets.Select(asset => asset.LogicalPath)).ShowDialog<string?>(window);
                if (selected != null)
                {
                    UpdateItem(item.Id, node => node.Segments = selected);
                }
            };
            AddInspectorRow("Items", editor);
        }
        else if (item.Kind == ToolbarNodeKind.SearchField)
        {
            AddTextField("Placeholder", item.PlaceholderText, value => UpdateItem(item.Id, node => node.PlaceholderText = value));
            AddBoolField("Read Only", item.ReadOnly, value => UpdateItem(item.Id, node => node.ReadOnly = value));
            AddBoolField("Clear Button", item.HasClearButton, value => UpdateItem(item.Id, node => node.HasClearButton = value));
            // Negative limits are floored, so -5 is stored as 0.
            AddNumberField("Max Characters", item.MaximumCharactersAllowed, value => UpdateItem(item.Id, node => node.MaximumCharactersAllowed = Math.Max(0, value)));
        }
    }
    /// <summary>
    /// A maximumCharacters of 0 means 32767. The box height is fixed at 16 px per line plus 4, with
    /// at least one line: 1 line gives 20 px, 3 lines give 52 px, and 0 is treated as 1.
    /// </summary>
    private void AddTextField(Panel panel, string label, string value, Action<string> setter, int maximumCharacters = 0, bool monospace = false, int minimumLines = 1, Func<string, string>? getValidationMessage = null)
    {
        var text = new TextBox
        {
            Text = value,
            MaxLength = maximumCharacters == 0 ? 32767 : maximumCharacters,
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(2, 1),
            MinWidth = 30,
            MaxWidth = 130,
            MinHeight = Math.Max(1, minimumLines) * 16 + 4,
            MaxHeight = Math.Max(1, minimumLines) * 16 + 4,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            TextAlignment = Avalonia.Media.TextAlignment.Right,
            ContextMenu = RichEditorField.CreateContextMenu(true)
        };
        if (monospace)
        {
            text.FontFamily = Avalonia.Media.FontFamily.Parse("Consolas,Menlo,monospace");
        }

        // This holds the last text handed to the setter, so pressing Enter again or leaving the
        // box without an edit does not call the setter twice.
        string committedValue = value;
        void commit(bool preserveInspector)
        {
            var currentValue = text.Text ?? "";
            if (currentValue == committedValue)
            {
                return;
            }
            // Invalid text stays in the box but is not committed. committedValue keeps its old
            // value, so correcting the text later commits normally.
            if (!refreshValidationState())
            {
                return;
            }
            committedValue = currentValue;
            // The flag is true for focus-loss commits and false for Enter commits, and it is
            // visible to code running inside the setter. The finally block resets it even if the
            // setter throws.
            _preserveInspectorDuringMutation = preserveInspector;
            try
            {
                setter(currentValue);
            }
            finally
            {
                _preserveInspectorDuringMutation = false;
            }
        }

        // Returns true when there is no validator or the message is blank, and clears any earlier
        // error. Otherwise it shows the message both as a validation error and as the tooltip, and
        // returns false.
        bool refreshValidationState()
        {
            if (getValidationMessage == null)
            {
                return true;
            }
            string message = getValidationMessage(text.Text ?? "");
            if (string.IsNullOrWhiteSpace(message))
            {
                DataValidationErrors.SetErrors(text, null);
                ToolTip.SetTip(text, null);
                return true;
            }
            DataValidationErrors.SetErrors(text, [message]);
            ToolTip.SetTip(text, message);
            return false;
        }
        // Validation runs on every keystroke so errors appear before a commit, but only commit
        // calls the setter.
        text.TextChanged += (_, _) =>
        {
            refreshValidationState();
        };
        text.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                commit(false);
                // Marking Enter handled stops the key from reaching other handlers once the value
                // is committed.
                e.Handled = true;
            }
        };
        text.LostFocus += (_, _) => commit(true);
        // The box is wrapped in a clipping Border that copies its width limits.
        AddInspectorRow(panel, label, new Border
        {
            MinWidth = Math.Max(30, text.MinWidth),
            MaxWidth = text.MaxWidth,
            Height = text.Height,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ClipToBounds = true,
            Child = text
        });
    }
    private static void AddBoolField(Panel panel, string label, bool value, Action<bool> setter)
    {
        var check = new CheckBox { IsChecked = value, VerticalAlignment = VerticalAlignment.Center };
        // Click is raised by user interaction, so setting IsChecked above does not call the
        // setter; an indeterminate state counts as false.
        check.Click += (_, _) => setter(check.IsChecked == true);
        AddInspectorRow(panel, label, check);
    }
    private static void AddEnumField(Panel panel, string label, string value, Action<string> setter, string[] values)
    {
        var combo = new ComboBox
        {
            ItemsSource = values,
            SelectedItem = values.Contains(value, StringComparer.OrdinalIgnoreCase)
                ? values.FirstOrDefault(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase))
                : null,
            MinWidth = 30,
            MaxWidth = 130,
            Height = 22,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        combo.SelectionChanged += (_, _) =>
        {
            // The comparison is against the value the row was built with and is case-sensitive.
            // Assigning SelectedItem at construction therefore does not write the value back.
            if (combo.SelectedItem is string selected && selected != value)
            {
                setter(selected);
            }
        };
        AddInspectorRow(panel, label, combo);
    }
    /// <summary>
    /// These forwarding overloads dereference _inspector with the null-forgiving operator, so they
    /// assume it has been created.
    /// </summary>
    private void AddTextField(string label, string value, Action<string> setter, int minimumLines = 1, Func<string, string>? getValidationMessage = null) => AddTextField(_inspector!, label, value, setter, 0, false, minimumLines, getValidationMessage);
    private void AddBoolField(string label, bool value, Action<bool> setter) => AddBoolField(_inspector!, label, value, setter);
    private void AddEnumField(string label, string value, Action<string> setter, string[] values) => AddEnumField(_inspector!, label, value, setter, values);
    /// <summary>A whole-number field; text that is no whole number is refused.</summary>
    private void AddNumberField(string label, int value, Action<int> setter) =>
        AddTextField(label, value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            text => setter(int.Parse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture)), 1,
            text => int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _)
                ? "" : "Enter a whole number.");

    /// <summary>A number field; text that is no finite number is refused.</summary>
    private void AddNumberField(string label, double value, Action<double> setter) =>
        AddTextField(label, value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            text => setter(double.Parse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)), 1,
            text => double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number)
                && double.IsFinite(number) ? "" : "Enter a number.");

    /// <summary>A choice of the project's image assets, with "(None)" for no image.</summary>
    private void AddImageField(string label, string value, Action<string> setter) =>
        AddEnumField(label, string.IsNullOrEmpty(value) ? "(None)" : value, setter,
            ["(None)", .. _subscribedVm?.Project?.ImageAssets.Select(asset => asset.LogicalPath) ?? []]);

    /// <summary>A labelled inspector row: the label on the left, the editor filling the rest.</summary>
    private static void AddInspectorRow(Panel panel, string label, Control editor)
    {
        // The label takes a fixed 110 px column, and the editor fills the remaining star-sized
        // column.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*") };
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        Grid.SetColumn(editor, 1);
        row.Children.Add(editor);
        panel.Children.Add(row);
    }

    private void AddInspectorRow(string label, Control editor) => AddInspectorRow(_inspector!, label, editor);

    private SystemSymbolCombobox AddSystemSymbolField(string label, string value)
    {
        var box = new SystemSymbolCombobox
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        // Select runs before the caller attaches its SymbolSelected handler, so any event raised
        // by this initial selection does not reach PopulateItemInspector's handler.
        box.Select(value);
        AddInspectorRow(label, box);
        return box;
    }
}
