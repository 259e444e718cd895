/*
 * Shows a compiler diagnostic's message and its fixes in a list, then records the chosen fix in
 * SelectedFix before closing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Compiler;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

public partial class DurationFixPickerDialog : Window
{
    public DurationFixPickerDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Set just before Close on either button, so it holds the result once the window has closed.
    /// </summary>
    public DiagnosticFix? SelectedFix { get; private set; }

    internal DurationFixPickerDialog(CompilationError diagnostic) : this()
    {
        // Chaining to this() runs InitializeComponent first, which must load these named controls
        // before FindControl can find them.
        var messageText = this.FindControl<TextBlock>("MessageText")!;
        var fixesList = this.FindControl<ListBox>("FixesList")!;
        var applyButton = this.FindControl<Button>("ApplyButton")!;
        var cancelButton = this.FindControl<Button>("CancelButton")!;

        messageText.Text = diagnostic.Message;
        fixesList.ItemsSource = diagnostic.Fixes;
        fixesList.SelectedIndex = 0;

        applyButton.Click += (_, _) =>
        {
            // The as cast gives null if nothing is selected, so Apply then reports no fix, just as
            // Cancel does.
            SelectedFix = fixesList.SelectedItem as DiagnosticFix;
            Close();
        };
        cancelButton.Click += (_, _) =>
        {
            SelectedFix = null;
            Close();
        };
    }
}
