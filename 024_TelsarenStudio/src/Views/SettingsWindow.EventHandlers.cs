/*
 * Caches the settings window's controls in readonly fields and subscribes each preference handler
 * to its control. The constructor first copies every control reference from the owner and only
 * then attaches handlers, so any handler that fires finds its fields already set. Check boxes are
 * wired to IsCheckedChanged, combo boxes to SelectionChanged, numeric boxes to ValueChanged and
 * text boxes to LostFocus. As a result, most text edits are acted on only when focus leaves a box,
 * while the license box reacts to every edit. A few controls are reached through owner rather than
 * through a field.
 */
using Avalonia.Controls;

namespace Telsaren.Studio.Views;

// The fields and constructor of SettingsWindow.PreferenceHandlers.cs's SettingsEventHandlers: each control its handlers read,
// taken from the window's markup, and each handler subscribed to its control's event.
public partial class SettingsWindow
{
    private sealed partial class SettingsEventHandlers
    {
        /// <summary>
        /// The owning window; the constructor reads AiModelCombo, LicenseKeyBox and
        /// ResetAiMaximumOutputTokensButton through it instead of keeping fields for them.
        /// </summary>
        private readonly SettingsWindow owner;
        /// <summary>
        /// These fields are readonly and assigned once, so they keep pointing at the controls that
        /// existed when this object was built; the owner's named controls must already be created
        /// by then.
        /// </summary>
        private readonly TextBox aiApiKeyBox;
        private readonly TextBox aiBaseUrlBox;
        private readonly NumericUpDown aiContextSizeUpDown;
        private readonly ComboBox aiCumulativeInputLimitModeCombo;
        private readonly TextBox aiCustomInstructionsBox;
        private readonly CheckBox aiEnabledCheck;
        private readonly CheckBox aiExpandThinkingCheck;
        private readonly CheckBox aiExpandToolCallsCheck;
        private readonly NumericUpDown aiFixedCumulativeInputTokensUpDown;
        private readonly NumericUpDown aiMaximumOutputTokens;
        private readonly NumericUpDown aiMaximumProviderCalls;
        private readonly CheckBox aiNoProviderInactivityTimeoutCheck;
        private readonly ComboBox aiProviderCombo;
        private readonly NumericUpDown aiProviderInactivityTimeoutUpDown;
        private readonly CheckBox aiShowToolCallsCheck;
        private readonly CheckBox aiUseAutomaticWorkingContextCheck;
        private readonly CheckBox aiUseDefaultContextSizeCheck;
        private readonly NumericUpDown aiWorkingContextTokensUpDown;
        private readonly StackPanel aiWorkingContextValuePanel;
        private readonly CheckBox autoFormat;
        private readonly CheckBox checkForUpdatesAutomatically;
        private readonly CheckBox convertXojoComments;
        private readonly ComboBox defaultSolutionFileFormat;
        private readonly CheckBox enableCrashRecovery;
        private readonly TextBox examplesCopyDirectoryBox;
        private readonly ComboBox keywordCasingCombo;
        private readonly TextBox newSolutionDirectoryBox;
        private readonly CheckBox restoreProjectWorkspace;
        private readonly CheckBox revealBuild;
        private readonly CheckBox sendAnonymousUsageAnalytics;
        private readonly CheckBox showDebuggerControlsInPanel;
        private readonly CheckBox showDesignerControlTooltips;
        private readonly CheckBox showGitIndicatorsInEditorGutters;
        private readonly CheckBox showGitIndicatorsInSolutionNavigator;
        private readonly CheckBox showStartupSplash;
        private readonly CheckBox snapLinesEnabled;
        private readonly TextBox webSearchApiKeyBox;
        private readonly CheckBox webSearchEnabledCheck;
        private readonly ComboBox webSearchEngineCombo;

        internal SettingsEventHandlers(SettingsWindow owner)
        {
            this.owner = owner;
            aiApiKeyBox = owner.AiApiKeyBox;
            aiBaseUrlBox = owner.AiBaseUrlBox;
            aiContextSizeUpDown = owner.AiContextSizeUpDown;
            aiCumulativeInputLimitModeCombo = owner.AiCumulativeInputLimitModeCombo;
            aiCustomInstructionsBox = owner.AiCustomInstructionsBox;
            aiEnabledCheck = owner.AiEnabledCheck;
            aiExpandThinkingCheck = owner.AiExpandThinkingCheck;
            aiExpandToolCallsCheck = owner.AiExpandToolCallsCheck;
            aiFixedCumulativeInputTokensUpDown = owner.AiFixedCumulativeInputTokensUpDown;
            // Some field names drop the window member's suffix: aiMaximumOutputTokens holds
            // AiMaximumOutputTokensUpDown, and the non-AI check boxes and combo boxes below lose
            // Check or Combo.
            aiMaximumOutputTokens = owner.AiMaximumOutputTokensUpDown;
            aiMaximumProviderCalls = owner.AiMaximumProviderCallsUpDown;
            aiNoProviderInactivityTimeoutCheck = owner.AiNoProviderInactivityTimeoutCheck;
            aiProviderCombo = owner.AiProviderCombo;
            aiProviderInactivityTimeoutUpDown = owner.AiProviderInactivityTimeoutUpDown;
            aiShowToolCallsCheck = owner.AiShowToolCallsCheck;
            aiUseAutomaticWorkingContextCheck = owner.AiUseAutomaticWorkingContextCheck;
            aiUseDefaultContextSizeCheck = owner.AiUseDefaultContextSizeCheck;
            aiWorkingContextTokensUpDown = owner.AiWorkingContextTokensUpDown;
            aiWorkingContextValuePanel = owner.AiWorkingContextValuePanel;
            autoFormat = owner.AutoFormatCheck;
            checkForUpdatesAutomatically = owner.CheckForUpdatesAutomaticallyCheck;
            convertXojoComments = owner.ConvertXojoCommentsCheck;
            defaultSolutionFileFormat = owner.DefaultSolutionFileFormatCombo;
            enableCrashRecovery = owner.EnableCrashRecoveryCheck;
            examplesCopyDirectoryBox = owner.ExamplesCopyDirectoryBox;
            keywordCasingCombo = owner.KeywordCasingCombo;
            newSolutionDirectoryBox = owner.NewSolutionDirectoryBox;
            restoreProjectWorkspace = owner.RestoreProjectWorkspaceCheck;
            revealBuild = owner.RevealBuildCheck;
            sendAnonymousUsageAnalytics = owner.SendAnonymousUsageAnalyticsCheck;
            showDebuggerControlsInPanel = owner.ShowDebuggerControlsInPanelCheck;
            showDesignerControlTooltips = owner.ShowDesignerControlTooltipsCheck;
            showGitIndicatorsInEditorGutters = owner.ShowGitIndicatorsInEditorGuttersCheck;
            showGitIndicatorsInSolutionNavigator = owner.ShowGitIndicatorsInSolutionNavigatorCheck;
            showStartupSplash = owner.ShowStartupSplashCheck;
            snapLinesEnabled = owner.SnapLinesEnabledCheck;
            webSearchApiKeyBox = owner.WebSearchApiKeyBox;
            webSearchEnabledCheck = owner.WebSearchEnabledCheck;
            webSearchEngineCombo = owner.WebSearchEngineCombo;
            // Handlers named Click are wired to IsCheckedChanged, which fires whenever IsChecked
            // changes, including changes made from code, not only user clicks.
            autoFormat.IsCheckedChanged += OnAutoFormatClick;
            convertXojoComments.IsCheckedChanged += OnConvertXojoCommentsClick;
            // SelectionChanged also fires when the selection is set from code.
            keywordCasingCombo.SelectionChanged += OnKeywordCasingSelectionChanged;
            showDesignerControlTooltips.IsCheckedChanged += OnShowDesignerControlTooltipsClick;
            snapLinesEnabled.IsCheckedChanged += OnSnapLinesEnabledClick;
            showStartupSplash.IsCheckedChanged += OnShowStartupSplashClick;
            revealBuild.IsCheckedChanged += OnRevealBuildClick;
            showDebuggerControlsInPanel.IsCheckedChanged += OnShowDebuggerControlsInPanelClick;
            restoreProjectWorkspace.IsCheckedChanged += OnRestoreProjectWorkspaceClick;
            defaultSolutionFileFormat.SelectionChanged += OnDefaultSolutionFileFormatSelectionChanged;
            // The directory boxes commit on LostFocus, so a typed path is acted on once focus
            // leaves the box rather than on each keystroke.
            newSolutionDirectoryBox.LostFocus += OnNewSolutionDirectoryLostFocus;
            examplesCopyDirectoryBox.LostFocus += OnExamplesCopyDirectoryLostFocus;
            showGitIndicatorsInSolutionNavigator.IsCheckedChanged += OnShowGitIndicatorsInSolutionNavigatorClick;
            showGitIndicatorsInEditorGutters.IsCheckedChanged += OnShowGitIndicatorsInEditorGuttersClick;
            checkForUpdatesAutomatically.IsCheckedChanged += OnCheckForUpdatesAutomaticallyClick;
            enableCrashRecovery.IsCheckedChanged += OnEnableCrashRecoveryClick;
            sendAnonymousUsageAnalytics.IsCheckedChanged += OnSendAnonymousUsageAnalyticsClick;
            aiEnabledCheck.IsCheckedChanged += OnAiEnabledClick;
            aiProviderCombo.SelectionChanged += OnAiProviderSelectionChanged;
            aiBaseUrlBox.LostFocus += OnAiBaseUrlLostFocus;
            aiApiKeyBox.LostFocus += OnAiApiKeyLostFocus;
            // AiModelCombo has no cached field. It listens for both a selection change and focus
            // loss, so either one can commit the model.
            owner.AiModelCombo.SelectionChanged += OnAiModelSelectionChanged;
            owner.AiModelCombo.LostFocus += OnAiModelLostFocus;
            aiExpandThinkingCheck.IsCheckedChanged += OnAiExpandThinkingClick;
            aiShowToolCallsCheck.IsCheckedChanged += OnAiShowToolCallsClick;
            aiExpandToolCallsCheck.IsCheckedChanged += OnAiExpandToolCallsClick;
            // ValueChanged on a NumericUpDown fires for every change, including each spinner step
            // and any value set from code.
            aiMaximumOutputTokens.ValueChanged += OnAiMaximumOutputTokensChanged;
            // Each check box and the numeric box it pairs with are wired separately: the
            // use-default check and the context size, the no-timeout check and the timeout, and
            // the automatic working-context check and its token count.
            aiUseDefaultContextSizeCheck.IsCheckedChanged += OnAiUseDefaultContextSizeClick;
            aiContextSizeUpDown.ValueChanged += OnAiContextSizeChanged;
            aiNoProviderInactivityTimeoutCheck.IsCheckedChanged += OnAiNoProviderInactivityTimeoutClick;
            aiProviderInactivityTimeoutUpDown.ValueChanged += OnAiProviderInactivityTimeoutChanged;
            aiUseAutomaticWorkingContextCheck.IsCheckedChanged += OnAiUseAutomaticWorkingContextClick;
            aiWorkingContextTokensUpDown.ValueChanged += OnAiWorkingContextTokensChanged;
            aiMaximumProviderCalls.ValueChanged += OnAiMaximumProviderCallsChanged;
            aiCumulativeInputLimitModeCombo.SelectionChanged += OnAiCumulativeInputLimitModeSelectionChanged;
            aiFixedCumulativeInputTokensUpDown.ValueChanged += OnAiFixedCumulativeInputTokensChanged;
            // Custom instructions, like the other text boxes, commit on focus loss.
            aiCustomInstructionsBox.LostFocus += OnAiCustomInstructionsLostFocus;
            webSearchEnabledCheck.IsCheckedChanged += OnWebSearchEnabledClick;
            webSearchEngineCombo.SelectionChanged += OnWebSearchEngineSelectionChanged;
            // The license box uses TextChanged, so its handler runs on every edit rather than on
            // focus loss.
            owner.LicenseKeyBox.TextChanged += OnLicenseTextChanged;
            // The reset button is subscribed through owner and has no field.
            owner.ResetAiMaximumOutputTokensButton.Click += OnResetAiMaximumOutputTokensClick;
        }
    }
}
