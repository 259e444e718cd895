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

    /// <summary>The collapsible sections of the current inspection, in panel order.</summary>
    private readonly List<InspectorVisualContract.Section> _sections = [];

    bool IInspectorSectionExpansion.HasCollapsedSections =>
        _sections.Any(section => !section.Expander.IsExpanded);

    void IInspectorSectionExpansion.ExpandAllSections()
    {
        foreach (var section in _sections.Where(section => !section.Expander.IsExpanded))
            section.Expander.IsExpanded = true;
    }
}
