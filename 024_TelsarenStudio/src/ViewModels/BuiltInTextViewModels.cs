using System.Collections.Generic;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Editable built-in platform text. The built-in value is immutable UI
/// information; stored translations belong to ProjectSettingsViewModel.
/// </summary>
public partial class BuiltInTextStringRowViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly ProjectSettingsViewModel _owner;
    public string Key { get; }
    public string Label { get; }
    public string BuiltInDefault { get; }

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _translation = "";

    internal BuiltInTextStringRowViewModel(ProjectSettingsViewModel owner, string key, string label, string builtInDefault)
    {
        _owner = owner;
        Key = key;
        Label = label;
        BuiltInDefault = builtInDefault;
    }

    /// <summary>
    /// Every edit, including an empty string, is written straight through to the owning settings
    /// model under this row's key; the row keeps no separate saved copy.
    /// </summary>
    partial void OnTranslationChanged(string value) => _owner.WriteBuiltInTextTranslation(Key, value);
}

/// <summary>
/// Read-only grouping for display. It holds the row lists as passed in, and the rows themselves
/// carry the editable state.
/// </summary>
public sealed class BuiltInTextGroupViewModel
{
    public string Heading { get; }
    public string ScopeText { get; }
    public IReadOnlyList<BuiltInTextStringRowViewModel> ButtonRows { get; }
    public IReadOnlyList<BuiltInTextStringRowViewModel> AccessibilityRows { get; }

    internal BuiltInTextGroupViewModel(
        string heading,
        string scopeText,
        IReadOnlyList<BuiltInTextStringRowViewModel> buttonRows,
        IReadOnlyList<BuiltInTextStringRowViewModel> accessibilityRows)
    {
        Heading = heading;
        ScopeText = scopeText;
        ButtonRows = buttonRows;
        AccessibilityRows = accessibilityRows;
    }
}
