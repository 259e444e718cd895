/*
 * Turns Avalonia content into native macOS NSImage handles for menu items. A symbol id is looked
 * up as geometry, drawn in black into a double-resolution bitmap, PNG-encoded and wrapped as a
 * 16-point template image, which is then cached per id under a lock. A picture is snapshotted to a
 * bitmap, PNG-encoded and sized so its longer side is 16 points. A non-zero result carries a
 * reference the caller must release, and zero signals failure.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Telsaren.VM;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Avalonia-owned bridge for native menu-item artwork.
///
/// Converts Avalonia symbol geometry and picture bitmaps into NSImage objects
/// for native macOS menu items. Symbol images are cached per symbol.
/// </summary>
internal static class MacMenuItemArtwork
{
    private const double MenuItemIconSize = 16;
    private const double RenderScale = 2;
    /// <summary>
    /// Each entry holds one retained reference owned by the cache.
    /// </summary>
    private static readonly Dictionary<int, nint> SymbolImageCache = [];
    private static readonly object SyncRoot = new();

    internal static nint CreateSymbolImage(int symbol)
    {
        lock (SyncRoot)
        {
            if (SymbolImageCache.TryGetValue(symbol, out var cachedImage))
            {
                // The extra retain means the caller's later release cannot free the cached image.
                MacObjectiveC.SendVoid(cachedImage, "retain");
                return cachedImage;
            }
        }

        // Rendering runs outside the lock so other callers are not blocked, which lets two threads
        // rasterise the same symbol at once.
        var image = RasteriseSymbolImage(symbol);
        if (image == nint.Zero) return nint.Zero;

        lock (SyncRoot)
        {
            // When another thread cached the symbol first, this copy is released and the cached
            // one is handed out, so one image per symbol stays alive.
            if (SymbolImageCache.TryGetValue(symbol, out var cachedImage))
            {
                MacObjectiveC.SendVoid(image, "release");
                MacObjectiveC.SendVoid(cachedImage, "retain");
                return cachedImage;
            }

            SymbolImageCache[symbol] = image;
            // The cache keeps its own reference; the caller receives another.
            MacObjectiveC.SendVoid(image, "retain");
        }

        return image;
    }

    internal static nint CreatePictureImage(TelsarenInstance picture)
    {
        var state = PictureMethods.GetState(picture);
        if (state is null) return nint.Zero;

        var source = PictureMethods.CreateBitmapSnapshot(state);
        if (source is null) return nint.Zero;

        var pixelWidth = Math.Max(1, source.PixelSize.Width);
        var pixelHeight = Math.Max(1, source.PixelSize.Height);
        // The longer side is fitted to the icon size. For example, 64x32 pixels gives a scale of
        // 0.25 and a size of 16x8 points.
        var scale = MenuItemIconSize / Math.Max(pixelWidth, pixelHeight);

        // Round-trip through PNG so the native NSImage is backed by this
        // bitmap's pixels and sized to fit the menu icon.
        using var pngBytes = new System.IO.MemoryStream();
        source.Save(pngBytes, new PngBitmapEncoderOptions());
        return CreateImageFromPngBytes(pngBytes.ToArray(), pixelWidth * scale, pixelHeight * scale, isTemplate: false);
    }

    private static nint RasteriseSymbolImage(int symbol)
    {
        var geometry = SystemSymbolCatalog.GetGeometry(symbol);
        if (geometry is null) return nint.Zero;

        // This is 32x32 pixels at 192 DPI, so the 16-unit drawing space fills the whole bitmap.
        using var bitmap = new RenderTargetBitmap(
            new PixelSize((int)(MenuItemIconSize * RenderScale), (int)(MenuItemIconSize * RenderScale)),
            new Vector(96 * RenderScale, 96 * RenderScale));

        using (var context = bitmap.CreateDrawingContext())
        {
            var geometryBounds = geometry.Bounds;
            // The scale is uniform and the shape is centred. For bounds of 10x20 the scale is 0.8,
            // and the x offset is (16 - 8) / 2 = 4 minus Left * 0.8.
            var scale = Math.Min(MenuItemIconSize / geometryBounds.Width, MenuItemIconSize / geometryBounds.Height);
            var transform = Matrix.CreateScale(scale, scale)
                * Matrix.CreateTranslation(
                    (MenuItemIconSize - geometryBounds.Width * scale) / 2 - geometryBounds.Left * scale,
                    (MenuItemIconSize - geometryBounds.Height * scale) / 2 - geometryBounds.Top * scale);

            using var state = context.PushTransform(transform);
            // Template images use only alpha, so the fill colour does not reach the menu.
            context.DrawGeometry(Brushes.Black, null, geometry);
        }

        using var pngBytes = new System.IO.MemoryStream();
        bitmap.Save(pngBytes, new PngBitmapEncoderOptions());

        return CreateImageFromPngBytes(pngBytes.ToArray(), MenuItemIconSize, MenuItemIconSize, isTemplate: true);
    }

    // Builds an NSImage from PNG bytes with an explicit point size and
    // optionally marks it as a template image.
    private static nint CreateImageFromPngBytes(byte[] pngBytes, double width, double height, bool isTemplate)
    {
        // Pinning keeps the address valid while NSData copies the bytes, so freeing the pin
        // afterwards is harmless.
        var pngHandle = GCHandle.Alloc(pngBytes, GCHandleType.Pinned);
        try
        {
            var nsData = MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("NSData"), "dataWithBytes:length:",
                pngHandle.AddrOfPinnedObject(), (nuint)pngBytes.Length);
            if (nsData == nint.Zero) return nint.Zero;

            var allocImage = MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("NSImage"), "alloc");
            if (allocImage == nint.Zero) return nint.Zero;

            var image = MacObjectiveC.SendIntPtr(allocImage, "initWithData:", nsData);
            if (image == nint.Zero)
            {
                MacObjectiveC.SendVoid(allocImage, "release");
                return nint.Zero;
            }

            // The point size is set apart from the pixel count, so a 32-pixel symbol shows at 16
            // points.
            MacObjectiveC.SendVoid(image, "setSize:", width, height);
            if (isTemplate)
                MacObjectiveC.SendVoid(image, "setTemplate:", true);

            return image;
        }
        finally
        {
            pngHandle.Free();
        }
    }
}
