/*
 * Asks the user to confirm removing a saved AI connection; the caller reads Confirmed after the
 * window closes, and only the Remove handler sets it true.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;

public partial class RemoveAiConnectionDialog : Window
{
    public bool Confirmed { get; private set; }
    public RemoveAiConnectionDialog() => InitializeComponent();
    public RemoveAiConnectionDialog(string name, bool isActive) : this()
    {
        // The active-connection warning is appended only when isActive is true.
        this.FindControl<TextBlock>("ConfirmationText")!.Text = "Remove the saved connection ‘" + name + "’ and its local credentials?" + (isActive ? " This is the active connection. The assistant will remain unconfigured until you choose another connection." : "");
    }
    void OnCancel(object? sender, RoutedEventArgs e) => Close();
    void OnRemove(object? sender, RoutedEventArgs e) { Confirmed = true; Close(); }
}
