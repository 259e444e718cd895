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
}
