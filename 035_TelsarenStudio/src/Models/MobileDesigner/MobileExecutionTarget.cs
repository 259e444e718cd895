namespace Telsaren.Studio.Models.MobileDesigner;

/// <summary>
/// Where a mobile app runs. MobilePreview is 0, so it is the default value.
/// </summary>
public enum MobileExecutionTarget
{
    MobilePreview = 0,
    IosSimulator = 1,
    IosDevice = 2,
    // The name other callers use for the Mobile Preview target.
    Preview = MobilePreview,
}
