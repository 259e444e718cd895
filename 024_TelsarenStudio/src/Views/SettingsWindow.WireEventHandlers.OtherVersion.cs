/*
 * Binds each named control in the settings window to a SettingsService setter, so every edit is
 * stored as soon as it happens and there is no separate save step. Check boxes store their value
 * only when IsChecked is non-null. Combo boxes store the string Tag of the selected ListBoxItem.
 * Number boxes store Value only when it is set, and the AI count boxes also skip values below a
 * minimum. Text boxes commit their trimmed text when they lose focus. The method also wires
 * settings navigation and search, theme import and export, AI provider switching, licence actions
 * and adding remote debug targets. It must run once, after the named controls exist; each further
 * call subscribes every handler again.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using System;
using System.Linq;

namespace Telsaren.Studio.Views
{
    public partial class SettingsWindow : Window
    {
        private void WireEventHandlers()
        {
            // FindControl returns null for an unknown name, and the null-forgiving operator only
            // hides that, so a renamed or missing control throws NullReferenceException at the +=
            // below rather than being skipped.
            var themeCombo = this.FindControl<ComboBox>("ThemeCombo")!;
            themeCombo.SelectionChanged += (_, _) =>
            {
                // Only a ListBoxItem with a string Tag is stored, so a cleared selection or an
                // item of another type changes nothing. The name is saved before ApplyTheme runs,
                // so ApplyTheme reads the new choice. The import handler further down relies on
                // this handler firing when it selects an imported theme.
                if (themeCombo.SelectedItem is ListBoxItem item && item.Tag is string tag)
                {
                    SettingsService.SetSelectedThemeName(tag);
                    App.ApplyTheme();
                }
            };

            var fontCombo = this.FindControl<ComboBox>("FontFamilyCombo")!;
            // Picking from the list and leaving the box both go through CommitFontFamily, so a
            // family typed into the combo is committed when focus leaves, not only when an item is
            // chosen.
            fontCombo.SelectionChanged += (_, _) => CommitFontFamily();
            fontCombo.LostFocus += (_, _) => CommitFontFamily();

            var fontSizeUpDown = this.FindControl<NumericUpDown>("FontSizeUpDown")!;
            fontSizeUpDown.ValueChanged += (_, _) =>
            {
                // NumericUpDown.Value is a nullable decimal, so a cleared box gives null and the
                // stored size is kept. A set value is cast to double for storage.
                if (fontSizeUpDown.Value is { } size)
                {
                    SettingsService.SetEditorFontSize((double)size);
                }
            };

            this.FindControl<Button>("FontFamilyResetButton")!.Click += (_, _) =>
            {
                // Both defaults are written to settings before ApplyEditorFontSettingsToControls
                // runs, so the controls are refreshed from the stored defaults rather than from
                // their old contents.
                SettingsService.SetEditorFontFamily(SettingsService.DefaultEditorFontFamily);
                SettingsService.SetEditorFontSize(SettingsService.DefaultEditorFontSize);
                ApplyEditorFontSettingsToControls();
            };

            var consoleFontCombo = this.FindControl<ComboBox>("ConsoleFontFamilyCombo")!;
            // Same pattern as the editor font: selection and loss of focus commit through one
            // call, so a typed console font is kept too.
            consoleFontCombo.SelectionChanged += (_, _) => CommitConsoleFontFamily();
            consoleFontCombo.LostFocus += (_, _) => CommitConsoleFontFamily();

            var consoleFontSizeUpDown = this.FindControl<NumericUpDown>("ConsoleFontSizeUpDown")!;
            consoleFontSizeUpDown.ValueChanged += (_, _) =>
            {
                // A null Value from a cleared box is ignored, so the previous console font size
                // stays in effect.
                if (consoleFontSizeUpDown.Value is { } size)
                {
                    SettingsService.SetConsoleFontSize((double)size);
                }
            };

            var showOperatingSystemMessages = this.FindControl<CheckBox>("ShowOperatingSystemMessagesCheck")!;
            showOperatingSystemMessages.IsCheckedChanged += (_, _) =>
            {
                // IsChecked is a nullable bool; only true or false are stored, so an indeterminate
                // state never overwrites the setting.
                if (showOperatingSystemMessages.IsChecked is { } value)
                {
                    SettingsService.SetShowOperatingSystemMessagesInConsole(value);
                }
            };

            this.FindControl<Button>("ConsoleFontFamilyResetButton")!.Click += (_, _) =>
            {
                // The defaults are stored first, then ApplyConsoleFontSettingsToControls pushes
                // them back into the combo and number box.
                SettingsService.SetConsoleFontFamily(SettingsService.DefaultConsoleFontFamily);
                SettingsService.SetConsoleFontSize(SettingsService.DefaultConsoleFontSize);
                ApplyConsoleFontSettingsToControls();
            };

            var liveErrorChecking = this.FindControl<CheckBox>("LiveErrorCheckingCheck")!;
            liveErrorChecking.IsCheckedChanged += (_, _) =>
            {
                // The toggles from here down follow the same pattern: a null IsChecked is skipped,
                // otherwise the bool is written straight to its own setter with no further checks.
                if (liveErrorChecking.IsChecked is { } v) SettingsService.SetLiveErrorChecking(v);
            };

            var autocompleteInComments = this.FindControl<CheckBox>("AutocompleteInCommentsCheck")!;
            autocompleteInComments.IsCheckedChanged += (_, _) =>
            {
                if (autocompleteInComments.IsChecked is { } v) SettingsService.SetAutocompleteInComments(v);
            };

            var autoInsertMethodCompletionParentheses = this.FindControl<CheckBox>("AutoInsertMethodCompletionParenthesesCheck")!;
            autoInsertMethodCompletionParentheses.IsCheckedChanged += (_, _) =>
            {
                if (autoInsertMethodCompletionParentheses.IsChecked is { } v) SettingsService.SetAutoInsertMethodCompletionParentheses(v);
            };

            var automaticRefactoring = this.FindControl<CheckBox>("AutomaticRefactoringCheck")!;
            automaticRefactoring.IsCheckedChanged += (_, _) =>
            {
                if (automaticRefactoring.IsChecked is { } v) SettingsService.SetAutomaticRefactoring(v);
            };

            var expandMethodMetadata = this.FindControl<CheckBox>("ExpandMethodMetadataCheck")!;
            expandMethodMetadata.IsCheckedChanged += (_, _) =>
            {
                if (expandMethodMetadata.IsChecked is { } v) SettingsService.SetExpandMethodMetadata(v);
            };

            var boldImplementedMemberNames = this.FindControl<CheckBox>("BoldImplementedMemberNamesCheck")!;
            boldImplementedMemberNames.IsCheckedChanged += (_, _) =>
            {
                if (boldImplementedMemberNames.IsChecked is { } v) SettingsService.SetBoldImplementedMemberNames(v);
            };

            var showGutterTooltips = this.FindControl<CheckBox>("ShowGutterTooltipsCheck")!;
            showGutterTooltips.IsCheckedChanged += (_, _) =>
            {
                if (showGutterTooltips.IsChecked is { } v) SettingsService.SetShowGutterTooltips(v);
            };

            var showHoverInfo = this.FindControl<CheckBox>("ShowHoverInfoCheck")!;
            var showHoverDescriptions = this.FindControl<CheckBox>("ShowHoverDescriptionsCheck")!;
            // The hover info and hover description toggles write separate settings; neither
            // handler changes the other box.
            showHoverInfo.IsCheckedChanged += (_, _) =>
            {
                if (showHoverInfo.IsChecked is { } v) SettingsService.SetShowHoverInfo(v);
            };
            showHoverDescriptions.IsCheckedChanged += (_, _) =>
            {
                if (showHoverDescriptions.IsChecked is { } v) SettingsService.SetShowHoverDescriptions(v);
            };

            var showParameterHintDescriptions = this.FindControl<CheckBox>("ShowParameterHintDescriptionsCheck")!;
            showParameterHintDescriptions.IsCheckedChanged += (_, _) =>
            {
                if (showParameterHintDescriptions.IsChecked is { } v) SettingsService.SetShowParameterHintDescriptions(v);
            };

            var showLineNumbers = this.FindControl<CheckBox>("ShowLineNumbersCheck")!;
            showLineNumbers.IsCheckedChanged += (_, _) =>
            {
                if (showLineNumbers.IsChecked is { } v) SettingsService.SetShowLineNumbers(v);
            };

            var showInvisibleCharacters = this.FindControl<CheckBox>("ShowInvisibleCharactersCheck")!;
            showInvisibleCharacters.IsCheckedChanged += (_, _) =>
            {
                if (showInvisibleCharacters.IsChecked is { } v) SettingsService.SetShowInvisibleCharacters(v);
            };

            var highlightCurrentLine = this.FindControl<CheckBox>("HighlightCurrentLineCheck")!;
            highlightCurrentLine.IsCheckedChanged += (_, _) =>
            {
                if (highlightCurrentLine.IsChecked is { } v) SettingsService.SetHighlightCurrentLine(v);
            };

            var highlightMatchingParentheses = this.FindControl<CheckBox>("HighlightMatchingParenthesesCheck")!;
            highlightMatchingParentheses.IsCheckedChanged += (_, _) =>
            {
                if (highlightMatchingParentheses.IsChecked is { } v) SettingsService.SetHighlightMatchingParentheses(v);
            };

            var clickableLinks = this.FindControl<CheckBox>("ClickableLinksCheck")!;
            clickableLinks.IsCheckedChanged += (_, _) =>
            {
                if (clickableLinks.IsChecked is { } v) SettingsService.SetClickableLinks(v);
            };

            var showWrapGuide = this.FindControl<CheckBox>("ShowWrapGuideCheck")!;
            var wrapGuideColumnPanel = this.FindControl<StackPanel>("WrapGuideColumnPanel")!;
            var wrapGuideColumn = this.FindControl<NumericUpDown>("WrapGuideColumnUpDown")!;
            showWrapGuide.IsCheckedChanged += (_, _) =>
            {
                // Besides storing the flag, this shows the column panel only while the guide is
                // on, so the column number can be edited only while it has an effect.
                if (showWrapGuide.IsChecked is { } v)
                {
                    SettingsService.SetShowWrapGuide(v);
                    wrapGuideColumnPanel.IsVisible = v;
                }
            };
            wrapGuideColumn.ValueChanged += (_, _) =>
            {
                if (wrapGuideColumn.Value is { } col)
                {
                    // The decimal value is truncated toward zero by the int cast, so 80.9 is
                    // stored as 80. Unlike the AI counts below, no minimum is checked here.
                    SettingsService.SetWrapGuideColumn((int)col);
                }
            };

            var enableCodeFolding = this.FindControl<CheckBox>("EnableCodeFoldingCheck")!;
            enableCodeFolding.IsCheckedChanged += (_, _) =>
            {
                if (enableCodeFolding.IsChecked is { } v) SettingsService.SetEnableCodeFolding(v);
            };

            var autoFormat = this.FindControl<CheckBox>("AutoFormatCheck")!;
            autoFormat.IsCheckedChanged += (_, _) =>
            {
                if (autoFormat.IsChecked is { } v) SettingsService.SetAutoFormat(v);
            };

            var convertXojoComments = this.FindControl<CheckBox>("ConvertXojoCommentsCheck")!;
            convertXojoComments.IsCheckedChanged += (_, _) =>
            {
                if (convertXojoComments.IsChecked is { } v) SettingsService.SetConvertXojoComments(v);
            };

            var keywordCasingCombo = this.FindControl<ComboBox>("KeywordCasingCombo")!;
            keywordCasingCombo.SelectionChanged += (_, _) =>
            {
                // The casing option is stored as the raw Tag string of the chosen item; an item
                // without a string Tag is ignored.
                if (keywordCasingCombo.SelectedItem is ListBoxItem item && item.Tag is string tag)
                {
                    SettingsService.SetKeywordCasingFormatting(tag);
                }
            };

            var showDesignerControlTooltips = this.FindControl<CheckBox>("ShowDesignerControlTooltipsCheck")!;
            showDesignerControlTooltips.IsCheckedChanged += (_, _) =>
            {
                if (showDesignerControlTooltips.IsChecked is { } v) SettingsService.SetShowDesignerControlTooltips(v);
            };

            var snapLinesEnabled = this.FindControl<CheckBox>("SnapLinesEnabledCheck")!;
            snapLinesEnabled.IsCheckedChanged += (_, _) =>
            {
                if (snapLinesEnabled.IsChecked is { } v) SettingsService.SetSnapLinesEnabled(v);
            };

            var showStartupSplash = this.FindControl<CheckBox>("ShowStartupSplashCheck")!;
            showStartupSplash.IsCheckedChanged += (_, _) =>
            {
                if (showStartupSplash.IsChecked is { } v) SettingsService.SetShowStartupSplash(v);
            };

            var revealBuild = this.FindControl<CheckBox>("RevealBuildCheck")!;
            revealBuild.IsCheckedChanged += (_, _) =>
            {
                if (revealBuild.IsChecked is { } v) SettingsService.SetRevealBuildInProjectDirectory(v);
            };

            var showDebuggerControlsInPanel = this.FindControl<CheckBox>("ShowDebuggerControlsInPanelCheck")!;
            showDebuggerControlsInPanel.IsCheckedChanged += (_, _) =>
            {
                if (showDebuggerControlsInPanel.IsChecked is { } v) SettingsService.SetShowDebuggerControlsInPanel(v);
            };

            var restoreProjectWorkspace = this.FindControl<CheckBox>("RestoreProjectWorkspaceCheck")!;
            restoreProjectWorkspace.IsCheckedChanged += (_, _) =>
            {
                if (restoreProjectWorkspace.IsChecked is { } v) SettingsService.SetRestoreProjectWorkspace(v);
            };

            var defaultSolutionFileFormat = this.FindControl<ComboBox>("DefaultSolutionFileFormatCombo")!;
            defaultSolutionFileFormat.SelectionChanged += (_, _) =>
            {
                // As with the other combos, the Tag string of the selected item is stored, not its
                // display text.
                if (defaultSolutionFileFormat.SelectedItem is ListBoxItem item && item.Tag is string tag)
                {
                    SettingsService.SetDefaultSolutionFileFormat(tag);
                }
            };

            var newSolutionDirectoryBox = this.FindControl<TextBox>("NewSolutionDirectoryBox")!;
            // Typed text is committed only when the box loses focus. It is trimmed, and null text
            // is stored as an empty string; the path is not checked here.
            newSolutionDirectoryBox.LostFocus += (_, _) =>
                SettingsService.SetNewSolutionDirectory(newSolutionDirectoryBox.Text?.Trim() ?? "");
            this.FindControl<Button>("ChooseNewSolutionDirectoryButton")!.Click += async (_, _) =>
            {
                // A null path means the picker was dismissed, and nothing changes. On success both
                // the box and the setting are updated, because setting Text in code does not raise
                // LostFocus.
                var path = await PickFolderAsync();
                if (path != null)
                {
                    newSolutionDirectoryBox.Text = path;
                    SettingsService.SetNewSolutionDirectory(path);
                }
            };
            this.FindControl<Button>("ResetNewSolutionDirectoryButton")!.Click += (_, _) =>
            {
                // The default is stored first and then copied into the box, so the box shows what
                // was saved.
                SettingsService.SetNewSolutionDirectory(SettingsService.DefaultNewSolutionDirectory);
                newSolutionDirectoryBox.Text = SettingsService.DefaultNewSolutionDirectory;
            };

            var examplesCopyDirectoryBox = this.FindControl<TextBox>("ExamplesCopyDirectoryBox")!;
            // Same commit-on-focus-loss rule as the new solution folder: trimmed, with null stored
            // as empty.
            examplesCopyDirectoryBox.LostFocus += (_, _) =>
                SettingsService.SetExamplesCopyDirectory(examplesCopyDirectoryBox.Text?.Trim() ?? "");
            this.FindControl<Button>("ChooseExamplesCopyDirectoryButton")!.Click += async (_, _) =>
            {
                // A cancelled picker returns null and leaves the box and the setting as they were.
                var path = await PickFolderAsync();
                if (path != null)
                {
                    examplesCopyDirectoryBox.Text = path;
                    SettingsService.SetExamplesCopyDirectory(path);
                }
            };
            this.FindControl<Button>("ResetExamplesCopyDirectoryButton")!.Click += (_, _) =>
            {
                // The box is reset to match the stored default.
                SettingsService.SetExamplesCopyDirectory(SettingsService.DefaultExamplesCopyDirectory);
                examplesCopyDirectoryBox.Text = SettingsService.DefaultExamplesCopyDirectory;
            };

            var webBrowserCombo = this.FindControl<ComboBox>("WebBrowserCombo")!;
            webBrowserCombo.SelectionChanged += (_, _) =>
            {
                // Stores the browser name from the item's Tag.
                if (webBrowserCombo.SelectedItem is ListBoxItem item && item.Tag is string tag)
                {
                    SettingsService.SetPreferredWebBrowserName(tag);
                }
            };

            var showGitIndicatorsInSolutionNavigator = this.FindControl<CheckBox>("ShowGitIndicatorsInSolutionNavigatorCheck")!;
            showGitIndicatorsInSolutionNavigator.IsCheckedChanged += (_, _) =>
            {
                // The solution navigator indicator setting is separate from the editor gutter one
                // below.
                if (showGitIndicatorsInSolutionNavigator.IsChecked is { } v) SettingsService.SetShowGitIndicatorsInSolutionNavigator(v);
            };
            var showGitIndicatorsInEditorGutters = this.FindControl<CheckBox>("ShowGitIndicatorsInEditorGuttersCheck")!;
            showGitIndicatorsInEditorGutters.IsCheckedChanged += (_, _) =>
            {
                if (showGitIndicatorsInEditorGutters.IsChecked is { } v) SettingsService.SetShowGitIndicatorsInEditorGutters(v);
            };

            var checkForUpdatesAutomatically = this.FindControl<CheckBox>("CheckForUpdatesAutomaticallyCheck")!;
            checkForUpdatesAutomatically.IsCheckedChanged += (_, _) =>
            {
                if (checkForUpdatesAutomatically.IsChecked is { } v) SettingsService.SetCheckForUpdatesAutomatically(v);
            };
            this.FindControl<Button>("CheckForUpdatesNowButton")!.Click += async (_, _) =>
            {
                // forceCheck: true asks for a fresh check from this button. A null result fails
                // the IsNewer == true test, so it falls into the same up-to-date message as a
                // result that is not newer.
                var result = await VersionCheck.CheckForUpdateAsync(forceCheck: true);
                if (result?.IsNewer == true)
                {
                    await UI.Transient.Shell?.ShowAlertAsync("Update Available", $"Version {result.LatestVersion} is available.");
                    // Runs after the alert has been awaited, so the download address opens only
                    // once the message has been dismissed.
                    StudioHost.UI.OpenURL(result.DownloadUrl);
                }
                else
                {
                    await UI.Transient.Shell?.ShowAlertAsync("Up to Date", "You are running the latest version of Telsaren Studio.");
                }
            };

            this.FindControl<Button>("LicenseBuyButton")!.Click += (_, _) => OpenCheckoutUrl();
            this.FindControl<Button>("LicenseActivateButton")!.Click += OnActivateClicked;
            this.FindControl<Button>("LicenseValidateButton")!.Click += OnValidateClicked;
            this.FindControl<Button>("LicenseDeactivateButton")!.Click += OnDeactivateClicked;
            this.FindControl<Button>("LicenseManageActivationsButton")!.Click += OnManageActivations;
            // Editing the key clears _licenseAccessMessage before RefreshLicenseSupport runs, so a
            // message about the previous key is not shown next to the new one.
            this.FindControl<TextBox>("LicenseKeyBox")!.TextChanged += (_, _) => { _licenseAccessMessage = null; RefreshLicenseSupport(); };
            this.FindControl<Button>("LicenseRepairButton")!.Click += OnRepairLocalLicense;
            this.FindControl<Button>("LicenseForgetButton")!.Click += OnForgetLocalLicense;
            this.FindControl<Button>("LicenseExportDiagnosticsButton")!.Click += OnExportLicenseDiagnostics;

            var enableCrashRecovery = this.FindControl<CheckBox>("EnableCrashRecoveryCheck")!;
            enableCrashRecovery.IsCheckedChanged += (_, _) =>
            {
                if (enableCrashRecovery.IsChecked is { } v) SettingsService.SetEnableCrashRecovery(v);
            };
            var sendAnonymousUsageAnalytics = this.FindControl<CheckBox>("SendAnonymousUsageAnalyticsCheck")!;
            sendAnonymousUsageAnalytics.IsCheckedChanged += (_, _) =>
            {
                if (sendAnonymousUsageAnalytics.IsChecked is { } v)
                {
                    // Unlike most toggles, this one uses a block body, but the rule is the same:
                    // only a non-null IsChecked is stored.
                    SettingsService.SetSendAnonymousUsageAnalytics(v);
                }
            };

            // The analyser controls are wired by a separate method at this point in the sequence.
            WireAnalyserEventHandlers();

            var aiEnabledCheck = this.FindControl<CheckBox>("AiEnabledCheck")!;
            aiEnabledCheck.IsCheckedChanged += (_, _) =>
            {
                // Stores the master AI switch; the connection handlers wired next are separate
                // from it.
                if (aiEnabledCheck.IsChecked is { } v) SettingsService.SetAiEnabled(v);
            };

            WireAiConnectionHandlers();

            var aiProviderCombo = this.FindControl<ComboBox>("AiProviderCombo")!;
            aiProviderCombo.SelectionChanged += (_, _) =>
            {
                // SelectedIndex 1 means the compatible provider and any other index, including -1
                // for no selection, falls back to the other provider, so the name is never empty.
                var newProvider = aiProviderCombo.SelectedIndex == 1 ? "OpenAICompatible" : "Anthropic";
                var oldProvider = SettingsService.GetAiProviderName();

                // A case-insensitive match with the stored provider returns at once, so
                // re-selecting the current provider, or a selection set in code to match it, does
                // not reset the key, model list or base URL.
                if (newProvider.Equals(oldProvider, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // The flag is raised for the whole switch and cleared in finally, so an exception
                // in any step below cannot leave it set.
                _suppressAiProviderChange = true;
                try
                {
                    // The key is moved between providers before the old provider's box text is
                    // remembered, and before the stored provider name changes.
                    TransferProviderApiKey(oldProvider, newProvider);

                    // The key box text is remembered under the old provider's lower-case name. For
                    // example, switching away from the other provider stores the current key under
                    // "anthropic".
                    _rememberedProviderApiKeys[oldProvider.ToLowerInvariant()] =
                        (this.FindControl<TextBox>("AiApiKeyBox")!.Text ?? "").Trim();

                    // The new name is stored before the model list and base URL are rebuilt, so
                    // those steps see the new provider.
                    SettingsService.SetAiProviderName(newProvider);

                    PopulateAiModelCombo(newProvider);

                    var baseUrlBox = this.FindControl<TextBox>("AiBaseUrlBox")!;
                    // The base URL is replaced with the new provider's default and saved, so a
                    // custom URL entered for the old provider is not carried over.
                    baseUrlBox.Text = newProvider.Equals("OpenAICompatible", StringComparison.OrdinalIgnoreCase)
                        ? SettingsService.DefaultAiOpenAiCompatibleBaseUrl
                        : SettingsService.DefaultAiAnthropicBaseUrl;
                    SettingsService.SetAiBaseUrl(baseUrlBox.Text);

                    PopulateAiModelCombo(newProvider);

                    // The credentials have changed, so any model list fetched before no longer
                    // counts as fetched for them.
                    _modelsFetchedForCurrentCredentials = false;

                    // Both fields are checked again against the new provider: the URL first, then
                    // the key.
                    ValidateAiBaseUrl();
                    ValidateAiApiKey();
                }
                finally
                {
                    _suppressAiProviderChange = false;
                }
            };

            var aiBaseUrlBox = this.FindControl<TextBox>("AiBaseUrlBox")!;
            aiBaseUrlBox.LostFocus += (_, _) =>
            {
                // The trimmed URL is stored on focus loss and the fetched-models flag is cleared,
                // because a different endpoint may offer different models.
                SettingsService.SetAiBaseUrl((aiBaseUrlBox.Text ?? "").Trim());
                _modelsFetchedForCurrentCredentials = false;
                ValidateAiBaseUrl();
            };

            var aiApiKeyBox = this.FindControl<TextBox>("AiApiKeyBox")!;
            aiApiKeyBox.LostFocus += (_, _) =>
            {
                // The trimmed key is stored, then remembered under the current provider's
                // lower-case name; this is the same map the provider switch writes to, so a later
                // switch back can find it.
                var key = (aiApiKeyBox.Text ?? "").Trim();
                SettingsService.SetAiApiKey(key);
                _rememberedProviderApiKeys[SettingsService.GetAiProviderName().ToLowerInvariant()] = key;
                _modelsFetchedForCurrentCredentials = false;
                ValidateAiApiKey();
            };

            var aiModelCombo = this.FindControl<ComboBox>("AiModelCombo")!;
            aiModelCombo.SelectionChanged += (_, _) =>
            {
                // Picking a listed model stores its Tag. Typed text is handled by the focus-loss
                // handler below.
                if (aiModelCombo.SelectedItem is ListBoxItem item && item.Tag is string tag)
                {
                    SettingsService.SetAiModel(tag);
                }
            };
            aiModelCombo.LostFocus += (_, _) =>
            {
                // When no tagged item is selected, the typed text is matched against the list
                // first. A match becomes the selection; otherwise EnsureAiModelExists is given the
                // typed name. Empty or whitespace text does neither.
                var selected = aiModelCombo.SelectedItem is ListBoxItem li && li.Tag is string tag ? tag : "";
                if (string.IsNullOrEmpty(selected))
                {
                    var typed = (aiModelCombo.Text ?? "").Trim();
                    if (!string.IsNullOrEmpty(typed))
                    {
                        var existing = FindModelComboItem(aiModelCombo, typed);
                        if (existing != null)
                        {
                            aiModelCombo.SelectedItem = existing;
                        }
                        else
                        {
                            EnsureAiModelExists(typed);
                        }
                    }
                }
                // The stored model is read again from SelectedItem after those steps, so it
                // reflects any selection they made. With no tagged selection an empty string is
                // stored.
                SettingsService.SetAiModel((aiModelCombo.SelectedItem is ListBoxItem li2 && li2.Tag is string tag2) ? tag2 : "");
            };

            this.FindControl<Button>("AiBaseUrlValidateButton")!.Click += async (_, _) =>
            {
                // The flag makes a second click return at once while a validation is running;
                // finally clears it even if validation throws.
                if (_baseUrlValidationInProgress) return;
                _baseUrlValidationInProgress = true;
                try
                {
                    ValidateAiBaseUrl();
                }
                finally
                {
                    _baseUrlValidationInProgress = false;
                }
            };
            this.FindControl<Button>("AiApiKeyValidateButton")!.Click += async (_, _) =>
            {
                // Same guard as the base URL button. It matters here because
                // ValidateAndFetchModelsAsync is awaited, and the UI can take more clicks while it
                // runs.
                if (_apiKeyValidationInProgress) return;
                _apiKeyValidationInProgress = true;
                try
                {
                    await ValidateAndFetchModelsAsync();
                }
                finally
                {
                    _apiKeyValidationInProgress = false;
                }
            };
            this.FindControl<Button>("AiModelRefreshButton")!.Click += async (_, _) =>
            {
                // Fetches the model list from the provider on request.
                await FetchModelsFromProviderAsync();
            };

            var aiEnableThinkingCheck = this.FindControl<CheckBox>("AiEnableThinkingCheck")!;
            var aiExpandThinkingCheck = this.FindControl<CheckBox>("AiExpandThinkingCheck")!;
            aiEnableThinkingCheck.IsCheckedChanged += (_, _) =>
            {
                // The enable and expand options for thinking are stored separately; neither
                // handler changes the other check box.
                if (aiEnableThinkingCheck.IsChecked is { } v) SettingsService.SetAiEnableThinking(v);
            };
            aiExpandThinkingCheck.IsCheckedChanged += (_, _) =>
            {
                if (aiExpandThinkingCheck.IsChecked is { } v) SettingsService.SetAiExpandThinking(v);
            };

            var aiShowToolCallsCheck = this.FindControl<CheckBox>("AiShowToolCallsCheck")!;
            var aiExpandToolCallsCheck = this.FindControl<CheckBox>("AiExpandToolCallsCheck")!;
            aiShowToolCallsCheck.IsCheckedChanged += (_, _) =>
            {
                // The show and expand options for tool calls are stored independently, in the same
                // way as the thinking pair above.
                if (aiShowToolCallsCheck.IsChecked is { } v) SettingsService.SetAiShowToolCalls(v);
            };
            aiExpandToolCallsCheck.IsCheckedChanged += (_, _) =>
            {
                if (aiExpandToolCallsCheck.IsChecked is { } v) SettingsService.SetAiExpandToolCalls(v);
            };

            var aiMaximumOutputTokens = this.FindControl<NumericUpDown>("AiMaximumOutputTokensUpDown")!;
            aiMaximumOutputTokens.ValueChanged += (_, _) =>
            {
                if (aiMaximumOutputTokens.Value is { } v)
                {
                    // The decimal is truncated to int. A value below AiMinimumOutputTokens is not
                    // clamped or stored: the setting keeps its last valid value while the box
                    // still shows the smaller number.
                    var intVal = (int)v;
                    if (intVal >= (int)SettingsService.AiMinimumOutputTokens)
                    {
                        SettingsService.SetAiMaximumOutputTokens(intVal);
                    }
                }
            };
            this.FindControl<Button>("AiRestoreDefaultOutputTokensButton")!.Click += (_, _) =>
            {
                // The default is stored first, then LoadAiMaximumOutputTokens refreshes the box
                // from settings so the box and the setting agree.
                SettingsService.SetAiMaximumOutputTokens((int)SettingsService.DefaultAiMaximumOutputTokens);
                LoadAiMaximumOutputTokens();
            };

            var aiUseDefaultContextSizeCheck = this.FindControl<CheckBox>("AiUseDefaultContextSizeCheck")!;
            var aiContextSizeUpDown = this.FindControl<NumericUpDown>("AiContextSizeUpDown")!;
            aiUseDefaultContextSizeCheck.IsCheckedChanged += (_, _) =>
            {
                // The use-default flag and the explicit size are stored independently; this
                // handler does not hide or disable the number box.
                if (aiUseDefaultContextSizeCheck.IsChecked is { } v) SettingsService.SetAiUseDefaultContextSize(v);
            };
            aiContextSizeUpDown.ValueChanged += (_, _) =>
            {
                if (aiContextSizeUpDown.Value is { } v)
                {
                    // As with output tokens, sizes below AiMinimumContextSizeTokens are dropped
                    // and the stored size stays as it was.
                    var intVal = (int)v;
                    if (intVal >= (int)SettingsService.AiMinimumContextSizeTokens)
                    {
                        SettingsService.SetAiContextSizeTokens(intVal);
                    }
                }
            };

            var aiNoProviderInactivityTimeoutCheck = this.FindControl<CheckBox>("AiNoProviderInactivityTimeoutCheck")!;
            var aiProviderInactivityTimeoutUpDown = this.FindControl<NumericUpDown>("AiProviderInactivityTimeoutUpDown")!;
            aiNoProviderInactivityTimeoutCheck.IsCheckedChanged += (_, _) =>
            {
                // The no-timeout flag is stored separately from the seconds value below; the
                // seconds value is kept while the flag is on.
                if (aiNoProviderInactivityTimeoutCheck.IsChecked is { } v) SettingsService.SetAiNoProviderInactivityTimeout(v);
            };
            aiProviderInactivityTimeoutUpDown.ValueChanged += (_, _) =>
            {
                if (aiProviderInactivityTimeoutUpDown.Value is { } v)
                {
                    // Truncated to whole seconds; anything under
                    // AiMinimumProviderInactivityTimeoutSeconds leaves the stored timeout
                    // unchanged.
                    var intVal = (int)v;
                    if (intVal >= (int)SettingsService.AiMinimumProviderInactivityTimeoutSeconds)
                    {
                        SettingsService.SetAiProviderInactivityTimeoutSeconds(intVal);
                    }
                }
            };

            var aiUseAutomaticWorkingContextCheck = this.FindControl<CheckBox>("AiUseAutomaticWorkingContextCheck")!;
            var aiWorkingContextTokensUpDown = this.FindControl<NumericUpDown>("AiWorkingContextTokensUpDown")!;
            var aiWorkingContextValuePanel = this.FindControl<StackPanel>("AiWorkingContextValuePanel")!;
            aiUseAutomaticWorkingContextCheck.IsCheckedChanged += (_, _) =>
            {
                if (aiUseAutomaticWorkingContextCheck.IsChecked is { } v)
                {
                    // The value panel is visible only when automatic mode is off. This is the
                    // opposite of the wrap guide panel, which shows while its box is checked.
                    SettingsService.SetAiUseAutomaticWorkingContext(v);
                    aiWorkingContextValuePanel.IsVisible = !v;
                }
            };
            aiWorkingContextTokensUpDown.ValueChanged += (_, _) =>
            {
                if (aiWorkingContextTokensUpDown.Value is { } v)
                {
                    // Token counts below AiMinimumWorkingContextTokens are ignored, not raised to
                    // the minimum.
                    var intVal = (int)v;
                    if (intVal >= (int)SettingsService.AiMinimumWorkingContextTokens)
                    {
                        SettingsService.SetAiWorkingContextTokens(intVal);
                    }
                }
            };

            var aiMaximumProviderCalls = this.FindControl<NumericUpDown>("AiMaximumProviderCallsUpDown")!;
            aiMaximumProviderCalls.ValueChanged += (_, _) =>
            {
                if (aiMaximumProviderCalls.Value is { } v)
                {
                    // A limit below AiMinimumProviderCalls is not stored, so the setting never
                    // drops under that minimum through this box.
                    var intVal = (int)v;
                    if (intVal >= (int)SettingsService.AiMinimumProviderCalls)
                    {
                        SettingsService.SetAiMaximumProviderCalls(intVal);
                    }
                }
            };

            var aiCumulativeInputLimitModeCombo = this.FindControl<ComboBox>("AiCumulativeInputLimitModeCombo")!;
            var aiFixedCumulativeInputTokensUpDown = this.FindControl<NumericUpDown>("AiFixedCumulativeInputTokensUpDown")!;

            aiCumulativeInputLimitModeCombo.SelectionChanged += (_, _) =>
            {
                if (aiCumulativeInputLimitModeCombo.SelectedItem is ListBoxItem item && item.Tag is string tag)
                {
                    // The mode is stored before the visibility update runs, so the fixed-tokens
                    // panel reflects the mode just chosen.
                    SettingsService.SetAiCumulativeInputLimitMode(tag);
                    UpdateFixedCumulativeInputTokensPanelVisibility();
                }
            };

            aiFixedCumulativeInputTokensUpDown.ValueChanged += (_, _) =>
            {
                if (aiFixedCumulativeInputTokensUpDown.Value is { } v)
                {
                    // The fixed budget is stored only at or above
                    // AiMinimumFixedCumulativeInputTokens; smaller values leave the previous
                    // budget in place.
                    var intVal = (int)v;
                    if (intVal >= (int)SettingsService.AiMinimumFixedCumulativeInputTokens)
                    {
                        SettingsService.SetAiFixedCumulativeInputTokens(intVal);
                    }
                }
            };

            var aiCustomInstructionsBox = this.FindControl<TextBox>("AiCustomInstructionsBox")!;
            aiCustomInstructionsBox.LostFocus += (_, _) =>
            {
                // The instructions are committed only on focus loss, trimmed, with null stored as
                // an empty string.
                SettingsService.SetAiCustomInstructions((aiCustomInstructionsBox.Text ?? "").Trim());
            };

            var webSearchEnabledCheck = this.FindControl<CheckBox>("WebSearchEnabledCheck")!;
            webSearchEnabledCheck.IsCheckedChanged += (_, _) =>
            {
                if (webSearchEnabledCheck.IsChecked is { } v)
                {
                    SettingsService.SetWebSearchEnabled(v);
                }
            };

            var webSearchEngineCombo = this.FindControl<ComboBox>("WebSearchEngineCombo")!;
            var webSearchApiKeyBox = this.FindControl<TextBox>("WebSearchApiKeyBox")!;
            webSearchEngineCombo.SelectionChanged += (_, _) =>
            {
                // SelectedIndex 1 picks the second engine constant, and any other index, including
                // -1, picks the first. The choice is not stored here; it goes to
                // RestoreEngineSpecificWebSearchCredentials.
                var newEngine = webSearchEngineCombo.SelectedIndex == 1
                    ? SettingsService.SearchEngineNameDuckDuckGo
                    : SettingsService.SearchEngineNameGoogle;

                RestoreEngineSpecificWebSearchCredentials(newEngine);
            };

            // The typed key is captured as a draft when the box loses focus, rather than written
            // straight to a setting here.
            webSearchApiKeyBox.LostFocus += (_, _) => CaptureWebSearchApiKeyDraft();

            this.FindControl<Button>("WebSearchValidateButton")!.Click += async (_, _) =>
            {
                // Awaits the live validation. There is no in-progress flag on this button.
                await ValidateWebSearchLiveAsync();
            };

            var allowExternalAgents = this.FindControl<CheckBox>("AllowExternalAgentsCheck")!;
            allowExternalAgents.IsCheckedChanged += (_, _) =>
            {
                if (allowExternalAgents.IsChecked is { } v)
                {
                    // The flag is stored before UpdateExternalAgentEnablement runs, so the
                    // enablement update reads the new state.
                    SettingsService.SetAllowExternalAgentConnections(v);
                    UpdateExternalAgentEnablement();
                }
            };

            this.FindControl<Button>("PairExternalAgentButton")!.Click += OnPairExternalAgentClicked;
            this.FindControl<Button>("CopyExternalAgentConfigurationButton")!.Click += async (_, _) =>
            {
                // Copies only when the setup box has text. With no top level or no clipboard, the
                // click does nothing.
                if (this.FindControl<TextBox>("ExternalAgentSetupBox")!.Text is { Length: > 0 } text)
                {
                    var topLevel = TopLevel.GetTopLevel(this);
                    if (topLevel?.Clipboard != null)
                    {
                        await topLevel.Clipboard.SetTextAsync(text);
                    }
                }
            };
            this.FindControl<Button>("CopyExternalAgentCommandButton")!.Click += async (_, _) =>
            {
                // Same rule as the setup copy: empty text or a missing clipboard leaves the
                // clipboard untouched.
                if (this.FindControl<TextBox>("ExternalAgentCommandBox")!.Text is { Length: > 0 } text)
                {
                    var topLevel = TopLevel.GetTopLevel(this);
                    if (topLevel?.Clipboard != null)
                    {
                        await topLevel.Clipboard.SetTextAsync(text);
                    }
                }
            };
            this.FindControl<Button>("OpenExternalAgentDocumentationButton")!.Click += (_, _) =>
            {
                StudioHost.UI.OpenURL(ExternalAgentSetupSnippet.DocumentationUrl);
            };
            this.FindControl<Button>("DisconnectAllExternalAgentsButton")!.Click += (_, _) =>
            {
                // The string passed here is the reason given for ending every external agent
                // session.
                StudioHost.DisconnectAllExternalAgentSessions("Disconnected from Settings");
            };
            this.FindControl<Button>("ClearExternalAgentActivityButton")!.Click += (_, _) =>
            {
                StudioHost.ClearExternalAgentActivity();
            };
            this.FindControl<ComboBox>("ExternalAgentConfigurationClientCombo")!.SelectionChanged += (_, _) =>
            {
                // Picking another client rebuilds the configuration snippet shown for copying.
                UpdateExternalAgentConfigurationSnippet();
            };
            // Called once after wiring, so the controls start in the state that matches the stored
            // flag before any toggle happens.
            UpdateExternalAgentEnablement();

            var categoryList = this.FindControl<ListBox>("CategoryList")!;
            categoryList.SelectionChanged += (_, _) =>
            {
                // Proceeds only when the selected item has a string Tag that FindSectionByTag
                // resolves; otherwise nothing moves and navigation state is not saved.
                if (categoryList.SelectedItem is ListBoxItem item && item.Tag is string tag && FindSectionByTag(tag) is { } section)
                {
                    Control target = section;
                    if (section.Tag is string subcategoryTag && FindSubcategoryByTag(subcategoryTag) is { } subcategory)
                    {
                        // The flag is raised while the list selection is changed in code and
                        // cleared in finally. The search filter state is stored before those
                        // changes and restored after UpdateExpandedSections, so they do not lose
                        // the filter.
                        _selectingProgrammatically = true;
                        try
                        {
                            var navigationState = GetNavigationState();
                            StoreSearchFilterState(navigationState);
                            navigationState.Subcategory = null;
                            // ??= creates a selection list if none exists, so the Clear call below
                            // always has a list to work on.
                            categoryList.SelectedItems ??= new AvaloniaList<object?>();
                            categoryList.SelectedItems.Clear();
                            categoryList.SelectedIndex = 0;
                            UpdateExpandedSections(section, subcategory);
                            RestoreSearchFilterState(navigationState);
                        }
                        finally
                        {
                            _selectingProgrammatically = false;
                        }
                        // When a subcategory was resolved, it becomes the scroll target instead of
                        // the section.
                        target = subcategory;
                    }

                    var scrollViewer = this.FindControl<ScrollViewer>("SettingsContentScrollViewer")!;
                    // Bounds.Y is read now, before the post, and the captured value is used when
                    // the scroll runs at Render priority.
                    var topInScrollContent = target.Bounds.Y;
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // The target is placed 48 units below the top of the view, clamped at
                        // zero. A top of 500 scrolls to 452, and a top of 30 scrolls to 0.
                        var scrollY = Math.Max(0, topInScrollContent - 48);
                        scrollViewer.Offset = new Avalonia.Vector(0, scrollY);
                    }, Avalonia.Threading.DispatcherPriority.Render);
                    // Saves the navigation state once the scroll is queued.
                    SaveNavigationState();
                }
            };
            // The handler registers with handledEventsToo, so it still runs when an inner control
            // has already handled the focus event.
            this.FindControl<ScrollViewer>("SettingsContentScrollViewer")!.AddHandler(
                InputElement.GotFocusEvent,
                (_, args) =>
                {
                    // Only Tab or arrow-key focus scrolls the focused control into view; focus
                    // from a pointer leaves the scroll position alone.
                    if (args.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional)
                    {
                        if (args.Source is Control control)
                        {
                            control.BringIntoView();
                        }
                    }
                },
                Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble,
                handledEventsToo: true);

            var searchBox = this.FindControl<TextBox>("SearchBox")!;
            searchBox.TextChanged += (_, _) =>
            {
                // The query is kept in _searchQuery; whitespace-only text counts as no search for
                // the navigation size. The filtering, section choice and highlighting steps run in
                // this order before the state is saved.
                _searchQuery = searchBox.Text ?? "";
                var hasSearch = !string.IsNullOrWhiteSpace(_searchQuery);
                UpdateCategoryItemVisibility(_searchQuery);
                UpdateNavigationItemSize(hasSearch);
                SelectInitialNavigationSection();
                ExpandAndHighlightMatches();
                SaveNavigationState();
            };

            var themeVariantCombo = this.FindControl<ComboBox>("ThemeVariantCombo")!;
            themeVariantCombo.SelectionChanged += (_, _) =>
            {
                if (themeVariantCombo.SelectedItem is ListBoxItem item && item.Tag is string tag)
                {
                    // The variant is stored and applied first. The colour list is rebuilt only if
                    // its container has already been created.
                    SettingsService.SetThemeVariant(tag);
                    App.ApplyThemeVariant(tag);
                    if (_colorsContainer != null)
                    {
                        var selectedTag = GetSelectedThemeName();
                        PopulateColorsList(selectedTag);
                    }
                }
            };

            this.FindControl<Button>("ResetAllColoursButton")!.Click += async (_, _) =>
            {
                // Only an explicit true from the dialog resets the colours; Cancel or a dismissed
                // dialog leaves them as they are.
                var confirm = await Shell?.ShowDialogAsync(
                    "Reset Theme Colours",
                    $"Are you sure you want to reset all theme color customizations for '{GetSelectedThemeName()}'?",
                    yesLabel: "Reset",
                    noLabel: "Cancel") == true;
                if (confirm)
                {
                    var themeTag = GetSelectedThemeName();
                    // The theme's custom colours are cleared, then the app is re-themed and the
                    // colour list rebuilt from the reset values.
                    SettingsService.ResetAllCustomColors(themeTag);
                    App.ApplyTheme();
                    PopulateColorsList(themeTag);
                }
            };

            this.FindControl<Button>("ImportThemeButton")!.Click += async (_, _) =>
            {
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel == null) return;

                // Single selection, filtered to .theme files, with an all-files choice as a second
                // filter.
                var result = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Import Theme",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("Theme Files")
                        {
                            Patterns = new[] { "*.theme" }
                        },
                        new FilePickerFileType("All Files")
                        {
                            Patterns = new[] { "*.*" }
                        }
                    }
                });

                // An empty result means the picker was cancelled, and nothing happens.
                if (result.Count > 0)
                {
                    var filePath = result[0].Path.LocalPath;
                    if (SettingsService.ImportTheme(filePath, out var themeName, out var error))
                    {
                        // Refresh the combo
                        if (ThemeCombo is { } thCombo)
                        {
                            // ItemsSource is set to null before the new list is assigned, so the
                            // combo rebuilds its items and includes the imported theme.
                            thCombo.ItemsSource = null;
                            thCombo.ItemsSource = SettingsService.GetAvailableThemeInfos();
                            
                            // Select imported theme
                            foreach (var item in thCombo.ItemsSource.Cast<object>())
                            {
                                if (item is ListBoxItem li && li.Tag is string tag && tag == themeName)
                                {
                                    // Selecting the imported theme raises the theme combo's
                                    // SelectionChanged handler, which stores the name and applies
                                    // the theme.
                                    thCombo.SelectedItem = li;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A failed import shows the error text from ImportTheme, or "Unknown
                        // error" when none was given.
                        await Shell?.ShowAlertAsync("Import Failed", error ?? "Unknown error");
                    }
                }
            };

            this.FindControl<Button>("ExportThemeButton")!.Click += async (_, _) =>
            {
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel == null) return;

                var selectedTag = GetSelectedThemeName();
                
                string defaultName;
                // The tag "current" gets a suggested name chosen by the dark-mode state. Any other
                // tag has all whitespace removed, so "Solar Night" is suggested as
                // "SolarNight.theme".
                if (selectedTag == "current")
                {
                    defaultName = App.IsDarkMode ? "TelsarenForDark" : "TelsarenForLight";
                }
                else
                {
                    defaultName = System.Text.RegularExpressions.Regex.Replace(selectedTag, @"\s+", "");
                }

                var result = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Export Theme",
                    SuggestedFileName = defaultName + ".theme",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("Telsaren Theme File")
                        {
                            Patterns = new[] { "*.theme" }
                        }
                    }
                });

                // A null result means the save dialog was cancelled, and nothing is exported.
                if (result != null)
                {
                    if (!SettingsService.ExportTheme(selectedTag, result.Path.LocalPath, out var error))
                    {
                        await Shell?.ShowAlertAsync("Export Failed", error ?? "Unknown error");
                    }
                }
            };

            this.FindControl<Button>("AddRemoteTargetButton")!.Click += async (_, _) =>
            {
                var address = this.FindControl<TextBox>("RemoteAddressBox")!.Text?.Trim();
                // A blank or whitespace address stops here with an error, before any network probe
                // is made.
                if (string.IsNullOrEmpty(address))
                {
                    await ShowAddTargetError("Enter an IP address or hostname to add.");
                    return;
                }
                // The device must answer with a public key; a null key stops the add with an
                // error, and nothing is pinned or saved.
                var deviceKey = await ProbeDevicePublicKeyAsync(address);
                if (deviceKey is null)
                {
                    await ShowAddTargetError("Could not reach that device's Telsaren Agent. Check the address and that the device is on.");
                    return;
                }
                var name = this.FindControl<TextBox>("RemoteNameBox")!.Text?.Trim();
                var portText = this.FindControl<TextBox>("RemotePortBox")!.Text?.Trim();
                var shared = this.FindControl<CheckBox>("RemoteSharedCheck")!.IsChecked == true;
                var target = new Telsaren.StdLib.Shared.DebugTarget
                {
                    Address = address,
                    Source = Telsaren.StdLib.Shared.DebugTargetSource.UserAdded,
                    DeviceName = string.IsNullOrWhiteSpace(name) ? address : name,
                };
                // The port is set only if it parses and lies between 1 and 65535; otherwise the
                // target keeps its default port.
                if (int.TryParse(portText, out var port) && port is >= 1 and <= 65535)
                    target.Port = port;
                // Host takes the Id of a discovered device whose public key matches exactly, using
                // an ordinal comparison. With no match, Host keeps its current value.
                target.Host = device_controller.DiscoveredDevices.ToArray()
                    .FirstOrDefault(d => string.Equals(d.PublicKey, deviceKey, StringComparison.Ordinal))?.Id
                    ?? target.Host;
                // Pinned by device key, so adding the same device again replaces its earlier
                // entry.
                DebuggerWorkspaceSession.PinnedIdentities[deviceKey] = target;
                // The shared branch runs only when the box is checked and a project folder with a
                // non-empty path is open; otherwise the target is only pinned for this session.
                if (shared && Workspace?.ProjectFolder is { Length: > 0 } projectFolder)
                {
                    target.Host = "this-project:" + projectFolder;
                    target.Source = Telsaren.StdLib.Shared.DebugTargetSource.ProjectShared;
                    // Existing project entries are matched by address, ignoring case. A new
                    // address saves this target; a known one has its name, pairing, token and
                    // source updated, then is saved.
                    var existing = Telsaren.StdLib.Shared.DebugTargetsStore.Load(projectFolder).Targets
                        .FirstOrDefault(t => string.Equals(t.Address, address, StringComparison.OrdinalIgnoreCase));
                    if (existing is null)
                        Telsaren.StdLib.Shared.DebugTargetsStore.Save(projectFolder, Telsaren.StdLib.Shared.DebugWireProtocol.TelsarenDebugPort, _ => target);
                    else
                    {
                        existing.DeviceName = target.DeviceName;
                        existing.UseSecurePairing = target.UseSecurePairing;
                        existing.AuthToken = target.AuthToken;
                        existing.Source = Telsaren.StdLib.Shared.DebugTargetSource.ProjectShared;
                        Telsaren.StdLib.Shared.DebugTargetsStore.Save(projectFolder, Telsaren.StdLib.Shared.DebugWireProtocol.TelsarenDebugPort, store => existing);
                    }
                }
                // The input fields are cleared only after a successful add; the error paths above
                // return earlier and keep what the user typed.
                this.FindControl<TextBox>("RemoteAddressBox")!.Text = "";
                this.FindControl<TextBox>("RemoteNameBox")!.Text = "";
                this.FindControl<TextBox>("RemotePortBox")!.Text = "";
                this.FindControl<CheckBox>("RemoteSharedCheck")!.IsChecked = false;
                RefreshDebugTargetsUI();
            };
        }
    }
}
