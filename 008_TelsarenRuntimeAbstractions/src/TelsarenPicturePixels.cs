/*
 * Converts between the raw image types and the four-byte BGRA layout of a native picture target.
 * AllocateImport creates a writable premultiplied RGBA buffer for a decoder to fill.
 * BgraToRgbaInPlace reorders such pixels after decoding. CopyToBgra expands an 8-bit grey, RGB or
 * premultiplied RGBA source into a packed top-down BGRA target, flipping bottom-up rows and
 * checking premultiplied alpha as it goes.
 */
namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// Small Picture-specific adapters. These helpers only validate and convert
/// bounded pixels.
/// </summary>
public static class TelsarenPicturePixels
{
    /// <summary>Allocates the native decoder target. Callers must import or dispose it.</summary>
    public static TelsarenImageBuffer AllocateImport(int width, int height, TelsarenColourSpace colourSpace = TelsarenColourSpace.Unspecified)
    {
        // Only unspecified or sRGB colour spaces are allowed, since no colour conversion is done
        // here.
        if (colourSpace is not (TelsarenColourSpace.Unspecified or TelsarenColourSpace.Srgb))
            throw new NotSupportedException("Picture import supports only unprofiled or sRGB rendered pixels.");
        // checked turns an int overflow of width times four into an OverflowException; the
        // descriptor then enforces positive sizes and the total byte limit.
        int stride = checked(width * 4);
        var descriptor = new TelsarenImageDescriptor(
            width,
            height,
            stride,
            TelsarenPixelChannels.Rgba,
            8,
            TelsarenRowOrder.TopDown,
            TelsarenAlphaMode.Premultiplied,
            colourSpace,
            true);
        // Allocate leaves the buffer open for a first write lease, through which the decoder fills
        // it.
        return TelsarenImageBuffer.Allocate(descriptor);
    }

    public static void BgraToRgbaInPlace(Span<byte> pixels, int width, int height)
    {
        if (pixels.Length != checked(width * height * 4))
            throw new ArgumentException("BGRA bytes do not match the rendered Picture size.", nameof(pixels));
        for (int i = 0; i < pixels.Length; i += 4)
            (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
    }

    /// <summary>
    /// Converts an immutable bounded raw snapshot into the BGRA bytes expected
    /// by the native Picture target without applying profile or EXIF policy.
    /// </summary>
    public static void CopyToBgra(ReadOnlySpan<byte> source, TelsarenImageDescriptor layout, Span<byte> target)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Rejects anything that would need 16-bit narrowing, ICC profile handling, linear-to-sRGB
        // conversion or straight-alpha premultiplying, none of which this copy performs.
        if (layout.BitsPerComponent != 8 || layout.IccProfile.Length != 0 || layout.ColourSpace == TelsarenColourSpace.LinearRgb ||
            layout.AlphaMode == TelsarenAlphaMode.Straight)
            throw new NotSupportedException("Picture export needs 8-bit Grey/RGB or premultiplied RGBA without an ICC profile or linear-RGB conversion.");
        int target_length = checked(layout.Width * layout.Height * 4);
        if (target.Length != target_length) throw new ArgumentException("BGRA target bytes do not match the image size.", nameof(target));
        if (source.Length != layout.ByteLength) throw new ArgumentException("Raw source bytes do not match the image descriptor.", nameof(source));
        // Target rows are always packed at Width times four bytes. Source rows advance by Stride,
        // so any padding past the pixel bytes is skipped.
        for (int y = 0; y < layout.Height; y++)
        {
            // For bottom-up sources, target row 0 reads the last source row; in a 3-row image,
            // target rows 0, 1, 2 come from source rows 2, 1, 0.
            int source_row = layout.RowOrder == TelsarenRowOrder.BottomUp ? layout.Height - 1 - y : y;
            var row = source.Slice(source_row * layout.Stride, layout.Stride);
            var destination = target.Slice(checked(y * layout.Width * 4), layout.Width * 4);
            for (int x = 0; x < layout.Width; x++)
            {
                int input = checked(x * (int)layout.Channels);
                int output = x * 4;
                if (layout.Channels == TelsarenPixelChannels.Grey)
                {
                    // Grey is copied into blue, green and red, with full alpha.
                    destination[output] = row[input];
                    destination[output + 1] = row[input];
                    destination[output + 2] = row[input];
                    destination[output + 3] = 255;
                    continue;
                }
                // Source red, green and blue land in target bytes 2, 1 and 0, giving BGRA order.
                destination[output] = row[input + 2];
                destination[output + 1] = row[input + 1];
                destination[output + 2] = row[input];
                destination[output + 3] = layout.Channels == TelsarenPixelChannels.Rgba ? row[input + 3] : (byte)255;
                // The check runs after the pixel is written, so a failure leaves the target filled
                // up to and including that pixel.
                if (layout.Channels == TelsarenPixelChannels.Rgba && (row[input] > row[input + 3] || row[input + 1] > row[input + 3] || row[input + 2] > row[input + 3]))
                    throw new InvalidDataException("Premultiplied colour exceeds alpha.");
            }
        }
    }
}
