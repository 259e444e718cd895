// Geometry and arrangement records of the mobile layout model (namespace Telsaren.Mobile.Layout),
// written from the Studio designer's callers.
namespace Telsaren.Mobile.Layout;

/// <summary>A rectangle in device-independent points.</summary>
public readonly record struct MobileLayoutRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
}

public readonly record struct MobileLayoutSize(double Width, double Height);

/// <summary>Safe-area insets, in the order top, leading, bottom, trailing.</summary>
public readonly record struct MobileLayoutInsets(double Top, double Leading, double Bottom, double Trailing);

/// <summary>The on-screen keyboard: how it is presented and the rectangles it covers.</summary>
public sealed record MobileKeyboardState(
    MobileKeyboardClassification Classification,
    IReadOnlyList<MobileLayoutRect> Occlusions);

/// <summary>Touch input density: the smallest comfortable target.</summary>
public sealed record MobileInteractionMetrics(double MinimumTouchTarget)
{
    /// <summary>The iOS 44-point touch target.</summary>
    public static MobileInteractionMetrics IosBaseline { get; } = new(44);
}

/// <summary>Everything about the device a page is arranged for.</summary>
public sealed record MobileLayoutEnvironment(
    MobileLayoutSize Viewport,
    double DisplayScale,
    MobileLayoutInsets SafeInsets,
    MobileLayoutDirection Direction,
    string TextScaleToken,
    MobileKeyboardState Keyboard,
    IReadOnlyList<MobileLayoutRect> SystemExclusions,
    MobileInteractionMetrics Interaction);

/// <summary>The content area of an arrangement: the viewport less the safe insets, and less the page padding.</summary>
public sealed record MobileContentGeometry(MobileLayoutRect Safe, MobileLayoutRect Padded)
{
    /// <summary>The keyboard's occlusions inside the safe area.</summary>
    public IReadOnlyList<MobileLayoutRect> LocalKeyboard { get; init; } = [];

    /// <summary>The part of <paramref name="rect"/> inside <paramref name="bounds"/>; empty when they do not meet.</summary>
    public static MobileLayoutRect Clip(MobileLayoutRect rect, MobileLayoutRect bounds)
    {
        var left = Math.Max(rect.X, bounds.X);
        var top = Math.Max(rect.Y, bounds.Y);
        var right = Math.Min(rect.Right, bounds.Right);
        var bottom = Math.Min(rect.Bottom, bounds.Bottom);
        return new MobileLayoutRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }
}

/// <summary>One measured row of an arranged group: a top-level item, or a cell of a row container.</summary>
public sealed record MobileMeasuredRow(
    Guid ControlId,
    MobileLayoutRect Bounds,
    MobileLayoutRect VisibleBounds,
    bool IsRowCell,
    bool IsPlaceholderRow)
{
    /// <summary>The row or column container a cell or placeholder belongs to.</summary>
    public Guid? ParentRowId { get; init; }
}

/// <summary>A group as arranged: its bounds, its rows and how far it is scrolled.</summary>
public sealed record MobileArrangedGroup(
    MobileLayoutGroupSlot Slot,
    MobileLayoutRect Bounds,
    IReadOnlyList<MobileMeasuredRow> Rows,
    double ActualScroll,
    double MaximumScroll);

/// <summary>The result of arranging a page for an environment.</summary>
public sealed record MobileArrangementResult(
    MobileLayoutArrangement Arrangement,
    MobileContentGeometry Geometry,
    MobileArrangedGroup? Primary,
    MobileArrangedGroup? Secondary,
    IReadOnlyList<MobileLayoutValidationError> Diagnostics)
{
    /// <summary>In the compact arrangement both groups scroll as one; these are its scroll limits.</summary>
    public double CompactMaximumScroll { get; init; }
    public double CompactActualScroll { get; init; }

    /// <summary>The measured rows of both groups.</summary>
    public IEnumerable<MobileMeasuredRow> Rows =>
        (Primary?.Rows ?? []).Concat(Secondary?.Rows ?? []);
}
