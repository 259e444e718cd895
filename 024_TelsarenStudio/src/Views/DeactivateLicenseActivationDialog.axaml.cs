/*
 * Asks the user to confirm deactivating a named license activation, warning when it belongs to
 * this computer. Confirmed is set only by the Deactivate button, and either button closes the
 * window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;
public partial class DeactivateLicenseActivationDialog : Window {
    /// <summary>
    /// Stays false if the window is closed by Cancel or any other way, so callers should read it
    /// after closing.
    /// </summary>
    public bool Confirmed { get; private set; }

    public DeactivateLicenseActivationDialog() : this("this activation", false) { }

    internal DeactivateLicenseActivationDialog(string name, bool isCurrent) {
        InitializeComponent();
        MessageText.Text = isCurrent
            ? $"'{name}' is the activation for this computer. Deactivating it will also remove the saved local activation."
            : $"Deactivate '{name}'?";

        DeactivateButton.Click += (_, _) => {
            // Set before Close so the value is already true when closing completes.
            Confirmed = true;
            Close();
        };

        CancelButton.Click += (_, _) => Close();
    }
}
