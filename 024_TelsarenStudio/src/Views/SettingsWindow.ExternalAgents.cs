/*
 * Handles the settings actions for external agents: closing live connections, issuing a new token
 * and revoking a pairing. Token rotation and revocation first ask through a modal confirmation
 * dialog and stop if the user declines. Their outcome, whether success or failure, is reported in
 * the ExternalAgentPairingStatusText block, and a successful change reloads the client list.
 */
using Telsaren.Studio.Services.ExternalAgents;
using Avalonia.Controls;

namespace Telsaren.Studio.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// This overload handles an active connection. Afterwards it refreshes the operational state
    /// rather than the status text.
    /// </summary>
    private async void DisconnectExternalAgent(ExternalAgentConnectionSummary connection)
    {
        await ExternalAgentServices.DisconnectClientAsync(connection.ClientId);
        RefreshExternalAgentOperationalState();
    }

    private async void RotateExternalAgentToken(ExternalAgentClient client)
    {
        var confirmation = new ExternalAgentPairingConfirmationDialog(
            client.DisplayName, ExternalAgentPairingConfirmationAction.RotateToken);
        await confirmation.ShowDialog(this);
        if (!confirmation.Confirmed) return;

        // Any exception from the store, the display or the refresh lands in the catch, which shows
        // the failure text instead.
        try
        {
            var pairing = await _externalAgentPairingStore.RotateTokenAsync(client.ClientId);
            // A null result means no new pairing was made, so the method ends without showing
            // anything.
            if (pairing is null) return;
            ShowOneTimeConfiguration(pairing);
            this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text =
                $"Created a new configuration for {client.DisplayName}. The previous token is now invalid.";
            await RefreshExternalAgentClientsAsync();
        }
        catch
        {
            this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text =
                $"Telsaren Studio could not create a new configuration for {client.DisplayName}.";
        }
    }

    /// <summary>
    /// Ends the live session only, and the message tells the user the pairing is kept.
    /// </summary>
    private async void DisconnectExternalAgent(ExternalAgentClient client)
    {
        await ExternalAgentServices.DisconnectClientAsync(client.ClientId);
        this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text =
            $"Disconnected {client.DisplayName}. The pairing remains available.";
    }

    private async void RevokeExternalAgent(ExternalAgentClient client)
    {
        var confirmation = new ExternalAgentPairingConfirmationDialog(
            client.DisplayName, ExternalAgentPairingConfirmationAction.Revoke);
        await confirmation.ShowDialog(this);
        if (!confirmation.Confirmed) return;

        try
        {
            // A false result leaves the status text and the client list untouched.
            if (!await _externalAgentPairingStore.RevokeAsync(client.ClientId)) return;
            this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text =
                $"Revoked {client.DisplayName}. Its configuration can no longer connect.";
            await RefreshExternalAgentClientsAsync();
        }
        catch
        {
            this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text =
                $"Telsaren Studio could not revoke {client.DisplayName}.";
        }
    }
}
