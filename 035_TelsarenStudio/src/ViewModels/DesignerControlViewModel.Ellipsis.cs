namespace Telsaren.Studio.ViewModels;

public partial class DesignerControlViewModel
{
    /// <summary>Only a Label emits its Ellipsis setting (TelsarenSolution's generator writes it for labels alone).</summary>
    public bool SupportsEllipsis => string.Equals(BaseControlType, "Label", StringComparison.OrdinalIgnoreCase);
}
