namespace Telsaren.Studio.Services;

/// <summary>
/// Coordinates the Mobile Preview runs of a run service; the main window reads and replaces the
/// run service's coordinator (MainWindowViewModel.MobilePreviewCoordinator).
/// </summary>
internal sealed class MobilePreviewRunCoordinator
{
}
