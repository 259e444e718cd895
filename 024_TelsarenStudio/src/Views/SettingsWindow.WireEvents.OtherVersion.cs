/*
 * Hooks the settings window's controls to their handlers, so nothing responds until this runs. It
 * covers theme import and export, folder pickers, AI endpoint and key checks, the web search key,
 * browser choice, external agent controls, update checks, license actions, category search and
 * syntax colours. Several handlers share the _suppressSave flag and skip work while it is set.
 * Each call adds the handlers again, so a second call would make every event fire twice.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.ExternalAgents;

namespace Telsaren.Studio.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The web search key box and the search box come in as parameters; every other control is a
    /// field.
    /// </summary>
    private void WireEvents(TextBox webSearchApiKeyBox, TextBox searchBox)
    {
        _importButton.Click += async (_, _) => await ImportTheme();
        _exportButton.Click += async (_, _) => await ExportTheme();
        _chooseSolutionButton.Click += async (_, _) => await ChooseNewSolutionDirectoryAsync();
        _chooseExamplesButton.Click += async (_, _) => await ChooseExamplesCopyDirectoryAsync();

        // AI provider & model events
        _aiBaseUrlBox.LostFocus += async (_, _) => await ValidateAndFetchModels("AiBaseUrlStatus");
        // Both AI boxes check only on lost focus, each reporting to its own status indicator named
        // by the string.
        _aiApiKeyBox.LostFocus += async (_, _) => await ValidateAndFetchModels("AiApiKeyStatus");

        webSearchApiKeyBox.LostFocus += (_, _) =>
        {
            if (_suppressSave)
                return;

            // A false result from PrepareAiEdit drops the edit, so nothing is stored or saved.
            if (!PrepareAiEdit(false))
                return;

            AiSettings aiSettings = _preferences.AiSettings;
            // WebSearch may be null in loaded preferences; creating it first lets the next line
            // store the key.
            if (aiSettings.WebSearch == null)
                aiSettings.WebSearch = new WebSearchSettings();

            // The key is stored for the engine selected now, so each engine keeps its own key.
            aiSettings.WebSearch.SetApiKey(aiSettings.WebSearch.Engine, webSearchApiKeyBox.Text);
            ClearStatusIndicator("WebSearchApiKeyStatus");
            SaveAiPreferences();
        };

        _webBrowserCombo.SelectionChanged += async (_, _) => await WebBrowserSelectionChangedAsync();

        // The external agent controls may be null and are only subscribed when present.
        if (_externalAgentProviderCombo != null)
        {
            _externalAgentProviderCombo.SelectionChanged += (_, _) => RefreshOneTimeExternalAgentConfiguration();
        }
        if (_externalAgentDocsLink != null)
        {
            _externalAgentDocsLink.Click += (_, _) => OpenExternalAgentDocumentation();
        }
        if (_externalAgentCancelButton != null)
        {
            _externalAgentCancelButton.Click += (_, _) =>
            {
                // Activity is cleared before the refresh so the panel shows the cleared state.
                ExternalAgentServices.ClearActivity();
                RefreshExternalAgentOperationalState();
            };
        }

        _checkForUpdatesButton.Click += async (_, _) => await CheckForUpdatesNowAsync();
        _licenseActivationButton.Click += async (_, _) => await ActivateLicenseAsync();
        _licenseRefreshButton.Click += async (_, _) => await RefreshLicensePanelAsync(true);
        _licenseDeactivateButton.Click += async (_, _) => await DeactivateLicenseAsync();
        _licenseShowActivationsButton.Click += async (_, _) => await ShowLicenseActivationsAsync();
        _licenseRepairButton.Click += async (_, _) => await RepairLicenseAsync();
        _licenseForgetLocalButton.Click += async (_, _) => await ForgetLocalLicenseAsync();
        _licenseExportDiagnosticsButton.Click += async (_, _) => await ExportLicenseDiagnosticsAsync();

        _themeCombo.SelectionChanged += (_, _) => UpdateVisiblePanel();
        searchBox.TextChanged += (_, _) => FilterCategories(searchBox.Text);

        _syntaxTypeCombo.SelectionChanged += (_, _) =>
        {
            // While _suppressSave is set, a change of syntax type leaves the colour rows as they
            // are.
            if (_suppressSave)
                return;
            PopulateSyntaxColourRows();
        };
        _resetAllSyntaxBtn.Click += (_, _) => ResetAllColours();

    }
}
