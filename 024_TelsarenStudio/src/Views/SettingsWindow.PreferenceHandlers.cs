/*
 * Copies each settings-window control change into the owner window's preferences and persists it.
 * The nested SettingsEventHandlers class reaches window state through owner (its _preferences
 * object, its _suppressSave flag and its helper methods) and reads the window's named controls
 * directly. Most handlers return at once while owner._suppressSave is set, so control changes made
 * during that time are not written back. General options are stored with PreferencesService.Save.
 * AI options first pass owner.PrepareAiEdit, then go into either owner._preferences.AiSettings or
 * owner.EditedAiConnection, and are persisted through owner.SaveAiPreferences. Several handlers
 * also enable or disable the controls that depend on the value just changed.
 */
using System;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views
{
    public partial class SettingsWindow : Window
    {
        private sealed partial class SettingsEventHandlers
        {
            /// <summary>
            /// Each checkbox handler maps IsChecked through ?? false, so an indeterminate (null)
            /// state is stored as false, and then saves the whole owner._preferences object.
            /// </summary>
            internal void OnAutoFormatClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.AutoFormat = autoFormat.IsChecked ?? false; PreferencesService.Save(owner._preferences); }
            internal void OnConvertXojoCommentsClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.ConvertXojoComments = convertXojoComments.IsChecked ?? false; PreferencesService.Save(owner._preferences); }
            /// <summary>
            /// The combo index is converted to a keyword casing value by
            /// SettingsWindow.KeywordCasingFromComboIndex, and that value is stored as its
            /// ToString() name rather than as an index.
            /// </summary>
            internal void OnKeywordCasingSelectionChanged(object? sender, SelectionChangedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.KeywordCasingMode = SettingsWindow.KeywordCasingFromComboIndex(keywordCasingCombo.SelectedIndex).ToString(); PreferencesService.Save(owner._preferences); }
            internal void OnShowDesignerControlTooltipsClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.ShowDesignerControlTooltips = showDesignerControlTooltips.IsChecked ?? false; PreferencesService.Save(owner._preferences); }
            internal void OnSnapLinesEnabledClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.SnapLinesEnabled = snapLinesEnabled.IsChecked ?? false; PreferencesService.Save(owner._preferences); }
            /// <summary>
            /// Unlike its neighbours, this handler saves a fresh copy from PreferencesService.Load
            /// with only this flag changed, and also sets the flag on owner._preferences so the
            /// in-memory copy matches. Other unsaved values in owner._preferences are not part of
            /// this write.
            /// </summary>
            internal void OnShowStartupSplashClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } bool f = (showStartupSplash.IsChecked ?? false); var p = PreferencesService.Load(); p.ShowStartupSplash = f; owner._preferences.ShowStartupSplash = f; PreferencesService.Save(p); }
            internal void OnRevealBuildClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.RevealBuildInExplorer = revealBuild.IsChecked ?? false; PreferencesService.Save(owner._preferences); }
            internal void OnShowDebuggerControlsInPanelClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.ShowDebuggerControlsInPanel = showDebuggerControlsInPanel.IsChecked ?? false; PreferencesService.Save(owner._preferences); }
            internal void OnRestoreProjectWorkspaceClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.RestoreProjectWorkspaceOnOpen = restoreProjectWorkspace.IsChecked ?? false; PreferencesService.Save(owner._preferences); }
            /// <summary>
            /// Index 1 selects "objosln". Every other index, including -1 for no selection, stores
            /// "telsaren".
            /// </summary>
            internal void OnDefaultSolutionFileFormatSelectionChanged(object? sender, SelectionChangedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.DefaultSolutionFileFormat = ((defaultSolutionFileFormat.SelectedIndex == 1) ? "objosln" : "telsaren"); PreferencesService.Save(owner._preferences); }
            /// <summary>
            /// There is no _suppressSave check here; parsing and saving the typed directory is left
            /// to owner.SaveNewSolutionDirectoryFromTextBox.
            /// </summary>
            internal void OnNewSolutionDirectoryLostFocus(object? sender, FocusChangedEventArgs e) { owner.SaveNewSolutionDirectoryFromTextBox(); }
            /// <summary>
            /// The stored value becomes null while the box shows an empty string. Both change
            /// before the save, and this runs even while _suppressSave is set.
            /// </summary>
            internal void OnClearNewSolutionDirectoryClick(object? sender, RoutedEventArgs e) { owner._preferences.NewSolutionDirectory = null; newSolutionDirectoryBox.Text = ""; PreferencesService.Save(owner._preferences); }
            internal void OnExamplesCopyDirectoryLostFocus(object? sender, FocusChangedEventArgs e) { owner.SaveExamplesCopyDirectoryFromTextBox(); }
            /// <summary>
            /// The stored value is reset to null, but the box shows the path from
            /// ExampleCatalogService.GetDefaultUserExamplesDirectory. The field therefore displays
            /// the directory that applies when nothing is stored.
            /// </summary>
            internal void OnResetExamplesCopyDirectoryClick(object? sender, RoutedEventArgs e) { owner._preferences.ExamplesCopyDirectory = null; examplesCopyDirectoryBox.Text = ExampleCatalogService.GetDefaultUserExamplesDirectory(); PreferencesService.Save(owner._preferences); }
            internal void OnShowGitIndicatorsInSolutionNavigatorClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.ShowGitIndicatorsInSolutionNavigator = showGitIndicatorsInSolutionNavigator.IsChecked ?? false; PreferencesService.Save(owner._preferences); }
            internal void OnShowGitIndicatorsInEditorGuttersClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.ShowGitIndicatorsInEditorGutters = showGitIndicatorsInEditorGutters.IsChecked ?? false; PreferencesService.Save(owner._preferences); }
            internal void OnCheckForUpdatesAutomaticallyClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.CheckForUpdatesAutomatically = checkForUpdatesAutomatically.IsChecked ?? false; PreferencesService.Save(owner._preferences); }
            /// <summary>
            /// Typing in the license box saves nothing; it only lets
            /// owner.UpdateLicenseManagementButton refresh that button.
            /// </summary>
            internal void OnLicenseTextChanged(object? sender, TextChangedEventArgs e) { owner.UpdateLicenseManagementButton(); }
            internal void OnEnableCrashRecoveryClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.EnableCrashRecovery = enableCrashRecovery.IsChecked ?? false; PreferencesService.Save(owner._preferences); }
            internal void OnSendAnonymousUsageAnalyticsClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } owner._preferences.SendAnonymousUsageAnalytics = sendAnonymousUsageAnalytics.IsChecked ?? false; PreferencesService.Save(owner._preferences); }
            /// <summary>
            /// Enabled is kept on AiSettings rather than on the edited connection.
            /// ResetValidationStatus runs only when turning AI off, and UpdateAiEnabledState runs
            /// before the save so the controls reflect the new state.
            /// </summary>
            internal void OnAiEnabledClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit(refreshControls: false)) { return; } var enabled = aiEnabledCheck.IsChecked ?? false; owner._preferences.AiSettings.Enabled = enabled; owner.UpdateAiEnabledState(enabled); if (!enabled) { owner.ResetValidationStatus(); } owner.SaveAiPreferences(); }
            /// <summary>
            /// An index of -1 (no selection) is ignored. The cast requires the combo items to
            /// follow AiProvider's order. Changing provider replaces the base URL with that
            /// provider's default from AiConnectionConfiguration.GetDefaultUrl and clears the API
            /// key and model name. Only after saving does RefreshAiControls show these values.
            /// </summary>
            internal void OnAiProviderSelectionChanged(object? sender, SelectionChangedEventArgs e) { if (owner._suppressSave || aiProviderCombo.SelectedIndex < 0) { return; } if (!owner.PrepareAiEdit()) { return; } var provider = (AiProvider)aiProviderCombo.SelectedIndex; owner.EditedAiConnection.Provider = provider; owner.EditedAiConnection.BaseUrl = AiConnectionConfiguration.GetDefaultUrl(provider); owner.EditedAiConnection.ApiKey = ""; owner.EditedAiConnection.ModelName = ""; owner.SaveAiPreferences(); owner.RefreshAiControls(); }
            /// <summary>
            /// Any edit to the base URL clears the validation status, because an earlier validation
            /// no longer applies to the new URL. A null Text is stored as "".
            /// </summary>
            internal void OnAiBaseUrlLostFocus(object? sender, FocusChangedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit()) { return; } owner.EditedAiConnection.BaseUrl = aiBaseUrlBox.Text ?? ""; owner.ResetValidationStatus(); owner.SaveAiPreferences(); }
            /// <summary>
            /// As with the base URL, a new API key clears the validation status before saving.
            /// </summary>
            internal void OnAiApiKeyLostFocus(object? sender, FocusChangedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit()) { return; } owner.EditedAiConnection.ApiKey = aiApiKeyBox.Text ?? ""; owner.ResetValidationStatus(); owner.SaveAiPreferences(); }
            /// <summary>
            /// Picking a model from the list and leaving the model box both go through
            /// owner.SaveModelName, so either kind of edit is saved.
            /// </summary>
            internal void OnAiModelSelectionChanged(object? sender, SelectionChangedEventArgs e) { if (owner._suppressSave) { return; } owner.SaveModelName(); }
            internal void OnAiModelLostFocus(object? sender, FocusChangedEventArgs e) { if (owner._suppressSave) { return; } owner.SaveModelName(); }
            internal void OnAiExpandThinkingClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit(refreshControls: false)) { return; } owner._preferences.AiSettings.ExpandThinkingByDefault = aiExpandThinkingCheck.IsChecked ?? false; owner.SaveAiPreferences(); }
            internal void OnAiShowToolCallsClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit(refreshControls: false)) { return; } var view = aiShowToolCallsCheck.IsChecked ?? false; owner._preferences.AiSettings.ShowToolCalls = view; aiExpandToolCallsCheck.IsEnabled = view; owner.SaveAiPreferences(); }
            internal void OnAiExpandToolCallsClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit(refreshControls: false)) { return; } owner._preferences.AiSettings.ExpandToolCallsByDefault = aiExpandToolCallsCheck.IsChecked ?? false; owner.SaveAiPreferences(); }
            /// <summary>
            /// NumericUpDown.Value is a decimal?, and the explicit cast truncates, so 4096.9
            /// becomes 4096. An empty field (null) falls back to 8192.
            /// </summary>
            internal void OnAiMaximumOutputTokensChanged(object? sender, NumericUpDownValueChangedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit()) { return; } owner.EditedAiConnection.MaximumOutputTokens = (int?)aiMaximumOutputTokens.Value ?? 8192; owner.SaveAiPreferences(); }
            /// <summary>
            /// This handler only sets the control's value. If the value actually changes, the
            /// ValueChanged event lets OnAiMaximumOutputTokensChanged store and save it; if the
            /// field already holds 8192, nothing is written.
            /// </summary>
            internal void OnResetAiMaximumOutputTokensClick(object? sender, RoutedEventArgs e) { int resetValue = 8192; aiMaximumOutputTokens.Value = resetValue; }
            /// <summary>
            /// Checking "use default" stores a null ContextSize and disables the spinner.
            /// Unchecking it stores whatever the spinner holds, which may itself be null.
            /// </summary>
            internal void OnAiUseDefaultContextSizeClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit()) { return; } var useDefault = aiUseDefaultContextSizeCheck.IsChecked ?? false; aiContextSizeUpDown.IsEnabled = !useDefault; owner.EditedAiConnection.ContextSize = useDefault ? (int?)null : (int?)aiContextSizeUpDown.Value; owner.SaveAiPreferences(); }
            /// <summary>
            /// PrepareAiEdit is called before the default-size check, so it runs even when the
            /// change is not stored. A spinner change is kept only while the default checkbox is
            /// not checked.
            /// </summary>
            internal void OnAiContextSizeChanged(object? sender, NumericUpDownValueChangedEventArgs e) { if (owner._suppressSave || !owner.PrepareAiEdit()) { return; } if (aiUseDefaultContextSizeCheck.IsChecked != true) { owner.EditedAiConnection.ContextSize = (int?)aiContextSizeUpDown.Value; owner.SaveAiPreferences(); } }
            /// <summary>
            /// Checking "no timeout" stores null. Otherwise the spinner value is stored, or 15
            /// minutes if the spinner is empty.
            /// </summary>
            internal void OnAiNoProviderInactivityTimeoutClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit()) { return; } var noTimeout = aiNoProviderInactivityTimeoutCheck.IsChecked ?? false; aiProviderInactivityTimeoutUpDown.IsEnabled = !noTimeout; owner.EditedAiConnection.ProviderInactivityTimeoutMinutes = noTimeout ? (int?)null : ((int?)aiProviderInactivityTimeoutUpDown.Value ?? 15); owner.SaveAiPreferences(); }
            /// <summary>
            /// Here the checkbox is tested before PrepareAiEdit, so while "no timeout" is checked a
            /// spinner change neither prepares an edit nor saves.
            /// </summary>
            internal void OnAiProviderInactivityTimeoutChanged(object? sender, NumericUpDownValueChangedEventArgs e) { if (owner._suppressSave || aiNoProviderInactivityTimeoutCheck.IsChecked == true || !owner.PrepareAiEdit()) { return; } owner.EditedAiConnection.ProviderInactivityTimeoutMinutes = (int?)aiProviderInactivityTimeoutUpDown.Value ?? 15; owner.SaveAiPreferences(); }
            /// <summary>
            /// Automatic mode stores null and disables both the token spinner and its panel. Manual
            /// mode stores the spinner value, or 262144 if it is empty.
            /// UpdateCumulativeInputLimitControls runs before the save so the cumulative-limit
            /// controls match the new working context.
            /// </summary>
            internal void OnAiUseAutomaticWorkingContextClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit()) { return; } var useAutomatic = aiUseAutomaticWorkingContextCheck.IsChecked ?? false; aiWorkingContextTokensUpDown.IsEnabled = !useAutomatic; aiWorkingContextValuePanel.IsEnabled = !useAutomatic; owner.EditedAiConnection.WorkingContextTokens = useAutomatic ? (int?)null : ((int?)aiWorkingContextTokensUpDown.Value ?? 262144); owner.UpdateCumulativeInputLimitControls(owner.EditedAiConnection); owner.SaveAiPreferences(); }
            /// <summary>
            /// Spinner changes are ignored while automatic working context is checked. Otherwise
            /// the same 262144 fallback and control refresh apply as when the checkbox is cleared.
            /// </summary>
            internal void OnAiWorkingContextTokensChanged(object? sender, NumericUpDownValueChangedEventArgs e) { if (owner._suppressSave || aiUseAutomaticWorkingContextCheck.IsChecked == true || !owner.PrepareAiEdit()) { return; } owner.EditedAiConnection.WorkingContextTokens = (int?)aiWorkingContextTokensUpDown.Value ?? 262144; owner.UpdateCumulativeInputLimitControls(owner.EditedAiConnection); owner.SaveAiPreferences(); }
            /// <summary>
            /// An empty spinner stores 64 provider calls.
            /// </summary>
            internal void OnAiMaximumProviderCallsChanged(object? sender, NumericUpDownValueChangedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit()) { return; } owner.EditedAiConnection.MaximumProviderCalls = (int?)aiMaximumProviderCalls.Value ?? 64; owner.SaveAiPreferences(); }
            /// <summary>
            /// A SelectedIndex of -1 is ignored. The index is cast straight to
            /// AiCumulativeInputLimitMode, so the combo items must stay in the enum's order. The
            /// dependent controls are refreshed before saving.
            /// </summary>
            internal void OnAiCumulativeInputLimitModeSelectionChanged(object? sender, SelectionChangedEventArgs e) { if (owner._suppressSave || aiCumulativeInputLimitModeCombo.SelectedIndex < 0) { return; } if (!owner.PrepareAiEdit()) { return; } owner.EditedAiConnection.CumulativeInputLimitMode = (AiCumulativeInputLimitMode)aiCumulativeInputLimitModeCombo.SelectedIndex; owner.UpdateCumulativeInputLimitControls(owner.EditedAiConnection); owner.SaveAiPreferences(); }
            /// <summary>
            /// The fixed token count is stored only while the mode combo is at index 1, and an
            /// empty spinner stores 500000.
            /// </summary>
            internal void OnAiFixedCumulativeInputTokensChanged(object? sender, NumericUpDownValueChangedEventArgs e) { if (owner._suppressSave || aiCumulativeInputLimitModeCombo.SelectedIndex != 1) { return; } if (!owner.PrepareAiEdit()) { return; } owner.EditedAiConnection.FixedCumulativeInputTokens = (int?)aiFixedCumulativeInputTokensUpDown.Value ?? 500000; owner.SaveAiPreferences(); }
            /// <summary>
            /// Custom instructions belong to AiSettings, not to the connection, and PrepareAiEdit
            /// is told not to refresh controls, so the text being edited is not replaced.
            /// </summary>
            internal void OnAiCustomInstructionsLostFocus(object? sender, FocusChangedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit(refreshControls: false)) { return; } owner._preferences.AiSettings.CustomInstructions = aiCustomInstructionsBox.Text ?? ""; owner.SaveAiPreferences(); }
            /// <summary>
            /// WebSearch may be null in loaded preferences, so it is created before use. The
            /// visibility of the web search fields follows the new Enabled value.
            /// </summary>
            internal void OnWebSearchEnabledClick(object? sender, RoutedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit(refreshControls: false)) { return; } owner._preferences.AiSettings.WebSearch ??= new WebSearchSettings(); owner._preferences.AiSettings.WebSearch.Enabled = webSearchEnabledCheck.IsChecked ?? false; owner.UpdateWebSearchFieldVisibility(owner._preferences.AiSettings.WebSearch); owner.SaveAiPreferences(); }
            /// <summary>
            /// WebSearch is created before the index check, so it exists even when the handler
            /// returns early. Enum.IsDefined rejects -1 and any index with no WebSearchEngine
            /// value. The text still in the key box is stored under the old engine with SetApiKey
            /// before Engine changes. The box then shows settings.ApiKey read after the switch, and
            /// the "WebSearchApiKeyStatus" indicator is cleared because it described the previous
            /// key.
            /// </summary>
            internal void OnWebSearchEngineSelectionChanged(object? sender, SelectionChangedEventArgs e) { if (owner._suppressSave) { return; } if (!owner.PrepareAiEdit(refreshControls: false)) { return; } owner._preferences.AiSettings.WebSearch ??= new WebSearchSettings(); if (!Enum.IsDefined(typeof(WebSearchEngine), webSearchEngineCombo.SelectedIndex)) { return; } var settings = owner._preferences.AiSettings.WebSearch; settings.SetApiKey(settings.Engine, webSearchApiKeyBox.Text); settings.Engine = (WebSearchEngine)webSearchEngineCombo.SelectedIndex; webSearchApiKeyBox.Text = settings.ApiKey; owner.ClearStatusIndicator("WebSearchApiKeyStatus"); owner.UpdateWebSearchFieldVisibility(settings); owner.SaveAiPreferences(); }
        }
    }
}
