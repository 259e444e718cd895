/*
 * Runs the licence and external-agent sections of the settings window. Each licence action
 * disables the licence controls, awaits the licence service, passes the returned state to
 * UpdateLicensePanel, and then re-enables the controls. Re-enabling recomputes every licence
 * button from _lastLicenseState and _licenseButtonsEnabled. The external-agent section enables
 * pairing from the allow checkbox and the companion executable's presence. It rebuilds the
 * connection, activity and paired-client lists from ExternalAgentServices and the pairing store,
 * and each client card's handlers write back to the store and then rebuild the list. The
 * _refreshingExternalAgentClients flag is shared between the client rebuild and the permission
 * checkbox handlers.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.ExternalAgents;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Automation.ExternalAgents;
namespace Telsaren.Studio.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The message is set to a progress text before the await and overwritten with an error text
    /// only on failure; on success any new text is left to UpdateLicensePanel.
    /// </summary>
    private async Task RepairLicenseAsync()
    {
        SetLicenseButtonsEnabled(false);
        var message = this.FindControl<TextBlock>("LicenseMessageText")!;
        message.Text = "Repairing activation...";
        try {
            var result = await _licenseService.RepairActivationAsync(CancellationToken.None);
            UpdateLicensePanel(result.State);
        }
        catch (Exception ex) {
            message.Text = $"Could not repair the activation: {ex.Message}";
            message.Foreground = GetBrush("StatusErrorText", Brushes.Firebrick);
        }
        finally {
            // Running in finally means the buttons come back even after an exception, and their
            // states are recomputed after UpdateLicensePanel has run.
            SetLicenseButtonsEnabled(true);
        }
    }
    /// <summary>
    /// Same disable, await, update and re-enable sequence as RepairLicenseAsync, calling
    /// ForgetLocalActivationAsync instead.
    /// </summary>
    private async Task ForgetLocalLicenseAsync()
    {
        SetLicenseButtonsEnabled(false);
        var message = this.FindControl<TextBlock>("LicenseMessageText")!;
        message.Text = "Forgetting local activation...";
        try {
            var result = await _licenseService.ForgetLocalActivationAsync(CancellationToken.None);
            UpdateLicensePanel(result.State);
        }
        catch (Exception ex) {
            message.Text = $"Could not forget the local activation: {ex.Message}";
            message.Foreground = GetBrush("StatusErrorText", Brushes.Firebrick);
        }
        finally {
            SetLicenseButtonsEnabled(true);
        }
    }
    /// <summary>
    /// Every button is gated by enabled, so false disables them all; with true each is computed
    /// from _lastLicenseState. Example: an activated, non-development state with a key and
    /// Condition Active turns Activate and Buy off and Validate, Deactivate, Repair and Forget on.
    /// A null state leaves only Activate, Buy (if a checkout URL is set), the key box and Export
    /// Diagnostics on.
    /// </summary>
    private void SetLicenseButtonsEnabled(bool enabled)
    {
        // Stored so that UpdateLicenseManagementButton, which can also be called on its own, sees
        // the same enabled flag.
        _licenseButtonsEnabled = enabled;
        this.FindControl<TextBox>("LicenseKeyBox")!.IsEnabled = enabled;
        // The null-conditional comparisons with true make a null state count as not activated and
        // not a development build, so activation is offered when no state is known yet.
        var canActivate = _lastLicenseState?.IsActivated != true && _lastLicenseState?.IsDevelopmentBuild != true;
        this.FindControl<Button>("LicenseActivateButton")!.IsEnabled = enabled && canActivate;
        this.FindControl<Button>("LicenseValidateButton")!.IsEnabled = enabled && CanCheckSavedActivation(_lastLicenseState);
        this.FindControl<Button>("LicenseDeactivateButton")!.IsEnabled = enabled && _lastLicenseState != null && _lastLicenseState.IsActivated && !_lastLicenseState.IsDevelopmentBuild;
        this.FindControl<Button>("LicenseBuyButton")!.IsEnabled = enabled && canActivate && !string.IsNullOrWhiteSpace(LicenseConfiguration.Default.CheckoutUrl);
        // A saved code needs a non-blank key and a condition of Active or Offline; any other
        // condition disables Repair and Forget even when a key exists.
        var hasSavedCode = !string.IsNullOrWhiteSpace(_lastLicenseState?.LicenseKey) && _lastLicenseState?.Condition is LicenseCondition.Active or LicenseCondition.Offline;
        this.FindControl<Button>("LicenseRepairButton")!.IsEnabled = enabled && hasSavedCode && !(_lastLicenseState != null && _lastLicenseState.IsDevelopmentBuild);
        this.FindControl<Button>("LicenseForgetButton")!.IsEnabled = enabled && hasSavedCode && !(_lastLicenseState != null && _lastLicenseState.IsDevelopmentBuild);
        UpdateLicenseManagementButton();
        this.FindControl<Button>("LicenseExportDiagnosticsButton")!.IsEnabled = enabled;
    }
    /// <summary>
    /// Hidden entirely for development builds; otherwise enabled only when controls are enabled, a
    /// key is saved or typed in the box, and a management URL is configured.
    /// </summary>
    private void UpdateLicenseManagementButton()
    {
        var button = this.FindControl<Button>("LicenseManageActivationsButton")!;
        button.IsVisible = _lastLicenseState?.IsDevelopmentBuild != true;
        button.IsEnabled = button.IsVisible && _licenseButtonsEnabled && (!string.IsNullOrWhiteSpace(_lastLicenseState?.LicenseKey) || !string.IsNullOrWhiteSpace(this.FindControl<TextBox>("LicenseKeyBox").Text)) && !string.IsNullOrWhiteSpace(LicenseConfiguration.Default.LicenseManagementUrl);
    }
    /// <summary>
    /// The property pattern fails for a null state, so Validate stays disabled until a state
    /// exists.
    /// </summary>
    private static bool CanCheckSavedActivation(LicenseState state)
    {
        return state is
        {
            IsActivated: true, IsDevelopmentBuild: false
        };
    }
    /// <summary>
    /// Returns an empty string when there is nothing to report. That covers a null storage,
    /// "not-available", "loaded" and "saved"; a missing file gets a fixed text, and any other
    /// status shows the storage's own UserMessage.
    /// </summary>
    private static string BuildLicenseStorageStatusMessage(LicenseStorageState storage)
    {
        if (storage == null || storage.Status == "not-available")
            return "";
        return storage.Status switch
        {
            "loaded" or "saved" => "", "license-file-missing" => "Local licence data: no saved activation file was found.", _ => $"Local licence data: {storage.UserMessage}"
        };
    }
    /// <summary>
    /// Opens the checkout URL through the shell so the default browser handles it; a blank URL does
    /// nothing and a launch exception is caught without any message.
    /// </summary>
    private static void OpenCheckoutUrl()
    {
        var url = LicenseConfiguration.Default.CheckoutUrl;
        if (string.IsNullOrWhiteSpace(url))
            return;

        try {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch {
        }
    }
    /// <summary>
    /// enabled is false when the checkbox is missing or unchecked. agentAvailable is true only if a
    /// file exists at the path resolved by the configuration generator. The client name box and
    /// Pair button need both.
    /// </summary>
    private void UpdateExternalAgentEnablement()
    {
        var enabled = this.FindControl<CheckBox>("AllowExternalAgentsCheck")?.IsChecked == true;
        var agentAvailable = File.Exists(_externalAgentConfigurationGenerator.ResolveExecutablePath());
        var pairingPanel = this.FindControl<StackPanel>("ExternalAgentPairingPanel");
        if (pairingPanel is not null)
            pairingPanel.IsEnabled = true;

        var clientNameBox = this.FindControl<TextBox>("ExternalAgentClientNameBox");
        if (clientNameBox is not null)
            clientNameBox.IsEnabled = enabled && agentAvailable;

        var pairButton = this.FindControl<Button>("PairExternalAgentButton");
        if (pairButton is not null)
            pairButton.IsEnabled = enabled && agentAvailable;

        var statusText = this.FindControl<TextBlock>("ExternalAgentGatewayStatusText");
        // Status priority: disabled first, then missing companion, then connection count. Example:
        // enabled, companion present and ConnectionCount 3 gives "Enabled. 3 external-agent
        // connections are active."
        if (statusText is not null) {
            var connectionCount = ExternalAgentServices.ConnectionCount;
            statusText.Text = !enabled
                ? "Disabled. Studio has no external-agent listener or discovery record."
                : !agentAvailable
                    ? "Enabled, but the bundled MCP companion is missing. Reinstall this version of Telsaren Studio before pairing a client."
                    : connectionCount switch { 0 => "Enabled. Each open solution uses a private user-local endpoint; no client is connected.", 1 => "Enabled. 1 external-agent connection is active.", _ => $"Enabled. {connectionCount} external-agent connections are active." };
        }
    }
    /// <summary>
    /// Refreshes the enablement first, then rebuilds the live-connection rows and the activity log
    /// from snapshots taken at call time.
    /// </summary>
    private void RefreshExternalAgentOperationalState()
    {
        UpdateExternalAgentEnablement();
        var connections = ExternalAgentServices.GetConnections();
        var connectionList = this.FindControl<StackPanel>("ExternalAgentConnectionsList");
        if (connectionList is not null) {
            // Rows are cleared and rebuilt on every call rather than updated, so repeated
            // refreshes never duplicate entries.
            connectionList.Children.Clear();
            this.FindControl<TextBlock>("ExternalAgentConnectionsEmptyText")!.IsVisible = connections.Length == 0;
            foreach (var connection in connections) {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                row.Children.Add(new TextBlock { Text = $"{connection.ClientDisplayName} — {connection.SolutionDisplayName}", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                var disconnect = new Button { Content = "Disconnect", Tag = connection.ClientId, Margin = new Thickness(8, 0, 0, 0) };
                Grid.SetColumn(disconnect, 1);
                AutomationProperties.SetName(disconnect, $"Disconnect {connection.ClientDisplayName}");
                // Each handler captures its own connection; after the disconnect completes it
                // calls this method again so the list reflects the new connection set.
                disconnect.Click += async (_, _) => {
                    await ExternalAgentServices.DisconnectClientAsync(connection.ClientId); RefreshExternalAgentOperationalState(); };
                row.Children.Add(disconnect);
                connectionList.Children.Add(row);
            }
        }
        var disconnectAll = this.FindControl<Button>("DisconnectAllExternalAgentsButton");
        if (disconnectAll is not null)
            disconnectAll.IsEnabled = connections.Length > 0;

        var activity = ExternalAgentServices.GetActivity();
        var activityList = this.FindControl<StackPanel>("ExternalAgentActivityList");
        // If the activity list is absent the method returns here, leaving the activity empty text
        // and Clear button untouched.
        if (activityList is null)
            return;

        activityList.Children.Clear();
        this.FindControl<TextBlock>("ExternalAgentActivityEmptyText")!.IsVisible = activity.Length == 0;
        this.FindControl<Button>("ClearExternalAgentActivityButton")!.IsEnabled = activity.Length > 0;
        foreach (var attempt in activity) {
            // A Status of exactly "success" reads as "completed"; otherwise Code is shown, falling
            // back to Status when Code is null.
            var outcome = string.Equals(attempt.Status, "success", StringComparison.Ordinal) ? "completed" : attempt.Code ?? attempt.Status;
            // Duration is rounded to whole milliseconds, so 12.6 ms shows as "13 ms"; the target
            // segment is omitted when SafeTargetDisplayName is null.
            activityList.Children.Add(new TextBlock { Text = $"{attempt.TimestampUtc.LocalDateTime:t} — {attempt.ClientDisplayName}: {attempt.ToolName}{(attempt.SafeTargetDisplayName is null ? "" : $" — {attempt.SafeTargetDisplayName}")} {outcome} ({attempt.Duration.TotalMilliseconds:0} ms)", TextWrapping = TextWrapping.Wrap, FontSize = 12 });
        }
    }
    /// <summary>
    /// Rebuilds one card per paired client. The list is cleared only after the store read succeeds,
    /// so on failure the old cards stay and only the status text changes.
    /// </summary>
    internal async Task RefreshExternalAgentClientsAsync()
    {
        var list = this.FindControl<StackPanel>("ExternalAgentClientsList");
        if (list is null)
            return;
        // While this is true, permission checkbox handlers return without writing, so checkbox
        // events raised during a rebuild do not reach the store.
        _refreshingExternalAgentClients = true;
        try {
            var clients = await _externalAgentPairingStore.ListAsync();
            list.Children.Clear();
            this.FindControl<TextBlock>("ExternalAgentEmptyStateText")!.IsVisible = clients.Length == 0;
            foreach (var client in clients) {
                list.Children.Add(CreateExternalAgentClientPanel(client));
            }
        }
        catch {
            this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text = "Telsaren Studio could not read the external-agent pairing store. A corrupt store is recovered safely.";
        }
        finally {
            _refreshingExternalAgentClients = false;
        }
    }
    /// <summary>
    /// Builds a bordered card showing the client's name, pairing dates, live connection count,
    /// permission checkboxes, and Create New Configuration, Disconnect and Revoke actions.
    /// </summary>
    private Control CreateExternalAgentClientPanel(ExternalAgentClient client)
    {
        // Counts live connections whose ClientId matches this client ordinally; the count is fixed
        // when the card is built.
        var connectionCount = ExternalAgentServices.GetConnections().Count(connection => string.Equals(connection.ClientId, client.ClientId, StringComparison.Ordinal));
        var root = new StackPanel { Spacing = 6 };
        root.Children.Add(new TextBlock { Text = client.DisplayName, FontWeight = FontWeight.SemiBold });
        root.Children.Add(new TextBlock { Text = $"Paired {client.CreatedUtc.LocalDateTime:g}; {(client.LastUsedUtc is { } last ? $"last used {last.LocalDateTime:g}" : "never connected")}; {ConnectionSummary(connectionCount)}", FontSize = 12, Foreground = this.FindResource("TextFillColorSecondaryBrush") as IBrush });
        var permissionPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var permission in ExternalAgentPermissions.All) {
            var check = new CheckBox { Content = PermissionDisplayName(permission), Tag = permission };
            check.IsChecked = client.Permissions.Contains(permission, StringComparer.Ordinal);
            // ReadWorkspace is shown but cannot be toggled; the handler below always adds it back,
            // so it can never be removed.
            check.IsEnabled = !string.Equals(permission, "ReadWorkspace", StringComparison.Ordinal);
            check.Margin = new Thickness(0, 0, 12, 4);
            AutomationProperties.SetName(check, $"{PermissionDisplayName(permission)} permission for {client.DisplayName}");
            // The handler is attached after IsChecked is set, so setting the initial value does
            // not trigger a store write.
            check.IsCheckedChanged += async (_, _) => {
                if (_refreshingExternalAgentClients)
                    return;
                // Reads every checkbox in the card, not only the one that changed. Example: with
                // ReadWorkspace and one other permission checked, ReadWorkspace appears twice
                // before Distinct and once after.
                var selected = permissionPanel.Children.OfType<CheckBox>()
                    .Where(control => control.IsChecked == true)
                    .Select(control => (string)control.Tag!)
                    .Append("ReadWorkspace")
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();

                try {
                    await _externalAgentPairingStore.UpdatePermissionsAsync(client.ClientId, selected);
                    this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text = $"Updated permissions for {client.DisplayName}. Changes apply to the next call.";
                }
                catch {
                    this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text = $"Telsaren Studio could not update permissions for {client.DisplayName}.";
                    // Reloading from the store after a failed write rebuilds the checkboxes from
                    // stored permissions, undoing the toggle on screen.
                    await RefreshExternalAgentClientsAsync();
                }
            };
            permissionPanel.Children.Add(check);
        }
        root.Children.Add(permissionPanel);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var regenerate = new Button { Content = "Create New Configuration…" };
        AutomationProperties.SetName(regenerate, $"Create new configuration for {client.DisplayName}");
        ToolTip.SetTip(regenerate, "Rotates the secret immediately; the previous configuration stops working.");
        // Rotation runs only after the dialog is confirmed. A null pairing from the store ends the
        // handler with no message, and a successful rotation shows the one-time configuration
        // before refreshing.
        regenerate.Click += async (_, _) => {
            var confirmation = new ExternalAgentPairingConfirmationDialog(client.DisplayName, ExternalAgentPairingConfirmationAction.RotateToken);
            await confirmation.ShowDialog(this);
            if (!confirmation.Confirmed)
                return;
            try {
                var pairing = await _externalAgentPairingStore.RotateTokenAsync(client.ClientId); if (pairing is null) return;

                ShowOneTimeConfiguration(pairing); this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text = $"Created a new configuration for {client.DisplayName}. The previous token is now invalid."; await RefreshExternalAgentClientsAsync();
            }
            catch {
                this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text = $"Telsaren Studio could not create a new configuration for {client.DisplayName}.";
            }
        };
        actions.Children.Add(regenerate);

        var disconnect = new Button { Content = "Disconnect" };
        // Disconnect asks for no confirmation and does not refresh the card; it ends live
        // connections and leaves the pairing in the store.
        AutomationProperties.SetName(disconnect, $"Disconnect {client.DisplayName}"); disconnect.Click += async (_, _) => { await ExternalAgentServices.DisconnectClientAsync(client.ClientId); this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text = $"Disconnected {client.DisplayName}. The pairing remains available."; };
        actions.Children.Add(disconnect);

        var revoke = new Button { Content = "Revoke" };
        AutomationProperties.SetName(revoke, $"Revoke {client.DisplayName}");
        revoke.Click += async (_, _) => {
            var confirmation = new ExternalAgentPairingConfirmationDialog(client.DisplayName, ExternalAgentPairingConfirmationAction.Revoke);
            await confirmation.ShowDialog(this);
            if (!confirmation.Confirmed)
                return;
            try {
                // The success text and refresh happen only when RevokeAsync returns true; false
                // leaves the status and list unchanged.
                if (await _externalAgentPairingStore.RevokeAsync(client.ClientId)) {
                    this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text = $"Revoked {client.DisplayName}. Its configuration can no longer connect.";
                    await RefreshExternalAgentClientsAsync();
                }
            }
            catch {
                this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text = $"Telsaren Studio could not revoke {client.DisplayName}.";
            }
        };
        actions.Children.Add(revoke);
        root.Children.Add(actions);

        // The brushes come from resource lookups cast with as, so a missing or non-brush resource
        // yields null rather than an exception.
        return new Border { BorderBrush = this.FindResource("ControlStrongStrokeColorDefaultBrush") as IBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(10), Child = root };
    }
}
