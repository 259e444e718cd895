/*
 * Rasterises SVG asset bytes for previews. Svg.Skia parses them into a picture, SkiaSharp draws it
 * at its natural size into a transparent bitmap, and the result is PNG-encoded so that Avalonia's
 * Bitmap can read it. Only paths ending in .svg are tried, and the listed parse exceptions yield
 * null.
 */
using System;
using System.IO;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using Svg.Skia;

namespace Telsaren.Studio.Services;

/// <summary>SVG image assets in the Studio's previews: drawn once at their own size into a bitmap.</summary>
internal static class SvgImageSupport
{
    /// <summary>
    /// GetExtension includes the dot; a null path gives null, which never matches.
    /// </summary>
    internal static bool IsSvgPath(string? path) =>
        string.Equals(Path.GetExtension(path), ".svg", StringComparison.OrdinalIgnoreCase);

    /// <summary>The drawing as a bitmap, or null when the data is no drawable SVG.</summary>
    internal static IImage? TryCreatePreviewImage(byte[] data, string path)
    {
        if (data.Length == 0 || !IsSvgPath(path)) return null;
        try
        {
            using var svg = new SKSvg();
            using var input = new MemoryStream(data, writable: false);
            // A load that produces no picture is treated like invalid data.
            if (svg.Load(input) is not { } picture) return null;
            var bounds = picture.CullRect;
            // Negated comparisons, so a NaN width or height also returns null.
            if (!(bounds.Width > 0) || !(bounds.Height > 0)) return null;
            // Sizes round up, so a 10.2 by 5 drawing gets an 11 by 5 bitmap and no edge is
            // clipped.
            using var bitmap = new SKBitmap((int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height));
            bitmap.Erase(SKColors.Transparent);
            using (var canvas = new SKCanvas(bitmap))
            {
                // Moves the cull rectangle's corner to the origin; bounds starting at (20, 30)
                // would otherwise leave an empty margin and cut off the far side.
                canvas.Translate(-bounds.Left, -bounds.Top);
                canvas.DrawPicture(picture);
            }
            // Avalonia's Bitmap constructor reads an encoded image stream, not raw Skia pixels.
            using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            using var png = encoded.AsStream();
            return new Bitmap(png);
        }
        catch (Exception exception) when (exception is System.Xml.XmlException or InvalidOperationException or ArgumentException or FormatException)
        {
            return null;
        }
    }
}
