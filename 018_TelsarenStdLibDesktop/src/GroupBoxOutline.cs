/*
 * The outline removes the rectangle covered by its caption border from its own clip, so the
 * caption is not crossed by the outline. While attached, it recomputes after every layout pass.
 * The caption's top-left corner is translated into the outline's coordinates, sized by the
 * caption's bounds and cut to the outline frame. The result becomes an Exclude geometry. The
 * cached size and cutout let unchanged layouts skip rebuilding the clip.
 */
using System;
using System.Linq;
using Avalonia;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Outline border of the GroupBox chrome.
/// Clips the caption area out of the outline so the caption is not crossed by it.
/// </summary>
internal sealed class GroupBoxOutline : Avalonia.Controls.Border
{
    private Avalonia.Controls.Border _caption;
    private Avalonia.Size _clipSize;
    private Avalonia.Rect _captionCutout;

    public GroupBoxOutline(Avalonia.Controls.Border caption)
    {
        _caption = caption;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // The handler is attached here and removed on detach, so it runs only while the outline is
        // in a visual tree.
        LayoutUpdated += UpdateCaptionCutout;
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        LayoutUpdated -= UpdateCaptionCutout;
        base.OnDetachedFromVisualTree(e);
    }

    private void UpdateCaptionCutout(object? sender, EventArgs e)
    {
        var frame = new Avalonia.Rect(Bounds.Size);
        Avalonia.Rect captionCutout;
        // TranslatePoint can return null, for example when the two visuals share no root. A hidden
        // or untranslatable caption gets an empty cutout.
        if (_caption.IsVisible && _caption.TranslatePoint(default, this) is { } origin)
        {
            captionCutout = new Avalonia.Rect(origin, _caption.Bounds.Size).Intersect(frame);
        }
        else
        {
            captionCutout = default;
        }

        // Reassigning Clip is skipped when neither the frame size nor the cutout changed since the
        // last pass.
        if (_clipSize == Bounds.Size && _captionCutout == captionCutout)
        {
            return;
        }

        _clipSize = Bounds.Size;
        _captionCutout = captionCutout;
        // A zero-area cutout removes the clip entirely. For example, a caption lying wholly
        // outside the frame intersects to zero width.
        Clip = captionCutout.Width > 0 && captionCutout.Height > 0
            ? new Avalonia.Media.CombinedGeometry(
                Avalonia.Media.GeometryCombineMode.Exclude,
                new Avalonia.Media.RectangleGeometry(frame),
                new Avalonia.Media.RectangleGeometry(captionCutout))
            : null;
    }
}
