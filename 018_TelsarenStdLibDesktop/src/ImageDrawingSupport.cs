/*
 * Exposes image stretch, stretch direction and alignment choices to scripts as enum classes whose
 * fields hold fixed integers, and maps image rectangles from logical units to the units a draw
 * call's source rectangle uses. The Register methods must run against a VM before scripts can name
 * these classes. For a Bitmap, source rectangles are in pixels; any other IImage keeps its logical
 * size and coordinates.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The C# constants and the script-visible field values come from the same definitions, so native
/// code can compare an integer from a script against these names directly.
/// </summary>
internal static class ImageStretchMethods
{
    internal const int None = 0;
    internal const int Fill = 1;
    internal const int Uniform = 2;
    internal const int UniformToFill = 3;

    internal const int DirectionBoth = 0;
    internal const int DirectionUpOnly = 1;
    internal const int DirectionDownOnly = 2;

    public static void Register(VM.VM vm)
    {
        var stretch = new VM.TelsarenClass("ImageStretch") { IsAbstract = true, IsEnum = true };
        stretch.AddDeclaredField("None", VM.Value.Int(None));
        stretch.AddDeclaredField("Fill", VM.Value.Int(Fill));
        stretch.AddDeclaredField("Uniform", VM.Value.Int(Uniform));
        stretch.AddDeclaredField("UniformToFill", VM.Value.Int(UniformToFill));
        vm.RegisterBuiltInClass(stretch);

        var direction = new VM.TelsarenClass("ImageStretchDirection") { IsAbstract = true, IsEnum = true };
        direction.AddDeclaredField("Both", VM.Value.Int(DirectionBoth));
        direction.AddDeclaredField("UpOnly", VM.Value.Int(DirectionUpOnly));
        direction.AddDeclaredField("DownOnly", VM.Value.Int(DirectionDownOnly));
        vm.RegisterBuiltInClass(direction);
    }
}

/// <summary>
/// Centre is 0, so an integer that was never set to another value counts as centred.
/// </summary>
internal static class ImageAlignmentMethods
{
    internal const int Centre = 0;
    internal const int TopLeft = 1;
    internal const int Top = 2;
    internal const int TopRight = 3;
    internal const int Left = 4;
    internal const int Right = 5;
    internal const int BottomLeft = 6;
    internal const int Bottom = 7;
    internal const int BottomRight = 8;

    public static void Register(VM.VM vm)
    {
        var align = new VM.TelsarenClass("ImageAlignment") { IsAbstract = true, IsEnum = true };
        align.AddDeclaredField("Centre", VM.Value.Int(Centre));
        align.AddDeclaredField("TopLeft", VM.Value.Int(TopLeft));
        align.AddDeclaredField("Top", VM.Value.Int(Top));
        align.AddDeclaredField("TopRight", VM.Value.Int(TopRight));
        align.AddDeclaredField("Left", VM.Value.Int(Left));
        align.AddDeclaredField("Right", VM.Value.Int(Right));
        align.AddDeclaredField("BottomLeft", VM.Value.Int(BottomLeft));
        align.AddDeclaredField("Bottom", VM.Value.Int(Bottom));
        align.AddDeclaredField("BottomRight", VM.Value.Int(BottomRight));
        vm.RegisterBuiltInClass(align);
    }
}

internal static class ImageDrawingSupport
{
    /// <summary>
    /// A Bitmap's logical Size depends on its DPI, so PixelSize gives the full image in pixels even
    /// when the two differ.
    /// </summary>
    internal static Rect WholeSourceRect(IImage image)
    {
        if (image is not Bitmap bitmap)
            return new Rect(image.Size);

        return new Rect(0, 0, bitmap.PixelSize.Width, bitmap.PixelSize.Height);
    }

    internal static Rect SourceRect(IImage image, Rect logicalRect, Size logicalSize)
    {
        if (image is not Bitmap bitmap)
            return logicalRect;

        // The logical rectangle is scaled on each axis separately: a 200x100 pixel bitmap with
        // logicalSize 100x50 gives scale 2, so (10,5,20,10) becomes (20,10,40,20).
        var scaleX = bitmap.PixelSize.Width / logicalSize.Width;
        var scaleY = bitmap.PixelSize.Height / logicalSize.Height;

        return new Rect(
            logicalRect.X * scaleX,
            logicalRect.Y * scaleY,
            logicalRect.Width * scaleX,
            logicalRect.Height * scaleY);
    }
}
