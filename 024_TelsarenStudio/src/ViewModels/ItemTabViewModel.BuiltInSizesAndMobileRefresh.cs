namespace Telsaren.Studio.ViewModels;

/// <summary>The built-in controls' natural designer size and the mobile navigation refresh.</summary>
public partial class ItemTabViewModel
{
    /// <summary>
    /// The size a built-in control type is created with: the sizes the desktop runtime gives its
    /// native controls when they are constructed (Button 80x30, SegmentedButton 240x34, Spinner
    /// 24x24, VideoPlayer 320x220, PdfViewer 400x480); other types take the Button size.
    /// </summary>
    internal static (double Width, double Height) GetBuiltInDesignerDefaultSize(string baseControlType) =>
        DesignerControlViewModel.CanonicaliseBuiltInControlType(baseControlType) switch
        {
            "SegmentedButton" => (240, 34),
            "Spinner" => (24, 24),
            "VideoPlayer" => (320, 220),
            "PdfViewer" => (400, 480),
            _ => (80, 30),
        };

    /// <summary>The project's mobile navigation changed: an open page designer redraws its navigation bars.</summary>
    internal void RefreshMobileNavigationPresentation() => _mobileDesigner?.RefreshNavigationPresentation();

    /// <summary>The project's navigation settings, which the App compilation reads, changed outside this tab.</summary>
    internal void RefreshMobileAppSettings() => NotifyCompilationSourceChanged();
}
