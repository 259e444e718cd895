/*
 * Builds the settings window. The constructor loads the XAML layout, fetches the named controls
 * and copies the current values from _preferences into them. It then subscribes handlers that
 * write each user edit back into _preferences and persist it at once through
 * PreferencesService.Save. The shared _suppressSave flag is raised whenever controls are filled
 * from code, so handlers that check it neither write back nor save. Two helpers attach handlers to
 * other parts of the window: one routes a colour row's swatch, hex box, reset button and style
 * toggles to per-row helpers, and the other sends an external agent's permission choices to
 * _externalAgentPairingStore.
 */
using System;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using Telsaren.AppThemes;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.ExternalAgents;

namespace Telsaren.Studio.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The order of steps matters here. The layout must be loaded before any FindControl
        /// lookup, and each control is filled before its handler is attached, so the initial fill
        /// never runs the save path of the handlers below.
        /// </summary>
        public SettingsWindow()
        {
            // Creates the controls named in the XAML; every FindControl call below depends on this
            // having run first.
            AvaloniaXamlLoader.Load(this);

            // Each lookup uses the null-forgiving operator, so a name missing from the XAML yields
            // null here and only fails with a NullReferenceException when that control is first
            // used.
            var themeCombo = this.FindControl<ComboBox>("ThemeCombo")!;
            var fontCombo = this.FindControl<ComboBox>("FontCombo")!;
            var fontSizeUpDown = this.FindControl<NumericUpDown>("FontSizeUpDown")!;
            var consoleFontCombo = this.FindControl<ComboBox>("ConsoleFontCombo")!;
            var consoleFontSizeUpDown = this.FindControl<NumericUpDown>("ConsoleFontSizeUpDown")!;
            var showOperatingSystemMessages = this.FindControl<CheckBox>("ShowOperatingSystemMessages")!;
            var liveErrorChecking = this.FindControl<CheckBox>("LiveErrorChecking")!;
            var autocompleteInComments = this.FindControl<CheckBox>("AutocompleteInComments")!;
            var autoInsertMethodCompletionParentheses = this.FindControl<CheckBox>("AutoInsertMethodCompletionParentheses")!;
            var automaticRefactoring = this.FindControl<CheckBox>("AutomaticRefactoring")!;
            var expandMethodMetadata = this.FindControl<CheckBox>("ExpandMethodMetadata")!;
            var boldImplementedMemberNames = this.FindControl<CheckBox>("BoldImplementedMemberNames")!;
            var showGutterTooltips = this.FindControl<CheckBox>("ShowGutterTooltips")!;
            var showHoverInfo = this.FindControl<CheckBox>("ShowHoverInfo")!;
            var showHoverDescriptions = this.FindControl<CheckBox>("ShowHoverDescriptions")!;
            var showParameterHintDescriptions = this.FindControl<CheckBox>("ShowParameterHintDescriptions")!;
            var showLineNumbers = this.FindControl<CheckBox>("ShowLineNumbers")!;
            var showInvisibleCharacters = this.FindControl<CheckBox>("ShowInvisibleCharacters")!;
            var highlightCurrentLine = this.FindControl<CheckBox>("HighlightCurrentLine")!;
            var highlightMatchingParentheses = this.FindControl<CheckBox>("HighlightMatchingParentheses")!;
            var clickableLinks = this.FindControl<CheckBox>("ClickableLinks")!;
            var showWrapGuide = this.FindControl<CheckBox>("ShowWrapGuide")!;
            var wrapGuideColumnPanel = this.FindControl<StackPanel>("WrapGuideColumnPanel")!;
            var wrapGuideColumn = this.FindControl<NumericUpDown>("WrapGuideColumn")!;
            var enableCodeFolding = this.FindControl<CheckBox>("EnableCodeFolding")!;
            var autoFormat = this.FindControl<CheckBox>("AutoFormat")!;
            var convertXojoComments = this.FindControl<CheckBox>("ConvertXojoComments")!;
            var keywordCasingCombo = this.FindControl<ComboBox>("KeywordCasingCombo")!;
            var showDesignerControlTooltips = this.FindControl<CheckBox>("ShowDesignerControlTooltips")!;
            var snapLinesEnabled = this.FindControl<CheckBox>("SnapLinesEnabled")!;
            var showStartupSplash = this.FindControl<CheckBox>("ShowStartupSplash")!;
            var revealBuild = this.FindControl<CheckBox>("RevealBuild")!;
            var showDebuggerControlsInPanel = this.FindControl<CheckBox>("ShowDebuggerControlsInPanel")!;
            var restoreProjectWorkspace = this.FindControl<CheckBox>("RestoreProjectWorkspace")!;
            var defaultSolutionFileFormat = this.FindControl<ComboBox>("DefaultSolutionFileFormat")!;
            var newSolutionDirectoryBox = this.FindControl<TextBox>("NewSolutionDirectoryBox")!;
            var examplesCopyDirectoryBox = this.FindControl<TextBox>("ExamplesCopyDirectoryBox")!;
            var showGitIndicatorsInSolutionNavigator = this.FindControl<CheckBox>("ShowGitIndicatorsInSolutionNavigator")!;
            var showGitIndicatorsInEditorGutters = this.FindControl<CheckBox>("ShowGitIndicatorsInEditorGutters")!;
            var checkForUpdatesAutomatically = this.FindControl<CheckBox>("CheckForUpdatesAutomatically")!;
            var enableCrashRecovery = this.FindControl<CheckBox>("EnableCrashRecovery")!;
            var sendAnonymousUsageAnalytics = this.FindControl<CheckBox>("SendAnonymousUsageAnalytics")!;

            // The AI and external agent controls that follow are filled from
            // _preferences.AiSettings and _preferences.ExternalAgentAccess rather than from
            // top-level preference fields.
            var aiEnabledCheck = this.FindControl<CheckBox>("AiEnabledCheck")!;
            var aiAllowCodeEditingCheck = this.FindControl<CheckBox>("AiAllowCodeEditingCheck")!;
            var aiProviderCombo = this.FindControl<ComboBox>("AiProviderCombo")!;
            var aiBaseUrlBox = this.FindControl<TextBox>("AiBaseUrlBox")!;
            var aiApiKeyBox = this.FindControl<TextBox>("AiApiKeyBox")!;
            var aiEnableThinkingCheck = this.FindControl<CheckBox>("AiEnableThinkingCheck")!;
            var aiExpandThinkingCheck = this.FindControl<CheckBox>("AiExpandThinkingCheck")!;
            var aiShowToolCallsCheck = this.FindControl<CheckBox>("AiShowToolCallsCheck")!;
            var aiExpandToolCallsCheck = this.FindControl<CheckBox>("AiExpandToolCallsCheck")!;
            var aiMaximumOutputTokens = this.FindControl<NumericUpDown>("AiMaximumOutputTokens")!;
            var aiUseDefaultContextSizeCheck = this.FindControl<CheckBox>("AiUseDefaultContextSizeCheck")!;
            var aiContextSizeUpDown = this.FindControl<NumericUpDown>("AiContextSizeUpDown")!;
            var aiNoProviderInactivityTimeoutCheck = this.FindControl<CheckBox>("AiNoProviderInactivityTimeoutCheck")!;
            var aiProviderInactivityTimeoutUpDown = this.FindControl<NumericUpDown>("AiProviderInactivityTimeoutUpDown")!;
            var aiUseAutomaticWorkingContextCheck = this.FindControl<CheckBox>("AiUseAutomaticWorkingContextCheck")!;
            var aiWorkingContextTokensUpDown = this.FindControl<NumericUpDown>("AiWorkingContextTokensUpDown")!;
            var aiWorkingContextValuePanel = this.FindControl<StackPanel>("AiWorkingContextValuePanel")!;
            var aiMaximumProviderCalls = this.FindControl<NumericUpDown>("AiMaximumProviderCalls")!;
            var aiCumulativeInputLimitModeCombo = this.FindControl<ComboBox>("AiCumulativeInputLimitModeCombo")!;
            var aiFixedCumulativeInputTokensUpDown = this.FindControl<NumericUpDown>("AiFixedCumulativeInputTokensUpDown")!;
            var aiCustomInstructionsBox = this.FindControl<TextBox>("AiCustomInstructionsBox")!;
            var webSearchEnabledCheck = this.FindControl<CheckBox>("WebSearchEnabledCheck")!;
            var webSearchEngineCombo = this.FindControl<ComboBox>("WebSearchEngineCombo")!;
            var webSearchApiKeyBox = this.FindControl<TextBox>("WebSearchApiKeyBox")!;
            var allowExternalAgents = this.FindControl<CheckBox>("AllowExternalAgents")!;

            // Raised before the fill and lowered only after RefreshAiControls returns, so any
            // handler that checks the flag ignores the change events the fill causes.
            _suppressSave = true;
            // Maps the stored theme name to a combo index: "Dark" gives 1, "System" gives 2, and
            // any other value, null included, gives 0. The theme handler below maps these indices
            // back, with 0 becoming "Light".
            themeCombo.SelectedIndex = _preferences.Theme switch
            {
                "Dark" => 1,
                "System" => 2,
                _ => 0
            };
            // Receives the stored family string; the font handlers below store a chosen name with
            // ",monospace" appended, so a value saved from this window has the form
            // "Name,monospace".
            PopulateFontCombo(fontCombo, _preferences.EditorFontFamily);
            // NumericUpDown works in decimal, so the double size is cast here; the handler
            // converts back and uses 14 when the box is empty.
            fontSizeUpDown.Value = (decimal)_preferences.EditorFontSize;
            PopulateFontCombo(consoleFontCombo, _preferences.ConsoleFontFamily);
            consoleFontSizeUpDown.Value = (decimal)_preferences.ConsoleFontSize;
            showOperatingSystemMessages.IsChecked = _preferences.ShowOperatingSystemMessages;
            liveErrorChecking.IsChecked = _preferences.LiveErrorChecking;
            autocompleteInComments.IsChecked = _preferences.AutocompleteInComments;
            autoInsertMethodCompletionParentheses.IsChecked = _preferences.AutoInsertMethodCompletionParentheses;
            automaticRefactoring.IsChecked = _preferences.AutomaticRefactoring;
            expandMethodMetadata.IsChecked = _preferences.ExpandMethodMetadata;
            boldImplementedMemberNames.IsChecked = _preferences.BoldImplementedMemberNames;
            showGutterTooltips.IsChecked = _preferences.ShowGutterTooltips;
            showHoverInfo.IsChecked = _preferences.ShowHoverInfo;
            showHoverDescriptions.IsChecked = _preferences.ShowHoverDescriptions;
            // Hover descriptions only matter with hover info on, so the box is greyed out when
            // hover info is off; the showHoverInfo handler keeps this in step afterwards.
            showHoverDescriptions.IsEnabled = _preferences.ShowHoverInfo;
            showParameterHintDescriptions.IsChecked = _preferences.ShowParameterHintDescriptions;
            showLineNumbers.IsChecked = _preferences.ShowLineNumbers;
            showInvisibleCharacters.IsChecked = _preferences.ShowInvisibleCharacters;
            highlightCurrentLine.IsChecked = _preferences.HighlightCurrentLine;
            highlightMatchingParentheses.IsChecked = _preferences.HighlightMatchingParentheses;
            clickableLinks.IsChecked = _preferences.ClickableLinks;
            showWrapGuide.IsChecked = _preferences.ShowWrapGuide;
            // The column field is editable only while the wrap guide is shown; the showWrapGuide
            // handler updates this on each toggle.
            wrapGuideColumnPanel.IsEnabled = _preferences.ShowWrapGuide;
            wrapGuideColumn.Value = _preferences.WrapGuideColumn;
            enableCodeFolding.IsChecked = _preferences.EnableCodeFolding;
            autoFormat.IsChecked = _preferences.AutoFormat;
            convertXojoComments.IsChecked = _preferences.ConvertXojoComments;
            // Only the exact string "lower" selects index 1; any other stored casing, including
            // different capitalisation, shows index 0.
            keywordCasingCombo.SelectedIndex = _preferences.KeywordCasing == "lower" ? 1 : 0;
            showDesignerControlTooltips.IsChecked = _preferences.ShowDesignerControlTooltips;
            snapLinesEnabled.IsChecked = _preferences.SnapLinesEnabled;
            showStartupSplash.IsChecked = _preferences.ShowStartupSplash;
            revealBuild.IsChecked = _preferences.RevealBuild;
            showDebuggerControlsInPanel.IsChecked = _preferences.ShowDebuggerControlsInPanel;
            restoreProjectWorkspace.IsChecked = _preferences.RestoreProjectWorkspace;
            // Index 1 stands for PreferencesService.SlnxFileFormat; every other stored format
            // shows index 0.
            defaultSolutionFileFormat.SelectedIndex = _preferences.DefaultSolutionFileFormat == PreferencesService.SlnxFileFormat ? 1 : 0;
            newSolutionDirectoryBox.Text = _preferences.NewSolutionDirectory;
            examplesCopyDirectoryBox.Text = _preferences.ExamplesCopyDirectory;
            showGitIndicatorsInSolutionNavigator.IsChecked = _preferences.ShowGitIndicatorsInSolutionNavigator;
            showGitIndicatorsInEditorGutters.IsChecked = _preferences.ShowGitIndicatorsInEditorGutters;
            checkForUpdatesAutomatically.IsChecked = _preferences.CheckForUpdatesAutomatically;
            enableCrashRecovery.IsChecked = _preferences.EnableCrashRecovery;
            sendAnonymousUsageAnalytics.IsChecked = _preferences.SendAnonymousUsageAnalytics;
            aiEnabledCheck.IsChecked = _preferences.AiSettings.Enabled;
            aiAllowCodeEditingCheck.IsChecked = _preferences.AiSettings.AllowCodeEditing;
            // ActiveConnection is read with ?., so with no active connection the comparison is
            // false and index 0 is shown, and the two text boxes below fall back to empty strings.
            aiProviderCombo.SelectedIndex = _preferences.AiSettings.ActiveConnection?.Provider == Telsaren.Studio.Models.AiProvider.Anthropic ? 1 : 0;
            aiBaseUrlBox.Text = _preferences.AiSettings.ActiveConnection?.BaseUrl ?? "";
            aiApiKeyBox.Text = _preferences.AiSettings.ActiveConnection?.ApiKey ?? "";
            aiEnableThinkingCheck.IsChecked = _preferences.AiSettings.EnableThinking;
            aiExpandThinkingCheck.IsChecked = _preferences.AiSettings.ExpandThinking;
            aiShowToolCallsCheck.IsChecked = _preferences.AiSettings.ShowToolCalls;
            aiExpandToolCallsCheck.IsChecked = _preferences.AiSettings.ExpandToolCalls;
            aiMaximumOutputTokens.Value = _preferences.AiSettings.MaximumOutputTokens;
            // The box is worded the opposite way to the setting: it is checked when
            // UseExplicitContextSize is false.
            aiUseDefaultContextSizeCheck.IsChecked = !_preferences.AiSettings.UseExplicitContextSize;
            aiContextSizeUpDown.Value = (decimal)_preferences.AiSettings.ContextTokens;
            // A stored timeout of 0 seconds checks the no-timeout box; the up-down below still
            // receives that 0.
            aiNoProviderInactivityTimeoutCheck.IsChecked = _preferences.AiSettings.ProviderInactivityTimeoutSeconds == 0;
            aiProviderInactivityTimeoutUpDown.Value = (decimal)_preferences.AiSettings.ProviderInactivityTimeoutSeconds;
            aiUseAutomaticWorkingContextCheck.IsChecked = _preferences.AiSettings.UseAutomaticWorkingContext;
            aiWorkingContextTokensUpDown.Value = (decimal)_preferences.AiSettings.WorkingContextTokens;
            // The token field is editable only when the automatic working context is off.
            aiWorkingContextValuePanel.IsEnabled = !_preferences.AiSettings.UseAutomaticWorkingContext;
            aiMaximumProviderCalls.Value = _preferences.AiSettings.MaximumProviderCallsPerRun;
            // FollowContextSize is index 0 and any other mode is index 1, while the fixed-token
            // field is enabled only for FixedSize; for example FixedSize gives index 1 with the
            // field enabled.
            aiCumulativeInputLimitModeCombo.SelectedIndex = _preferences.AiSettings.ContextLimitMode == AiContextLimitMode.FollowContextSize ? 0 : 1;
            aiFixedCumulativeInputTokensUpDown.Value = (decimal)_preferences.AiSettings.FixedCumulativeInputTokens;
            aiFixedCumulativeInputTokensUpDown.IsEnabled = _preferences.AiSettings.ContextLimitMode == AiContextLimitMode.FixedSize;
            aiCustomInstructionsBox.Text = _preferences.AiSettings.CustomInstructions;
            webSearchEnabledCheck.IsChecked = _preferences.AiSettings.WebSearchEnabled;
            // Brave is index 1; any other engine shows index 0.
            webSearchEngineCombo.SelectedIndex = _preferences.AiSettings.WebSearchEngine == WebSearchEngine.Brave ? 1 : 0;
            webSearchApiKeyBox.Text = _preferences.AiSettings.WebSearchApiKey;
            allowExternalAgents.IsChecked = _preferences.ExternalAgentAccess.Enabled;
            // Both helpers run while _suppressSave is still set, so control changes they make are
            // not treated as user edits.
            PopulateExternalAgentTransports();
            RefreshAiControls();
            _suppressSave = false;

            // Unlike the other handlers, this one neither writes _preferences nor calls
            // PreferencesService.Save; it hands the theme name to App.SetTheme.
            themeCombo.SelectionChanged += (_, _) =>
            {
                if (_suppressSave) return;
                // Index 0, or -1 when nothing is selected, falls through to "Light".
                string theme = themeCombo.SelectedIndex switch
                {
                    1 => "Dark",
                    2 => "System",
                    _ => "Light"
                };
                App.SetTheme(theme);
            };
            fontCombo.SelectionChanged += (_, _) =>
            {
                if (_suppressSave) return;
                // SelectedItem is cast with as, so a non-string item becomes null and is ignored,
                // as is any entry beginning with the "───" run; picking either leaves the stored
                // font unchanged. A name such as "Consolas" is stored as "Consolas,monospace", a
                // comma-separated list whose second entry is the generic fallback.
                var font = fontCombo.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(font) || font.StartsWith("───")) return;
                _preferences.EditorFontFamily = font + ",monospace";
                PreferencesService.Save(_preferences);
            };
            // Reads Text rather than SelectedItem, so a name typed into the combo is saved when
            // focus leaves. It applies the same filters and suffix as the selection handler, so
            // both paths can save the same value.
            fontCombo.LostFocus += (_, _) =>
            {
                if (_suppressSave) return;
                var font = fontCombo.Text;
                if (string.IsNullOrWhiteSpace(font) || font.StartsWith("───")) return;
                _preferences.EditorFontFamily = font + ",monospace";
                PreferencesService.Save(_preferences);
            };
            fontSizeUpDown.ValueChanged += (_, _) =>
            {
                if (_suppressSave) return;
                // An empty box yields null and 14 is used instead; the decimal is converted back
                // to the double the preferences hold.
                _preferences.EditorFontSize = (double)(fontSizeUpDown.Value ?? 14m);
                PreferencesService.Save(_preferences);
            };
            // Writes the defaults into _preferences first, then refills the controls with
            // _suppressSave raised, so the selection and value events caused by the refill do not
            // run the handlers above. It then saves once.
            this.FindControl<Button>("ResetEditorFontButton")!.Click += (_, _) =>
            {
                // A freshly constructed Preferences carries the default values; only its two
                // editor font fields are used.
                var defaults = new Preferences();
                _preferences.EditorFontFamily = defaults.EditorFontFamily;
                _preferences.EditorFontSize = defaults.EditorFontSize;
                _suppressSave = true;
                PopulateFontCombo(fontCombo, defaults.EditorFontFamily);
                fontSizeUpDown.Value = (decimal)defaults.EditorFontSize;
                _suppressSave = false;
                PreferencesService.Save(_preferences);
            };
            consoleFontCombo.SelectionChanged += (_, _) =>
            {
                if (_suppressSave) return;
                var font = consoleFontCombo.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(font) || font.StartsWith("───")) return;
                _preferences.ConsoleFontFamily = font + ",monospace";
                PreferencesService.Save(_preferences);
            };
            consoleFontCombo.LostFocus += (_, _) =>
            {
                if (_suppressSave) return;
                var font = consoleFontCombo.Text;
                if (string.IsNullOrWhiteSpace(font) || font.StartsWith("───")) return;
                _preferences.ConsoleFontFamily = font + ",monospace";
                PreferencesService.Save(_preferences);
            };
            consoleFontSizeUpDown.ValueChanged += (_, _) =>
            {
                if (_suppressSave) return;
                // An empty console size box falls back to 13.
                _preferences.ConsoleFontSize = (double)(consoleFontSizeUpDown.Value ?? 13m);
                PreferencesService.Save(_preferences);
            };
            showOperatingSystemMessages.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                // IsChecked is a nullable bool; comparing with true turns an indeterminate null
                // state into false. Every checkbox handler below uses the same pattern.
                _preferences.ShowOperatingSystemMessages = showOperatingSystemMessages.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            // Same sequence as the editor font reset, applied to the console font family and size.
            this.FindControl<Button>("ResetConsoleFontButton")!.Click += (_, _) =>
            {
                var defaults = new Preferences();
                _preferences.ConsoleFontFamily = defaults.ConsoleFontFamily;
                _preferences.ConsoleFontSize = defaults.ConsoleFontSize;
                _suppressSave = true;
                PopulateFontCombo(consoleFontCombo, defaults.ConsoleFontFamily);
                consoleFontSizeUpDown.Value = (decimal)defaults.ConsoleFontSize;
                _suppressSave = false;
                PreferencesService.Save(_preferences);
            };
            liveErrorChecking.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.LiveErrorChecking = liveErrorChecking.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            autocompleteInComments.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.AutocompleteInComments = autocompleteInComments.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            autoInsertMethodCompletionParentheses.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.AutoInsertMethodCompletionParentheses = autoInsertMethodCompletionParentheses.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            automaticRefactoring.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.AutomaticRefactoring = automaticRefactoring.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            expandMethodMetadata.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.ExpandMethodMetadata = expandMethodMetadata.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            boldImplementedMemberNames.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.BoldImplementedMemberNames = boldImplementedMemberNames.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            showGutterTooltips.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.ShowGutterTooltips = showGutterTooltips.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            showHoverInfo.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.ShowHoverInfo = showHoverInfo.IsChecked == true;
                // Keeps the descriptions box enabled only while hover info is on, matching the
                // state set during the fill.
                showHoverDescriptions.IsEnabled = showHoverInfo.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            showHoverDescriptions.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.ShowHoverDescriptions = showHoverDescriptions.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            showParameterHintDescriptions.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.ShowParameterHintDescriptions = showParameterHintDescriptions.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            showLineNumbers.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.ShowLineNumbers = showLineNumbers.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            showInvisibleCharacters.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.ShowInvisibleCharacters = showInvisibleCharacters.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            highlightCurrentLine.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.HighlightCurrentLine = highlightCurrentLine.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            highlightMatchingParentheses.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.HighlightMatchingParentheses = highlightMatchingParentheses.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            clickableLinks.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.ClickableLinks = clickableLinks.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            showWrapGuide.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.ShowWrapGuide = showWrapGuide.IsChecked == true;
                // Enables the column panel only while the guide is shown, matching the state set
                // during the fill.
                wrapGuideColumnPanel.IsEnabled = showWrapGuide.IsChecked == true;
                PreferencesService.Save(_preferences);
            };
            wrapGuideColumn.ValueChanged += (_, _) =>
            {
                if (_suppressSave) return;
                // An empty box gives 80; the cast to int truncates any fraction, so 80.9 becomes
                // 80.
                _preferences.WrapGuideColumn = (int)(wrapGuideColumn.Value ?? 80m);
                PreferencesService.Save(_preferences);
            };
            enableCodeFolding.IsCheckedChanged += (_, _) =>
            {
                if (_suppressSave) return;
                _preferences.EnableCodeFolding = enableCodeFolding.IsChecked == true;
                PreferencesService.Save(_preferences);
            };

            // This button does not check _suppressSave, and the result of PrepareAiEdit(false) is
            // not used. The settings are saved only when CompleteCodeEditingReview returns true
            // for the approved connection ids, and the AI controls are refreshed either way.
            this.FindControl<Button>("AiReviewCodeEditingButton")!.Click += (_, _) =>
            {
                PrepareAiEdit(false);
                if (_preferences.AiSettings.CompleteCodeEditingReview(GetApprovedAiConnectionIds()))
                    SaveAiPreferences();
                RefreshAiControls();
            };
            aiAllowCodeEditingCheck.IsCheckedChanged += (_, _) =>
            {
                // The || short-circuits, so PrepareAiEdit is not called while controls are being
                // filled; a false result from it also stops the handler.
                if (_suppressSave || !PrepareAiEdit(true)) return;
                var connection = EditedAiConnection;
                // Nothing is written when there is no edited connection, or when that connection
                // still needs a code-editing review.
                if (connection == null || connection.NeedsCodeEditingReview) return;
                connection.AllowCodeEditing = aiAllowCodeEditingCheck.IsChecked == true;
                SaveAiPreferences();
            };
        }

        /// <summary>
        /// Wires one colour row's controls to row-level helpers and passes the same row to each, so
        /// every handler acts on that row; the method itself only subscribes and changes no state.
        /// </summary>
        private void AttachColourRowHandlers(ColourRow row, Button swatchButton, TextBox hexBox, Button resetButton,
            ToggleButton boldToggle, ToggleButton italicToggle, ToggleButton underlineToggle)
        {
            swatchButton.Click += (_, _) => ShowColourPickerFlyout(row);
            // Enter and losing focus both commit the hex text through ApplyHexBoxValue, so the
            // value is applied whichever way the user leaves the box.
            hexBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                    ApplyHexBoxValue(row);
            };
            hexBox.LostFocus += (_, _) => ApplyHexBoxValue(row);
            resetButton.Click += (_, _) => ResetSingleColour(row);
            // All three style toggles share one handler, which receives the row rather than the
            // toggle that was clicked.
            boldToggle.Click += (_, _) => ApplyTokenStyleChange(row);
            italicToggle.Click += (_, _) => ApplyTokenStyleChange(row);
            underlineToggle.Click += (_, _) => ApplyTokenStyleChange(row);
        }

        /// <summary>
        /// Subscribes each CheckBox that is a direct child of the panel when this runs; checkboxes
        /// added later get no handler. Each handler sends the client's whole permission set, not
        /// just the permission that was toggled.
        /// </summary>
        private void AttachExternalAgentPermissionHandlers(Panel permissionPanel, ExternalAgentClient client)
        {
            foreach (var permissionCheck in permissionPanel.Children.OfType<CheckBox>())
            {
                // The handler is an async lambda on an event, so the checkbox has already changed
                // by the time the store update finishes.
                permissionCheck.IsCheckedChanged += async (_, _) =>
                {
                    // Skipped while the client list is being refreshed, so checkboxes set from the
                    // store are not sent back to it.
                    if (_refreshingExternalAgentClients) return;
                    // Rebuilds the set from every checked box, using each box's Tag as the
                    // permission name, always adds "ReadWorkspace", and removes duplicates by
                    // ordinal comparison. For example, checked tags "A" and "ReadWorkspace" give
                    // ["A", "ReadWorkspace"], and no checked boxes give ["ReadWorkspace"].
                    var permissions = permissionPanel.Children.OfType<CheckBox>()
                        .Where(control => control.IsChecked == true)
                        .Select(control => (string)control.Tag!)
                        .Append("ReadWorkspace")
                        .Distinct(StringComparer.Ordinal)
                        .ToArray();
                    try
                    {
                        // The update cannot be cancelled; on success the status text states that
                        // the change takes effect on the next call.
                        await _externalAgentPairingStore.UpdatePermissionsAsync(client.ClientId, permissions, CancellationToken.None);
                        this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text =
                            $"Updated permissions for {client.DisplayName}. Changes apply to the next call.";
                    }
                    catch
                    {
                        // Any exception from the update lands here. The status line reports the
                        // failure and the client list is then reloaded, and an exception thrown by
                        // that reload is not caught by this handler.
                        this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text =
                            $"Telsaren Studio could not update permissions for {client.DisplayName}.";
                        await RefreshExternalAgentClientsAsync();
                    }
                };
            }
        }
    }
}
