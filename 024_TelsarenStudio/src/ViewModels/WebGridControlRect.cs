/*
 * Immutable records with value equality, holding a web control's placement and rectangle, and the
 * content and navigation extents of a preview.
 */
namespace Telsaren.Studio.ViewModels;

public sealed record WebGridControlRect(
    Telsaren.Studio.Models.WebLayout.WebControlModel Control,
    Telsaren.Studio.Models.WebLayout.WebControlPlacement Placement,
    double X,
    double Y,
    double Width,
    double Height);

/// <summary>
/// Navigation carries only a left edge and width, while content adds a top; neither stores a
/// height.
/// </summary>
public sealed record WebNavigationPreviewGeometry(
    double ContentLeft,
    double ContentTop,
    double ContentWidth,
    double NavigationLeft,
    double NavigationWidth,
    bool IsDrawer);
