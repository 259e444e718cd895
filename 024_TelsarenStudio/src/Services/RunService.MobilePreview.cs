namespace Telsaren.Studio.Services;

internal sealed partial class RunService
{
    /// <summary>The coordinator of this service's Mobile Preview runs; the main window may replace it.</summary>
    internal MobilePreviewRunCoordinator MobilePreviewCoordinator { get; set; } = new();
}
