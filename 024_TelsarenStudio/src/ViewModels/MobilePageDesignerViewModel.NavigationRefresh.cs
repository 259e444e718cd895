namespace Telsaren.Studio.ViewModels;

/// <summary>Called by ItemTabViewModel.RefreshMobileNavigationPresentation.</summary>
public partial class MobilePageDesignerViewModel
{
    /// <summary>
    /// The project's navigation changed: the retained presentation is released and the preview
    /// redrawn, as for a scenario change (the view reads the navigation when it draws its bars).
    /// </summary>
    internal void RefreshNavigationPresentation()
    {
        ReleasePresentation();
        NotifyScenarioChanged();
    }
}
