/*
 * Builds row view models for built-in platform text. Each row holds a key, a label, a fixed
 * default and an editable translation. A row belongs to either the project settings view model or
 * the localisation editor, and each translation change goes back to the owner that created it.
 * Groups gather button rows and accessibility rows under a heading and scope text.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Editable built-in platform text. The built-in value is immutable UI
/// information; stored translations belong to ProjectSettingsViewModel.
/// </summary>
public partial class BuiltInTextStringRowViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The constructor used decides which owner field is set; the other one stays null.
    /// </summary>
    private readonly ProjectSettingsViewModel? _owner;
    private readonly LocalisationEditorViewModel? _localisationOwner;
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
    /// A row of the Localisation editor, which shows and edits the value through its cell.
    /// </summary>
    internal BuiltInTextStringRowViewModel(LocalisationEditorViewModel owner, string key, string label, string builtInDefault)
    {
        _localisationOwner = owner;
        Key = key;
        Label = label;
        BuiltInDefault = builtInDefault;
    }

    /// <summary>
    /// Each row gets its own cell, whichever owner it has. Nothing in this class writes the
    /// translation into it.
    /// </summary>
    public LocalisationValueCellViewModel Cell { get; } = new();

    /// <summary>
    /// The toolkit calls this only when the new value differs from the old one. The
    /// null-conditional calls send the key and value to whichever owner exists.
    /// </summary>
    partial void OnTranslationChanged(string value)
    {
        _owner?.WriteBuiltInTextTranslation(Key, value);
        _localisationOwner?.WriteBuiltInTextTranslation(Key, value);
    }
}

/// <summary>
/// Set once at construction. The row lists are kept as they were passed in.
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
