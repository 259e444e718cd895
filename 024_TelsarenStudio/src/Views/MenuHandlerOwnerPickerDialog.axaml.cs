/*
 * Shows a window listing owner choices and reports the outcome through Confirmed and SelectedOwner
 * after it closes. OK, Cancel and a double-click on a selected item each close it, and only OK or
 * that double-click can leave Confirmed true.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Telsaren.Studio.Views;

public sealed class MenuHandlerOwnerChoice
{
    public string OwnerName { get; init; } = "";

    public string Label { get; init; } = "";

    public string Description { get; init; } = "";
}

public partial class MenuHandlerOwnerPickerDialog : Window
{
    public MenuHandlerOwnerPickerDialog()
    {
        this.InitializeComponent(loadXaml: true);
    }

    /// <summary>
    /// Chains to the parameterless constructor so the named controls exist before they are wired up
    /// here.
    /// </summary>
    public MenuHandlerOwnerPickerDialog(string title,
        List<MenuHandlerOwnerChoice> owners) : this()
    {
        TitleText.Text = title;
        OwnerList.ItemsSource = owners;
        OwnerList.SelectionChanged += (_, _) =>
        {
            SelectedOwner = OwnerList.SelectedItem as MenuHandlerOwnerChoice;
            OkButton.IsEnabled = SelectedOwner != null;
        };
        OkButton.Click += (_, _) =>
        {
            // Confirmed stays false when nothing is selected.
            Confirmed = SelectedOwner != null;
            Close();
        };
        CancelButton.Click += (_, _) =>
        {
            Confirmed = false;
            Close();
        };
        OwnerList.DoubleTapped += (_, _) =>
        {
            if (OwnerList.SelectedItem != null)
            {
                Confirmed = true;
                Close();
            }
        };

        if (owners.Count > 0)
        {
            // Selecting the first item raises SelectionChanged, which fills SelectedOwner and
            // enables OK. An empty list leaves SelectedOwner null.
            OwnerList.SelectedIndex = 0;
        }
    }

    public bool Confirmed { get; private set; }

    public MenuHandlerOwnerChoice? SelectedOwner { get; private set; }
}
