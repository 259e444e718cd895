using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using Telsaren.AppThemes;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>The window designer's shared state and resources that its other pieces read.</summary>
public partial class WindowDesignerView
{
    /// <summary>Lengths at or below this count as zero when edges and sizes are compared.</summary>
    private const double GeometryEpsilon = 0.001;

    private const double DesignerPreviewIconSize = 16;

    /// <summary>Width (and height) of the designer toolbar's icon buttons.</summary>
    private const double ToolbarIconButtonWidth = 24;

    /// <summary>Marks the snap guide lines on the canvas, so they are told apart from controls.</summary>
    private const string SnapLineTag = "DesignerSnapLine";

    /// <summary>Snap guide lines, reused from drag to drag; their labels are made afresh.</summary>
    private readonly List<Avalonia.Controls.Shapes.Line> _snapLinePool = [];
    private readonly List<Control> _snapAdorners = [];

    /// <summary>The tab whose window is being designed.</summary>
    private ItemTabViewModel? _subscribedVm;

    /// <summary>The project's application theme the preview shows, or null for the Studio's own look.</summary>
    private CompiledAppTheme? _applicationTheme;
    private Telsaren.StdLib.Desktop.DesktopThemeInstallation? _applicationThemeInstallation;

    /// <summary>Hosts the platform's toolbar preview above the window.</summary>
    private Panel? _platformToolbar;

    /// <summary>The edge or corner a resize drag moves.</summary>
    private ResizeCorner _resizeCorner;

    /// <summary>The other controls' edges and centres a drag snaps to, across and down.</summary>
    private readonly List<SnapTarget> _snapTargetsX = [];
    private readonly List<SnapTarget> _snapTargetsY = [];

    /// <summary>A brush of the Studio's own theme (not the previewed app's), or the fallback.</summary>
    private static IBrush GetStudioBrush(string key, IBrush fallback) =>
        Avalonia.Application.Current is { } app
        && app.TryFindResource(key, app.ActualThemeVariant, out var resource) && resource is IBrush brush
            ? brush
            : fallback;

    /// <summary>A designer brush from the theme resources, or the fallback when the theme has none.</summary>
    private IBrush GetBrush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is IBrush brush
            ? brush
            : fallback;
}
