/*
 * Shows an editable ComboBox and a guidance line in a two-row property grid. It re-reads the
 * current GroupName values and the candidate names through the caller's delegates whenever it
 * refreshes. Typing marks the value as edited and updates the guidance. Enter, picking an item, or
 * focus leaving the editor and its popup all lead to Commit, which calls the commit delegate only
 * when a current value differs and then refreshes. The _refreshing flag mutes the event handlers
 * while the code itself sets the combo's text, selection or items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Telsaren.Studio.Views;

/// <summary>
/// An editable combo box for the RadioButton ↔ group relationship: it builds a fresh,
/// fully wired editable combo each build so both Designer and the inspector get the
/// exact same behaviour (live suggestions, keyboard nav, set-or-clear on demand,
/// Escape revert) without owning transaction policy itself. <see cref="Commit"/> only
/// fires when the owner actually has a genuine GroupName change to make.
/// </summary>
internal sealed class RadioButtonGroupNameEditor
{
    internal const string UngroupedGuidance = "Ungrouped: clicking selects this button; clicking again will not clear it. Give related buttons the same GroupName.";
    internal const string MixedGuidance = "These buttons use different groups. Choose a shared GroupName to group them, or clear it to leave each button ungrouped.";
    private readonly Func<IReadOnlyList<string>> _values;
    private readonly Func<IEnumerable<string>> _names;
    private readonly Action<string> _commit;
    private readonly string _owner;
    private Popup? _popup;
    private bool _refreshing;
    private bool _edited;
    /// <summary>
    /// True when the current values hold more than one distinct GroupName (ordinal); _edited
    /// becomes true once the user changes the text after a Refresh.
    /// </summary>
    private bool _mixed;
    internal Grid Row { get; }
    internal ComboBox Editor { get; }
    internal TextBlock Guidance { get; }
    internal RadioButtonGroupNameEditor(Func<IReadOnlyList<string>> values, Func<IEnumerable<string>> names, Action<string> commit, string owner)
    {
        _values = values; _names = names; _commit = commit; _owner = owner;
        Editor = InspectorVisualContract.CreateComboBox(Array.Empty<string>(), null);
        Editor.IsEditable = true;
        Editor.Name = "RadioButtonGroupName";
        AutomationProperties.SetName(Editor, "GroupName");
        Guidance = new TextBlock { Name = "RadioButtonGroupingGuidance", FontSize = 11, Opacity = .7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(140, 4, 0, 2) };
        Row = InspectorVisualContract.CreatePropertyRow("GroupName", Editor, false, 140);
        Row.RowDefinitions = new RowDefinitions("Auto,Auto");
        var guidanceHost = new Border { Child = Guidance };
        Grid.SetRow(guidanceHost, 1); Grid.SetColumnSpan(guidanceHost, 2);
        Row.Children.Add(guidanceHost);
        Refresh();
        // Opening the dropdown re-reads the names, so the suggestions include groups added since
        // the last refresh.
        Editor.PropertyChanged += (_, e) => { if (_refreshing) return; if (e.Property == ComboBox.TextProperty) { _edited = true; UpdateGuidance(); } else if (e.Property == ComboBox.IsDropDownOpenProperty && Editor.IsDropDownOpen) RefreshNames(); };
        Editor.SelectionChanged += (_, _) => { if (!_refreshing && Editor.SelectedItem is string value) { Editor.Text = value; _edited = true; Commit(); } };
        Editor.TemplateApplied += (_, e) => _popup = e.NameScope.Find<Popup>("PART_Popup");
        // Focus moving to the combo, one of its descendants or anything inside its popup (such as
        // the suggestion list) is not treated as leaving, so only focus going elsewhere commits.
        Editor.LostFocus += (_, e) => { if (e.NewFocusedElement is Visual target && (target == Editor || Editor.IsVisualAncestorOf(target) || (_popup?.IsInsidePopup(target) ?? false))) return; Commit(); };
        // Escape reverts by reloading the current values, which discards the typed text.
        Editor.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Commit(); e.Handled = true; } else if (e.Key == Key.Escape) { Refresh(); e.Handled = true; } };
    }
    internal void Refresh()
    {
        _refreshing = true;
        try
        {
            // Example: values A, A, B become [A, B], so the editor is mixed, with empty text and
            // the "Mixed" placeholder; A, A gives text "A"; an empty list gives "".
            var values = _values().Distinct(StringComparer.Ordinal).ToArray();
            _mixed = values.Length > 1;
            Editor.SelectedItem = null;
            Editor.Text = _mixed ? "" : values.FirstOrDefault() ?? "";
            Editor.PlaceholderText = _mixed ? "Mixed" : "Type or choose a group";
            _edited = false; RefreshNames(); UpdateGuidance();
        }
        finally { _refreshing = false; }
    }
    /// <summary>
    /// Saves and restores the flag because it runs both inside Refresh (already true) and from the
    /// dropdown-open handler (false). Names are deduplicated and sorted case-insensitively, with
    /// empty names dropped.
    /// </summary>
    private void RefreshNames() { var previous = _refreshing; _refreshing = true; try { Editor.ItemsSource = _names().Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray(); } finally { _refreshing = previous; } }
    private void UpdateGuidance() { Guidance.Text = _mixed && !_edited ? MixedGuidance : (Editor.Text ?? "").Length == 0 ? UngroupedGuidance : "Buttons with this GroupName in this " + _owner + " share one selection."; AutomationProperties.SetHelpText(Editor, Guidance.Text); }
    private void Commit()
    {
        // While the editor is mixed and untouched, its empty text stands for "Mixed", not for
        // clearing, so committing would wipe every button's group.
        if (_refreshing || (_mixed && !_edited)) return;
        var value = Editor.Text ?? "";
        // Example: if every value is "A" and the text is "A", the commit delegate is not called;
        // Refresh still runs and resets _edited.
        if (_values().Any(current => !string.Equals(current, value, StringComparison.Ordinal))) _commit(value);
        Refresh();
    }
}
