/*
 * Shows a confirmation window for either replacing an external-agent client's secret or revoking
 * the client, and exposes the user's choice through Confirmed once it closes. The parameterless
 * constructor wires both buttons. The internal constructor chains to it first, so the controls
 * exist, then rewrites the title, texts and confirm label for the chosen action.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;

public partial class ExternalAgentPairingConfirmationDialog : Window
{
    /// <summary>
    /// Stays false unless the confirm button is clicked, so Cancel or closing the window counts as
    /// declining.
    /// </summary>
    public bool Confirmed { get; private set; }

    public ExternalAgentPairingConfirmationDialog()
    {
        InitializeComponent();
        this.FindControl<Button>("CancelButton")!.Click += (_, _) => Close();
        this.FindControl<Button>("ConfirmButton")!.Click += (_, _) =>
        {
            Confirmed = true;
            Close();
        };
    }

    internal ExternalAgentPairingConfirmationDialog(
        string clientDisplayName,
        ExternalAgentPairingConfirmationAction action) : this()
    {
        var heading = this.FindControl<TextBlock>("HeadingText")!;
        var actionText = this.FindControl<TextBlock>("ActionText")!;
        var consequence = this.FindControl<TextBlock>("DetailText")!;
        var confirmButton = this.FindControl<Button>("ConfirmButton")!;
        // Any action other than RotateToken falls through to the revocation wording.
        if (action == ExternalAgentPairingConfirmationAction.RotateToken)
        {
            Title = "Create New External-Agent Configuration";
            heading.Text = "Replace this client's secret?";
            actionText.Text = $"Creating a new configuration for {clientDisplayName} immediately invalidates its current configuration and disconnects it.";
            consequence.Text = "The replacement configuration contains a secret and is shown only once. Copy it into the client's private user configuration.";
            confirmButton.Content = "Create Configuration";
            // The visible label is generic, so the automation name adds the client name for
            // assistive technology.
            Avalonia.Automation.AutomationProperties.SetName(confirmButton, $"Create new configuration for {clientDisplayName}");
        }
        else
        {
            Title = "Revoke External-Agent Client";
            heading.Text = "Revoke this client?";
            actionText.Text = $"Revoking {clientDisplayName} removes its pairing and disconnects every active connection for it.";
            consequence.Text = "This cannot be undone. You can pair the client again later.";
            confirmButton.Content = "Revoke";
            Avalonia.Automation.AutomationProperties.SetName(confirmButton, $"Confirm revocation of {clientDisplayName}");
        }
    }
}
