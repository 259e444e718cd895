/*
 * Copies saved preferences into the settings window's controls and writes analyser warning choices
 * back to the preferences. PopulateControls reads `_preferences` and sets each control found by
 * name. It hands fonts, web browsers, analyser warnings, AI, syntax colours and remote targets to
 * helper methods. PopulateAnalyserControls builds the `_warningCategoryCheckBoxes` table, which
 * WireAnalyserEventHandlers and SaveAnalyserWarningPreferences both loop over, so it has to run
 * before either of them. Saving stores only the categories whose checkbox differs from that
 * category's default, and it does nothing while `_suppressSave` is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Telsaren.Compiler;
using Telsaren.AppThemes;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.ViewModels;
using Telsaren.WorkerProtocol;

namespace Telsaren.Studio.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Every FindControl result is null-forgiven, so if a named control is renamed or removed in
    /// the XAML, this method throws a NullReferenceException at that line.
    /// </summary>
    private void PopulateControls()
    {
        this.FindControl<CheckBox>("AllowExternalAgentsCheck")!.IsChecked =
            _preferences.AllowExternalAgents;
        this.FindControl<TextBlock>("ExternalAgentCommandPathText")!.Text =
            _externalAgentConfigurationGenerator.ResolveExecutablePath();

        // Taken from the application's current theme, not from `_preferences.Theme`; it is used
        // near the end for ThemeVariantCombo. If Application.Current is null, the comparison is
        // false and the combo shows index 0.
        bool isDark = Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
        // The match is exact and case-sensitive: "Dark" gives 1 and "System" gives 2. Anything
        // else, including "dark", "Light" or null, falls through to 0.
        this.FindControl<ComboBox>("ThemeCombo")!.SelectedIndex =
            _preferences.Theme switch { "Dark" => 1, "System" => 2, _ => 0 };

        // Each comma-separated family in the preference is tried in order, and the first installed
        // one is selected (see PopulateFontCombo).
        PopulateFontCombo(this.FindControl<ComboBox>("FontFamilyCombo")!, _preferences.EditorFontFamily);
        // NumericUpDown.Value is a decimal, so the stored font size is cast before it is assigned.
        this.FindControl<NumericUpDown>("FontSizeUpDown")!.Value = (decimal)_preferences.EditorFontSize;

        PopulateFontCombo(this.FindControl<ComboBox>("ConsoleFontFamilyCombo")!, _preferences.ConsoleFontFamily);
        this.FindControl<NumericUpDown>("ConsoleFontSizeUpDown")!.Value = (decimal)_preferences.ConsoleFontSize;

        this.FindControl<CheckBox>("ShowOperatingSystemMessagesCheck")!.IsChecked =
            _preferences.ShowOperatingSystemMessages;

        this.FindControl<CheckBox>("LiveErrorCheckingCheck")!.IsChecked =
            _preferences.LiveErrorChecking;

        // Editor
        this.FindControl<CheckBox>("AutocompleteInCommentsCheck")!.IsChecked =
            _preferences.AutocompleteInComments;
        this.FindControl<CheckBox>("AutoInsertMethodCompletionParenthesesCheck")!.IsChecked =
            _preferences.AutoInsertMethodCompletionParentheses;
        this.FindControl<CheckBox>("AutomaticRefactoringCheck")!.IsChecked =
            _preferences.AutomaticRefactoring;
        this.FindControl<CheckBox>("ExpandMethodMetadataCheck")!.IsChecked =
            _preferences.ExpandMethodMetadata;
        this.FindControl<CheckBox>("BoldImplementedMemberNamesCheck")!.IsChecked =
            _preferences.BoldImplementedMemberNames;
        this.FindControl<CheckBox>("ShowGutterTooltipsCheck")!.IsChecked =
            _preferences.ShowGutterTooltips;
        this.FindControl<CheckBox>("ShowHoverInfoCheck")!.IsChecked =
            _preferences.ShowHoverInfo;
        // The descriptions checkbox is enabled only when hover info is on, based on the
        // ShowHoverInfo value saved when the window opens.
        var hoverDescCheck = this.FindControl<CheckBox>("ShowHoverDescriptionsCheck")!;
        hoverDescCheck.IsChecked = _preferences.ShowHoverDescriptions;
        hoverDescCheck.IsEnabled = _preferences.ShowHoverInfo;
        this.FindControl<CheckBox>("ShowParameterHintDescriptionsCheck")!.IsChecked =
            _preferences.ShowParameterHintDescriptions;
        this.FindControl<CheckBox>("ShowLineNumbersCheck")!.IsChecked =
            _preferences.ShowLineNumbers;
        this.FindControl<CheckBox>("ShowInvisibleCharactersCheck")!.IsChecked =
            _preferences.ShowInvisibleCharacters;
        this.FindControl<CheckBox>("HighlightCurrentLineCheck")!.IsChecked =
            _preferences.HighlightCurrentLine;
        this.FindControl<CheckBox>("HighlightMatchingParenthesesCheck")!.IsChecked =
            _preferences.HighlightMatchingParentheses;
        this.FindControl<CheckBox>("ClickableLinksCheck")!.IsChecked =
            _preferences.ClickableLinks;

        // Wrap guide
        this.FindControl<CheckBox>("ShowWrapGuideCheck")!.IsChecked =
            _preferences.ShowWrapGuide;
        // The column panel is enabled or disabled in step with the saved wrap-guide flag,
        // following the same pattern as the hover-description checkbox.
        this.FindControl<StackPanel>("WrapGuideColumnPanel")!.IsEnabled =
            _preferences.ShowWrapGuide;
        this.FindControl<NumericUpDown>("WrapGuideColumnUpDown")!.Value =
            _preferences.WrapGuideColumn;

        // Language
        this.FindControl<CheckBox>("EnableCodeFoldingCheck")!.IsChecked =
            _preferences.EnableCodeFolding;
        this.FindControl<CheckBox>("AutoFormatCheck")!.IsChecked =
            _preferences.AutoFormat;
        this.FindControl<CheckBox>("ConvertXojoCommentsCheck")!.IsChecked =
            _preferences.ConvertXojoComments;
        // The enum is turned into a combo position by KeywordCasingComboIndex, so the combo items
        // must stay in the order Canonical, Lowercase, PreserveAsTyped.
        this.FindControl<ComboBox>("KeywordCasingCombo")!.SelectedIndex =
            KeywordCasingComboIndex(_preferences.GetKeywordCasing());

        // Editor — Designer
        this.FindControl<CheckBox>("ShowDesignerControlTooltipsCheck")!.IsChecked =
            _preferences.ShowDesignerControlTooltips;
        this.FindControl<CheckBox>("SnapLinesEnabledCheck")!.IsChecked =
            _preferences.SnapLinesEnabled;

        // Build and Run
        this.FindControl<CheckBox>("ShowStartupSplashCheck")!.IsChecked =
            _preferences.ShowStartupSplash;
        this.FindControl<CheckBox>("RevealBuildCheck")!.IsChecked =
            _preferences.RevealBuildInExplorer;
        this.FindControl<CheckBox>("ShowDebuggerControlsInPanelCheck")!.IsChecked =
            _preferences.ShowDebuggerControlsInPanel;

        // Solution
        this.FindControl<CheckBox>("RestoreProjectWorkspaceCheck")!.IsChecked =
            _preferences.RestoreProjectWorkspaceOnOpen;
        // The comparison ignores case, so "objosln" or "OBJOSLN" selects index 1. Any other value,
        // including null, selects index 0.
        this.FindControl<ComboBox>("DefaultSolutionFileFormatCombo")!.SelectedIndex =
            string.Equals(_preferences.DefaultSolutionFileFormat, "objosln",
                StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        // A null directory from the resolver becomes an empty string, so the text box never
        // receives null.
        this.FindControl<TextBox>("NewSolutionDirectoryBox")!.Text =
            Telsaren.Studio.Services.SolutionDirectoryService.ResolveNewSolutionDirectory(_preferences)
            ?? "";
        this.FindControl<CheckBox>("ShowGitIndicatorsInSolutionNavigatorCheck")!.IsChecked =
            _preferences.ShowGitIndicatorsInSolutionNavigator;
        this.FindControl<CheckBox>("ShowGitIndicatorsInEditorGuttersCheck")!.IsChecked =
            _preferences.ShowGitIndicatorsInEditorGutters;

        // Included Examples
        this.FindControl<TextBox>("ExamplesCopyDirectoryBox")!.Text =
            Telsaren.Studio.Services.ExampleCatalogService.ResolveExamplesCopyDirectory(_preferences);

        // Run in Web Server
        PopulateWebBrowserChoices(null);

        // License
        this.FindControl<TextBlock>("LicenseReleaseDateText")!.Text =
            LicenseConfiguration.Default.StudioReleaseDate.ToString("yyyy-MM-dd");

        // Crash Recovery
        this.FindControl<CheckBox>("EnableCrashRecoveryCheck")!.IsChecked =
            _preferences.EnableCrashRecovery;

        // Analyser — Warnings
        PopulateAnalyserControls();

        // AI
        PopulateAiControls();

        // Appearance — theme variant
        this.FindControl<ComboBox>("ThemeVariantCombo")!.SelectedIndex = isDark ? 1 : 0;

        // Appearance — syntax colour defaults
        PopulateSyntaxColourRows();

        // Remote
        PopulateRemoteTargets();

        // Updates
        this.FindControl<CheckBox>("CheckForUpdatesAutomaticallyCheck")!.IsChecked =
            _preferences.CheckForUpdatesAutomatically;

        // Usage & Privacy
        this.FindControl<CheckBox>("SendAnonymousUsageAnalyticsCheck")!.IsChecked =
            _preferences.SendAnonymousUsageAnalytics;
    }

    /// <summary>
    /// For 0 to 2 this is the exact inverse of KeywordCasingFromComboIndex, so a round trip keeps
    /// the value, for example Lowercase → 1 → Lowercase. Any other enum value shows as 0, the same
    /// as Canonical.
    /// </summary>
    internal static int KeywordCasingComboIndex(KeywordCasing casing) => casing switch
    {
        KeywordCasing.Canonical      => 0,
        KeywordCasing.Lowercase      => 1,
        KeywordCasing.PreserveAsTyped => 2,
        _                            => 0,
    };

    /// <summary>
    /// Any index outside 0 to 2, such as -1 when nothing is selected, falls back to Canonical.
    /// </summary>
    internal static KeywordCasing KeywordCasingFromComboIndex(int index) => index switch
    {
        0 => KeywordCasing.Canonical,
        1 => KeywordCasing.Lowercase,
        2 => KeywordCasing.PreserveAsTyped,
        _ => KeywordCasing.Canonical,
    };

    // ── Helpers ──────────────────────────────────────────────────────────

    /// <summary>
    /// Populates a font-family combo with curated coding fonts (if installed) then all other
    /// installed system fonts, and selects the configured family.
    /// </summary>
    private static void PopulateFontCombo(ComboBox fontCombo, string configuredFamilies)
    {
        // Installed font names are sorted ignoring case, which sets the order of every item listed
        // after the curated block.
        var systemFontNames = Avalonia.Media.FontManager.Current.SystemFonts
            .Select(f => f.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Where keeps the order of KnownCodingFonts, so the curated block follows that list rather
        // than alphabetical order. A curated font appears only if a system font has the same name,
        // ignoring case.
        var codingInSystem = KnownCodingFonts
            .Where(k => systemFontNames.Any(s => s.Equals(k, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        var items = new List<string>();
        items.AddRange(codingInSystem);
        // The separator is added only when at least one curated font is installed. It is an
        // ordinary string item in the list.
        if (codingInSystem.Count > 0) items.Add("───────────");
        foreach (var name in systemFontNames)
        {
            // Fonts already shown in the curated block are skipped, so a curated font does not
            // show up a second time in the alphabetical part.
            if (!codingInSystem.Any(k => k.Equals(name, StringComparison.OrdinalIgnoreCase)))
                items.Add(name);
        }

        fontCombo.ItemsSource = items;

        // Match configured family (may be comma-separated); select first that exists.
        string? selected = null;
        // A value such as "Foo Mono, Bar, monospace" is tried one trimmed name at a time. If only
        // Bar is installed, Bar's index is selected.
        foreach (string candidate in configuredFamilies.Split(',').Select(f => f.Trim()))
        {
            int idx = items.FindIndex(i => i.Equals(candidate, StringComparison.OrdinalIgnoreCase));
            // The loop stops at the first match. If nothing matches, the combo gets no selection,
            // and the first configured name, for example "Foo Mono", is put in its editable text
            // instead.
            if (idx >= 0) { fontCombo.SelectedIndex = idx; selected = items[idx]; break; }
        }
        // If nothing matched, put the configured name in the editable text box.
        if (selected == null)
            fontCombo.Text = configuredFamilies.Split(',')[0].Trim();
    }

    // ── Analyser warning checkboxes ────────────────────────────────────────

    private void PopulateAnalyserControls()
    {
        // Pairs each checkbox with its warning category and keeps the table in a field, so the
        // event wiring and the save method use exactly the same pairs. Every named checkbox must
        // exist, or this throws.
        _warningCategoryCheckBoxes = new[]
        {
            (this.FindControl<CheckBox>("UnusedVariableWarningCheck")!,    WarningCategory.UnusedVariable),
            (this.FindControl<CheckBox>("UnreachableCodeWarningCheck")!,   WarningCategory.UnreachableCode),
            (this.FindControl<CheckBox>("AsyncCallNotAwaitedWarningCheck")!, WarningCategory.AsyncCallNotAwaited),
            (this.FindControl<CheckBox>("AsyncWithoutAwaitWarningCheck")!, WarningCategory.AsyncWithoutAwait),
            (this.FindControl<CheckBox>("UnusedParameterWarningCheck")!,   WarningCategory.UnusedParameter),
            (this.FindControl<CheckBox>("SelfAssignmentWarningCheck")!,    WarningCategory.SelfAssignment),
            (this.FindControl<CheckBox>("ComputedPropertySelfAssignmentWarningCheck")!, WarningCategory.ComputedPropertySelfAssignment),
            (this.FindControl<CheckBox>("EmptyComputedPropertyAccessorWarningCheck")!,  WarningCategory.EmptyComputedPropertyAccessor),
            (this.FindControl<CheckBox>("ConditionAlwaysTrueWarningCheck")!, WarningCategory.ConditionAlwaysTrue),
            (this.FindControl<CheckBox>("EmptyBlockWarningCheck")!,        WarningCategory.EmptyBlock),
            (this.FindControl<CheckBox>("UnusedPrivateMethodWarningCheck")!, WarningCategory.UnusedPrivateMethod),
            (this.FindControl<CheckBox>("ShadowedVariableWarningCheck")!,  WarningCategory.ShadowedVariable),
            (this.FindControl<CheckBox>("UnnecessaryCastWarningCheck")!,       WarningCategory.UnnecessaryCast),
            (this.FindControl<CheckBox>("UnusedFieldWarningCheck")!,           WarningCategory.UnusedField),
            (this.FindControl<CheckBox>("MethodCanBeSubWarningCheck")!,        WarningCategory.MethodCanBeSub),
            (this.FindControl<CheckBox>("IntegerDivisionTruncationWarningCheck")!, WarningCategory.IntegerDivisionTruncation),
            (this.FindControl<CheckBox>("ExceptionSubclassNameWarningCheck")!, WarningCategory.ExceptionSubclassName),
            (this.FindControl<CheckBox>("RedundantInterfaceImplementationWarningCheck")!, WarningCategory.RedundantInterfaceImplementation),
            (this.FindControl<CheckBox>("UnusedConstantWarningCheck")!,        WarningCategory.UnusedConstant),
            (this.FindControl<CheckBox>("DeprecatedApiWarningCheck")!, WarningCategory.DeprecatedApi),
            (this.FindControl<CheckBox>("MethodComplexityWarningCheck")!, WarningCategory.MethodComplexity),
            (this.FindControl<CheckBox>("MissingMethodEventDescriptionWarningCheck")!, WarningCategory.MissingDescriptionMethodsAndEvents),
            (this.FindControl<CheckBox>("MissingPropertyConstantDescriptionWarningCheck")!, WarningCategory.MissingDescriptionPropertiesAndConstants),
        };

        foreach (var (checkBox, category) in _warningCategoryCheckBoxes)
        {
            // The ticked state comes from WarningCategoryPreferences, which takes `_preferences`
            // and the category and returns whether that warning is currently on.
            checkBox.IsChecked = WarningCategoryPreferences.IsEnabled(_preferences, category);
        }
    }

    /// <summary>
    /// Must be called after PopulateAnalyserControls has filled `_warningCategoryCheckBoxes`. Every
    /// toggle saves the whole set of warnings, not just the checkbox that changed.
    /// </summary>
    private void WireAnalyserEventHandlers()
    {
        foreach (var (checkBox, _) in _warningCategoryCheckBoxes)
        {
            checkBox.IsCheckedChanged += (_, _) => SaveAnalyserWarningPreferences();
        }
    }

    private void SaveAnalyserWarningPreferences()
    {
        // When `_suppressSave` is set, checkbox changes are not written to the preferences.
        if (_suppressSave) return;

        // Both lists are rebuilt from scratch on every save, so a category set back to its default
        // drops out of the stored lists.
        var disabled = new List<string>();
        var enabled = new List<string>();

        foreach (var (checkBox, category) in _warningCategoryCheckBoxes)
        {
            // Only departures from each category's default are recorded. Unticking a default-on
            // category such as UnusedVariable adds "UnusedVariable" to the disabled list. Ticking
            // a default-off category adds it to the enabled list. A checkbox left at its default
            // adds nothing.
            if (WarningCategoryPreferences.IsDefaultOff(category))
            {
                // Default-off: only record positive ticks
                if (checkBox.IsChecked == true)
                    enabled.Add(category.ToString());
            }
            else
            {
                // Default-on: only record unticks
                if (checkBox.IsChecked != true)
                    disabled.Add(category.ToString());
            }
        }

        // An empty list is stored as null rather than as an empty list, for both the disabled and
        // the enabled warnings.
        _preferences.DisabledWarnings = disabled.Count > 0 ? disabled : null;
        _preferences.EnabledWarnings = enabled.Count > 0 ? enabled : null;
        // The preferences are written to storage on every analyser checkbox change, not only when
        // the window closes.
        PreferencesService.Save(_preferences);
    }
}
