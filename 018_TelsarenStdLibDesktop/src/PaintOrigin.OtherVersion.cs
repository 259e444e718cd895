/*
 * Records what caused a paint: an explicit refresh, an automatic request, or deferred
 * invalidation.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using SkiaViewportControl = Devolutions.AvaloniaControls.SkiaViewport;

namespace Telsaren.StdLib.Desktop;

internal enum PaintOrigin
{
    ExplicitRefresh,
    AutomaticRequest,
    DeferredInvalidation
}
