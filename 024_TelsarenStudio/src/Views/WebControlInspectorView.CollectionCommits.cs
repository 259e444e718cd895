using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.Views;

public partial class WebControlInspectorView
{
    // The panel InitializeComponent builds in code (the view has no XAML file).
    private StackPanel PropertyPanel;

    private static void ShowNavigationError(TextBlock error, string? message)
    {
        if (message is null) return;
        error.Text = message;
        error.IsVisible = true;
    }

    // One tree node per navigation item, its children nested; each is registered by item id.
    private static TreeViewItem CreateNavigationTreeNode(WebNavigationBarItemModel item, Dictionary<Guid, TreeViewItem> nodes)
    {
        var node = new TreeViewItem
        {
            Header = $"{item.Text} ({item.Name})",
            Tag = item,
            IsExpanded = true,
            ItemsSource = item.Children.Select(child => CreateNavigationTreeNode(child, nodes)).ToArray()
        };
        nodes[item.Id] = node;
        return node;
    }

    // The row editors of a string collection (choice rows, or tags when choiceRows is false):
    // each change rewrites the whole list as one undoable edit.
    private void CommitStringCollectionEditor(WebDesignerItemViewModel control, WebControlPropertyDescriptor descriptor, int rowIndex, string text, bool choiceRows = true)
    {
        var rows = control.GetStringList(descriptor.Name).ToList();
        if (rowIndex < 0 || rowIndex >= rows.Count || rows[rowIndex] == text) return;
        rows[rowIndex] = text;
        CommitStringCollection(control, descriptor, rows, choiceRows, control.GetInteger("SelectedRowIndex"));
    }

    private void DeleteStringCollectionEditorRow(WebDesignerItemViewModel control, WebControlPropertyDescriptor descriptor, int rowIndex, bool choiceRows = true)
    {
        var rows = control.GetStringList(descriptor.Name).ToList();
        if (rowIndex < 0 || rowIndex >= rows.Count) return;
        rows.RemoveAt(rowIndex);
        // The selection follows its row: a later row moves up one, the deleted row leaves none.
        var selected = control.GetInteger("SelectedRowIndex");
        CommitStringCollection(control, descriptor, rows, choiceRows, selected == rowIndex ? -1 : selected > rowIndex ? selected - 1 : selected);
    }

    private void AddStringCollectionEditorRow(WebDesignerItemViewModel control, WebControlPropertyDescriptor descriptor, bool choiceRows = true)
    {
        var rows = control.GetStringList(descriptor.Name).ToList();
        rows.Add("");
        CommitStringCollection(control, descriptor, rows, choiceRows, control.GetInteger("SelectedRowIndex"));
    }

    private void CommitStringCollection(WebDesignerItemViewModel control, WebControlPropertyDescriptor descriptor, List<string> rows, bool choiceRows, long selectedRowIndex)
    {
        if (choiceRows) _vm?.SetChoiceRowsOn(control, rows, selectedRowIndex);
        else _vm?.SetControlPropertyOn(control, descriptor.Name, rows);
    }

    // A row of the selected control's own schema writes through the view model's selection.
    private bool SetControlPropertyValue(string propertyName, object value) =>
        _vm?.SetControlProperty(propertyName, value) ?? false;

    /// <summary>Replaces one column's header of the selected ListBox.</summary>
    private void UpdateListBoxColumnHeader(int column, string text)
    {
        if (_vm?.SelectedControl is not { } control) return;
        int count = checked((int)control.GetInteger("ColumnCount"));
        SetListBoxColumns(control, count,
            nextHeaders: ControlInspectorView.SetListBoxColumnHeader(control.GetString("InitialColumns"), count, column, text));
    }

    /// <summary>
    /// Removes one column: the count drops by one and the column's width, header and alignment go
    /// together, so later columns keep their settings.
    /// </summary>
    private void RemoveListBoxColumn(int column)
    {
        if (_vm?.SelectedControl is not { } control) return;
        int count = checked((int)control.GetInteger("ColumnCount"));
        if (column < 0 || column >= count) return;
        var widths = control.GetString("ColumnWidths").Split(',', StringSplitOptions.TrimEntries).ToList();
        if (column < widths.Count) widths.RemoveAt(column);
        SetListBoxColumns(control, count - 1,
            nextWidths: string.Join(",", widths),
            nextHeaders: ControlInspectorView.RemoveListBoxColumnHeader(control.GetString("InitialColumns"), count, column),
            nextAlignments: ControlInspectorView.RemoveListBoxColumnTextAlignmentSpec(control.GetString("ColumnTextAlignments"), count, column));
    }

    /// <summary>Adds a last column with an empty header and Left alignment; widths stay as they are.</summary>
    private void AddListBoxColumn()
    {
        if (_vm?.SelectedControl is not { } control) return;
        int count = checked((int)control.GetInteger("ColumnCount")) + 1;
        SetListBoxColumns(control, count,
            nextHeaders: ControlInspectorView.SetListBoxColumnHeader(control.GetString("InitialColumns"), count, count - 1, ""),
            nextAlignments: ControlInspectorView.SetListBoxColumnTextAlignment(control.GetString("ColumnTextAlignments"), count, count - 1, 0));
    }

    /// <summary>Any value left null keeps the control's current one; frozen columns stay within the count.</summary>
    private void SetListBoxColumns(WebDesignerItemViewModel control, long count,
        string? nextWidths = null, string? nextHeaders = null, string? nextAlignments = null)
    {
        count = Math.Clamp(count, 0, Array.MaxLength);
        _vm?.SetListBoxColumnsOn(control, count,
            Math.Clamp(control.GetInteger("FrozenColumnCount"), 0, count),
            nextWidths ?? control.GetString("ColumnWidths"),
            nextHeaders ?? control.GetString("InitialColumns"),
            nextAlignments ?? control.GetString("ColumnTextAlignments"));
    }
}
