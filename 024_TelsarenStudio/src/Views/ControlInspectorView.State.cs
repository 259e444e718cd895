using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>The control inspector's shared state that its other pieces read.</summary>
public partial class ControlInspectorView
{
    /// <summary>The tab whose designer selection is inspected.</summary>
    private ItemTabViewModel? _subscribedVm;

    /// <summary>Set while the inspector writes its own editors, so their change events commit nothing.</summary>
    private bool _suppressSync;

    /// <summary>Raised on every rebuild, so an edit begun for an earlier inspection is not applied.</summary>
    private int _inspectionVersion;

    /// <summary>The stock Fluent theme, whose colours a control without an app theme shows in the preview.</summary>
    private readonly Avalonia.Themes.Fluent.FluentTheme _desktopPreviewFluentTheme = new();

    /// <summary>The collapsible sections of the current inspection, in panel order.</summary>
    private readonly List<InspectorVisualContract.Section> _sections = [];

    bool IInspectorSectionExpansion.HasCollapsedSections =>
        _sections.Any(section => !section.Expander.IsExpanded);

    void IInspectorSectionExpansion.ExpandAllSections()
    {
        foreach (var section in _sections.Where(section => !section.Expander.IsExpanded))
            section.Expander.IsExpanded = true;
    }

    /// <summary>Horizontal alignment as the inspector shows it: 0 Left, 1 Centre, 2 Right.</summary>
    internal static string FormatTextAlignment(int alignment) => alignment switch
    {
        DesignerControlViewModel.TextAlignCentre => "Centre",
        DesignerControlViewModel.TextAlignRight => "Right",
        _ => "Left",
    };

    internal static int ParseTextAlignment(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        "centre" or "center" => DesignerControlViewModel.TextAlignCentre,
        "right" => DesignerControlViewModel.TextAlignRight,
        _ => DesignerControlViewModel.TextAlignLeft,
    };

    /// <summary>Vertical alignment as the inspector shows it: 0 Top, 1 Middle, 2 Bottom.</summary>
    internal static string FormatVerticalTextAlignment(int alignment) => alignment switch
    {
        1 => "Middle",
        2 => "Bottom",
        _ => "Top",
    };

    internal static int ParseVerticalTextAlignment(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        "middle" or "centre" or "center" => 1,
        "bottom" => 2,
        _ => 0,
    };

    // The placeholder a numeric box shows when the selected controls hold different values
    // (ControlInspectorView.PropertyRows.cs: "the box is empty with a \"Mixed\" placeholder").
    private const string TimePickerMixedText = "Mixed";

    // The range rows' text boxes by property name, so a range edit can refresh its sibling rows
    // without a rebuild (ControlInspectorView.PropertyRows.cs sets and reads it).
    private readonly Dictionary<string, Avalonia.Controls.TextBox> _liveTextBoxes = new(StringComparer.Ordinal);

    // The multi-selection form of SetLiveRangeText: one shared value is shown, differing values
    // leave the box empty with the Mixed placeholder (as the range row's own commit does).
    private void SetLiveRangeText(string propertyName, IReadOnlyList<double> values)
    {
        if (!_liveTextBoxes.TryGetValue(propertyName, out var box)) return;
        box.Text = values.Count == 1 ? FormatInspectorDouble(values[0]) : "";
        box.PlaceholderText = values.Count > 1 ? TimePickerMixedText : null;
    }

    /// <summary>The label column of the colour and range rows: the contract's default, as the inspector's other rows.</summary>
    private const double InspectorLabelColumnWidth = 110;

    /// <summary>Colour rows of the current inspection re-read their effective colour through these.</summary>
    private readonly List<System.Action> _refreshColourRows = [];

    private void RefreshColourRows()
    {
        foreach (var refresh in _refreshColourRows.ToArray())
            refresh();
    }

    /// <summary>Puts back whether a property counted as explicitly set on the control.</summary>
    private static void RestoreDesignerPropertyTracking(DesignerControlViewModel control, string propertyName, bool tracked)
    {
        if (tracked)
            control.MarkExplicitDesignerProperty(propertyName);
        else
            control.ClearExplicitDesignerProperty(propertyName);
    }

    /// <summary>Fills a font-name combo box and selects the current name; a mixed selection shows none.</summary>
    internal static void ConfigureFontNameComboBox(Avalonia.Controls.ComboBox combo, string value, IReadOnlyList<string> items, bool isMixed)
    {
        combo.ItemsSource = items;
        combo.SelectedItem = isMixed ? null : items.FirstOrDefault(item => string.Equals(item, value, System.StringComparison.OrdinalIgnoreCase));
        combo.PlaceholderText = isMixed ? "Mixed" : null;
    }

    /// <summary>Opens the project's settings at the VideoPlayer built-in texts, as the navigator opens its localisation settings.</summary>
    internal async void OpenProjectBuiltInTextSettings(Telsaren.Studio.Models.TelsarenProject? project)
    {
        if (project is null || Avalonia.Controls.TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window owner
            || owner.DataContext is not MainWindowViewModel mainVm)
            return;
        var window = new ProjectSettingsWindow(
            mainVm.CreateProjectSettingsViewModel(project),
            (oldSnapshot, newSnapshot) => mainVm.CommitProjectSettings(project, oldSnapshot, newSnapshot),
            initialSection: ProjectSettingsSection.Localisation,
            initialBuiltInTextGroup: LocalisationEditorViewModel.VideoPlayerBuiltInTextGroupHeading);
        await window.ShowDialog(owner);
    }
}
