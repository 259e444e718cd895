/*
 * Immutable records for grid layout: a row's index, height and top, a control's placed rectangle,
 * and the navigation preview's content and navigation geometry.
 */
using System;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.ViewModels;

public sealed record WebGridRow(int Index, double Height, double Top);

public sealed record WebGridControlRect(
    WebControlModel Control,
    WebControlPlacement Placement,
    double X,
    double Y,
    double Width,
    double Height);

public sealed record WebNavigationPreviewGeometry(
    double ContentLeft,
    double ContentTop,
    double ContentWidth,
    double NavigationLeft,
    double NavigationWidth,
    bool IsDrawer);
