using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Renders the source image over a checkerboard instead of flat canvas color.
/// The checker is painted at render time from the active theme's
/// MediaCheckerLight / MediaCheckerDark brushes.
/// </summary>
public sealed class ImagePreviewSurface : Control {
    private ImagePreviewTabViewModel? _model;

    public ImagePreviewSurface() {
        DataContextChanged += (_, _) => Subscribe();
        AttachedToVisualTree += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => {
            if (_model != null) _model.PropertyChanged -= OnChanged;
            _model = null;
        };
        // Theme change swaps the checker brushes; repaint to match.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    private void Subscribe() {
        // Unhooks the previous model first so repeated DataContext or attach events never stack
        // handlers.
        if (_model != null) _model.PropertyChanged -= OnChanged;
        _model = DataContext as ImagePreviewTabViewModel;
        if (_model != null) _model.PropertyChanged += OnChanged;
        InvalidateVisual();
    }

    /// <summary>
    /// Any property change repaints, not only Image.
    /// </summary>
    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => InvalidateVisual();

    public override void Render(DrawingContext context) {
        base.Render(context);
        var image = _model?.Image;
        if (image is null) return;

        // Resolved against the active theme variant so the light/dark
        // dictionaries supply the matching brushes.
        this.TryFindResource("MediaCheckerLight", ActualThemeVariant, out var light);
        this.TryFindResource("MediaCheckerDark", ActualThemeVariant, out var dark);
        // Both brushes must resolve; with either missing the surface skips the light fill too.
        if (light is not IBrush lb || dark is not IBrush db) {
            // Checker brushes not available: draw the image without a backdrop.
            context.DrawImage(image, new Rect(Bounds.Size));
            return;
        }

        const double step = 12;
        var full = new Rect(Bounds.Size);
        context.FillRectangle(lb, full);

        // Only tile what's on screen: if a ScrollViewer wraps us, limit the
        // dark-square pass to its visible area translated into local space;
        // otherwise cover the full surface.
        var spaceRect = full;
        if (this.FindAncestorOfType<ScrollViewer>() is { } sv) {
            // Falls back to the local origin when the two visuals share no common root.
            var svOrigin = sv.TranslatePoint(default, this) ?? default;
            var svRect = new Rect(svOrigin, sv.Bounds.Size);
            spaceRect = full.Intersect(svRect);
        }
        // Cells are indexed in whole steps from the surface origin, so parity stays fixed while
        // scrolling. With step 12 and a visible top of 30, rows start at 2 (floor of 2.5) and a
        // bottom of 100 ends at 9 (ceiling of 8.33), so partial cells at both edges are still
        // covered.
        int rowStart = (int)Math.Max(0, spaceRect.Top / step);
        int rowEnd = (int)Math.Ceiling(spaceRect.Bottom / step);
        int colStart = (int)Math.Max(0, spaceRect.Left / step);
        int colEnd = (int)Math.Ceiling(spaceRect.Right / step);
        for (int y = rowStart; y < rowEnd; y++)
        for (int x = colStart; x < colEnd; x++) {
            // Even x+y cells get the dark brush; the light fill already covers the odd ones.
            if ((x + y) % 2 == 0)
                context.FillRectangle(db, new Rect(x * step, y * step, step, step).Intersect(full));
        }
        context.DrawImage(image, full);
    }
}
