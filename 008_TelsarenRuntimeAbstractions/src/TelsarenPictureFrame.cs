/*
 * Builds immutable picture frames from packed 8-bit grey, RGB or premultiplied RGBA pixels plus a
 * display scale factor. The factory methods check dimensions, size limits and byte count, and
 * build a top-down sRGB descriptor. They then copy the pixels into a new image buffer. For RGBA,
 * they also verify that every colour byte is no larger than its alpha before wrapping the buffer
 * in a frame.
 */
namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// A Picture frame is a complete, immutable raw image plus the window scale at
/// which its logical geometry should be interpreted.
/// </summary>
public sealed class TelsarenPictureFrame
{
    public TelsarenImageBuffer Image { get; }
    public double ScaleFactor { get; }
    /// <summary>
    /// Divides pixel size by the scale, so a 200-pixel-wide image at scale 2 has a logical width of
    /// 100.
    /// </summary>
    public double LogicalWidth => Image.Descriptor.Width / ScaleFactor;
    public double LogicalHeight => Image.Descriptor.Height / ScaleFactor;

    public TelsarenPictureFrame(TelsarenImageBuffer image, double scaleFactor)
    {
        Image = image ?? throw new ArgumentNullException(nameof(image));
        ValidateScaleFactor(scaleFactor);
        ScaleFactor = scaleFactor;
    }

    public static TelsarenPictureFrame FromRgb(int width, int height, byte[] bytes, double scaleFactor = 1) =>
        FromPixels(width, height, bytes, TelsarenPixelChannels.Rgb, scaleFactor);

    public static TelsarenPictureFrame FromRgba(int width, int height, byte[] bytes, double scaleFactor = 1) =>
        FromPixels(width, height, bytes, TelsarenPixelChannels.Rgba, scaleFactor);

    public static TelsarenPictureFrame FromGrey(int width, int height, byte[] bytes, double scaleFactor = 1) =>
        FromPixels(width, height, bytes, TelsarenPixelChannels.Grey, scaleFactor);

    private static TelsarenPictureFrame FromPixels(
        int width,
        int height,
        byte[] bytes,
        TelsarenPixelChannels channels,
        double scaleFactor)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ValidateScaleFactor(scaleFactor);
        // The channel enum's value serves as bytes per pixel. The row size is computed in long and
        // checked before multiplying by height, so large widths or heights cannot overflow before
        // the limit test.
        long rowBytes = (long)width * (int)channels;
        if (rowBytes > TelsarenImageDescriptor.MaximumPixelBytes)
            throw new ArgumentOutOfRangeException(nameof(width), "Image exceeds the raw-buffer limit.");
        if (rowBytes * (long)height > TelsarenImageDescriptor.MaximumPixelBytes)
            throw new ArgumentOutOfRangeException(nameof(height), "Image exceeds the raw-buffer limit.");
        // Rows are packed with no padding, so the array must hold exactly rowBytes times height
        // bytes.
        if (bytes.Length != rowBytes * height)
            throw new ArgumentException("Pixel bytes do not match the packed image size.", nameof(bytes));
        var descriptor = new TelsarenImageDescriptor(
            width,
            height,
            (int)rowBytes,
            channels,
            8,
            TelsarenRowOrder.TopDown,
            channels == TelsarenPixelChannels.Rgba ? TelsarenAlphaMode.Premultiplied : TelsarenAlphaMode.Opaque,
            TelsarenColourSpace.Srgb,
            false);
        // The buffer constructor copies the array, so later changes to the caller's bytes do not
        // reach the frame.
        var image = new TelsarenImageBuffer(descriptor, bytes);
        if (channels == TelsarenPixelChannels.Rgba)
        {
            var pixels = image.Bytes;
            // Walks four-byte pixels and requires each of the first three bytes to be at most the
            // fourth. On failure the copied buffer is disposed before throwing, which zeroes its
            // bytes.
            for (int i = 0; i < pixels.Length; i += 4)
                if (pixels[i] > pixels[i + 3] || pixels[i + 1] > pixels[i + 3] || pixels[i + 2] > pixels[i + 3])
                {
                    image.Dispose();
                    throw new ArgumentException("Premultiplied colour exceeds alpha. Convert straight alpha before creating a Picture frame.", nameof(bytes));
                }
        }
        return new TelsarenPictureFrame(image, scaleFactor);
    }

    private static void ValidateScaleFactor(double scaleFactor)
    {
        // Accepts finite values above 0 up to and including 8; NaN, infinities, zero and negatives
        // all throw.
        if (!double.IsFinite(scaleFactor) || scaleFactor <= 0 || scaleFactor > 8)
            throw new ArgumentOutOfRangeException(nameof(scaleFactor));
    }
}
