/*
 * Holds one sprite's drawing state as a plain value struct. Assigning it copies every field, but
 * copies still point to the same SKImage.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;

namespace Telsaren.StdLib.Desktop;

internal struct SpriteSnapshot
{
    public SKImage Image;
    public SKRect SourceRect;
    public float X;
    public float Y;
    public float OriginX;
    public float OriginY;
    public float FrameWidth;
    public float FrameHeight;
    public float ScaleX;
    public float ScaleY;
    public float Rotation;
    public float Opacity;
    public bool FlipX;
    public bool FlipY;
    public bool Visible;
    public int Layer;
}
