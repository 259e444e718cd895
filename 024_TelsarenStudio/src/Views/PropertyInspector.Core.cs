using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The desktop control inspector's panel: the rows DesktopInspectorCatalogue resolves for the
/// designer selection, grouped into collapsible sections, each row drawn by the editor its binding
/// names (DesktopInspectorEditors). It is rebuilt whenever the selection changes.
/// </summary>
public partial class ControlInspectorView
{
    private readonly StackPanel _panel = new() { Spacing = 2, Margin = new Avalonia.Thickness(8) };
    private InspectorVisualContract.Section? _currentSection;

    /// <summary>Where the next row goes: the open section, or the panel before the first section.</summary>
    private StackPanel RowsTarget => _currentSection?.Content ?? _panel;

    public ControlInspectorView()
    {
        Content = new ScrollViewer { Content = _panel };
        DataContextChanged += (_, _) => Subscribe(DataContext as ItemTabViewModel);
    }

    private void Subscribe(ItemTabViewModel? vm)
    {
        if (ReferenceEquals(vm, _subscribedVm)) return;
        if (_subscribedVm is not null)
            _subscribedVm.SelectedDesignerControls.CollectionChanged -= OnSelectionChanged;
        _subscribedVm = vm;
        if (vm is not null)
            vm.SelectedDesignerControls.CollectionChanged += OnSelectionChanged;
        RebuildInspector();
    }

    private void OnSelectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        RebuildInspector();

    /// <summary>Builds the rows of the current selection (or of the window when none is selected).</summary>
    internal void RebuildInspector()
    {
        _inspectionVersion++;
        _panel.Children.Clear();
        _sections.Clear();
        _currentSection = null;
        if (_subscribedVm is not { } vm) return;

        _suppressSync = true;
        try
        {
            string? sectionId = null;
            foreach (var entry in DesktopInspectorCatalogue.Resolve(this, vm))
            {
                if (entry.Descriptor.EditorId != "header" && entry.Descriptor.SectionId != sectionId)
                {
                    sectionId = entry.Descriptor.SectionId;
                    var section = InspectorVisualContract.Section.Create(entry.Descriptor.Section, true, _ => { });
                    section.Order = _sections.Count;
                    _sections.Add(section);
                    _panel.Children.Add(section.Expander);
                    _currentSection = section;
                }
                entry.Binding.Render(this);
            }
        }
        finally
        {
            _suppressSync = false;
        }
    }

    /// <summary>The value a row shows: the control's own, which already follows its theme typography.</summary>
    internal object? EffectiveThemeTypography(DesignerControlViewModel control, string? member, object? value) => value;

    internal static string FormatInspectorDouble(double value) =>
        double.IsNaN(value) ? "" : Math.Round(value, 4).ToString(CultureInfo.InvariantCulture);

    internal static string FormatInspectorNumber(double value) => FormatInspectorDouble(value);

    internal static string FormatCoordinate(double value) => Math.Round(value, 2).ToString(CultureInfo.InvariantCulture);

    private static bool TryParseInspectorDouble(string? text, out double value) =>
        double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    // Value rules the catalogue's rows apply before a typed number is stored.
    internal static double PositiveDouble(double value) => double.IsNaN(value) || value <= 0 ? 1 : value;
    internal static double PositiveDoubleOrNaN(double value) => value > 0 ? value : double.NaN;
    internal static double NonNegativeInvariant(double value) => double.IsNaN(value) ? 0 : Math.Max(0, value);
    internal static double CoercePositiveDouble(double value) => PositiveDouble(value);
    internal static double CoerceDouble01(double value) => double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);
    internal static double CoercePanMinus1To1(double value) => double.IsNaN(value) ? 0 : Math.Clamp(value, -1, 1);
    internal static double CoerceChartLabelAngle(double value) => double.IsNaN(value) ? 0 : Math.Clamp(value, -90, 90);
    internal static double CoerceMarkdownFontSize(double value) => double.IsNaN(value) ? 14 : Math.Clamp(value, 1, 400);
    internal static double CoerceMarkdownLineSpacing(double value) => double.IsNaN(value) ? 1 : Math.Clamp(value, 0.5, 5);
    internal static double CoerceMarkdownHeadingScale(double value) => double.IsNaN(value) ? 1 : Math.Clamp(value, 0.5, 5);
    internal static double CoerceNumericTextFieldIncrement(double value) => PositiveDouble(value);
    internal static double CoercePdfZoom(double value) => double.IsNaN(value) ? 1 : Math.Clamp(value, 0.1, 10);
    internal static double CoerceSeparatorThickness(double value) => double.IsNaN(value) ? 1 : Math.Max(1, value);
    internal static double CoerceSplitterThickness(double value) => double.IsNaN(value) ? 4 : Math.Max(1, value);
    internal static double CoerceSplitterMinimumArea(double value) => NonNegativeInvariant(value);
    internal static double CoerceSplitterIncrement(double value) => NonNegativeInvariant(value);
    internal static double CoerceShapeBorderThickness(double value) => NonNegativeInvariant(value);
    internal static double CoerceShapeCornerRadius(double value) => NonNegativeInvariant(value);

    /// <summary>The image choices of the inspected tab's project: "(None)" then every image's logical path.</summary>
    internal string[] GetImageAssetOptions() =>
        ["(None)", .. _subscribedVm?.Project?.ImageAssets.Select(image => image.LogicalPath) ?? []];

    /// <summary>The choice that shows an asset path: "(None)" for an empty one.</summary>
    internal string GetImageAssetSelection(string? assetPath) =>
        string.IsNullOrEmpty(assetPath) ? "(None)" : assetPath;

    private void AddEditorRow(string label, Control editor, bool fillHeight = false) =>
        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow(label, editor, fillHeight));
}
