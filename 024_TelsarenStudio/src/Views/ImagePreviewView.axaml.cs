/*
 * Lets the user pan an image preview by dragging with the left button, and maps keyboard shortcuts
 * to the tab view model's zoom commands. A press records the pointer position and the scroll
 * offset; each later move sets the offset from those two values until release or lost capture
 * clears the drag. The viewport size and display scaling go to the view model on attach, resize,
 * data context change and scaling change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Telsaren.Studio.ViewModels;
using System;

namespace Telsaren.Studio.Views
{
    public partial class ImagePreviewView : UserControl
    {
        /// <summary>
        /// Null when no drag is in progress, so PointerMoved ignores plain hovering.
        /// </summary>
        private Point? _panOrigin;
        /// <summary>
        /// Scroll offset at the moment the drag started.
        /// </summary>
        private Avalonia.Vector _panOffset;
        /// <summary>
        /// Kept so that detaching unsubscribes from the same TopLevel that was subscribed on
        /// attach.
        /// </summary>
        private TopLevel? _topLevel;

        public ImagePreviewView()
        {
            InitializeComponent();

            var scroller = this.FindControl<ScrollViewer>("ImageScroller");
            scroller.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(scroller).Properties.IsLeftButtonPressed) return;

                Focus();
                _panOrigin = e.GetPosition(scroller);
                _panOffset = scroller.Offset;
                // Capture keeps move and release events coming even after the pointer leaves the
                // scroller.
                e.Pointer.Capture(scroller);
            };
            scroller.PointerMoved += (_, e) =>
            {
                if (_panOrigin is { } origin)
                    scroller.Offset = _panOffset + (origin - e.GetPosition(scroller));
            };
        }

        private void OnScalingChanged(object? sender, EventArgs e)
        {
            UpdateViewport();
        }

        private void UpdateViewport()
        {
            if (DataContext is not ImagePreviewTabViewModel vm) return;

            var scroller = this.FindControl<ScrollViewer>("ImageScroller");
            // Uses a scale of 1 when the control has no TopLevel.
            vm.SetViewport(scroller.Bounds.Size, TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);
        }

        private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            UpdateViewport();
        }

        private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            // Redraws the surface for the new scroll position.
            this.FindControl<ImagePreviewSurface>("ImageSurface").InvalidateVisual();
        }

        private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            _topLevel = TopLevel.GetTopLevel(this);
            if (_topLevel is not null) _topLevel.ScalingChanged += OnScalingChanged;

            UpdateViewport();
            Focus();
        }

        private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            if (_topLevel is not null) _topLevel.ScalingChanged -= OnScalingChanged;
            _topLevel = null;
        }

        private void OnDataContextChanged(object? sender, System.EventArgs e)
        {
            UpdateViewport();
        }

        private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            _panOrigin = null;
            e.Pointer.Capture(null);
        }

        private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            _panOrigin = null;
        }

        private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // A key from a ComboBox is skipped so that it is not also read as a zoom shortcut.
            if (DataContext is not ImagePreviewTabViewModel vm || !vm.HasImage
                || e.Source is ComboBox)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.OemPlus or Key.Add:
                    vm.ZoomInCommand.Execute(null);
                    break;
                case Key.OemMinus or Key.Subtract:
                    vm.ZoomOutCommand.Execute(null);
                    break;
                case Key.D0:
                    vm.FitCommand.Execute(null);
                    break;
                case Key.D1:
                    vm.ActualSizeCommand.Execute(null);
                    break;
                default:
                    // Unmatched keys return before Handled is set, leaving them to other handlers.
                    return;
            }

            e.Handled = true;
        }
    }
}
