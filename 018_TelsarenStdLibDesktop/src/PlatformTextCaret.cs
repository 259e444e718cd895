/*
 * Draws a text box's caret itself as a one-pixel line in the adorner layer, while the text
 * presenter's own caret brush is forced transparent. Setting the Enabled attached property to true
 * creates or reuses an Attachment for that TextBox and connects it, and setting it false disposes
 * that Attachment and forgets it. The Attachment finds the presenter and adds the caret control.
 * It then keeps refreshing the caret from template, tree, focus and visibility events, and from a
 * chain of animation-frame callbacks while the box is focused. Each refresh rebuilds a Paint
 * snapshot from the presenter's private blink flag and caret geometry, and the control is
 * invalidated only when that snapshot changes.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Telsaren.StdLib.Desktop;

#region Text input caret

// Replaces the native TextBox caret with a control in the adorner layer that draws it,
// while the presenter's own caret brush is made transparent.
internal sealed class PlatformTextCaret : Control
{
    internal static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<PlatformTextCaret, TextBox, bool>(
            "Enabled",
            defaultValue: false);

    /// <summary>
    /// Keyed weakly by TextBox, so an attachment never keeps its text box alive; entries are
    /// removed explicitly when Enabled turns false.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, Attachment> Attachments = new();
    private readonly TextBox _owner;
    private readonly TextPresenter _presenter;
    private Paint? _lastPaint;
    private Color? _fallbackColour;
    private IBrush _fallbackBrush = null!;

    /// <summary>
    /// Gives direct access to the presenter's private blink flag by name; CurrentPaint treats false
    /// as the blink-off phase and draws nothing.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_caretBlink")]
    private static extern ref bool NativeCaretVisible(TextPresenter presenter);

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "GetCursorRectangle")]
    private static extern Rect NativeCursorRectangle(TextPresenter presenter);

    /// <summary>
    /// Returns the caret line's two endpoints in presenter coordinates.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "GetCaretPoints")]
    private static extern (Point Start, Point End) NativeCaretPoints(
        TextPresenter presenter);

    static PlatformTextCaret()
    {
        // GetValue creates an attachment only on first enable, so enabling again reuses the
        // existing one and just reconnects it.
        EnabledProperty.Changed.AddClassHandler<TextBox>((owner, change) =>
        {
            if (change.GetNewValue<bool>())
                Attachments.GetValue(owner, text => new Attachment(text)).Connect();
            else if (Attachments.TryGetValue(owner, out var attachment))
            {
                // Disposing removes the caret from the adorner layer, drops the transparent brush
                // override and unhooks the events before the table entry goes.
                attachment.Dispose();
                Attachments.Remove(owner);
            }
        });
    }

    private PlatformTextCaret(TextBox owner, TextPresenter presenter)
    {
        _owner = owner;
        _presenter = presenter;
        Name = "PART_TelsarenPlatformCaret";
        // The caret lies over the text, so it must not take pointer input or focus away from it.
        IsHitTestVisible = false;
        Focusable = false;
    }

    /// <summary>
    /// Opts out of flow-direction mirroring, so points mapped through the presenter's transform are
    /// drawn where they were computed.
    /// </summary>
    protected override bool BypassFlowDirectionPolicies => true;

    /// <summary>
    /// Returns null whenever no caret should show: text box unfocused or hidden, presenter not
    /// arranged, a non-empty selection, or the blink-off phase.
    /// </summary>
    private Paint? CurrentPaint()
    {
        if (!_owner.IsFocused ||
            !_owner.IsEffectivelyVisible ||
            !_presenter.IsArrangeValid ||
            _presenter.SelectionStart != _presenter.SelectionEnd ||
            !NativeCaretVisible(_presenter))
            return null;

        // Multiply the opacity of the presenter's ancestors up to the first one
        // that is also an ancestor of this caret.
        var caretAncestors = this.GetVisualAncestors().ToHashSet();
        var opacity = _presenter.Opacity;
        foreach (var ancestor in _presenter.GetVisualAncestors())
        {
            // Example: presenter opacity 1 inside a border at 0.5, both under the window that also
            // holds the adorner layer, gives 0.5; the loop stops at the window because its opacity
            // already applies to the caret.
            if (caretAncestors.Contains(ancestor))
                break;
            opacity *= ancestor.Opacity;
        }
        // A fully transparent caret yields null, so Refresh and Render treat it like no caret.
        if (opacity <= 0)
            return null;

        var (start, end) = NativeCaretPoints(_presenter);
        var cursorRect = NativeCursorRectangle(_presenter);
        // Detects a caret starting left of the middle of the cursor rectangle's first pixel; for
        // cursorRect.X = 3.2 and start.X = 3.2, 3.2 < 3.5, so both points move to Ceiling(3.2) +
        // .5 = 4.5, the centre of a whole pixel column.
        var clipsLeadingCaret = start.X < Math.Floor(cursorRect.X) + .5;
        if (clipsLeadingCaret)
        {
            var caretX = Math.Ceiling(cursorRect.X) + .5;
            start = start.WithX(caretX);
            end = end.WithX(caretX);
        }
        // Without a transform between presenter and caret there is nowhere to draw, so no paint.
        if (_presenter.TransformToVisual(this) is not { } transform)
            return null;

        // Starts with this control's bounds and narrows to each scroll viewport between the
        // presenter and its text box, so a caret scrolled out of view is clipped.
        var clip = new Rect(Bounds.Size);
        foreach (var scrollPresenter in _presenter.GetVisualAncestors()
                     .TakeWhile(x => x != _owner)
                     .OfType<ScrollContentPresenter>())
        {
            if (scrollPresenter.TransformToVisual(this) is { } scrollTransform)
            {
                var scrollClip = new Rect(scrollPresenter.Bounds.Size)
                    .TransformToAABB(scrollTransform);
                // When the caret was shifted right, the viewport clip gains 2 units on its right
                // edge.
                clip = clip.Intersect(new Rect(
                    scrollClip.X,
                    scrollClip.Y,
                    scrollClip.Width + (clipsLeadingCaret ? 2 : 0),
                    scrollClip.Height));
            }
        }

        // Base value ignores the transparent Animation-priority override set in Connect, so a
        // caret brush from style or local value still wins; otherwise a solid background is
        // inverted, else black.
        var brush = _presenter.GetBaseValue(TextPresenter.CaretBrushProperty).GetValueOrDefault() ??
                    (_presenter.Background is ISolidColorBrush background
                        ? InvertedBackgroundBrush(background.Color)
                        : Brushes.Black);

        // Example: a white background (255, 255, 255) inverts to black (0, 0, 0); the brush is
        // rebuilt only when that colour changes.
        IBrush InvertedBackgroundBrush(Color color)
        {
            var inverted = Color.FromRgb(
                (byte)~color.R,
                (byte)~color.G,
                (byte)~color.B);
            if (_fallbackColour != inverted)
            {
                _fallbackColour = inverted;
                _fallbackBrush = new SolidColorBrush(inverted);
            }
            return _fallbackBrush;
        }

        return new Paint(start, end, transform, brush.ToImmutable(), clip, opacity);
    }

    internal void Refresh()
    {
        var paint = CurrentPaint();
        // Paint is a record struct, so Equals compares every field; an unchanged caret, or null
        // both times, skips the redraw.
        if (Equals(paint, _lastPaint))
            return;

        _lastPaint = paint;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        // Recomputes instead of using _lastPaint, so the drawn line matches the state at render
        // time.
        if (CurrentPaint() is not { } paint)
            return;

        // Clip and opacity are pushed in this control's space before the presenter transform, so
        // only the line's points are mapped into presenter coordinates.
        using (context.PushClip(paint.Clip))
        using (context.PushOpacity(paint.Opacity))
        using (context.PushTransform(paint.Transform))
        {
            // A one-unit flat-capped pen on the half-pixel x set above fills exactly one pixel
            // column.
            context.DrawLine(
                new Pen(paint.Brush, 1, null, PenLineCap.Flat, PenLineJoin.Bevel, 10),
                paint.Start,
                paint.End);
        }
    }

    private readonly record struct Paint(
        Point Start,
        Point End,
        Matrix Transform,
        IBrush Brush,
        Rect Clip,
        double Opacity);

    /// <summary>
    /// Ties one caret to one text box across template changes, tree attach and detach, and focus
    /// changes.
    /// </summary>
    private sealed class Attachment : IDisposable
    {
        private readonly TextBox _owner;
        /// <summary>
        /// Frame callbacks capture only this weak reference, so a pending frame never keeps the
        /// attachment alive.
        /// </summary>
        private readonly WeakReference<Attachment> _weakSelf;
        private PlatformTextCaret _caret;
        private AdornerLayer _layer;
        private IDisposable _nativeBrush;
        private bool _disposed;
        private bool _framePending;
        /// <summary>
        /// Bumped by every Disconnect; a frame callback from an earlier generation sees the
        /// mismatch and stops its chain.
        /// </summary>
        private int _generation;

        internal Attachment(TextBox owner)
        {
            _owner = owner;
            _weakSelf = new WeakReference<Attachment>(this);
            owner.TemplateApplied += OnTemplate;
            owner.AttachedToVisualTree += OnAttached;
            owner.DetachedFromVisualTree += OnDetached;
            owner.PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// A new template brings a new presenter, so the old caret goes now and reconnection is
        /// posted at Loaded priority, after the template is applied.
        /// </summary>
        private void OnTemplate(object sender, TemplateAppliedEventArgs e)
        {
            Disconnect();
            Dispatcher.UIThread.Post(Connect, DispatcherPriority.Loaded);
        }

        private void OnAttached(object sender, VisualTreeAttachmentEventArgs e) => Connect();
        private void OnDetached(object sender, VisualTreeAttachmentEventArgs e) => Disconnect();

        private void OnPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only focus and visibility changes alter whether the caret shows.
            if (e.Property != InputElement.IsFocusedProperty &&
                e.Property != Visual.IsVisibleProperty)
                return;
            _caret?.Refresh();
            QueueFrame();
        }

        internal void Connect()
        {
            // Safe to call repeatedly: after dispose or off the tree it does nothing, and the
            // caret is created only once per connection.
            if (_disposed || !_owner.IsAttachedToVisualTree()) return;
            if (_caret is null)
            {
                var presenter = _owner.GetVisualDescendants().OfType<TextPresenter>()
                    .FirstOrDefault(x => x.Name == "PART_TextPresenter");
                var layer = AdornerLayer.GetAdornerLayer(_owner);
                // Returns without a caret if the template has no presenter part or there is no
                // adorner layer; a later template or attach event retries.
                if (presenter is null || layer is null) return;

                _layer = layer;
                _caret = new PlatformTextCaret(_owner, presenter);
                AdornerLayer.SetAdornedElement(_caret, _owner);
                AdornerLayer.SetIsClipEnabled(_caret, true);
                layer.Children.Add(_caret);
                // Animation priority overrides local and style values for the caret brush;
                // disposing the returned handle removes only this override.
                _nativeBrush = presenter.SetValue(
                    TextPresenter.CaretBrushProperty,
                    Brushes.Transparent,
                    BindingPriority.Animation);
            }
            _caret.Refresh();
            QueueFrame();
        }

        private void QueueFrame()
        {
            // Keeps at most one frame request outstanding and stops asking once unfocused; a later
            // focus change restarts the chain.
            if (_framePending || _caret is null || !_owner.IsFocused ||
                TopLevel.GetTopLevel(_owner) is not { } topLevel)
                return;

            _framePending = true;
            var generation = _generation;
            var weakSelf = _weakSelf;
            topLevel.RequestAnimationFrame(_ =>
            {
                if (!weakSelf.TryGetTarget(out var attachment) ||
                    generation != attachment._generation)
                    return;
                attachment._framePending = false;
                attachment._caret?.Refresh();
                // Each frame asks for the next, so the caret follows the blink state every frame
                // while focused.
                attachment.QueueFrame();
            });
        }

        private void Disconnect()
        {
            // Invalidates any in-flight frame callback; clearing _framePending lets the next
            // Connect start a fresh chain.
            _generation++;
            _framePending = false;
            _nativeBrush?.Dispose();
            _nativeBrush = null;
            if (_caret is not null)
                _layer?.Children.Remove(_caret);
            _caret = null;
            _layer = null;
        }

        public void Dispose()
        {
            // Set first so a Connect already posted by OnTemplate does nothing when it runs.
            _disposed = true;
            Disconnect();
            _owner.TemplateApplied -= OnTemplate;
            _owner.AttachedToVisualTree -= OnAttached;
            _owner.DetachedFromVisualTree -= OnDetached;
            _owner.PropertyChanged -= OnPropertyChanged;
        }
    }
}

#endregion
