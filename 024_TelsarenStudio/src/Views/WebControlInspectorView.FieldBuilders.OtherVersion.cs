/*
 * Builds the inspector rows that edit the list-shaped properties of a selected Web control: tag
 * and choice lists, list box columns, tabs and pages, the navigation-bar page assignment and the
 * navigation item tree. Each builder reads the control's model once to lay out its editors. Every
 * event handler then looks the model up again by control name before it changes anything, so edits
 * start from the live values rather than from the build-time snapshot. Changes go to view-model
 * setters. For navigation items, they go as functions of the code and XML text, built on
 * WebLayoutModelEditor, that the view model applies. Tab and page changes call Rebuild only when
 * the view model reports success.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Views;

/// <summary>
/// Exposes and edits runtime Web control properties as typed inspector rows.
/// </summary>
public partial class WebControlInspectorView : UserControl, IInspectorSectionExpansion
{
    /// <summary>Add an editable tag list bound to a runtime string-list property.</summary>
    private void AddListTagsField(string label, WebDesignerItemViewModel control, WebControlPropertyDescriptor descriptor)
    {
        // Target looks the control up by name on every call, so each handler below acts on the
        // model as it is at event time. It yields null when no view model is attached or no
        // control has that name, and the handler then does nothing.
        WebControlModel? Target() => _vm?.Document.FindControlByName(control.Name);
        // This snapshot is taken when the rows are built. Its count is later compared with the
        // live list to tell whether the rows on screen are out of date.
        IReadOnlyList<string> tags = Target()?.GetStringList(descriptor.Name) ?? [];

        var list = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        var add = new Button { Content = "Add Tag", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left };
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6 };
        panel.Children.Add(list); panel.Children.Add(add);
        AddHeader(panel); InsertHelp(panel, label);

        for (int index = 0; index < tags.Count; index++)
        {
            // The index is copied on each pass so that each closure keeps its own row number
            // instead of sharing the loop variable.
            int rowIndex = index;
            TextBox editor = new() { Text = tags[index], FontSize = 11, Padding = new Thickness(4, 2), MinWidth = 100 };
            void commit()
            {
                WebControlModel? current = Target();
                if (current == null) return;
                IReadOnlyList<string> values = current.GetStringList(descriptor.Name);
                // If rows were added or removed since these editors were built, rowIndex may now
                // name a different tag, so the edit is dropped rather than written to the wrong
                // slot.
                if (values.Count != tags.Count) return;
                List<string> updated = values.ToList();
                // A null editor text is stored as an empty tag.
                updated[rowIndex] = editor.Text ?? "";
                _vm?.SetTagsOn(control, updated);
            }
            // An edit is written only when the box loses focus, not on each keystroke.
            editor.LostFocus += (_, _) => commit();
            Button remove = new() { Content = "Remove", FontSize = 11 };
            remove.Click += (_, _) =>
            {
                WebControlModel? current = Target();
                if (current == null) return;
                List<string> updated = current.GetStringList(descriptor.Name).ToList();
                // This guards against a row that no longer exists, for example index 2 when the
                // live list has shrunk to two tags.
                if (rowIndex >= updated.Count) return;
                updated.RemoveAt(rowIndex);
                _vm?.SetTagsOn(control, updated);
            };
            // The editor takes the star column and the Remove button gets a fixed 48-pixel column.
            Grid grid = new() { ColumnDefinitions = [new ColumnDefinition(new GridLength(10, GridUnitType.Star)), new ColumnDefinition(new GridLength(48, GridUnitType.Pixel))], ColumnSpacing = 6, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(editor, 0); grid.Children.Add(editor); Grid.SetColumn(remove, 1); grid.Children.Add(remove);
            list.Children.Add(grid);
        }

        add.Click += (_, _) =>
        {
            WebControlModel? current = Target();
            if (current == null) return;
            List<string> updated = current.GetStringList(descriptor.Name).ToList();
            // Adding stops at 1000 tags.
            if (updated.Count >= 1000) return;
            // The default name counts from one past the current count: with two tags, the new one
            // is "tag 3".
            updated.Add($"tag {updated.Count + 1}");
            _vm?.SetTagsOn(control, updated);
        };
    }

    /// <summary>Add one editor per choice row; edits keep the selected row where it was.</summary>
    private void AddChoiceItemsField(string label, WebDesignerItemViewModel control, WebControlPropertyDescriptor descriptor, bool isComboBox)
    {
        WebControlModel? Target() => _vm?.Document.FindControlByName(control.Name);
        // Reads the control's current selection as a row index. A list box keeps it in
        // SelectedRowIndex. A combo box keeps only Text, so the index is the first row whose text
        // equals it ignoring case, or -1 when none does.
        long selectionIn(WebControlModel current, IReadOnlyList<string> values)
        {
            if (!isComboBox) return current.GetInteger("SelectedRowIndex");
            string text = current.GetString("Text");
            for (int index = 0; index < values.Count; index++)
                if (values[index].Equals(text, StringComparison.OrdinalIgnoreCase)) return index;
            return -1L;
        }

        // The rows are copied to a List at build time, and commit compares its count against the
        // live list.
        List<string> rows = Target()?.GetStringList(descriptor.Name).ToList() ?? [];
        var list = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        var add = new Button { Content = "Add Item", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left };
        var container = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6 };
        container.Children.Add(list); container.Children.Add(add);
        AddHeader(container); InsertHelp(container, label);

        for (int i = 0; i < rows.Count; i++)
        {
            int rowIndex = i;
            var editor = new TextBox { Text = rows[i], FontSize = 11, Padding = new Thickness(4, 2), MinWidth = 100 };
            void commit()
            {
                WebControlModel? current = Target();
                if (current == null) return;
                IReadOnlyList<string> values = current.GetStringList(descriptor.Name);
                if (values.Count != rows.Count) return;
                // The selection is read from the values before the edit, so for a combo box an
                // edited row that was selected stays selected. With rows A and B and Text "B",
                // renaming row 1 to C still passes selection 1.
                long selection = selectionIn(current, values);
                List<string> updated = values.ToList();
                updated[rowIndex] = editor.Text ?? "";
                _vm?.SetChoiceRowsOn(control, updated, selection);
            }
            editor.LostFocus += (_, _) => commit();
            var remove = new Button { Content = "Remove", FontSize = 11 };
            remove.Click += (_, _) =>
            {
                WebControlModel? current = Target();
                if (current == null) return;
                List<string> updated = current.GetStringList(descriptor.Name).ToList();
                if (rowIndex >= updated.Count) return;
                updated.RemoveAt(rowIndex);
                // Here the selection is taken from the list after the removal.
                long selection = selectionIn(current, updated);
                // A list box index is still in the old numbering, so a selection after the removed
                // row moves up by one: selection 3 with row 1 removed becomes 2. Combo-box indexes
                // were found in the new list and need no shift.
                if (!isComboBox && selection > rowIndex) selection--;
                // Keeps the index inside the shortened list: with three rows, selection 2 and row
                // 2 removed, the result is 1. An empty list forces -1, because the upper bound is
                // Math.Max(-1, -1).
                selection = Math.Clamp(selection, -1L, Math.Max(-1, updated.Count - 1));
                _vm?.SetChoiceRowsOn(control, updated, selection);
            };
            var row = new Grid { ColumnDefinitions = [new ColumnDefinition(new GridLength(10, GridUnitType.Star)), new ColumnDefinition(new GridLength(48, GridUnitType.Pixel))], ColumnSpacing = 6, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(editor, 0); row.Children.Add(editor); Grid.SetColumn(remove, 1); row.Children.Add(remove);
            list.Children.Add(row);
        }

        add.Click += (_, _) =>
        {
            WebControlModel? current = Target();
            if (current == null) return;
            List<string> updated = current.GetStringList(descriptor.Name).ToList();
            // Adding stops at 1000 items.
            if (updated.Count >= 1000) return;
            // The new item is numbered from zero by the count: with two items, it is "Item 2".
            updated.Add($"Item {updated.Count}");
            _vm?.SetChoiceRowsOn(control, updated, selectionIn(current, updated));
        };
    }

    /// <summary>Add a list of rows with one editor for the selected row; edits keep the selected row where it was.</summary>
    private void AddListStringItemField(string label, WebDesignerItemViewModel control, WebControlPropertyDescriptor descriptor, bool isComboBox)
    {
        WebControlModel? Target() => _vm?.Document.FindControlByName(control.Name);
        long selectionIn(WebControlModel current, IReadOnlyList<string> values)
        {
            if (!isComboBox) return current.GetInteger("SelectedRowIndex");
            string text = current.GetString("Text");
            for (int index = 0; index < values.Count; index++)
                if (values[index].Equals(text, StringComparison.OrdinalIgnoreCase)) return index;
            return -1L;
        }

        // This snapshot is bound directly as the list box items. commit refuses to write when the
        // live count differs from it.
        IReadOnlyList<string> rows = Target()?.GetStringList(descriptor.Name) ?? [];
        // The starting list selection is read from the designer item itself rather than the model,
        // using the same rules as selectionIn.
        long initialSelection()
        {
            if (!isComboBox) return control.GetInteger("SelectedRowIndex");
            string text = control.GetString("Text");
            for (int index = 0; index < rows.Count; index++)
                if (rows[index].Equals(text, StringComparison.OrdinalIgnoreCase)) return index;
            return -1L;
        }

        var list = new ListBox { ItemsSource = rows, Background = Brushes.Transparent, BorderThickness = new Thickness(1), Height = 148 };
        var selectedEditor = new TextBox { FontSize = 11, Padding = new Thickness(4, 2), IsEnabled = false };
        var add = new Button { Content = "Add Item", FontSize = 11 };
        var delete = new Button { Content = "Remove", FontSize = 11, IsEnabled = false };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        buttons.Children.Add(add); buttons.Children.Add(delete);
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6 };
        panel.Children.Add(list); panel.Children.Add(selectedEditor); panel.Children.Add(buttons);
        AddHeader(panel); InsertHelp(panel, label);

        // Fills the single editor from the selected row, and enables editing and removal only
        // while a row is selected.
        list.SelectionChanged += (_, _) =>
        {
            int selected = list.SelectedIndex;
            selectedEditor.Text = selected >= 0 && selected < rows.Count ? rows[selected] : "";
            selectedEditor.IsEnabled = selected >= 0;
            delete.IsEnabled = selected >= 0;
        };

        void commit()
        {
            WebControlModel? current = Target();
            if (current == null) return;
            int selected = list.SelectedIndex;
            IReadOnlyList<string> values = current.GetStringList(descriptor.Name);
            // The write needs a list row to be selected, that row to still exist, and the live
            // count to equal the snapshot so the index still names the same row.
            if (selected < 0 || selected >= values.Count || values.Count != rows.Count) return;
            // As in AddChoiceItemsField, the selection is read before the edit, so a combo box's
            // selected row stays selected after its text changes.
            long selection = selectionIn(current, values);
            List<string> updated = values.ToList();
            updated[selected] = selectedEditor.Text ?? "";
            _vm?.SetChoiceRowsOn(control, updated, selection);
        }
        selectedEditor.LostFocus += (_, _) => commit();

        delete.Click += (_, _) =>
        {
            WebControlModel? current = Target();
            if (current == null) return;
            int selected = list.SelectedIndex;
            List<string> updated = current.GetStringList(descriptor.Name).ToList();
            if (selected < 0 || selected >= updated.Count) return;
            // The selection is computed before RemoveAt, so both indexes below use the old
            // numbering.
            long selection = selectionIn(current, updated);
            updated.RemoveAt(selected);
            // Removing the control's selected row clears the selection, and removing an earlier
            // row moves it up: selection 4 with row 2 removed becomes 3.
            if (selection == selected) selection = -1L;
            else if (selection > selected) selection--;
            _vm?.SetChoiceRowsOn(control, updated, selection);
        };

        add.Click += (_, _) =>
        {
            WebControlModel? current = Target();
            if (current == null) return;
            List<string> updated = current.GetStringList(descriptor.Name).ToList();
            if (updated.Count >= 1000) return;
            updated.Add($"Item {updated.Count}");
            _vm?.SetChoiceRowsOn(control, updated, selectionIn(current, updated));
        };

        // This is set last, after the SelectionChanged handler is attached, so the editor and
        // Remove button are filled in for the starting row. A value of -1 leaves nothing selected.
        list.SelectedIndex = (int)initialSelection();
    }

    /// <summary>Add the list box column editor: column count, frozen columns, widths and one row per column.</summary>
    private void AddListBoxColumnsField(WebDesignerItemViewModel control)
    {
        WebControlModel? Target() => _vm?.Document.FindControlByName(control.Name);

        // modify merges the given values with the model's current ones and sends all five column
        // settings together, so each handler can change one setting without losing the others.
        void modify(long? nextCount = null, long? nextFrozen = null, string? nextWidths = null, string? nextHeaders = null, string? nextAlignments = null)
        {
            WebControlModel? current = Target();
            if (current == null) return;
            // The count is kept between 0 and Array.MaxLength, and the frozen count between 0 and
            // that count: count 3 with frozen 5 sends frozen 3.
            long count = Math.Clamp(nextCount ?? current.GetInteger("ColumnCount"), 0, Array.MaxLength);
            _vm?.SetListBoxColumnsOn(control, count, Math.Clamp(nextFrozen ?? current.GetInteger("FrozenColumnCount"), 0, count), nextWidths ?? current.GetString("ColumnWidths"), nextHeaders ?? current.GetString("InitialColumns"), nextAlignments ?? current.GetString("ColumnTextAlignments"));
        }

        // The top rows and the per-column editors take their starting values from the model at
        // build time.
        WebControlModel? initial = Target();
        AddNumberRow("Column count", initial?.GetInteger("ColumnCount") ?? 0, value => modify(nextCount: value));
        AddNumberRow("Frozen columns", initial?.GetInteger("FrozenColumnCount") ?? 0, value => modify(nextFrozen: value));
        AddTextRow("Column widths", initial?.GetString("ColumnWidths") ?? "", value => modify(nextWidths: value));

        var row = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        row.Children.Add(new TextBlock { Text = "Columns", FontSize = 11, Foreground = Muted });
        var list = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        var add = new Button { Content = "+ Click to Add", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left };
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6 };
        panel.Children.Add(list); panel.Children.Add(add);
        row.Children.Add(panel); AddRow(row); InsertHelp(row, "Columns");

        long columnCount = initial?.GetInteger("ColumnCount") ?? 0;
        string headers = initial?.GetString("InitialColumns") ?? "", alignments = initial?.GetString("ColumnTextAlignments") ?? "";
        // Builds one header editor, one alignment picker and one Remove button per column, using
        // the count read at build time.
        for (int index = 0; index < columnCount; index++)
        {
            int column = index;
            // ListBoxColumnHeader picks this column's header out of the InitialColumns string.
            var editor = new TextBox { Text = ControlInspectorView.ListBoxColumnHeader(headers, column), FontSize = 11, Padding = new Thickness(4, 2), MinWidth = 100 };
            void commitHeader()
            {
                WebControlModel? current = Target();
                if (current == null) return;
                // The header string is rebuilt from the live InitialColumns and ColumnCount.
                // checked makes a count outside the int range throw instead of wrapping.
                modify(nextHeaders: ControlInspectorView.SetListBoxColumnHeader(current.GetString("InitialColumns"), checked((int)current.GetInteger("ColumnCount")), column, editor.Text ?? ""));
            }
            editor.LostFocus += (_, _) => commitHeader();

            // SelectedIndex is set in the initializer, before the handler is attached, so building
            // the row writes nothing back.
            var alignment = new ComboBox { ItemsSource = new[] { "Left", "Centre", "Right" }, SelectedIndex = ControlInspectorView.ListBoxColumnTextAlignment(alignments, column), FontSize = 11, MinWidth = 90 };
            alignment.SelectionChanged += (_, _) =>
            {
                if (alignment.SelectedItem is not string value) return;
                WebControlModel? current = Target();
                if (current == null) return;
                // Maps the picked text to alignment codes: 0 for Left, 1 for Centre and 2 for
                // Right. Any other value counts as Left.
                int code = value switch { "Centre" => 1, "Right" => 2, _ => 0 };
                modify(nextAlignments: ControlInspectorView.SetListBoxColumnTextAlignment(current.GetString("ColumnTextAlignments"), checked((int)current.GetInteger("ColumnCount")), column, code));
            };

            Button remove = new() { Content = "Remove", FontSize = 11 };
            remove.Click += (_, _) =>
            {
                WebControlModel? current = Target();
                if (current == null) return;
                int count = checked((int)current.GetInteger("ColumnCount"));
                // The new count goes first, positionally. Each spec string goes through its Remove
                // helper with the old count and this column index.
                modify(count - 1,
                    nextWidths: ControlInspectorView.RemoveListBoxColumnWidthSpec(current.GetString("ColumnWidths"), count, column),
                    nextHeaders: ControlInspectorView.RemoveListBoxColumnHeader(current.GetString("InitialColumns"), count, column),
                    nextAlignments: ControlInspectorView.RemoveListBoxColumnTextAlignmentSpec(current.GetString("ColumnTextAlignments"), count, column));
            };

            var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            controls.Children.Add(editor);
            controls.Children.Add(alignment);
            controls.Children.Add(remove);
            list.Children.Add(new TextBlock { Text = "Column " + (column + 1), FontSize = 10, Foreground = Muted });
            list.Children.Add(controls);
        }

        add.Click += (_, _) =>
        {
            WebControlModel? current = Target();
            if (current == null) return;
            // The new column takes index count - 1 within the new count, so with 2 columns it
            // becomes column index 2 of 3. It gets an empty header and alignment code 0, and the
            // widths string is sent unchanged.
            int count = checked((int)current.GetInteger("ColumnCount")) + 1;
            modify(count,
                nextHeaders: ControlInspectorView.SetListBoxColumnHeader(current.GetString("InitialColumns"), count, count - 1, ""),
                nextAlignments: ControlInspectorView.SetListBoxColumnTextAlignment(current.GetString("ColumnTextAlignments"), count, count - 1, 0));
        };
    }

    /// <summary>Add the tab list of a tab container with rename, add and remove.</summary>
    private void AddTabContainerField(WebDesignerItemViewModel control)
    {
        var extras = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        AddHeader(extras); InsertHelp(extras, "Tabs");

        // Tab names are read once, and each row remembers its own build-time index.
        IReadOnlyList<string> tabNames = _vm?.Document.FindControlByName(control.Name)?.GetStringList("TabNames") ?? [];
        for (int i = 0; i < tabNames.Count; i++)
        {
            int tabIndex = i;
            var label = new TextBlock { Text = $"Tab \"{tabNames[i]}\"", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            var editor = new TextBox { Text = tabNames[i], FontSize = 11, Padding = new Thickness(4, 2), MinWidth = 120 };
            // Renaming goes through the view model with the tab's build-time index, and null text
            // becomes empty.
            void rename() => _vm?.RenameTab(control, tabIndex, editor.Text ?? "");
            editor.LostFocus += (_, _) => rename();
            var removeBtn = new Button { Content = "Remove", FontSize = 11 };
            // The inspector is rebuilt only when RemoveTab returns true, which renumbers the
            // remaining rows.
            removeBtn.Click += (_, _) => { if (_vm?.RemoveTab(control, tabIndex) ?? false) Rebuild(); };
            var lyt = new Grid { RowDefinitions = [new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)], ColumnDefinitions = [new ColumnDefinition(new GridLength(10, GridUnitType.Star)), new ColumnDefinition(new GridLength(60, GridUnitType.Pixel))], ColumnSpacing = 6, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(label, 0); Grid.SetColumnSpan(label, 2); lyt.Children.Add(label);
            Grid.SetRow(editor, 1); Grid.SetColumn(editor, 0); lyt.Children.Add(editor);
            Grid.SetRow(removeBtn, 1); Grid.SetColumn(removeBtn, 1); lyt.Children.Add(removeBtn);
            extras.Children.Add(lyt);
        }
        var add = new Button { Content = "⊕ Add Tab", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 4) };
        // Likewise, Rebuild runs only when AddTab returns true.
        add.Click += (_, _) => { if (_vm?.AddTab(control) ?? false) Rebuild(); };
        extras.Children.Add(add);
    }

    /// <summary>Add the page list of a paged container with add and remove.</summary>
    private void AddPageContainerField(WebDesignerItemViewModel control)
    {
        var extras = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        AddHeader(extras); InsertHelp(extras, "Pages");

        // Pages are listed as plain labels, so here they can only be added or removed, not
        // renamed.
        IReadOnlyList<string> pageNames = _vm?.Document.FindControlByName(control.Name)?.GetStringList("PageNames") ?? [];
        for (int i = 0; i < pageNames.Count; i++)
        {
            int pageIndex = i;
            var label = new TextBlock { Text = pageNames[i], FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            var removeBtn = new Button { Content = "Remove", FontSize = 11 };
            // Rebuild follows only a successful RemovePage, and likewise a successful AddPage
            // below.
            removeBtn.Click += (_, _) => { if (_vm?.RemovePage(control, pageIndex) ?? false) Rebuild(); };
            var lyt = new Grid { ColumnDefinitions = [new ColumnDefinition(new GridLength(10, GridUnitType.Star)), new ColumnDefinition(new GridLength(60, GridUnitType.Pixel))], ColumnSpacing = 6, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(label, 0); lyt.Children.Add(label);
            Grid.SetColumn(removeBtn, 1); lyt.Children.Add(removeBtn);
            extras.Children.Add(lyt);
        }
        var add = new Button { Content = "⊕ Add Page", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 4) };
        add.Click += (_, _) => { if (_vm?.AddPage(control) ?? false) Rebuild(); };
        extras.Children.Add(add);
    }

    private void AddNavigationBarSourceField()
    {
        // One red message line is shared by every setter in this section. Each call replaces its
        // text with the message the setter returns.
        var error = new TextBlock { FontSize = 11, Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap };
        (string Id, string Title)[] choices = _vm?.Document.ParseResult?.WebPages.Where(page => page.IsWebViewPage).Select(page => (page.SourceFileId, page.Name))
            .Where(page => !string.IsNullOrWhiteSpace(page.SourceFileId)).OrderBy(page => page.Name, StringComparer.OrdinalIgnoreCase).ToArray() ?? [];
        // The choices are Web view pages with a non-blank source file id, sorted by name ignoring
        // case. Titles are shown, and ids are what gets assigned.
        ComboBox picker = Combo(choices.Select(choice => choice.Title));
        // Shows the currently assigned page, or nothing (-1) when it is not among the choices. It
        // is set before the handler is attached, so showing it does not reassign anything.
        picker.SelectedIndex = Array.FindIndex(choices, choice => choice.Id == _vm!.Document.NavigationBarSourceId);

        // assign takes a source file id and, when called from the current-item picker, the chosen
        // item id. The page picker leaves the item id null.
        void assign(string id, Guid? selected = null)
        {
            _vm!.SetNavigationAssignment(id, selected, out string message);
            error.Text = message;
        }

        picker.SelectionChanged += (_, _) => { if (picker.SelectedIndex >= 0) assign(choices[picker.SelectedIndex].Id); };
        var grid = NewRow("Assigned Web page", picker);
        InsertHelp(grid, "Assigned Web page");
        AddRow(grid);
        AddRow(error);

        // The remaining rows appear only when the assigned id matches a source file in the
        // document.
        SourceFile? assigned = _vm?.Document.SourceFiles.FirstOrDefault(source => source.Id == _vm.Document.NavigationBarSourceId);
        if (assigned != null)
        {
            (Guid?, string)[] current = _vm!.NavigationItemChoices(assigned);
            // NavigationItemChoices gives pairs of an item id, which may be null, and a label.
            // Labels are shown, and the picked pair's id is assigned together with the assigned
            // file's id.
            ComboBox selection = Combo(current.Select(item => item.Item2));
            selection.SelectedIndex = Array.FindIndex(current, item => item.Item1 == _vm.Document.CurrentNavigationItemId);
            selection.SelectionChanged += (_, _) => { if (selection.SelectedIndex >= 0) assign(assigned!.Id, current[selection.SelectedIndex].Item1); };
            AddRow(NewRow("Current item", selection));

            // The placement options are the enum's values in declaration order, shown by name, so
            // the picker's index maps straight back into this array.
            WebNavigationPlacement[] placements = Enum.GetValues<WebNavigationPlacement>();
            ComboBox placement = Combo(placements.Select(value => value.ToString()));
            placement.SelectedIndex = Array.IndexOf(placements, _vm.Document.NavigationPlacement);
            placement.SelectionChanged += (_, _) =>
            {
                if (placement.SelectedIndex < 0) return;
                // Placement and sidebar width are always set together. A placement change resends
                // the current width, and a width change below resends the current placement.
                _vm!.SetNavigationLayout(placements[placement.SelectedIndex], _vm.Document.NavigationSidebarWidth, out string message);
                error.Text = message;
            };
            AddRow(NewRow("Placement", placement));

            AddNumberRow("Sidebar width", _vm.Document.NavigationSidebarWidth, value =>
            {
                // The entered number is cast to int before it is sent.
                _vm!.SetNavigationLayout(_vm.Document.NavigationPlacement, (int)value, out string message);
                error.Text = message;
            });
        }
    }

    private void AddItemsEditor(WebControlModel bar)
    {
        // The message line stays hidden until an edit returns a message.
        var error = new TextBlock { FontSize = 10, Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        AddRow(error);

        var root = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        var navigation = new TextBlock { Text = "NAVIGATION ITEMS", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Muted };
        TreeView tree = new() { MinHeight = 140, MaxHeight = 320, Padding = new Thickness(2), Background = Brushes.Transparent };
        WrapPanel actions = new() { ItemHeight = 34, MinWidth = 0, ItemSpacing = 6, LineSpacing = 0, Orientation = Orientation.Horizontal };
        // Maps item ids to their tree nodes so that rebuild can reselect the inspected item. Add
        // throws if two items share an id.
        Dictionary<Guid, TreeViewItem> treeNodes = [];
        // Walks depth-first, putting each item before its descendants: A with children B and C,
        // followed by D, gives A, B, C, D.
        static IEnumerable<WebNavigationBarItemModel> flatten(IEnumerable<WebNavigationBarItemModel> items) => items.SelectMany(item => flatten(item.Children).Prepend(item));
        // A flat snapshot of every item at build time, used to find an item's parent and the
        // inspected item.
        WebNavigationBarItemModel[] all = [.. flatten(bar.NavigationItems)];

        // Each edit is passed as a function of the code and XML text that returns a WebLayoutEdit.
        // The view model applies it, and any message it reports is shown; a null message hides the
        // line.
        void commit(Func<string, string, WebLayoutEdit> operation)
        {
            _vm!.CommitNavigationEdit(operation, out string message);
            error.Text = message; error.IsVisible = message != null;
        }

        // Builds the node for an item and, recursively, for its children, registering each one in
        // treeNodes. It also makes the node's header a drag source and a drop target.
        TreeViewItem node(WebNavigationBarItemModel item)
        {
            // Separators show their name with a marker, and other items show their name and text.
            string summaryText = item.IsSeparator ? item.Name + " (Separator)" : item.Name + ": " + item.Text;
            TextBlock summary = new() { Text = summaryText, TextTrimming = TextTrimming.CharacterEllipsis };
            TreeViewItem result = new() { Header = summary, Tag = item.Id, IsExpanded = true, ItemsSource = item.Children.Select(node).ToArray() };
            treeNodes.Add(item.Id, result);

            // trigger holds the press that may start a drag, and start holds its position.
            // Releasing the button clears trigger.
            PointerPressedEventArgs? trigger = null; Point start = default;
            summary.PointerPressed += (_, args) => { if (args.GetCurrentPoint(summary).Properties.IsLeftButtonPressed) { trigger = args; start = args.GetPosition(summary); } };
            summary.PointerReleased += (_, _) => trigger = null;
            summary.PointerMoved += async (_, args) =>
            {
                // A drag starts only while the left button is held and after the pointer has moved
                // at least 5 pixels on either axis from the press point.
                if (trigger == null || !args.GetCurrentPoint(summary).Properties.IsLeftButtonPressed || Math.Abs(args.GetPosition(summary).X - start.X) < 5 && Math.Abs(args.GetPosition(summary).Y - start.Y) < 5) return;
                // trigger is cleared before the await, so further move events during the same
                // press do not start a second drag.
                PointerPressedEventArgs source = trigger; trigger = null;
                // The payload is the bar id and the item id in D format joined by a slash, so drop
                // targets can tell which bar the item came from.
                await DragDrop.DoDragDropAsync(source, StudioDragData.Create(NavigationDragFormat, $"{bar.Id:D}/{item.Id:D}", item.Name), DragDropEffects.Move);
            };
            DragDrop.SetAllowDrop(summary, true);
            // Accepts a move only when the payload starts with this bar's id and a slash, so items
            // from other bars are refused.
            summary.AddHandler(DragDrop.DragOverEvent, (_, args) => { args.DragEffects = args.DataTransfer.TryGetValue(NavigationDragFormat)?.StartsWith(bar.Id.ToString("D") + "/", StringComparison.Ordinal) == true ? DragDropEffects.Move : DragDropEffects.None; args.Handled = true; }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            summary.AddHandler(DragDrop.DropEvent, (_, args) =>
            {
                string[]? dragged = args.DataTransfer.TryGetValue(NavigationDragFormat)?.Split('/');
                // Ignores payloads that do not have exactly two parts, that belong to another bar,
                // or whose item id is not a Guid.
                if (dragged?.Length != 2 || dragged[0] != bar.Id.ToString("D") || !Guid.TryParse(dragged[1], out Guid source)) return;
                double point = args.GetPosition(summary).Y;
                // The parent is the item that lists this one among its children, or null for a
                // top-level item.
                WebNavigationBarItemModel? parent = all.FirstOrDefault(candidate => candidate.Children.Any(child => child.Id == item.Id));
                // Dropping an item on itself does nothing.
                if (source == item.Id) return;
                // Dropping on the middle half of a top-level page item nests the source as its
                // last child; the item must not be a separator or action and must have no target
                // page. If the source is already one of its children, the index is one less
                // because the source leaves that list first: three children including the source
                // gives index 2.
                if (point > summary.Bounds.Height / 4 && point < summary.Bounds.Height * 3 / 4 && parent == null && !item.IsSeparator && !item.IsAction && item.TargetWebPageSourceId.Length == 0)
                    commit((code, xml) => WebLayoutModelEditor.MoveNavigationItem(code, xml, bar.Id, source, item.Id, item.Children.Count - (item.Children.Any(child => child.Id == source) ? 1 : 0)));
                else
                {
                    // Otherwise the source goes beside the target among the target's siblings:
                    // before it when dropped on the upper half, after it on the lower half.
                    List<WebNavigationBarItemModel> siblings = parent?.Children ?? bar.NavigationItems;
                    int index = siblings.IndexOf(item) + (point >= summary.Bounds.Height / 2 ? 1 : 0), sourceIndex = siblings.FindIndex(candidate => candidate.Id == source);
                    // If the source sits earlier in the same list, its own removal moves the slot
                    // up by one. For siblings A, B, C, D with A dropped on C's lower half, 2 + 1 =
                    // 3 becomes index 2.
                    if (sourceIndex >= 0 && sourceIndex < index) index--;
                    commit((code, xml) => WebLayoutModelEditor.MoveNavigationItem(code, xml, bar.Id, source, parent?.Id, index));
                }
                // Marks the drop as handled so it does not also reach handlers on enclosing
                // elements.
                args.Handled = true;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            return result;
        }

        // Clears treeNodes and refills it while building fresh nodes. It then selects the
        // inspected item's node, or the first top-level node when nothing is inspected or the
        // inspected item is not found.
        void rebuild()
        {
            treeNodes.Clear();
            tree.ItemsSource = bar.NavigationItems.Select(node).ToArray();
            tree.SelectedItem = _vm?.InspectedNavigationItemId is { } inspectedId && treeNodes.TryGetValue(inspectedId, out var selectedNode) ? selectedNode : tree.ItemsSource.Cast<object?>().FirstOrDefault();
        }

        // Selecting a node makes its item the inspected item, including the selection that rebuild
        // sets.
        tree.SelectionChanged += (_, _) =>
        {
            if (tree.SelectedItem is TreeViewItem { Tag: Guid id }) _vm!.InspectNavigationItem(bar.Id, id);
        };
        // The tree itself applies the same bar check, so dragging over the space between headers
        // shows the same effect.
        tree.AddHandler(DragDrop.DragOverEvent, (_, args) =>
        {
            args.DragEffects = args.DataTransfer.TryGetValue(NavigationDragFormat)?.StartsWith(bar.Id.ToString("D") + "/", StringComparison.Ordinal) == true ? DragDropEffects.Move : DragDropEffects.None;
            args.Handled = true;
        });

        // The inspected item is looked up once, and the buttons and target picker below act on it
        // as it was when this editor was built.
        WebNavigationBarItemModel? selected = all.FirstOrDefault(item => item.Id == _vm!.InspectedNavigationItemId);
        ComboBox picker = Combo([]);
        // Only pages with a non-blank source file id are offered, so the id taken on selection is
        // never blank.
        var choices = (_vm!.TargetWebPageChoices() ?? []).Where(choice => !string.IsNullOrWhiteSpace(choice.SourceFileId)).ToArray();
        picker.ItemsSource = choices.Select(choice => choice.DisplayName).ToList();
        var current = selected?.TargetWebPageSourceId;
        // The index is -1 when the item has no target or its target is not among the choices.
        picker.SelectedIndex = Array.FindIndex(choices, choice => choice.SourceFileId == current);
        picker.SelectionChanged += (_, _) =>
        {
            if (selected == null || picker.SelectedIndex < 0) return;
            string id = choices[picker.SelectedIndex].SourceFileId!;
            commit((code, xml) => WebLayoutModelEditor.SetNavigationItemPage(code, xml, selected.Id, id));
        };
        // The target page row is shown only when a page item, rather than an action or separator,
        // is inspected.
        Grid targetGrid = new() { ColumnDefinitions = [new ColumnDefinition(84, GridUnitType.Pixel), new ColumnDefinition(new GridLength(10, GridUnitType.Star))], ColumnSpacing = 6, IsVisible = selected != null && !selected.IsAction && !selected.IsSeparator };
        targetGrid.Children.Add(new TextBlock { Text = "Target Web page", FontSize = 11 }); Grid.SetColumn(picker, 1); targetGrid.Children.Add(picker);

        // Makes a button whose caption doubles as its tooltip. Its enabled state is fixed at build
        // time.
        Button packaged(string tip, Action action, bool enabled)
        {
            Button button = new() { Content = tip, FontSize = 11, IsEnabled = enabled };
            ToolTip.SetTip(button, tip);
            button.Click += (_, _) => action();
            return button;
        }

        // Move up works on top-level positions with no parent: the index is one less than the
        // item's position, never below 0, so position 3 gives 2.
        actions.Children.Add(packaged("Move up", () => commit((code, xml) => WebLayoutModelEditor.MoveNavigationItem(code, xml, bar.Id, selected!.Id, null, int.Max(0, bar.NavigationItems.FindIndex(item => item.Id == selected.Id) - 1))), selected != null));
        // Move down sends one past the item's top-level position, so position 1 gives index 2.
        actions.Children.Add(packaged("Move down", () => commit((code, xml) => WebLayoutModelEditor.MoveNavigationItem(code, xml, bar.Id, selected!.Id, null, bar.NavigationItems.FindIndex(item => item.Id == selected.Id) + 1)), selected != null));
        // Outdent is enabled for a child item that has no children of its own. It moves the item
        // to the top level just after its parent, so a parent at position 2 gives index 3.
        actions.Children.Add(packaged("Outdent", () => { var parent = bar.NavigationItems.FirstOrDefault(candidate => candidate.Children.Any(child => child.Id == selected!.Id)); commit((code, xml) => WebLayoutModelEditor.MoveNavigationItem(code, xml, bar.Id, selected!.Id, null, bar.NavigationItems.FindIndex(candidate => candidate.Id == parent!.Id) + 1)); }, selected?.Children.Count > 0 != true && bar.NavigationItems.Any(candidate => candidate.Children.Any(child => child.Id == selected!.Id))));
        // Indent nests under the previous top-level item, at the end of its children. It needs a
        // top-level page item that is not first, with no children and no target page, whose
        // previous item is neither a separator nor an action.
        actions.Children.Add(packaged("Indent", () => { int index = bar.NavigationItems.FindIndex(candidate => candidate.Id == selected!.Id); var parent = bar.NavigationItems[index - 1]; commit((code, xml) => WebLayoutModelEditor.MoveNavigationItem(code, xml, bar.Id, selected!.Id, parent.Id, parent.Children.Count)); }, selected is { IsAction: false, IsSeparator: false } && bar.NavigationItems.FindIndex(item => item.Id == selected.Id) is int position && position > 0 && bar.NavigationItems[position - 1] is { IsSeparator: false, IsAction: false } && selected.Children.Count == 0 && selected.TargetWebPageSourceId.Length == 0));
        // Actions are removed with RemoveNavigationAction, passing true. Every other item is
        // removed with RemoveNavigationItem.
        actions.Children.Add(packaged("Delete", () => commit(selected!.IsAction ? (code, xml) => WebLayoutModelEditor.RemoveNavigationAction(code, xml, bar.Id, selected.Id, true) : (code, xml) => WebLayoutModelEditor.RemoveNavigationItem(code, xml, bar.Id, selected.Id)), selected != null));
        // The separator and the three named actions are appended to the bar. These buttons are
        // disabled only while the inspected item has children.
        actions.Children.Add(packaged("Separator", () => commit((code, xml) => WebLayoutModelEditor.AppendNavigationActionOrSeparator(code, xml, bar.Id, null, true)), selected?.Children.Count > 0 != true));
        actions.Children.Add(packaged("Settings", () => commit((code, xml) => WebLayoutModelEditor.AppendNavigationActionOrSeparator(code, xml, bar.Id, "Settings", false)), selected?.Children.Count > 0 != true));
        actions.Children.Add(packaged("History", () => commit((code, xml) => WebLayoutModelEditor.AppendNavigationActionOrSeparator(code, xml, bar.Id, "History", false)), selected?.Children.Count > 0 != true));
        actions.Children.Add(packaged("Log", () => commit((code, xml) => WebLayoutModelEditor.AppendNavigationActionOrSeparator(code, xml, bar.Id, "Log", false)), selected?.Children.Count > 0 != true));

        root.Children.Add(navigation); root.Children.Add(tree); root.Children.Add(targetGrid); root.Children.Add(actions);
        // rebuild runs after the tree is placed, which fills it and selects the starting node.
        AddRow(root); rebuild();
    }
}
