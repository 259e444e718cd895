/*
 * Fills the web browser combo and selects a browser in it, runs a manual update check, and handles
 * the licence buttons. _selectedWebBrowser holds the chosen browser, and the combo shows it when
 * an item matches. _isCheckingForUpdates blocks a second check and cancels application shutdown
 * until the check ends. Most licence handlers follow one pattern: ask for confirmation where
 * needed, call the licence management service, then show the result through PresentLicenseResult
 * or PresentLicenseErrorAsync. Licence state changes reach _lastLicenseState on the UI thread.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;

namespace Telsaren.Studio.Views;

// Moved aside from SettingsWindow.axaml.cs: PopulateWebBrowserCombo (with the two helpers only it calls) repeats
// PopulateWebBrowserChoices of SettingsWindow.WireEvents.OtherVersion against another version of InstalledWebBrowser (InstallationPath) and a
// PlatformConditionRuntime that exists nowhere. The update-check and licence buttons' handlers of another version.
// CheckForUpdatesNow_Clicked needs EditorServiceProviderRegistry, CheckForUpdatesWindow and DebugLogWindow, which
// exist nowhere (the built window runs CheckForUpdatesNowAsync of SettingsWindow.ChecksAndLicense). The licence handlers are written
// against a licence management service (ActivateAsync, ValidateAsync, Refresh, RepairStorageAsync,
// ExportDiagnosticsAsync, StateChanged) and a LicenseConfirmDialog that exist nowhere. The built
// window runs the same jobs through ActivateLicenseAsync, RefreshLicensePanelAsync, DeactivateLicenseAsync,
// RepairLicenseAsync, ForgetLocalLicenseAsync and ExportLicenseDiagnosticsAsync (SettingsWindow.LicenseAndAgents.cs and SettingsWindow.ChecksAndLicense.cs).
public partial class SettingsWindow
{
    private void SetSelectedWebBrowser(InstalledWebBrowser? browser)
    {
        // The field is set even when no combo item matches, so the status text can still use it.
        _selectedWebBrowser = browser;

        // With no enumerable items source, only the field changes and the selection stays as it
        // was.
        if (WebBrowserCombo.ItemsSource is not IEnumerable source)
            return;

        foreach (var item in source)
        {
            // Each item is reduced to its browser value by GetWebBrowserComboValue, and the first
            // one that passes AreReferenceEqual is selected.
            if (!AreReferenceEqual(_selectedWebBrowser, GetWebBrowserComboValue(item)))
                continue;

            WebBrowserCombo.SelectedItem = item;
            return;
        }
    }

    private void PopulateWebBrowserCombo()
    {
        try
        {
            // Any discovery failure leaves an empty list, so the preferred browser resolves
            // against nothing and the status shows the default-browser message.
            WebBrowserCombo.ItemsSource = _webBrowserDiscoveryService.DiscoverInstalledBrowsers();
        }
        catch
        {
            WebBrowserCombo.ItemsSource = Array.Empty<InstalledWebBrowser>();
        }

        SetSelectedWebBrowser(WebBrowserStartup.ResolvePreferredBrowser(_preferences, _webBrowserDiscoveryService));
        WebBrowserStatusText.Text = _selectedWebBrowser?.InstallationPath ?? "Telsaren will use the default browser.";

        try
        {
            // The platform name is trimmed and lowercased, so " Web " counts as "web"; a null name
            // becomes empty and keeps the combo enabled.
            var currentOperatingSystem = (PlatformConditionRuntime.CurrentOperatingSystem ?? string.Empty)
                .Trim()
                .ToLowerInvariant();
            // Only "web" and "ios" disable the combo.
            var supportsBrowserDetection = currentOperatingSystem != "web" && currentOperatingSystem != "ios";
            WebBrowserCombo.IsEnabled = supportsBrowserDetection;
            WebBrowserCombo.ToolTip = supportsBrowserDetection
                ? "Open the discovered web browsers detected on this computer."
                : "Choosing a browser executable is not supported on web or mobile platforms.";
        }
        catch
        {
            // If reading the platform throws, the combo is disabled with the same tooltip as on
            // unsupported platforms.
            WebBrowserCombo.IsEnabled = false;
            WebBrowserCombo.ToolTip = "Choosing a browser executable is not supported on web or mobile platforms.";
        }
    }

    private static object? GetWebBrowserComboValue(object? item)
    {
        // An InstalledWebBrowser item is its own value, a ListBoxItem gives its Tag only while it
        // is selected, and anything else gives null.
        return item switch
        {
            InstalledWebBrowser => item,
            ListBoxItem { IsSelected: true, Tag: { } tag } => tag,
            _ => null
        };
    }

    private async void CheckForUpdatesNow_Clicked(object? sender, RoutedEventArgs e)
    {
        // A click during a running check is ignored.
        if (_isCheckingForUpdates)
            return;

        IServiceProvider? serviceProvider = null;
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime appLifetime)
        {
            // Removing the handler before adding it keeps exactly one subscription, however many
            // times the button is clicked.
            appLifetime.ShutdownRequested -= HandleApplicationExitRequested;
            appLifetime.ShutdownRequested += HandleApplicationExitRequested;
            serviceProvider = EditorServiceProviderRegistry.Current;
            // Returning here comes before the flag is set, so the button stays enabled and
            // shutdown is not blocked.
            if (serviceProvider is null)
            {
                UpdateCheckStatusText.Text = "Update check is not available right now.";
                return;
            }
        }

        _isCheckingForUpdates = true;
        UpdateCheckStatusText.IsVisible = true;
        UpdateCheckStatusText.Text = "Checking for updates…";
        CheckForUpdatesNowButton.IsEnabled = false;

        PreferencesService.Save(_preferences);

        try
        {
            // An injected _checkForUpdatesAsync delegate takes precedence; otherwise the check
            // runs on a thread pool thread through Task.Run.
            var resultMessage = _checkForUpdatesAsync is not null
                ? await _checkForUpdatesAsync(this)
                : await Task.Run(() => CheckForUpdatesWindow.RunCheckAsync(serviceProvider!));
            if (serviceProvider is not null)
            {
                // The outcome dialog needs the service provider, so it is shown on the UI thread
                // only when one was found.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await CheckForUpdatesWindow.ShowOutcomeAsync(resultMessage, this, serviceProvider);
                    UpdateCheckStatusText.Text = "Update check complete.";
                });
            }
        }
        catch (TaskCanceledException)
        {
            // The early return still runs the finally block, so the flag and the button are reset.
            UpdateCheckStatusText.Text = "Update check canceled.";
            return;
        }
        catch (Exception ex)
        {
            UpdateCheckStatusText.Text = "Could not finish the update check.";
            DebugLogWindow.LogWarning($"Failed to run an update check: {ex.Message}");
        }
        finally
        {
            _isCheckingForUpdates = false;
            CheckForUpdatesNowButton.IsEnabled = true;
        }
    }

    private void HandleApplicationExitRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        if (_isCheckingForUpdates)
        {
            // Shutdown is refused until the finally block clears the flag.
            e.Cancel = true;
        }
    }

    private void LicenseBuyButton_Click(object? sender, RoutedEventArgs e)
    {
        ExternalUrlOpener.Open(LicenseEndpoints.StoreUri);
    }

    private async void LicenseActivateButton_Click(object? sender, RoutedEventArgs e)
    {
        var result = await _licenseManagementService.ActivateAsync(LicenseKeyBox.Text);
        if (result.Succeeded)
        {
            // The key box is cleared only after a successful activation, so a failed key stays in
            // the box for another try.
            LicenseKeyBox.Text = "";
            PresentLicenseResult(result);
            return;
        }

        // The pending-deactivation state picks the response to a failure: Blocked shows the error
        // with an "Account menu" hint, Pending asks the user, and any other state shows the result
        // as it is.
        switch (result.State.Activation.PendingDeactivation)
        {
            case ActivationDeactivationState.Blocked:
                await PresentLicenseErrorAsync(result.Message, "Account menu");
                break;

            case ActivationDeactivationState.Pending:
            {
                var choice = await new LicenseConfirmDialog(
                        "Finish deactivating this computer first?",
                        "Telsaren already closed this computer's activation, but could not confirm that deactivation with the licensing server. Confirm the pending deactivation before activating again.",
                        "",
                        "Activate Instead",
                        "Keep Open Activation")
                    .ShowWithChoice(this, LicenseConfirmDialog.Window);
                // Only the Secondary choice confirms the deactivation and retries activation with
                // the same key; a failed deactivation is shown and activation is not retried.
                if (choice == LicenseConfirmDialog.Secondary)
                {
                    var confirmed = await _licenseManagementService.DeactivateAsync();
                    if (!confirmed.Succeeded)
                    {
                        PresentLicenseResult(confirmed);
                        break;
                    }

                    var activated = await _licenseManagementService.ActivateAsync(LicenseKeyBox.Text);
                    if (activated.Succeeded)
                        LicenseKeyBox.Text = "";

                    PresentLicenseResult(activated);
                }
                break;
            }

            default:
                PresentLicenseResult(result);
                break;
        }
    }

    private async void LicenseValidateButton_Click(object? sender, RoutedEventArgs e)
    {
        var result = await _licenseManagementService.ValidateAsync();
        if (!result.Succeeded)
        {
            await PresentLicenseErrorAsync(result.Message);
            return;
        }

        PresentLicenseResult(result);
    }

    private async void LicenseDeactivateButton_Click(object? sender, RoutedEventArgs e)
    {
        var confirmed = await new LicenseConfirmDialog(
                "Close this computer's activation?",
                "Telsaren first verifies the activation with the licensing server before closing it. You can activate again after this computer is closed.",
                "",
                "Close This Computer's Activation",
                "Keep Activation Open")
            .ShowWithChoice(this, LicenseConfirmDialog.Window);
        // Any answer but Primary, including closing the dialog, leaves the activation untouched.
        if (confirmed != LicenseConfirmDialog.Primary)
            return;

        var result = await _licenseManagementService.DeactivateAsync();
        PresentLicenseResult(result);
    }

    private async void LicenseForgetButton_Click(object? sender, RoutedEventArgs e)
    {
        var confirmed = await new LicenseConfirmDialog(
                "Remove this license from this computer?",
                "Telsaren stopped validating this computer. Your license key may still be saved on the account; use Manage Online to close an activation if you no longer use this computer.",
                "",
                "Remove From This Computer",
                "Keep License")
            .ShowWithChoice(this, LicenseConfirmDialog.Window);
        if (confirmed != LicenseConfirmDialog.Primary)
            return;

        var result = await _licenseManagementService.RemoveLocalLicenseAsync();
        PresentLicenseResult(result);
    }

    private void LicenseManageActivationsButton_Click(object? sender, RoutedEventArgs e)
    {
        ExternalUrlOpener.Open(LicenseEndpoints.LicenseManagementUri);
        // The service's state is refreshed straight after the management page is opened.
        _licenseManagementService.Refresh();
    }

    private async void LicenseRepairButton_Click(object? sender, RoutedEventArgs e)
    {
        var result = await _licenseManagementService.RepairStorageAsync();
        if (result.Succeeded)
        {
            LicenseKeyBox.Text = "";
            PresentLicenseResult(result);
            return;
        }

        // On failure the error dialog is awaited first, then the result is also presented.
        await PresentLicenseErrorAsync(result.Message);
        PresentLicenseResult(result);
    }

    private async void LicenseExportDiagnosticsButton_Click(object? sender, RoutedEventArgs e)
    {
        var result = await _licenseManagementService.ExportDiagnosticsAsync(this);
        // Both Saved and RevealUnavailable keep the exported file's path in LicensePanel.Tag; any
        // other status leaves the previous Tag.
        if (result.Status is LicenseDiagnosticsExportStatus.Saved or LicenseDiagnosticsExportStatus.RevealUnavailable)
            LicensePanel.Tag = result.DestinationPath;

        PresentLicenseResult(result);
    }

    private void OnLicenseManagementStateChanged(object? sender, LicenseState state)
    {
        // Acts only when this window owns the service; a call from another thread posts the write,
        // so _lastLicenseState is written only on the UI thread.
        if (_ownsLicenseManagementService && Dispatcher.UIThread.CheckAccess())
            _lastLicenseState = state;
        else if (_ownsLicenseManagementService)
            Dispatcher.UIThread.Post(() => _lastLicenseState = state);
    }
}
