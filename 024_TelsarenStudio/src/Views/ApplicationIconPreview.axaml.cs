/*
 * Draws an image scaled to fit and centred over an 8-pixel checkerboard whose two brushes come
 * from theme resources. Because those brushes depend on the theme, the control repaints both when
 * Source changes and when the theme changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Telsaren.Studio.Views;

public sealed class ApplicationIconPreview : Control
{
    public static readonly StyledProperty<IImage?> SourceProperty = AvaloniaProperty.Register<ApplicationIconPreview, IImage?>(nameof(Source));

    static ApplicationIconPreview()
    {
        // Without this, assigning Source would not repaint the control.
        AffectsRender<ApplicationIconPreview>(SourceProperty);
    }

    public ApplicationIconPreview()
    {
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    public IImage? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        Rect r = new Rect(Bounds.Size);
        // Both brushes must resolve, or no background is drawn.
        if (this.TryFindResource("MediaCheckerLight", ActualThemeVariant, out var light) && light is IBrush l &&
            this.TryFindResource("MediaCheckerDark", ActualThemeVariant, out var dark) && dark is IBrush d)
        {
            context.FillRectangle(l, r);
            // Ceiling adds a partial last cell, which Intersect clips; a width of 20 gives three
            // columns, the last 4 wide.
            for (int y = 0; y < Math.Ceiling(r.Height / 8); y++)
                for (int x = 0; x < Math.Ceiling(r.Width / 8); x++)
                    if ((x + y) % 2 == 0)
                        context.FillRectangle(d, new Rect(x * 8, y * 8, 8, 8).Intersect(r));
        }

        // Zero-sized images are skipped, which keeps the scale division below from dividing by
        // zero.
        if (Source is { Size: { Width: > 0, Height: > 0 } s } i)
        {
            // The smaller ratio keeps the aspect ratio: 64x32 in 100x100 gives scale 1.5625, drawn
            // as 100x50 at y=25.
            double scale = Math.Min(r.Width / s.Width, r.Height / s.Height);
            Size scaledSize = new Size(s.Width * scale, s.Height * scale);
            context.DrawImage(i, new Rect((r.Width - scaledSize.Width) / 2, (r.Height - scaledSize.Height) / 2, scaledSize.Width, scaledSize.Height));
        }
    }
}
