/*
 * Lets the user tick interface names in a list and reports the choice after the window closes. Row
 * check boxes update each InterfaceItem, and the OK handler copies the ticked names into
 * SelectedInterfaces.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;


namespace Telsaren.Studio.Views;

public partial class InterfacePickerDialog : Window
{
    private readonly List<InterfaceItem> _items;
    /// <summary>
    /// Stays false unless OK is clicked, so closing the window any other way reads as cancelled and
    /// leaves SelectedInterfaces empty.
    /// </summary>
    public bool    Confirmed                    { get; private set; }
    public List<string> SelectedInterfaces { get; private set; } = new();
    /// <summary>
    /// An unset or indeterminate check box counts as false.
    /// </summary>
    public bool GenerateMissingMembers => GenerateMissingMembersCheck.IsChecked == true;

    public InterfacePickerDialog()
    {
        _items = new List<InterfaceItem>();
        InitializeComponent();
    }

    /// <summary>Creates a dialog pre-populated with all known interface names.</summary>
    public InterfacePickerDialog(List<string> available, HashSet<string> selected) : this()
    {
        _items.Clear();
        // Names that differ only in case become one row that keeps the spelling from available, so
        // available IFoo and selected ifoo yield a single IFoo row.
        foreach (string name in available.Concat(selected).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
            _items.Add(new InterfaceItem(name, selected.Contains(name)));

        InterfaceList.ItemsSource = _items;

        OkButton.Click += (_, _) =>
        {
            Confirmed             = true;
            // Names come out in the list's sorted order, not in the order they were ticked.
            SelectedInterfaces = _items.Where(i => i.IsChecked).Select(i => i.Name).ToList();
            Close();
        };
        CancelButton.Click += (_, _) => { Confirmed = false; Close(); };
    }
}

/// <summary>
/// One row of the interface list; the row's check box writes IsChecked back.
/// </summary>
internal sealed class InterfaceItem(string name, bool isChecked)
{
    public string Name { get; } = name;
    public bool IsChecked { get; set; } = isChecked;
}
