using Avalonia.Media;
using SkiaSharp;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// A SkiaSharp typeface paired with required synthetic simulations.
/// </summary>
internal sealed record SkiaFontFace(
    SKTypeface Typeface,
    FontSimulations Simulations);
