using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Telsaren.Studio.Services;

/// <summary>
/// Size of a previewed image: pixels for a raster image, points for a vector one.
/// </summary>
internal readonly record struct MediaPreviewImageInfo(bool IsVector, double Width, double Height, PixelSize? PixelSize);

/// <summary>
/// Which resource files the Studio previews as images or audio, and decoding of previewed images.
/// </summary>
internal static class MediaPreview
{
    private static readonly string[] ImageExtensions =
        [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".svg"];

    /// <summary>The formats the audio preview plays.</summary>
    private static readonly string[] AudioExtensions = [".wav", ".mp3", ".flac", ".ogg"];

    /// <summary>Audio files the navigator shows as sound but the preview cannot play.</summary>
    private static readonly string[] OtherAudioExtensions = [".aif", ".aiff", ".m4a"];

    public static bool IsImage(string? path) => HasExtension(path, ImageExtensions);

    public static bool IsAudio(string? path) => HasExtension(path, AudioExtensions);

    public static bool IsOtherAudio(string? path) => HasExtension(path, OtherAudioExtensions);

    /// <summary>Decodes the image; throws when the data cannot be read as the path's format.</summary>
    public static IImage LoadImage(byte[] data, string path)
    {
        if (SvgImageSupport.IsSvgPath(path))
            return SvgImageSupport.TryCreatePreviewImage(data, path)
                ?? throw new InvalidDataException($"'{Path.GetFileName(path)}' is not a readable SVG image.");
        using var stream = new MemoryStream(data, writable: false);
        return new Bitmap(stream);
    }

    public static bool TryGetImageInfo(byte[] data, string path, out MediaPreviewImageInfo info)
    {
        try
        {
            var image = LoadImage(data, path);
            if (image is Bitmap bitmap)
            {
                info = new MediaPreviewImageInfo(false, bitmap.PixelSize.Width, bitmap.PixelSize.Height, bitmap.PixelSize);
                bitmap.Dispose();
            }
            else
            {
                info = new MediaPreviewImageInfo(true, image.Size.Width, image.Size.Height, null);
            }
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            info = default;
            return false;
        }
    }

    private static bool HasExtension(string? path, string[] extensions)
    {
        var extension = Path.GetExtension(path);
        return !string.IsNullOrEmpty(extension)
            && extensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }
}
