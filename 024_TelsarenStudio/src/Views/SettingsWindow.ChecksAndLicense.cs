/*
 * Validates web search and AI provider settings with live calls, shows the results as icon status
 * indicators, runs manual update checks and displays and drives licence activation, validation,
 * deactivation and diagnostics export. A connection check snapshots the edited connection, asks a
 * model lister for models, fills AiModelCombo and then asks Ollama whether the chosen model
 * supports thinking. Each AI check captures `_aiDiscoveryGeneration`, and `ValidateAndFetchModels`
 * also captures the `_validateCts` token, so results that arrive after a newer check has started
 * are dropped. Every licence action disables the licence buttons, updates the panel through
 * `UpdateLicensePanel` and re-enables the buttons in a `finally` block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.AI.WebSearch;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using ColorTextBlock.Avalonia;

namespace Telsaren.Studio.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Derives web search field state from the settings: the engine panel follows Enabled, while
    /// the key panel needs both Enabled and an engine that requires a key. The placeholder and
    /// provider description are updated even when search is disabled, so they are already correct
    /// when it is switched on.
    /// </summary>
    private void UpdateWebSearchFieldVisibility(WebSearchSettings settings)
    {
        var panel = this.FindControl<StackPanel>("WebSearchEnginePanel");
        var apiKeyPanel = this.FindControl<StackPanel>("WebSearchApiKeyPanel");
        var keyBox = this.FindControl<TextBox>("WebSearchApiKeyBox");
        var providerInfo = this.FindControl<TextBlock>("WebSearchProviderInfo");

        panel!.IsVisible = settings.Enabled;
        apiKeyPanel!.IsVisible = settings.Enabled && settings.Engine.RequiresApiKey();
        keyBox!.PlaceholderText = settings.Engine.ApiKeyPlaceholder();
        providerInfo!.Text = settings.Engine.ConfigurationDescription();
    }

    /// <summary>
    /// Checks the web search key by running a real one-result search for "test" with the current
    /// engine. The tooltip then reports either the result count or the error message.
    /// </summary>
    private async Task ValidateWebSearchApiKey()
    {
        var settings = _preferences.AiSettings?.WebSearch;
        if (settings == null) return;

        // The box text is stored for the current engine before any check, so an empty or failing
        // key is still kept in the settings.
        settings.SetApiKey(settings.Engine, WebSearchApiKeyBox.Text);

        // Only engines that require a key stop here when the key is blank; other engines go
        // straight to the live search.
        if (settings.Engine.RequiresApiKey()
            && string.IsNullOrWhiteSpace(settings.GetApiKey(settings.Engine)))
        {
            SetStatusIndicator("WebSearchApiKeyStatus", UiStatusIconKind.Error,
                "API key is required", "StatusErrorText");
            return;
        }

        SetStatusIndicator("WebSearchApiKeyStatus", UiStatusIconKind.Pending,
            "Checking...", null);

        var provider = WebSearchProviderFactory.Create(settings);
        if (provider == null)
        {
            SetStatusIndicator("WebSearchApiKeyStatus", UiStatusIconKind.Error,
                "Could not create provider", "StatusErrorText");
            return;
        }

        try
        {
            // The search gets a 10-second limit. A timeout surfaces as an exception, which the
            // general catch below turns into an error tooltip.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var results = await provider.SearchAsync("test", 1, cts.Token);
            SetStatusIndicator(
                "WebSearchApiKeyStatus",
                UiStatusIconKind.Success,
                $"Connected ({results.Count} result)",
                "StatusSuccessText");
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred because it usually carries the underlying
            // cause of a wrapped failure.
            var message = ex.InnerException?.Message ?? ex.Message;
            SetStatusIndicator("WebSearchApiKeyStatus", UiStatusIconKind.Error, message, "StatusErrorText");
        }
    }

    /// <summary>
    /// Saves the model name only when PrepareAiEdit succeeds and the name actually changed. An
    /// unchanged name skips both the save and the thinking-capability check.
    /// </summary>
    private async void SaveModelName()
    {
        // Taking the connection fields first makes EditedAiConnection reflect the latest edits
        // before the model name is compared.
        if (!PrepareAiEdit(refreshControls: true)) return;

        var combo = this.FindControl<ComboBox>("AiModelCombo")!;
        // A selected list item wins over typed text. When neither is present the name becomes an
        // empty string, which is still compared and saved.
        var model = combo.SelectedItem as string ?? combo.Text ?? "";
        var edited = EditedAiConnection;
        if (edited.ModelName == model) return;

        edited.ModelName = model;
        SaveAiPreferences();
        await CheckThinkingCapability();
    }

    /// <summary>
    /// Validates the edited AI connection by listing its models, then refills the model combo and
    /// rechecks thinking support. Calling it again cancels the previous run through `_validateCts`.
    /// A run applies its results only if its own token is not cancelled and
    /// `_aiDiscoveryGeneration` still equals the value captured at the start.
    /// </summary>
    private async Task ValidateAndFetchModels(string? statusName = null)
    {
        _validateCts?.Cancel();
        _validateCts = new CancellationTokenSource();
        var ct = _validateCts.Token;
        var generation = _aiDiscoveryGeneration;

        // The check works on a snapshot of the edited connection. Missing AiSettings fall back to
        // a fresh default instance instead of failing.
        var settings = (_preferences.AiSettings ?? new AiSettings()).Snapshot(_editedAiConnectionId);

        // For a disabled connection nothing is contacted; the indicators and model list are
        // cleared instead.
        if (!settings.Enabled)
        {
            ResetValidationStatus();
            return;
        }

        // Fall back to the status indicator of the current connection type.
        statusName ??= GetActiveStatusIndicatorName();
        SetStatusIndicator(statusName, UiStatusIconKind.Pending, "Checking...", null);

        // The factory returns null when it cannot build a lister. The branches below then guess
        // the missing field from the provider type to choose which indicator shows the error.
        var lister = _modelListerFactory(settings);
        if (lister == null)
        {
            // Ollama, LM Studio and OpenAI-compatible endpoints need a base URL, while the hosted
            // providers in the next branch need an API key. This is the same grouping
            // GetActiveStatusIndicatorName uses.
            if ((settings.Provider is AiProvider.Ollama or AiProvider.LmStudio or AiProvider.OpenAiCompatible)
                && string.IsNullOrWhiteSpace(settings.BaseUrl))
            {
                SetStatusIndicator("AiBaseUrlStatus", UiStatusIconKind.Error, "Base URL is required", "StatusErrorText");
            }
            else if (settings.Provider is AiProvider.Anthropic or AiProvider.OpenAi or AiProvider.Gemini
                     && string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                SetStatusIndicator("AiApiKeyStatus", UiStatusIconKind.Error, "API key is required", "StatusErrorText");
            }
            else
            {
                // When neither field is to blame, the generic error goes to the indicator that is
                // already showing "Checking...".
                SetStatusIndicator(statusName, UiStatusIconKind.Error, "Provider is not configured", "StatusErrorText");
            }
            return;
        }

        try
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The linked token fires either when a newer validation cancels `ct` or when the
            // 10-second timeout elapses. The catch blocks below use this to tell the two apart.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            var models = await lister.ListModelsAsync(linked.Token);
            // A stale result is dropped silently, so a slow earlier response cannot overwrite the
            // combo after the user has moved on.
            if (ct.IsCancellationRequested || generation != _aiDiscoveryGeneration) return;

            SetStatusIndicator(statusName, UiStatusIconKind.Success, $"Connected ({models.Count} models)", "StatusSuccessText");

            var combo = this.FindControl<ComboBox>("AiModelCombo")!;
            // The current model is read before ItemsSource is replaced, so the user's choice can
            // be restored against the new list.
            var currentModel = combo.SelectedItem as string ?? combo.Text ?? "";
            var prevSuppress = _suppressSave;
            // `_suppressSave` is raised while the combo is repopulated and restored to its
            // previous value afterwards, not simply reset to false.
            _suppressSave = true;
            try
            {
                combo.ItemsSource = models;
                if (!string.IsNullOrWhiteSpace(currentModel))
                {
                    // The name is matched case-insensitively: a typed "Llama3" selects the listed
                    // "llama3". When nothing matches, the typed text is put back so a custom model
                    // name survives the refresh.
                    int matchIndex = -1;
                    for (int i = 0; i < models.Count; i++)
                    {
                        if (string.Equals(models[i], currentModel, StringComparison.OrdinalIgnoreCase))
                        {
                            matchIndex = i;
                            break;
                        }
                    }
                    if (matchIndex >= 0)
                        combo.SelectedIndex = matchIndex;
                    else
                        combo.Text = currentModel;
                }
            }
            finally
            {
                _suppressSave = prevSuppress;
            }

            await CheckThinkingCapability();
        }
        catch (OperationCanceledException)
        {
            // If this run's own token was not cancelled and no newer run started, only the timeout
            // can have fired, so "Connection timed out" is shown. Runs that were superseded stay
            // silent.
            if (!ct.IsCancellationRequested && generation == _aiDiscoveryGeneration)
            {
                SetStatusIndicator(statusName, UiStatusIconKind.Error, "Connection timed out", "StatusErrorText");
            }
        }
        catch (Exception ex)
        {
            if (ct.IsCancellationRequested || generation != _aiDiscoveryGeneration) return;

            var message = ex.InnerException?.Message ?? ex.Message;
            SetStatusIndicator(statusName, UiStatusIconKind.Error, message, "StatusErrorText");
        }
    }

    /// <summary>
    /// Shows the thinking warning when an enabled Ollama connection has thinking switched on but
    /// the model's reported capabilities lack "thinking". Every other configuration hides the
    /// warning.
    /// </summary>
    private async Task CheckThinkingCapability()
    {
        var warning = this.FindControl<Control>("AiThinkingWarning")!;
        var generation = _aiDiscoveryGeneration;
        var settings = (_preferences.AiSettings ?? new AiSettings()).Snapshot(_editedAiConnectionId);
        if (!settings.Enabled || settings.Provider != AiProvider.Ollama
            || string.IsNullOrWhiteSpace(settings.ModelName) || string.IsNullOrWhiteSpace(settings.BaseUrl)
            || !settings.EnableThinking)
        {
            warning.IsVisible = false;
            return;
        }

        try
        {
            // A malformed base URL makes the Uri constructor throw, and the catch below hides the
            // warning.
            var client = new OllamaSharp.OllamaApiClient(new Uri(settings.BaseUrl), "");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

            var response = await client.ShowModelAsync(
                new OllamaSharp.Models.ShowModelRequest { Model = settings.ModelName }, cts.Token);

            // If the capabilities list is null, the comparison yields false, so the warning is
            // shown.
            var hasThinking = response.Capabilities?.Any(c =>
                string.Equals(c, "thinking", StringComparison.OrdinalIgnoreCase)) == true;

            // The warning is updated only if no newer discovery started while Ollama was being
            // asked.
            if (generation == _aiDiscoveryGeneration)
                warning.IsVisible = !hasThinking;
        }
        catch
        {
            if (generation == _aiDiscoveryGeneration)
                warning.IsVisible = false;
        }
    }

    /// <summary>
    /// Shows an icon-only status indicator (see UiIconFactory) in the named
    /// status control. The descriptive text goes into the hover tooltip.
    /// </summary>
    private void SetStatusIndicator(string controlName, UiStatusIconKind iconKind, string tooltip, string? brushResourceKey)
    {
        // A missing control is ignored, so callers may name indicators that are not present in the
        // current layout.
        if (this.FindControl<ContentControl>(controlName) is not { } status)
        {
            return;
        }

        ToolTip.SetTip(status, tooltip);
        // A null brush key means a neutral state such as "Checking...". Gray is passed as the
        // fallback for either lookup.
        var brush = brushResourceKey is null
            ? GetBrush("StatusNeutralText", Avalonia.Media.Brushes.Gray)
            : GetBrush(brushResourceKey, Avalonia.Media.Brushes.Gray);
        status.Content = UiIconFactory.CreateStatusIcon(iconKind, brush, 14d);
    }

    /// <summary>
    /// Clears both connection indicators and empties the model list. The selected or typed model
    /// name is kept as text, so disabling the connection does not lose it.
    /// </summary>
    private void ResetValidationStatus()
    {
        ClearStatusIndicator("AiBaseUrlStatus");
        ClearStatusIndicator("AiApiKeyStatus");

        var combo = this.FindControl<ComboBox>("AiModelCombo")!;
        var savedModel = combo.SelectedItem as string ?? combo.Text;
        var prevSuppress = _suppressSave;
        _suppressSave = true;
        try
        {
            // Clearing ItemsSource happens under suppression, so emptying the list does not count
            // as a model change.
            combo.ItemsSource = null;
            if (!string.IsNullOrWhiteSpace(savedModel))
                combo.Text = savedModel;
        }
        finally
        {
            _suppressSave = prevSuppress;
        }
    }

    /// <summary>
    /// Removes both the icon and the tooltip, leaving the indicator blank.
    /// </summary>
    private void ClearStatusIndicator(string controlName)
    {
        if (this.FindControl<ContentControl>(controlName) is not { } status)
        {
            return;
        }

        status.Content = null;
        ToolTip.SetTip(status, null);
    }

    /// <summary>
    /// The warning icon is built once. Only the visibility of AiThinkingWarning changes afterwards.
    /// </summary>
    private void InitialiseStaticStatusIcons()
    {
        // Static icons that never change state (the thinking warning).
        if (this.FindControl<ContentControl>("AiThinkingWarningIcon") is not { } warningIcon)
        {
            return;
        }

        warningIcon.Content = UiIconFactory.CreateStatusIcon(
            UiStatusIconKind.Warning,
            GetBrush("StatusWarningText", Avalonia.Media.Brushes.DarkGoldenrod),
            13d);
    }

    /// <summary>The status indicator belonging to the visible connection type.</summary>
    private string GetActiveStatusIndicatorName()
    {
        // With no edited connection the provider defaults to Ollama, so the base URL indicator is
        // used.
        var provider = EditedAiConnection?.Provider ?? AiProvider.Ollama;
        return provider is AiProvider.Ollama or AiProvider.LmStudio or AiProvider.OpenAiCompatible
            ? "AiBaseUrlStatus"
            : "AiApiKeyStatus";
    }

    /// <summary>
    /// Runs a manual update check with a flag guarding against re-entry, so repeated clicks while a
    /// check is running return at once.
    /// </summary>
    private async Task CheckForUpdatesNowAsync()
    {
        if (_isCheckingForUpdates)
        {
            return;
        }

        _isCheckingForUpdates = true;
        SetUpdateCheckControlsEnabled(false);
        SetUpdateCheckStatus("Checking for updates...");

        try
        {
            string statusMessage;
            // An injected `_checkForUpdatesAsync` delegate takes precedence. Otherwise the update
            // session checks and, when an update is found, shows UpdateAvailableDialog.
            if (_checkForUpdatesAsync is not null)
            {
                statusMessage = await _checkForUpdatesAsync(this);
            }
            else
            {
                statusMessage = await _updateSession.CheckManuallyAsync(
                    _licenseService,
                    (update, license) => UpdateAvailableDialog.ShowAsync(this, update, license));
            }

            // A null result clears the status text instead of leaving "Checking for updates...".
            SetUpdateCheckStatus(statusMessage ?? "");
        }
        catch (Exception ex)
        {
            SetUpdateCheckStatus("Could not check for updates: " + ex.Message);
        }
        finally
        {
            // The flag and button are reset in `finally`, so a failed check does not block later
            // checks.
            _isCheckingForUpdates = false;
            SetUpdateCheckControlsEnabled(true);
        }
    }

    private void SetUpdateCheckControlsEnabled(bool enabled)
    {
        this.FindControl<Button>("CheckForUpdatesNowButton")!.IsEnabled = enabled;
    }

    private void SetUpdateCheckStatus(string message)
    {
        this.FindControl<TextBlock>("UpdateCheckStatusText")!.Text = message;
    }

    /// <summary>
    /// Refreshes the licence panel from cached state or, when `validate` is true, from a forced
    /// validation. Exceptions are not caught here, but the buttons are re-enabled either way.
    /// </summary>
    internal async Task RefreshLicensePanelAsync(bool validate)
    {
        SetLicenseButtonsEnabled(false);

        var message = this.FindControl<TextBlock>("LicenseMessageText")!;
        message.Text = validate ? "Checking license..." : "";
        message.Foreground = GetBrush("StatusNeutralText", Avalonia.Media.Brushes.Gray);

        try
        {
            if (validate)
            {
                var result = await _licenseService.ValidateAsync(force: true, CancellationToken.None);
                // UpdateLicensePanel replaces the message text with the state summary, overwriting
                // "Checking license...".
                UpdateLicensePanel(result.State);

                // The success message appears only for a successful, online check that ends
                // Active. Any other outcome leaves the summary written by UpdateLicensePanel.
                if (result.Success && !result.State.IsOffline && result.State.Condition == LicenseCondition.Active)
                {
                    // Adds the local validation time, for example " at 14:05:09". Without a
                    // timestamp the suffix is empty.
                    var checkedTime = result.State.LastValidatedAt.HasValue
                        ? $" at {result.State.LastValidatedAt.Value.ToLocalTime():HH:mm:ss}"
                        : "";
                    message.Text = $"Licence checked successfully{checkedTime}. {result.State.Summary}";
                    message.Foreground = GetBrush("StatusSuccessText", Avalonia.Media.Brushes.ForestGreen);
                }
            }
            else
            {
                UpdateLicensePanel(await _licenseService.GetStateAsync(CancellationToken.None));
            }
        }
        finally
        {
            SetLicenseButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Activates the key typed in LicenseKeyBox; an empty box is sent as an empty string. A failure
    /// with an error text shows that error in place of the summary.
    /// </summary>
    private async Task ActivateLicenseAsync()
    {
        SetLicenseButtonsEnabled(false);

        var message = this.FindControl<TextBlock>("LicenseMessageText")!;
        message.Text = "Activating license...";
        message.Foreground = GetBrush("StatusNeutralText", Avalonia.Media.Brushes.Gray);

        try
        {
            var keyBox = this.FindControl<TextBox>("LicenseKeyBox")!;
            var result = await _licenseService.ActivateAsync(keyBox.Text ?? "", CancellationToken.None);
            UpdateLicensePanel(result.State);
            if (!result.Success && !string.IsNullOrWhiteSpace(result.Error))
            {
                message.Text = result.Error;
                // Returning here still runs `finally`, and the key stays in the box so the user
                // can correct it and retry.
                return;
            }

            if (result.Success)
            {
                // The key box is cleared only after a successful activation.
                keyBox.Text = "";
            }
        }
        finally
        {
            SetLicenseButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Deactivates this computer's activation and refreshes the panel from the returned state. A
    /// failure message replaces the summary only when the service gives one.
    /// </summary>
    private async Task DeactivateLicenseAsync()
    {
        SetLicenseButtonsEnabled(false);

        var message = this.FindControl<TextBlock>("LicenseMessageText")!;
        message.Text = "Deactivating license...";
        message.Foreground = GetBrush("StatusNeutralText", Avalonia.Media.Brushes.Gray);

        try
        {
            var result = await _licenseService.DeactivateAsync(CancellationToken.None);
            UpdateLicensePanel(result.State);
            if (!result.Success && !string.IsNullOrWhiteSpace(result.Error))
            {
                message.Text = result.Error;
            }
        }
        finally
        {
            SetLicenseButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Collects licence diagnostics, asks where to save them and writes the report as a text file.
    /// The report is fetched before the picker opens.
    /// </summary>
    private async Task ExportLicenseDiagnosticsAsync()
    {
        SetLicenseButtonsEnabled(false);

        var message = this.FindControl<TextBlock>("LicenseMessageText")!;
        message.Text = "Preparing licence diagnostics...";
        message.Foreground = GetBrush("StatusNeutralText", Avalonia.Media.Brushes.Gray);

        try
        {
            var report = await _licenseService.GetDiagnosticsAsync(CancellationToken.None);

            // The scope is held for the rest of the method, covering the picker, and is disposed
            // when the method returns.
            using var _ = App.BeginMacOSFilePickerEditMenuScope();

            var storage = StorageProvider;
            var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Licence Diagnostics",
                SuggestedFileName = report.SuggestedFileName,
                DefaultExtension = "txt",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("Text Files")
                    {
                        Patterns = new[] { "*.txt" },
                    },
                    FilePickerFileTypes.All,
                },
            });

            // A cancelled picker returns without writing a file and without changing the message.
            if (file is null)
            {
                return;
            }

            await using var stream = await file.OpenWriteAsync();
            // StreamWriter with Encoding.UTF8 writes a byte-order mark at the start of the file.
            await using var writer = new StreamWriter(stream, Encoding.UTF8);
            await writer.WriteAsync(report.Text);

            message.Text = "Licence diagnostics exported.";
            message.Foreground = GetBrush("StatusSuccessText", Avalonia.Media.Brushes.ForestGreen);
        }
        catch (Exception ex)
        {
            message.Text = "Could not export licence diagnostics: " + ex.Message;
            message.Foreground = GetBrush("StatusErrorText", Avalonia.Media.Brushes.Firebrick);
        }
        finally
        {
            SetLicenseButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Fills every licence field from `state` and records it in `_lastLicenseState`. It also
    /// decides which activation, repair and management controls are shown or enabled.
    /// </summary>
    internal void UpdateLicensePanel(LicenseState state)
    {
        _lastLicenseState = state;
        var status = this.FindControl<TextBlock>("LicenseStatusText")!;
        var message = this.FindControl<TextBlock>("LicenseMessageText")!;
        var storageStatus = this.FindControl<TextBlock>("LicenseStorageStatusText")!;
        var customer = this.FindControl<TextBlock>("LicenseCustomerText")!;
        var keyText = this.FindControl<SelectableTextBlock>("ActivatedLicenseKeyText")!;
        var expiry = this.FindControl<TextBlock>("LicenseExpiryText")!;
        var lastValidated = this.FindControl<TextBlock>("LicenseLastValidatedText")!;
        var releaseDate = this.FindControl<TextBlock>("LicenseReleaseDateText")!;
        var usageText = this.FindControl<TextBlock>("LicenseActivationUsageText")!;
        var activationPanel = this.FindControl<StackPanel>("LicenseActivationPanel")!;
        var repairPanel = this.FindControl<StackPanel>("LicenseRepairPanel")!;
        var repairMessage = this.FindControl<TextBlock>("LicenseRepairMessageText")!;
        var buyButton = this.FindControl<Button>("LicenseBuyButton")!;
        var activateButton = this.FindControl<Button>("LicenseActivateButton")!;
        var validateButton = this.FindControl<Button>("LicenseValidateButton")!;
        var deactivateButton = this.FindControl<Button>("LicenseDeactivateButton")!;

        // Development builds count as neither valid nor failed. A check error needs a failure
        // reason on a licence that cannot be used.
        var license_is_valid = state.CanUseLicensedFeatures && !state.IsDevelopmentBuild;
        var license_check_error = !string.IsNullOrWhiteSpace(state.FailureReason) && !state.CanUseLicensedFeatures && !state.IsDevelopmentBuild;

        // The status line is hidden both for a usable licence and for a check error, whose failure
        // is shown in red through the summary line instead. It is visible, for example, for a
        // development build or a licence missing without a failure reason.
        status.IsVisible = !license_is_valid && !license_check_error;
        status.Text = state.IsDevelopmentBuild
            ? "Development build"
            : state.CanUseLicensedFeatures
                ? state.RequiresRenewal ? "Licensed for this Studio version" : "Active on this computer"
                : state.Condition switch
                {
                    LicenseCondition.NoActivation => "No licence saved",
                    LicenseCondition.RemoteActivationMissing => "Saved licence, remote activation missing",
                    LicenseCondition.ActivationLimitReached => "Activation limit reached",
                    LicenseCondition.Offline => "Temporarily offline",
                    LicenseCondition.InvalidKey => "License key not recognised",
                    LicenseCondition.Disabled => "License disabled",
                    LicenseCondition.Expired => "License expired",
                    LicenseCondition.NotEligible => "License not valid for Telsaren Studio",
                    LicenseCondition.NotConfigured => "Licensing not configured",
                    _ => "License required",
                };
        message.Text = state.Summary;
        message.Foreground = license_check_error
            ? GetBrush("StatusErrorText", Avalonia.Media.Brushes.Firebrick)
            : GetBrush("StatusNeutralText", Avalonia.Media.Brushes.Gray);

        storageStatus.Text = BuildLicenseStorageStatusMessage(state.StorageState);
        storageStatus.IsVisible = !string.IsNullOrWhiteSpace(storageStatus.Text);
        storageStatus.Foreground = state.StorageState?.HasProblem == true
            ? GetBrush("StatusErrorText", Avalonia.Media.Brushes.Firebrick)
            : GetBrush("StatusNeutralText", Avalonia.Media.Brushes.Gray);

        // An email is required for anything to show. With a name the line reads "name (email)",
        // with only an email it shows the email, and a name without an email gives "-".
        customer.Text = string.IsNullOrWhiteSpace(state.CustomerEmail)
            ? "-"
            : string.IsNullOrWhiteSpace(state.CustomerName)
                ? state.CustomerEmail
                : $"{state.CustomerName} ({state.CustomerEmail})";
        keyText.Text = string.IsNullOrWhiteSpace(state.LicenseKey) ? "-" : state.LicenseKey;
        // No expiry date reads "None" on an activated licence, meaning it does not expire, but "-"
        // when nothing is activated.
        expiry.Text = state.ExpiresAt.HasValue
            ? state.ExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd")
            : state.IsActivated ? "None" : "-";
        lastValidated.Text = state.LastValidatedAt.HasValue
            ? state.LastValidatedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : "-";
        // An unset (default) release date in the state falls back to the configured Studio release
        // date.
        releaseDate.Text = (state.StudioReleaseDate != default)
            ? state.StudioReleaseDate.ToString("yyyy-MM-dd")
            : LicenseConfiguration.Default.StudioReleaseDate.ToString("yyyy-MM-dd");
        // Confirmed usage reads, for example, "2 of 3 used", followed by the last validation date
        // when one exists. Unconfirmed usage reads "Not confirmed" when activated and "-"
        // otherwise.
        usageText.Text = !state.HasConfirmedActivationUsage
            ? state.IsActivated ? "Not confirmed" : "-"
            : $"{state.ActivationUsage} of {state.ActivationLimit} used" +
                (state.LastValidatedAt is not { } checkedAt
                    ? ""
                    : $" (as of {checkedAt.ToLocalTime():yyyy-MM-dd})");

        // Repair is offered only when a key is still saved but the remote activation is missing or
        // the activation limit is full.
        var hadSavedKey = !string.IsNullOrWhiteSpace(state.LicenseKey)
                          && state.Condition is LicenseCondition.RemoteActivationMissing or LicenseCondition.ActivationLimitReached;
        var showActivationControls = !state.IsActivated && !state.IsDevelopmentBuild;
        activationPanel.IsVisible = showActivationControls;
        buyButton.IsVisible = showActivationControls;
        activateButton.IsVisible = showActivationControls;
        repairPanel.IsVisible = hadSavedKey && !state.IsDevelopmentBuild;
        repairMessage.Text = state.Condition == LicenseCondition.ActivationLimitReached
            ? "The activation limit for this license is full. Use Manage Activations to remove an instance you no longer use. Your saved license key is kept so you can repair once a slot is free."
            : "Your saved activation is no longer recognised on this computer. Repair will clear the stale local record and create one fresh activation (if a slot is available). Forget Local Activation just discards the local record.";
        // Buy is visible with the activation controls but is enabled only when a checkout URL is
        // configured.
        buyButton.IsEnabled = showActivationControls && !string.IsNullOrWhiteSpace(LicenseConfiguration.Default.CheckoutUrl);
        activateButton.IsEnabled = showActivationControls;
        validateButton.IsEnabled = CanCheckSavedActivation(state);
        deactivateButton.IsEnabled = state.IsActivated && !state.IsDevelopmentBuild;
        UpdateLicenseManagementButton();
    }
}
