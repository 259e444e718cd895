/*
 * Registers the Picture class's natives on the VM and keeps each instance's pixels in a
 * PictureState stored in States, keyed by the instance object. Constructors and shared factories
 * all build a PictureState through Load, Blank, FromAsset or FromSymbol. Constructors attach that
 * state to the receiver, and factories wrap it with CreatePictureValue. Pixel reads, edits and
 * encodings go through Decode, which turns the bitmap snapshot into a SkiaSharp bitmap through a
 * PNG round trip. SetPixel re-encodes the edited copy and replaces the whole state. Argument
 * helpers raise RuntimeErrors prefixed "Picture: " with an error category.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;
using Svg.Skia;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The Picture members the catalogue offers: pictures loaded from files, bytes, SVG markup, the
/// project's image assets or a system symbol, or made blank; their size and scale, their pixels,
/// and their PNG or JPEG encodings. SVG is drawn into pixels when it loads.
/// </summary>
internal static partial class PictureMethods
{
    /// <summary>
    /// Extensions FromAsset treats as raster variants, compared ignoring case. SVG is checked
    /// separately before these.
    /// </summary>
    private static readonly string[] RasterExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tiff", ".webp"];

    internal static void RegisterNatives(VM.VM vm)
    {
        // Constructors receive the receiver in args[0] and the call's arguments from args[1]. A
        // file loads at scale 1, and its path doubles as the name, so a .svg extension selects SVG
        // drawing.
        vm.RegisterNativeMethod("Picture", "Constructor", 1, (_, args) =>
        {
            var path = args[1].IsString ? args[1].AsString : throw Invalid("Picture requires a file path.");
            Attach(args[0], Load(File.Exists(path) ? File.ReadAllBytes(path) : throw Invalid($"The picture file '{path}' does not exist."), path, 1));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Picture", "Constructor", 2, (_, args) =>
        {
            Attach(args[0], Blank(Number(args[1], "width"), Number(args[2], "height"), 1));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Picture", "Constructor", 3, (_, args) =>
        {
            Attach(args[0], Blank(Number(args[1], "width"), Number(args[2], "height"), Number(args[3], "scaleFactor")));
            return Value.NothingValue;
        });
        // Shared methods have no receiver, so args[0] is the first argument. Scale 0 makes
        // FromAsset use scale 1.
        vm.RegisterNativeSharedMethod("Picture", "FromAsset", 1, (v, args) => CreatePictureValue(v, FromAsset(Text(args[0], "name"), 0)));
        vm.RegisterNativeSharedMethod("Picture", "FromAsset", 2, (v, args) =>
        {
            var scale = Number(args[1], "requestedScale");
            // An explicit scale must be positive, because FromAsset would otherwise silently treat
            // zero or below as 1.
            return CreatePictureValue(v, FromAsset(Text(args[0], "name"), scale > 0 ? scale : throw Invalid("requestedScale must be greater than zero.")));
        });
        // An empty name means only content sniffing can choose the SVG path.
        vm.RegisterNativeSharedMethod("Picture", "FromBytes", 1, (v, args) => CreatePictureValue(v, Load(MemoryBlockMethods.GetBytes(args[0]), "", 1)));
        vm.RegisterNativeSharedMethod("Picture", "FromSVG", 1, (v, args) =>
            CreatePictureValue(v, Load(System.Text.Encoding.UTF8.GetBytes(Text(args[0], "markup")), "markup.svg", 1)));
        // Without a size, the symbol is drawn 24 pixels square.
        vm.RegisterNativeSharedMethod("Picture", "FromSymbol", 2, (v, args) => CreatePictureValue(v, FromSymbol(args[0], args[1], 24)));
        vm.RegisterNativeSharedMethod("Picture", "FromSymbol", 3, (v, args) =>
        {
            var size = Number(args[2], "pointSize");
            return CreatePictureValue(v, FromSymbol(args[0], args[1], size is > 0 and <= 4096 ? size : throw Invalid("pointSize must be greater than zero and at most 4096.")));
        });
        // Size in units rather than pixels: a 200-pixel-wide picture at scale 2 reports 100. A
        // picture with no snapshot reports 0.
        Property(vm, "Width", state => Value.Dbl(Pixels(state).Width / state.ScaleFactor));
        Property(vm, "Height", state => Value.Dbl(Pixels(state).Height / state.ScaleFactor));
        Property(vm, "ScaleFactor", state => Value.Dbl(state.ScaleFactor));
        // With no snapshot the alpha format is null, and null "is not Opaque", so HasAlpha is
        // true.
        Property(vm, "HasAlpha", state => Value.Bool(CreateBitmapSnapshot(state)?.AlphaFormat is not AlphaFormat.Opaque));
        // Always false, because SVG is already turned into pixels at load.
        Property(vm, "IsVector", _ => Value.False);
        // PNG is written at quality 100, and JPEG defaults to 90.
        vm.RegisterNativeMethod("Picture", "ToPNG", 0, (v, args) => MemoryBlockMethods.CreateInstance(v.NativeExecution, Encode(Require(args[0]), ".png", 100), false, false));
        vm.RegisterNativeMethod("Picture", "ToJPEG", 0, (v, args) => MemoryBlockMethods.CreateInstance(v.NativeExecution, Encode(Require(args[0]), ".jpg", 90), false, false));
        vm.RegisterNativeMethod("Picture", "ToJPEG", 1, (v, args) => MemoryBlockMethods.CreateInstance(v.NativeExecution, Encode(Require(args[0]), ".jpg", Quality(args[1])), false, false));
        vm.RegisterNativeMethod("Picture", "Save", 1, (_, args) => Save(args[0], Text(args[1], "path"), 90));
        vm.RegisterNativeMethod("Picture", "Save", 2, (_, args) => Save(args[0], Text(args[1], "path"), Quality(args[2])));
        vm.RegisterNativeMethod("Picture", "Pixel", 2, (_, args) =>
        {
            // Decode yields a fresh bitmap each call, disposed once the pixel is read.
            using var bitmap = Decode(Require(args[0]));
            // Coordinate admits only 0 to size−1. The SKColor's packed ARGB becomes the Colour
            // value.
            return Value.Colour((uint)bitmap.GetPixel(Coordinate(args[1], bitmap.Width), Coordinate(args[2], bitmap.Height)));
        });
        vm.RegisterNativeMethod("Picture", "SetPixel", 3, (_, args) =>
        {
            var state = Require(args[0]);
            using var bitmap = Decode(state);
            var colour = args[3].IsColour ? (uint)args[3].AsColour : throw Invalid("SetPixel requires a Colour.");
            bitmap.SetPixel(Coordinate(args[1], bitmap.Width), Coordinate(args[2], bitmap.Height), new SKColor(colour));
            // The edit was made on a decoded copy, so it is written back by re-encoding the whole
            // bitmap into a new state that keeps the scale. Each SetPixel therefore costs a full
            // decode and encode.
            States.AddOrUpdate(args[0].AsObject, new PictureState(ToBitmap(bitmap), null, state.ScaleFactor));
            return Value.NothingValue;
        });
    }

    private static void Attach(Value receiver, PictureState state) => States.AddOrUpdate(receiver.AsObject, state);

    /// <summary>
    /// Fails both for a non-object receiver and for an object that no constructor or factory gave a
    /// state.
    /// </summary>
    private static PictureState Require(Value receiver) =>
        receiver.IsObject && GetState(receiver.AsObject) is { } state ? state : throw Invalid("The picture has not been initialised.");

    private static void Property(VM.VM vm, string name, Func<PictureState, Value> get) =>
        vm.RegisterNativeProperty("Picture", name, (_, args) => get(Require(args[0])));

    /// <summary>
    /// The default PixelSize is 0 by 0.
    /// </summary>
    private static PixelSize Pixels(PictureState state) => CreateBitmapSnapshot(state)?.PixelSize ?? default;

    /// <summary>A picture from encoded bytes: SVG drawn at its own size times the scale, other formats decoded as they are.</summary>
    private static PictureState Load(byte[] data, string name, double scale)
    {
        // Decoder exceptions become Invalid errors, while RuntimeErrors raised inside pass through
        // with their own message.
        try
        {
            // SVG is chosen by the name's extension or by a "<svg" tag near the start of the data.
            if (name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) || LooksLikeSvg(data))
            {
                using var svg = new SKSvg();
                using var input = new MemoryStream(data, writable: false);
                var picture = svg.Load(input) ?? throw Invalid("The SVG markup could not be read.");
                var bounds = picture.CullRect;
                // The SVG's bounds times scale, rounded up, with at least 1 pixel per side: bounds
                // of 24.5 by 10 at scale 2 give 49 by 20.
                using var bitmap = new SKBitmap(Math.Max(1, (int)Math.Ceiling(bounds.Width * scale)), Math.Max(1, (int)Math.Ceiling(bounds.Height * scale)));
                // Cleared first, so areas the drawing leaves uncovered stay transparent.
                bitmap.Erase(SKColors.Transparent);
                using (var canvas = new SKCanvas(bitmap))
                {
                    // Scale, then translate: the shift is in SVG units, moving the bounds'
                    // top-left to the origin before scaling.
                    canvas.Scale((float)scale);
                    canvas.Translate(-bounds.Left, -bounds.Top);
                    canvas.DrawPicture(picture);
                }
                return new PictureState(ToBitmap(bitmap), null, scale);
            }
            using var stream = new MemoryStream(data, writable: false);
            return new PictureState(new Bitmap(stream), null, scale);
        }
        catch (Exception error) when (error is not RuntimeError)
        {
            throw Invalid("The picture data could not be read: " + error.Message);
        }
    }

    /// <summary>
    /// Only the first 512 bytes are decoded and searched, so a tag further in is missed. Invalid
    /// UTF-8 decodes to replacement characters rather than failing.
    /// </summary>
    private static bool LooksLikeSvg(byte[] data) =>
        System.Text.Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 512)).Contains("<svg", StringComparison.OrdinalIgnoreCase);

    private static PictureState Blank(double width, double height, double scale)
    {
        // The negated tests also reject NaN. The pixel count is checked in doubles: 4000 by 4000
        // at scale 2 is exactly 64,000,000 and passes.
        if (!(width > 0) || !(height > 0) || !(scale > 0) || width * height * scale * scale > 64_000_000)
            throw Invalid("A picture's width, height and scale must be positive and its pixels at most 64 million.");
        // Each side is rounded up to whole pixels, and the DPI is 96 times the scale, for example
        // 192 at scale 2.
        var bitmap = new WriteableBitmap(new PixelSize((int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale)),
            new Vector(96 * scale, 96 * scale), PixelFormat.Bgra8888, AlphaFormat.Premul);
        return new PictureState(bitmap, null, scale);
    }

    /// <summary>
    /// The project's image asset of that name under Assets/Images: an SVG, else the raster
    /// variant (name, name@2x, …) nearest the requested scale (the display's, 1, when none is asked).
    /// </summary>
    private static PictureState FromAsset(string name, double requestedScale)
    {
        // Without a configured asset root, assets are looked up from the current directory.
        var root = Path.Combine(StdLibDesktopRegistry.AssetRootDirectory ?? Environment.CurrentDirectory, "Assets", "Images");
        // The name may include subfolders, and backslashes are turned into slashes first.
        var directory = Path.Combine(root, Path.GetDirectoryName(name.Replace('\\', '/')) ?? "");
        var stem = Path.GetFileNameWithoutExtension(name);
        var scale = requestedScale > 0 ? requestedScale : 1;
        if (Directory.Exists(directory))
        {
            var svg = Path.Combine(directory, stem + ".svg");
            // An SVG wins over any raster variant and is drawn at the requested scale.
            if (File.Exists(svg)) return Load(File.ReadAllBytes(svg), svg, scale);
            var variant = Regex.Escape(stem) + @"(@(\d+(?:\.\d+)?)x)?";
            var candidates = Directory.EnumerateFiles(directory)
                .Where(path => RasterExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                .Select(path => (Path: path, Match: Regex.Match(Path.GetFileNameWithoutExtension(path), "^" + variant + "$", RegexOptions.IgnoreCase)))
                .Where(candidate => candidate.Match.Success)
                .Select(candidate => (candidate.Path, Scale: candidate.Match.Groups[2].Success
                    ? double.Parse(candidate.Match.Groups[2].Value, CultureInfo.InvariantCulture) : 1.0))
                .OrderBy(candidate => candidate.Scale < scale ? 1 : 0)
                .ThenBy(candidate => Math.Abs(candidate.Scale - scale))
                .ToList();
            // The variant loads at its own scale, so Width and Height divide by that.
            if (candidates.Count > 0) return Load(File.ReadAllBytes(candidates[0].Path), candidates[0].Path, candidates[0].Scale);
        }
        throw Invalid($"The image asset '{name}' could not be found.");
    }

    /// <summary>A system symbol drawn in the colour at the point size, on a transparent square.</summary>
    private static PictureState FromSymbol(Value symbol, Value colour, double size)
    {
        // A non-integer symbol becomes 0 and is rejected like None.
        var value = symbol.IsInt ? (int)symbol.AsInt : 0;
        if (value == 0 || SystemSymbolCatalog.GetGeometry(value) is not { } geometry)
            throw Invalid("FromSymbol requires a SystemSymbol other than None.");
        var brush = new SolidColorBrush(colour.IsColour ? Color.FromUInt32((uint)colour.AsColour) : throw Invalid("FromSymbol requires a Colour."));
        // Drawing runs on the UI thread, and Invoke blocks until the bitmap is rendered.
        return Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            var pixels = Math.Max(1, (int)Math.Ceiling(size));
            var target = new RenderTargetBitmap(new PixelSize(pixels, pixels));
            using (var context = target.CreateDrawingContext())
            {
                var bounds = geometry.Bounds;
                // One factor fits both sides, and 1e-6 avoids dividing by zero. Bounds of 20 by 10
                // at size 24 give min(1.2, 2.4) = 1.2, so the drawing is 24 by 12, top-aligned.
                var fit = Math.Min(size / Math.Max(bounds.Width, 1e-6), size / Math.Max(bounds.Height, 1e-6));
                // The geometry is translated to the origin first, then scaled.
                using (context.PushTransform(Matrix.CreateTranslation(-bounds.X, -bounds.Y) * Matrix.CreateScale(fit, fit)))
                    context.DrawGeometry(brush, null, geometry);
            }
            // A rendered symbol occupies the state's second slot, at scale 1.
            return new PictureState(null, target, 1);
        });
    }

    private static SKBitmap Decode(PictureState state)
    {
        // The snapshot is written out as PNG and decoded by SkiaSharp to obtain an editable
        // bitmap.
        var bitmap = CreateBitmapSnapshot(state) ?? throw Invalid("The picture has no pixels.");
        using var png = new MemoryStream();
        bitmap.Save(png);
        return SKBitmap.Decode(png.ToArray()) ?? throw Invalid("The picture's pixels could not be read.");
    }

    private static Bitmap ToBitmap(SKBitmap bitmap)
    {
        using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var png = encoded.AsStream();
        return new Bitmap(png);
    }

    /// <summary>The picture encoded by the path's extension: JPEG for .jpg and .jpeg, PNG otherwise.</summary>
    private static byte[] Encode(PictureState state, string path, int quality)
    {
        using var bitmap = Decode(state);
        // The extension alone decides the format; ToPNG and ToJPEG pass ".png" and ".jpg" for
        // this.
        var format = Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
        using var data = bitmap.Encode(format, quality);
        return data.ToArray();
    }

    private static Value Save(Value receiver, string path, int quality)
    {
        // File-system errors become IO errors, while argument errors from Require or Encode pass
        // through unchanged.
        try { File.WriteAllBytes(path, Encode(Require(receiver), path, quality)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw new RuntimeError($"The picture could not be saved to '{path}': {error.Message}", SourceLocation.None, ErrorCategory.IO);
        }
        return Value.NothingValue;
    }

    /// <summary>
    /// Quality must be an Int from 0 to 100; Doubles are rejected.
    /// </summary>
    private static int Quality(Value value) =>
        value.IsInt && value.AsInt is >= 0 and <= 100 ? (int)value.AsInt : throw Invalid("quality must be from 0 to 100.");

    /// <summary>
    /// The coordinate must be an Int from 0 to limit−1, otherwise it raises an IndexOutOfRange
    /// error.
    /// </summary>
    private static int Coordinate(Value value, int limit) =>
        value.IsInt && value.AsInt >= 0 && value.AsInt < limit ? (int)value.AsInt : throw new RuntimeError(
            "The pixel is outside the picture.", SourceLocation.None, ErrorCategory.IndexOutOfRange);

    /// <summary>
    /// Accepts an Int or a Double, read as a double.
    /// </summary>
    private static double Number(Value value, string name) =>
        value.IsInt || value.IsDouble ? value.AsNumber : throw Invalid($"{name} requires a number.");

    private static string Text(Value value, string name) =>
        value.IsString ? value.AsString : throw Invalid($"{name} requires a String.");

    private static RuntimeError Invalid(string message) => new("Picture: " + message, SourceLocation.None, ErrorCategory.InvalidArgument);
}
