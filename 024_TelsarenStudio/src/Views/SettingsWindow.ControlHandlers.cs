/*
 * Handles the settings window's control events: choosing a custom Web browser, editing AI options,
 * turning external-agent access on or off and pairing clients, and managing license activations.
 * Most handlers hand off to helpers elsewhere in this partial class and save changes by passing
 * the shared _preferences object to PreferencesService.Save. Handlers that await a picker or
 * dialog first disable the related controls and turn them back on in a finally block, so a cancel
 * or an exception never leaves them locked. Change handlers return early while _suppressSave is
 * set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.ExternalAgents;
using Telsaren.Studio.Services.Licensing;

namespace Telsaren.Studio.Views;

public partial class SettingsWindow : Window
{
    private async Task OnBrowseWebBrowserClicked(object? sender, RoutedEventArgs e)
    {
        var webBrowserCombo = this.FindControl<ComboBox>("WebBrowserCombo")!;
        // The combo stays disabled while the picker is open, so a second browse cannot start until
        // this one finishes.
        webBrowserCombo.IsEnabled = false;

        try
        {
            // The picker filter depends on the platform: .app bundles on macOS, .exe files on
            // Windows, and any file elsewhere.
            var patterns = DefaultBrowserLauncher.DetectPlatform() switch
            {
                WebBrowserPlatform.MacOS => new[] { "*.app" },
                WebBrowserPlatform.Windows => new[] { "*.exe" },
                _ => new[] { "*" }
            };

            using (App.BeginMacOSFilePickerEditMenuScope())
            {
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Choose Web Browser",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("Browser Applications")
                        {
                            Patterns = patterns
                        },
                        FilePickerFileTypes.All
                    }
                });

                // Cancelling the picker returns no files, so the combo is reset through
                // RestoreSelectedWebBrowser and no preferences are saved.
                if (files.Count == 0)
                {
                    RestoreSelectedWebBrowser();
                    return;
                }

                var selectedPath = files[0].TryGetLocalPath();
                string? rejection = null;
                // TryGetLocalPath can return null for items that are not local files. A blank
                // path, a rejection from the discovery service or a null browser all take this
                // branch, which shows the service's rejection text or, failing that, a generic
                // message.
                if (string.IsNullOrWhiteSpace(selectedPath) ||
                    !_webBrowserDiscoveryService.TryCreateCustomBrowser(
                        selectedPath,
                        out var customBrowser,
                        out rejection) ||
                    customBrowser is null)
                {
                    RestoreSelectedWebBrowser();
                    SetWebBrowserStatus(rejection ?? "The selected application cannot be used as a Web browser.");
                    return;
                }

                _preferences.WebBrowserIdentifier = "custom";
                // What gets saved is the service's LaunchTarget, not the path the user picked.
                _preferences.CustomWebBrowserPath = customBrowser.LaunchTarget;
                PreferencesService.Save(_preferences);
                PopulateWebBrowserChoices($"Studio will open Web apps in {customBrowser.DisplayName}.");
            }
        }
        finally
        {
            webBrowserCombo.IsEnabled = true;
        }
    }

    private async void OnWebSearchApiKeyLostFocus(object? sender, RoutedEventArgs e)
    {
        await ValidateWebSearchApiKey();
    }

    private async void OnAiProviderChanged(object? sender, SelectionChangedEventArgs e)
    {
        await ValidateAndFetchModels(null);
    }

    private async void OnAiEnableThinkingChanged(object? sender, RoutedEventArgs e)
    {
        // Nothing is edited unless PrepareAiEdit(true) succeeds. The expand-thinking box can only
        // be used while thinking is enabled.
        if (_suppressSave || !PrepareAiEdit(true)) return;

        var enabled = ((CheckBox)AiEnableThinkingCheck).IsChecked == true;
        EditedAiConnection.EnableThinking = enabled;
        ((Control)AiExpandThinkingCheck).IsEnabled = enabled;
        SaveAiPreferences();
        await CheckThinkingCapability();
    }

    private async void OnAllowExternalAgentsChanged(object? sender, RoutedEventArgs e)
    {
        if (_suppressSave) return;

        _preferences.AllowExternalAgents = ((CheckBox)AllowExternalAgentsCheck).IsChecked == true;
        PreferencesService.Save(_preferences);

        // Turning access off also disconnects every connected agent before the related controls
        // are updated.
        if (!_preferences.AllowExternalAgents)
            await ExternalAgentServices.DisconnectAllAsync();

        UpdateExternalAgentEnablement();
    }

    private async void OnPairExternalAgentClicked(object? sender, RoutedEventArgs e)
    {
        await PairExternalAgentAsync();
    }

    private async void OnCopyExternalAgentConfigurationClicked(object? sender, RoutedEventArgs e)
    {
        await CopyOneTimeExternalAgentConfigurationAsync();
    }

    private async void OnCopyExternalAgentCommandClicked(object? sender, RoutedEventArgs e)
    {
        await CopyExternalAgentCommandAsync();
    }

    private async void OnDisconnectAllExternalAgentsClicked(object? sender, RoutedEventArgs e)
    {
        await ExternalAgentServices.DisconnectAllAsync();
        RefreshExternalAgentOperationalState();
    }

    private async Task PairExternalAgentAsync()
    {
        var clientNameBox = this.FindControl<TextBox>("ExternalAgentClientNameBox");
        var status = this.FindControl<TextBlock>("ExternalAgentPairingStatusText");

        // Pairing reads the checkbox itself and checks that the companion executable exists before
        // calling the pairing store.
        var externalAgentsEnabled = this.FindControl<CheckBox>("AllowExternalAgentsCheck")?.IsChecked == true;
        if (!externalAgentsEnabled)
        {
            status.Text = "Enable external-agent access before pairing a client.";
            return;
        }
        if (!File.Exists(_externalAgentConfigurationGenerator.ResolveExecutablePath()))
        {
            status.Text = "The bundled MCP companion is missing. Reinstall this version of Telsaren Studio before pairing a client.";
            return;
        }

        try
        {
            // A null client name is passed as an empty string. The name box is cleared only after
            // pairing succeeds. ArgumentException messages are shown as they are, and any other
            // exception gets a generic message.
            var pairing = await _externalAgentPairingStore.PairAsync(clientNameBox.Text ?? "");
            clientNameBox.Text = "";
            ShowOneTimeConfiguration(pairing);
            status.Text = $"Paired {pairing.Client.DisplayName} with read-only access.";
            await RefreshExternalAgentClientsAsync();
        }
        catch (ArgumentException exception)
        {
            status.Text = exception.Message;
        }
        catch
        {
            status.Text = "Telsaren Studio could not save the external-agent pairing.";
        }
    }

    private async Task OnManageLicenseActivationsClicked(object? sender, RoutedEventArgs e)
    {
        // The click is ignored when no license state has been loaded or the license buttons are
        // disabled, which also stops a second dialog from opening.
        if (_lastLicenseState is null ||
            !_licenseButtonsEnabled ||
            !this.FindControl<Button>("LicenseManageActivationsButton")!.IsEnabled)
        {
            return;
        }

        SetLicenseButtonsEnabled(false);
        try
        {
            var licenseKey = this.FindControl<TextBox>("LicenseKeyBox")!.Text;
            var window = new LicenseActivationsWindow(
                _licenseManagementService,
                _licenseService,
                _lastLicenseState,
                licenseKey);
            await window.ShowDialog(this);
            if (window.ActivationsChanged)
            {
                // The refresh flag is true only when the current activation was not removed and
                // the license was activated before. For example, if the dialog removed this
                // machine's activation, the flag is false.
                await RefreshLicensePanelAsync(
                    !window.CurrentActivationRemoved && _lastLicenseState.IsActivated);
            }
        }
        finally
        {
            SetLicenseButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Builds a TextBlock that binds by reflection to the data item's Name property and trims long
    /// text with an ellipsis.
    /// </summary>
    private static Control BuildNameTemplateContent()
    {
        var textBlock = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        return textBlock;
    }
}
