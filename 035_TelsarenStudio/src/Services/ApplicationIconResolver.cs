/*
 * Validates and decodes PNG icon artwork within byte and pixel limits, derives a square PNG for
 * any requested size, packs a fixed set of sizes into a Windows ICO, and imports ICO frames into
 * an icon set. DecodePng and the shared Decode enforce the limits for both PNG input and ICO
 * frames, and Encode turns each generated bitmap back into PNG. CreateRuntimeIco calls ResolvePng
 * once for each entry of RuntimeSizes. ImportIco merges decoded frames into the representations of
 * an existing set.
 */
using System.Buffers.Binary;
using SkiaSharp;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

public static class ApplicationIconResolver
{
    public const int MaximumFileBytes = 32 * 1024 * 1024;
    private const int MaximumDimension = 4096;

    /// <summary>
    /// These are the frame sizes of the runtime ICO, written in this order.
    /// </summary>
    public static IReadOnlyList<int> RuntimeSizes { get; } =
        Array.AsReadOnly(new[] { 16, 20, 24, 30, 32, 36, 40, 48, 60, 64, 128, 256 });

    public static void ValidatePng(byte[] png, int? declaredSize = null)
    {
        // The declared size is checked against the supported list before any decoding, and after
        // decoding the image must be exactly that square.
        if (declaredSize is not null &&
            !ApplicationIconSet.SupportedSizes.Contains(declaredSize.Value))
            throw new InvalidDataException(
                $"Unsupported app icon size: {declaredSize}. Supported sizes: " +
                $"{string.Join(", ", ApplicationIconSet.SupportedSizes)}.");

        using var bitmap = DecodePng(png);
        if (declaredSize is not null &&
            (bitmap.Width != declaredSize || bitmap.Height != declaredSize))
            throw new InvalidDataException(
                $"The representation must be a square {declaredSize} × {declaredSize} pixel PNG.");
    }

    private static SKBitmap DecodePng(byte[] png)
    {
        if (png.Length > MaximumFileBytes || png.Length == 0)
            throw new InvalidDataException("App icon images must be between 1 byte and 32 MiB.");

        using var stream = new SKMemoryStream(png);
        using var codec = SKCodec.Create(stream);
        // Rejects other formats that Skia recognizes, as well as animated PNGs with more than one
        // frame.
        if (codec is null || codec.EncodedFormat != SKEncodedImageFormat.Png ||
            codec.FrameCount > 1)
            throw new InvalidDataException("The app icon must be a single-frame PNG.");
        return Decode(codec);
    }

    private static SKBitmap Decode(SKCodec codec)
    {
        // The long cast keeps the byte product from overflowing int; a 4096 × 4096 image needs
        // exactly 64 MiB of RGBA, so the largest allowed square passes.
        if (codec.Info.Width <= 0 || codec.Info.Width > MaximumDimension ||
            codec.Info.Height <= 0 || codec.Info.Height > MaximumDimension ||
            (long)codec.Info.Width * codec.Info.Height * 4 > 64L * 1024 * 1024)
            throw new InvalidDataException(
                "App icon decoded dimensions exceed the 4096 pixel / 64 MiB limit.");

        // Fixed RGBA output avoids palette/indexed ICO alpha ambiguity while
        // preserving the source opacity. Generation and encoding use the same
        // color model, so PNG and all ICO frames retain identical semantics.
        var bitmap = new SKBitmap(new SKImageInfo(
            codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success)
        {
            // The bitmap never reaches a caller on this path, so it is disposed here.
            bitmap.Dispose();
            throw new InvalidDataException("The app icon image is corrupt or truncated.");
        }
        return bitmap;
    }

    /// <summary>
    /// Resolves a platform representation by exact dimensions. A square crop
    /// is deliberately not performed because it can remove meaningful artwork;
    /// instead the deterministically selected representation is aspect-fit
    /// onto a transparent square canvas.
    /// </summary>
    public static byte[]? ResolvePng(ApplicationIconSet icons, int size)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(size, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(size, MaximumDimension);
        var representations = icons.Representations;
        // An exact-size entry is returned as stored, without decoding or resizing.
        if (representations.TryGetValue(size, out byte[]? exact))
            return exact;
        byte[]? selected = icons.DefaultPng;
        if (selected is null || selected.Length == 0)
        {
            if (representations.Count == 0)
                return null;
            // Without a usable default, this picks the smallest representation at least as large
            // as the request, or else the largest: with {32, 256}, size 48 selects 256, and size
            // 512 also selects 256.
            int selectedSize = representations.Keys
                .Where(candidate => candidate >= size).DefaultIfEmpty(representations.Keys.Max()).Min();
            selected = representations[selectedSize];
        }
        using SKBitmap source = DecodePng(selected);
        // The original bytes are returned when the chosen image already has the requested
        // dimensions.
        if (source.Width == size && source.Height == size) return selected;
        using SKBitmap canvas = new(new SKImageInfo(
            size, size, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        canvas.Erase(SKColors.Transparent);
        using (var skia = new SKCanvas(canvas))
        using (var image = SKImage.FromBitmap(source))
        {
            // Scales to fit the longer side and centres the other: a 200 × 100 source at size 64
            // gets scale 0.32, becomes 64 × 32, and is drawn at (0, 16) on a transparent square.
            float scale = Math.Min((float)size / source.Width, (float)size / source.Height);
            float width = source.Width * scale, height = source.Height * scale;
            skia.DrawImage(image, SKRect.Create((size - width) / 2, (size - height) / 2, width, height),
                new SKSamplingOptions(SKCubicResampler.Mitchell), null);
        }
        return Encode(canvas);
    }

    /// <summary>
    /// Produces a self-contained Windows icon for generated/native shells.
    /// Every frame is PNG encoded. Representations are resized from the nearest
    /// available larger representation when a standard entry is absent.
    /// </summary>
    public static byte[]? CreateRuntimeIco(ApplicationIconSet icons)
    {
        if (icons.IsEmpty)
            return null;

        var frames = RuntimeSizes
            .Select(size => (Size: size, Png: ResolvePng(icons, size)))
            .ToArray();
        using var result = new MemoryStream();
        using var writer = new BinaryWriter(result);
        // Writes the ICO header (reserved zero, type 1 for icon, then the frame count);
        // BinaryWriter writes these little-endian, as ICO requires.
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)frames.Length);
        // Image data starts after the 6-byte header and one 16-byte entry per frame, so with 12
        // frames it begins at byte 198.
        int offset = 6 + 16 * frames.Length;
        foreach (var frame in frames)
        {
            // A byte cannot hold 256, so ICO stores 0 for that width and height.
            writer.Write((byte)(frame.Size == 256 ? 0 : frame.Size));
            writer.Write((byte)(frame.Size == 256 ? 0 : frame.Size));
            // The zero word covers the palette-count and reserved bytes; it is followed by one
            // color plane, 32 bits per pixel, the PNG length and the PNG offset.
            writer.Write((ushort)0);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(frame.Png!.Length);
            writer.Write(offset);
            offset += frame.Png.Length;
        }
        // Payloads are written in directory order, so each offset computed above points at its own
        // PNG.
        foreach (var frame in frames)
            writer.Write(frame.Png!);
        return result.ToArray();
    }

    public static ApplicationIconSet ImportIco(
        byte[] ico,
        ApplicationIconSet existing,
        bool replaceExisting)
    {
        // ICO is intentionally decoded as a complete container: an unsupported
        // frame, malformed directory, or corrupt PNG payload cannot be skipped
        // into a partially trusted icon set.
        if (ico.Length < 6 || ico.Length > MaximumFileBytes ||
            Read16(ico, 0) != 0 || Read16(ico, 2) != 1)
            throw new InvalidDataException("The selected file is not a supported Windows ICO.");
        ushort count = Read16(ico, 4);
        // Besides the 1 to 64 frame count, the whole directory must fit in the file before any
        // entry is read.
        if (count > 64 || count == 0 || ico.Length < 6 + count * 16)
            throw new InvalidDataException("An ICO must contain 1 to 64 complete frames.");

        var imported = new SortedDictionary<int, (int ColorDepth, byte[] Png)>();
        for (int index = 0; index < count; index++)
        {
            int entry = 6 + index * 16;
            int width = ico[entry] == 0 ? 256 : ico[entry];
            int height = ico[entry + 1] == 0 ? 256 : ico[entry + 1];
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(
                ico.AsSpan(entry + 8, 4));
            uint offset = BinaryPrimitives.ReadUInt32LittleEndian(
                ico.AsSpan(entry + 12, 4));
            if (width != height ||
                !ApplicationIconSet.SupportedSizes.Contains(width))
                throw new InvalidDataException(
                    $"ICO frame {index + 1} has unsupported dimensions {width} × {height}.");
            // The ulong sum cannot wrap, so an offset near uint.MaxValue cannot slip past the
            // bounds check; the frame data must also start after the directory.
            if (size == 0 || offset < 6 + count * 16U ||
                (ulong)offset + size > (ulong)ico.Length)
                throw new InvalidDataException($"ICO frame {index + 1} is truncated or out of bounds.");

            // Skia's codec can decode the PNG and DIB frame formats held by
            // one ICO. Feed each unchanged frame to that same decoder factory;
            // it validates declared dimensions, file boundaries, and pixels.
            var frame = new byte[22 + (int)size];
            ico.AsSpan(0, 6).CopyTo(frame);
            frame[4] = 1;
            frame[5] = 0;
            ico.AsSpan(entry, 16).CopyTo(frame.AsSpan(6, 16));
            BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(18, 4), 22);
            ico.AsSpan((int)offset, (int)size).CopyTo(frame.AsSpan(22));

            using var memory = new SKMemoryStream(frame);
            using var codec = SKCodec.Create(memory);
            if (codec is null)
                throw new InvalidDataException($"ICO frame {index + 1} uses an unsupported encoding.");
            if (codec.Info.Width != width || codec.Info.Height != height)
                throw new InvalidDataException($"ICO frame {index + 1} dimensions do not match its directory.");
            using var bitmap = Decode(codec);
            byte[] png = Encode(bitmap);
            // Ranks frames of the same size by bit count plus 64 for transparency, so a 32-bit
            // frame with alpha (96) beats a 24-bit opaque one (24); on a tie the first frame is
            // kept.
            int colorDepth = Read16(ico, entry + 6) +
                    (codec.Info.AlphaType == SKAlphaType.Opaque ? 0 : 64);
            if (!imported.TryGetValue(width, out var retained) ||
                colorDepth > retained.ColorDepth)
                imported[width] = (colorDepth, png);
        }

        var representations = new Dictionary<int, byte[]>(existing.Representations);
        foreach (var (width, candidate) in imported)
        {
            // replaceExisting lets imported frames overwrite sizes already present; otherwise they
            // only fill in missing sizes.
            if (replaceExisting || !representations.ContainsKey(width))
                representations[width] = candidate.Png;
        }
        // A non-null existing default is kept; otherwise the largest imported frame, which is the
        // last key of the sorted dictionary, becomes the default.
        byte[]? defaultPng = existing.DefaultPng ??
            imported.Last().Value.Png;
        return new ApplicationIconSet(defaultPng, representations);
    }

    private static ushort Read16(byte[] data, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset, 2));

    private static byte[] Encode(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
