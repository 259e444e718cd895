/*
 * Holds the small nested types the window designer uses. Handler objects carry the state a
 * pointer-pressed callback needs: the target border, the view, the model and the corner. The
 * resize handlers check for the left button and that tab-order mode is off. They then pass the
 * press position to the view's resize-start method and capture the pointer, so later move events
 * reach that element. SelectionOverlayContext decides which controls get selection overlays and
 * splits each control's outline at the visible design-surface edge. PanelIndexChange records a
 * page panel's selected-index change for undo and redo.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using AvaloniaEdit;
using Telsaren.AppThemes;
using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{
    private sealed class ChromeButtonPressHandler
    {
        public Border button;

        public Action action;

        internal void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // A disabled button still marks the press handled, so the press stops routing onward
            // even though the action does not run.
            if (!((InputElement)button).IsEnabled)
            {
                ((RoutedEventArgs)e).Handled = true;
                return;
            }
            action();
            ((RoutedEventArgs)e).Handled = true;
        }
    }

    private enum ChromeButtonIconKind
    {
        Minimise,
        Zoom,
        Close
    }

    private enum DesignerListBoxWidthUnit
    {
        Pixel,
        Percent,
        Star
    }

    private enum DesignerPreviewAppearance
    {
        FollowProject,
        FollowStudio,
        Light,
        Dark
    }

    /// <summary>
    /// Besides the four corners, this enum also names the four edge midpoints, so edge handles use
    /// the same type.
    /// </summary>
    private enum ResizeCorner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Top,
        Bottom,
        Left,
        Right
    }

    private enum SnapEdge
    {
        Left,
        Right,
        CentreX,
        Top,
        Bottom,
        CentreY,
        WindowLeft,
        WindowRight,
        WindowTop,
        WindowBottom
    }

    private sealed class SelectionOverlayContext
    {
        public ItemTabViewModel vm;

        public WindowDesignerView view;

        public Point canvasOrigin;

        public Rect visibleDesignSurfaceBounds;

        /// <summary>
        /// Only visual controls that are shown in the designer and have no scroll-box ancestor
        /// qualify; every other control returns false.
        /// </summary>
        internal bool IsOverlayCandidate(DesignerControlViewModel c)
        {
            if (!c.IsNonVisual && WindowDesignerView.IsControlVisibleInDesigner(c, vm))
            {
                return !WindowDesignerView.HasScrollBoxAncestor(c, vm);
            }
            return false;
        }

        /// <summary>
        /// Returns the control, its rect in overlay coordinates (absolute bounds offset by
        /// canvasOrigin), the outline segments inside the visible surface, the outline segments
        /// outside it, the rectangles lying outside, and a flag. All three lists stay empty unless
        /// the rect extends past visibleDesignSurfaceBounds.
        /// </summary>
        internal (DesignerControlViewModel, Rect, List<OutlineSegment>, List<OutlineSegment>, List<Rect>, bool) BuildOverlayEntry(DesignerControlViewModel c)
        {
            Rect rect = WindowDesignerView.OffsetRect(view.GetControlAbsoluteBounds(c, true), canvasOrigin);
            Rect visibleRect = WindowDesignerView.IntersectPositive(rect, visibleDesignSurfaceBounds);
            List<Rect> rectanglesOutsideVisibleBounds = WindowDesignerView.GetRectanglesOutsideVisibleBounds(rect, visibleDesignSurfaceBounds);
            bool isPartlyOutside = rectanglesOutsideVisibleBounds.Count > 0;
            bool hasVisiblePart = WindowDesignerView.HasPositiveArea(visibleRect);
            // Outside chrome also appears when a partly-outside control has no visible area left,
            // so a control scrolled fully out of view still shows where it is.
            bool showOutsideChrome = isPartlyOutside && (view.ShouldShowSelectionChrome(c) || !hasVisiblePart);
            // The final flag is true only for the selected control, and only when it is partly
            // outside, not pointer-layout locked, and shows selection chrome.
            return (c, rect, (isPartlyOutside && view.ShouldShowSelectionChrome(c)) ? WindowDesignerView.GetOutlineSegmentsInsideVisibleBounds(rect, visibleDesignSurfaceBounds) : new List<OutlineSegment>(), showOutsideChrome ? WindowDesignerView.GetOutlineSegmentsOutsideVisibleBounds(rect, visibleDesignSurfaceBounds) : new List<OutlineSegment>(), showOutsideChrome ? rectanglesOutsideVisibleBounds : new List<Rect>(), isPartlyOutside && (object)vm.SelectedDesignerControl == c && !WindowDesignerView.IsPointerLayoutLocked(c) && view.ShouldShowSelectionChrome(c));
        }

        /// <summary>
        /// Callers can use the nesting depth from GetControlDepth to order entries.
        /// </summary>
        internal int GetEntryDepth((DesignerControlViewModel, Rect, List<OutlineSegment>, List<OutlineSegment>, List<Rect>, bool) entry)
        {
            return WindowDesignerView.GetControlDepth(entry.Item1, vm);
        }
    }

    private sealed class ControlResizeHandleHandler
    {
        public WindowDesignerView view;

        public ItemTabViewModel vm;

        public DesignerControlViewModel control;

        public Border handle;

        public ResizeCorner corner;

        internal void OnHandlePointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only the selected control's handles start a resize, and only with the left button.
            // Nothing happens in tab-order mode or before the canvas exists.
            if (!view._isTabOrderModeActive && (object)view._canvas != null && (object)vm.SelectedDesignerControl == control && ((PointerEventArgs)e).GetCurrentPoint((Visual)handle).Properties.IsLeftButtonPressed)
            {
                // The start point is in canvas coordinates. Capturing on the canvas keeps drag
                // moves arriving after the pointer leaves the small handle.
                view.BeginControlResize(control, corner, ((PointerEventArgs)e).GetPosition((Visual)view._canvas));
                ((PointerEventArgs)e).Pointer.Capture((IInputElement)view._canvas);
                ((RoutedEventArgs)e).Handled = true;
            }
        }
    }

    /// <summary>
    /// The panel reference sits in its own object, so one capture can be shared by reference.
    /// </summary>
    private sealed class PagePanelCapture
    {
        public DesignerControlViewModel pagePanel;
    }

    private sealed class PanelIndexChange
    {
        public int oldIndex;

        public int newIndex;

        public PagePanelCapture pagePanelCapture;

        /// <summary>
        /// Undo and Redo only reassign SelectedPanelIndex, so pagePanelCapture and its pagePanel
        /// must be set before either runs.
        /// </summary>
        internal void Undo()
        {
            pagePanelCapture.pagePanel.SelectedPanelIndex = oldIndex;
        }

        internal void Redo()
        {
            pagePanelCapture.pagePanel.SelectedPanelIndex = newIndex;
        }
    }

    private sealed class WindowResizeHandleHandler
    {
        public WindowDesignerView view;

        public Border handle;

        public ResizeCorner corner;

        internal void OnHandlePointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (!view._isTabOrderModeActive)
            {
                // Without an ItemTabViewModel as the data context there is nothing to resize, so
                // the press is left unhandled.
                if (((StyledElement)view).DataContext is not ItemTabViewModel itemTabViewModel)
                {
                    return;
                }
                if (((PointerEventArgs)e).GetCurrentPoint((Visual)handle).Properties.IsLeftButtonPressed)
                {
                    // Unlike control resize, the start point and the pointer capture both use the
                    // design surface instead of the canvas.
                    Point startPoint = ((PointerEventArgs)e).GetPosition((Visual)view._designSurface);
                    view.StartWindowResize(itemTabViewModel, corner, startPoint);
                    ((PointerEventArgs)e).Pointer.Capture((IInputElement)view._designSurface);
                    ((RoutedEventArgs)e).Handled = true;
                }
            }
        }
    }
}
