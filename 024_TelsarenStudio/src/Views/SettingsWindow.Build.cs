using Avalonia.Controls;
using Avalonia.Media;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

// The members the window's constructor and pieces call that no piece defines: building the
// combos and colour rows, filling the controls from the preferences, the AI connection being
// edited, and the state fields the pieces share.
public partial class SettingsWindow
{
    private readonly List<ColourRow> _colourRows = new();
    private (CheckBox CheckBox, WarningCategory Category)[] _warningCategoryCheckBoxes = [];
    private bool _licenseButtonsEnabled = true;

    private void BuildThemeCombo(IReadOnlyList<AppTheme> themes, string activeThemeId)
    {
        ThemeCombo.ItemsSource = themes.Select(t => new ComboBoxItem { Content = t.Name, Tag = t.Id }).ToList();
        ThemeCombo.SelectedIndex = Math.Max(0, themes.ToList().FindIndex(t => t.Id == activeThemeId));
        ThemeCombo.SelectionChanged += (_, _) =>
        {
            if (_suppressSave || ThemeCombo.SelectedItem is not ComboBoxItem { Tag: string id })
                return;
            _preferences.Theme = id;
            PreferencesService.Save(_preferences);
            App.ApplyThemeVariant(id);
        };
    }

    private void BuildThemeVariantCombo()
    {
        ThemeVariantCombo.ItemsSource = new[] { "Light", "Dark" };
        ThemeVariantCombo.SelectionChanged += (_, _) =>
        {
            if (!_suppressSave)
                PopulateSyntaxColourRows();
        };
    }

    private void BuildColourRows() => PopulateSyntaxColourRows();

    private void SyncFromPreferences(Preferences prefs)
    {
        _preferences = prefs;
        _suppressSave = true;
        try
        {
            PopulateControls();
        }
        finally
        {
            _suppressSave = false;
        }
    }

    private static string? GetDropDownText(object? item) => item switch
    {
        ComboBoxItem comboItem => comboItem.Content?.ToString(),
        null => null,
        _ => item.ToString()
    };

    // ── AI connection being edited ──────────────────────────────────────────

    /// <summary>The connection the AI fields edit: the one chosen when the fields were filled, else the settings' active values.</summary>
    private AiConnectionConfiguration EditedAiConnection =>
        _preferences.AiSettings.Connections.FirstOrDefault(IsEditedAiConnection)
        ?? (AiConnectionConfiguration)_preferences.AiSettings;

    private void PopulateAiControls()
    {
        var ai = _preferences.AiSettings;
        // The connection chosen in the list stays the edited one; otherwise the active one is.
        if (!ai.Connections.Any(IsEditedAiConnection))
            _editedAiConnectionId = ai.ActiveConnectionId;
        var edited = EditedAiConnection;
        AiConnectionCombo.ItemsSource = ai.Connections.ToList();
        AiConnectionCombo.SelectedItem = edited as AiConnection;
        AiConnectionNameBox.Text = (edited as AiConnection)?.Name ?? "";
        AiConnectionNameError.Text = "";
        AiConnectionNameBox.IsEnabled = AiUseConnectionButton.IsEnabled = AiRemoveConnectionButton.IsEnabled = edited is AiConnection;
        AiActiveConnectionText.Text = ai.ActiveConnection is { } active
            ? $"Active connection: {active.Name}"
            : "No active connection. Choose a connection and select Use connection.";
        AiEnabledCheck.IsChecked = ai.Enabled;
        AiProviderCombo.SelectedIndex = (int)edited.Provider;
        AiBaseUrlBox.Text = edited.BaseUrl;
        AiApiKeyBox.Text = edited.ApiKey;
        AiModelCombo.Text = edited.ModelName;
        AiEnableThinkingCheck.IsChecked = edited.EnableThinking;
        AiExpandThinkingCheck.IsChecked = ai.ExpandThinkingByDefault;
        AiExpandThinkingCheck.IsEnabled = edited.EnableThinking;
        AiShowToolCallsCheck.IsChecked = ai.ShowToolCalls;
        AiExpandToolCallsCheck.IsChecked = ai.ExpandToolCallsByDefault;
        AiExpandToolCallsCheck.IsEnabled = ai.ShowToolCalls;
        AiMaximumOutputTokensUpDown.Value = edited.MaximumOutputTokens;
        AiMaximumProviderCallsUpDown.Value = edited.MaximumProviderCalls;
        AiCustomInstructionsBox.Text = ai.CustomInstructions;
        var webSearch = ai.WebSearch ??= new WebSearchSettings();
        WebSearchEnabledCheck.IsChecked = webSearch.Enabled;
        WebSearchEngineCombo.SelectedIndex = (int)webSearch.Engine;
        WebSearchApiKeyBox.Text = webSearch.ApiKey;
        UpdateAiFieldVisibility(edited.Provider);
        UpdateAiEnabledState(ai.Enabled);
        PopulateProviderInactivityTimeoutControls(edited);
        PopulateWorkingContextControls(edited);
        PopulateCumulativeInputLimitControls(edited);
        UpdateWebSearchFieldVisibility(webSearch);
        InitialiseStaticStatusIcons();
    }

    /// <summary>
    /// False while a save of the AI preferences is under way, so a change it causes is not saved
    /// again. With refreshControls the connection fields' current text is taken first.
    /// </summary>
    private bool PrepareAiEdit(bool refreshControls = true)
    {
        if (_savingAiPreferences)
            return false;
        return !refreshControls || PersistAiConnectionEdit();
    }

    private void RefreshAiControls()
    {
        var previousSuppress = _suppressSave;
        _suppressSave = true;
        try
        {
            PopulateAiControls();
        }
        finally
        {
            _suppressSave = previousSuppress;
        }
    }

    /// <summary>Stores the AI fields' current text in the edited connection; false keeps the window open.</summary>
    private bool PersistAiConnectionEdit()
    {
        var edited = EditedAiConnection;
        edited.BaseUrl = AiBaseUrlBox.Text ?? "";
        edited.ApiKey = AiApiKeyBox.Text ?? "";
        return true;
    }

    private void SaveAiPreferences()
    {
        _savingAiPreferences = true;
        try
        {
            _preferences.AiSettings.NormaliseConnections();
            PreferencesService.Save(_preferences);
        }
        finally
        {
            _savingAiPreferences = false;
        }
    }
}

/// <summary>Font helpers of the settings window's font combos.</summary>
internal static class ClassicEditorFormatting
{
    private const double MinimumFontSize = 6;
    private const double MaximumFontSize = 72;

    public static double ClampFontSize(double size) => Math.Clamp(size, MinimumFontSize, MaximumFontSize);

    /// <summary>The first family of a comma-separated list that is installed, else null.</summary>
    public static string? FirstAvailableFontFamily(string? families)
    {
        if (string.IsNullOrWhiteSpace(families))
            return null;
        var installed = FontManager.Current.SystemFonts.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return families.Split(',').Select(f => f.Trim()).FirstOrDefault(f => f.Length > 0 && installed.Contains(f));
    }
}

/// <summary>How the stored DisabledWarnings/EnabledWarnings preferences switch the analyser's warning categories.</summary>
internal static class WarningCategoryPreferences
{
    /// <summary>The compiler reports every category unless told otherwise, so none starts off.</summary>
    public static bool IsDefaultOff(WarningCategory category) => false;

    public static bool IsEnabled(Preferences preferences, WarningCategory category) =>
        IsDefaultOff(category)
            ? preferences.EnabledWarnings?.Contains(category.ToString()) == true
            : preferences.DisabledWarnings?.Contains(category.ToString()) != true;
}
