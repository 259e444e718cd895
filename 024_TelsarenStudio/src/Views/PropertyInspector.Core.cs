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

    /// <summary>The height of a row that only shows text, so text rows line up with editor rows.</summary>
    private const double ReadOnlyRowMinHeight = 24;

    /// <summary>Where the next row goes: the open section, or the panel before the first section.</summary>
    private StackPanel RowsTarget => _currentSection?.Content ?? _panel;

    public ControlInspectorView()
    {
        Content = new ScrollViewer { Content = _panel };
        DataContextChanged += (_, _) => Subscribe(DataContext as ItemTabViewModel);
        // Shown again (its tab or panel brought back), the rows are built anew, so the project's
        // lists, such as its toolbars, hold the sources added meanwhile.
        AttachedToVisualTree += (_, _) => RebuildInspector();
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

    /// <summary>The selected controls whose changes the shown rows follow.</summary>
    private readonly List<DesignerControlViewModel> _watchedControls = [];
    private bool _inspectorRefreshQueued;

    /// <summary>
    /// A selected control changed (moved or sized on the canvas, edited in a row, undone): the rows
    /// are built again, once, after the change is done, so they show its values.
    /// </summary>
    private void OnWatchedControlPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_inspectorRefreshQueued) return;
        _inspectorRefreshQueued = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _inspectorRefreshQueued = false;
            RebuildInspector();
        });
    }

    /// <summary>Builds the rows of the current selection (or of the window when none is selected).</summary>
    internal void RebuildInspector()
    {
        foreach (var control in _watchedControls) control.PropertyChanged -= OnWatchedControlPropertyChanged;
        _watchedControls.Clear();
        if (_subscribedVm is not null) _watchedControls.AddRange(_subscribedVm.SelectedDesignerControls);
        foreach (var control in _watchedControls) control.PropertyChanged += OnWatchedControlPropertyChanged;
        _inspectionVersion++;
        _panel.Children.Clear();
        _sections.Clear();
        _refreshColourRows.Clear();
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
    internal static double CoerceChartLabelAngle(double value) => double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 90);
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

    private sealed partial class NumericInputContext
    {
        public TextBox textBox = null!;
        public ControlInspectorView gmp = null!;
        public bool allowNegative;
        public Action<double> setter = null!;
        public Func<double>? valueReader;
    }

    private const string NumericExpressionValidationMessage = "Enter a number or an arithmetic expression such as 10+5.";

    private static void SetNumericValidationError(TextBox box, string message) =>
        Avalonia.Controls.DataValidationErrors.SetErrors(box, [message]);

    private static void ClearNumericValidationError(TextBox box) =>
        Avalonia.Controls.DataValidationErrors.ClearErrors(box);

    /// <summary>The cursor names DesignerControlViewModel.NormaliseMouseCursor accepts.</summary>
    internal static string[] MouseCursorOptions { get; } =
        ["Arrow", "IBeam", "Hand", "Crosshair", "SizeNS", "SizeWE", "SizeAll", "Wait", "No", "None"];

    /// <summary>Text that already holds a line break is edited in a multi-line box.</summary>
    internal static bool ShouldUseMultilineTextEditorForText(DesignerControlViewModel control) =>
        control.Text.Contains('\n');

    internal static bool ShouldUseMultilineTextEditorForText(IReadOnlyList<DesignerControlViewModel> controls) =>
        controls.Any(ShouldUseMultilineTextEditorForText);

    /// <summary>"Tab 1", "Tab 2" … for a tab panel's tabs, "Panel 1" … for a page panel's panels.</summary>
    internal static string[] GetPanelMoveOptions(DesignerControlViewModel parent)
    {
        var pagePanel = parent.BaseControlType == "PagePanel";
        var count = pagePanel
            ? parent.InitialPanelCount
            : parent.InitialTabs.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
        return Enumerable.Range(1, Math.Max(0, count)).Select(index => $"{(pagePanel ? "Panel" : "Tab")} {index}").ToArray();
    }

    /// <summary>A hosted control's position in the window: its X/Y plus every host's.</summary>
    internal static bool TryGetWindowPosition(DesignerControlViewModel control,
        IReadOnlyCollection<DesignerControlViewModel> controls, out double left, out double top)
    {
        left = control.X;
        top = control.Y;
        var seen = new HashSet<DesignerControlViewModel> { control };
        for (var current = control; !string.IsNullOrEmpty(current.ParentControlName);)
        {
            var parent = controls.FirstOrDefault(candidate =>
                candidate.Name.Equals(current.ParentControlName, StringComparison.OrdinalIgnoreCase));
            if (parent is null || !seen.Add(parent)) return false;
            left += parent.X;
            top += parent.Y;
            current = parent;
        }
        return true;
    }

    /// <summary>Keeps a list's selected row inside its rows (-1 when it has none).</summary>
    private static void ClampSelectedRowIndex(DesignerControlViewModel control, int rowCount) =>
        control.SelectedRowIndex = rowCount == 0 ? -1 : Math.Clamp(control.SelectedRowIndex, -1, rowCount - 1);

    /// <summary>True when the inspected tab's project gives its desktop windows an application theme.</summary>
    internal bool HasApplicationTheme
    {
        get
        {
            if (_subscribedVm?.Project is not { } project) return false;
            var platform = (_subscribedVm.DesignerPlatform ?? Telsaren.Studio.Models.DesignerPlatformHelper.Current) switch
            {
                Telsaren.Studio.Models.DesignerPlatform.MacOS => Telsaren.AppThemes.AppThemePlatform.MacOS,
                Telsaren.Studio.Models.DesignerPlatform.Linux => Telsaren.AppThemes.AppThemePlatform.Linux,
                _ => Telsaren.AppThemes.AppThemePlatform.Windows,
            };
            return Telsaren.AppThemes.ThemeCompiler.ResolveDefinition(
                project.Themes, project.Metadata.DesktopAppearance.ResolveThemeId(platform)) is not null;
        }
    }

    /// <summary>Sets the zoom of every control as one undo step.</summary>
    internal void SetPdfZoomWithUndo(IReadOnlyList<DesignerControlViewModel> controls, double zoom)
    {
        var next = CoercePdfZoom(zoom);
        var old = controls.Select(control => (control, control.PdfZoom)).ToArray();
        foreach (var control in controls) control.PdfZoom = next;
        _subscribedVm?.PushPropertyUndoAction(
            () => { foreach (var (control, value) in old) control.PdfZoom = value; },
            () => { foreach (var control in controls) control.PdfZoom = next; });
    }

    /// <summary>The multi-selection shows typography rows when every control has text to style.</summary>
    internal static bool ShouldShowTypographySection(IReadOnlyList<DesignerControlViewModel> controls) =>
        controls.Count > 0 && controls.All(control => control.SupportsTypographyProperties);
}
