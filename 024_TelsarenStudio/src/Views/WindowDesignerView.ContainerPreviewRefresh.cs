using System.Linq;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView
{
    /// <summary>Rebuilds the canvas when one of its controls previews the container <paramref name="source"/>, so the preview shows its current layout.</summary>
    internal void RefreshContainerPreviews(SourceFile source)
    {
        if (_subscribedVm is { } vm && !ReferenceEquals(vm.SourceFile, source) &&
            vm.DesignerControls.Any(control => ReferenceEquals(FindContainerPreviewSource(control), source)))
            RebuildControlVisuals(vm);
    }
}
