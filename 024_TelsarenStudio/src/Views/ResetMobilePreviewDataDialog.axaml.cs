/*
 * Asks the user to confirm resetting a project's Mobile Preview data. Reset sets Confirmed and
 * closes; Cancel only closes, so callers read Confirmed once the window has closed.
 */
using Avalonia;
using Avalonia.Controls;

namespace Telsaren.Studio.Views;

public partial class ResetMobilePreviewDataDialog : Window
{
    /// <summary>
    /// Stays false on Cancel or any other close.
    /// </summary>
    public bool Confirmed { get; private set; }

    public ResetMobilePreviewDataDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() loads the markup first, so the FindControl lookups below can find the
    /// controls.
    /// </summary>
    internal ResetMobilePreviewDataDialog(ViewModels.MobilePreviewResetConfirmation request) : this()
    {
        this.FindControl<TextBlock>("MessageText").Text =
            $"Reset Mobile Preview data for '{request.ProjectName}'? This removes its documents, application data, " +
            "temporary files and restoration checkpoints. This cannot be undone.";
        this.FindControl<Button>("CancelButton").Click += (_, _) => Close();
        this.FindControl<Button>("ResetButton").Click += (_, _) =>
        {
            // Set before Close so the value is already true when the caller sees the window close.
            Confirmed = true;
            Close();
        };
    }
}
