using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;

public partial class SuperclassPickerDialog : Window
{
    public bool Confirmed { get; private set; }
    public string? SelectedSuperclass { get; private set; }
    public bool Cleared { get; private set; }

    private readonly System.Collections.Generic.List<string> _allNames;
    private readonly ListBox _listBox;
    private readonly Button _okButton;

    public SuperclassPickerDialog()
    {
        _allNames = new System.Collections.Generic.List<string>();
        // Placeholders only; the other constructor chains here to run InitializeComponent and then
        // replaces these with the real list and controls.
        _listBox = null!;
        _okButton = null!;
        InitializeComponent();
    }

    public SuperclassPickerDialog(System.Collections.Generic.List<string> available, string? currentSuperclass, bool allowClear = true) : this()
    {
        // The caller's list is used directly, not copied, and stays the unfiltered source for
        // searching.
        _allNames = available;
        _listBox = this.FindControl<ListBox>("ClassList")!;
        _okButton = this.FindControl<Button>("OkButton")!;
        var searchBox = this.FindControl<TextBox>("SearchBox")!;
        var clearButton = this.FindControl<Button>("ClearButton")!;

        _listBox.ItemsSource = _allNames;
        clearButton.IsVisible = allowClear;

        if (!string.IsNullOrWhiteSpace(currentSuperclass))
        {
            // The current superclass is matched ignoring case. With no match nothing is selected,
            // so OK starts disabled.
            var idx = _allNames.FindIndex(n =>
                n.Equals(currentSuperclass, System.StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                _listBox.SelectedIndex = idx;
        }
        UpdateOkEnabled();

        _listBox.SelectionChanged += (_, _) => UpdateOkEnabled();

        searchBox.TextChanged += (_, _) =>
        {
            var filter = searchBox.Text?.Trim();
            // An empty or whitespace filter restores the full list. Otherwise a new list holds the
            // names containing the text, ignoring case; "node" would keep both "TreeNode" and
            // "NodeBase".
            _listBox.ItemsSource = string.IsNullOrEmpty(filter)
                ? _allNames
                : _allNames.Where(n => n.Contains(filter, System.StringComparison.OrdinalIgnoreCase)).ToList();
            // Swapping ItemsSource can drop the selection, so the OK state is checked again.
            UpdateOkEnabled();
        };

        _listBox.DoubleTapped += (_, _) =>
        {
            // A double-tap with nothing selected does nothing.
            if (_listBox.SelectedItem is string selected)
            {
                Confirmed = true;
                SelectedSuperclass = selected;
                Close();
            }
        };

        _okButton.Click += (_, _) =>
        {
            if (_listBox.SelectedItem is string selected)
            {
                Confirmed = true;
                SelectedSuperclass = selected;
                Close();
            }
        };

        this.FindControl<Button>("CancelButton")!.Click += (_, _) =>
        {
            Confirmed = false;
            Close();
        };

        clearButton.Click += (_, _) =>
        {
            // Clearing counts as confirmed with a null selection; callers tell it apart from a
            // pick by Cleared.
            Confirmed = true;
            Cleared = true;
            SelectedSuperclass = null;
            Close();
        };
    }

    private void UpdateOkEnabled()
    {
        // OK is enabled only while an item is selected.
        _okButton.IsEnabled = _listBox.SelectedItem != null;
    }
}
