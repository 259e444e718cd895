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
}
