using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The native side of a desktop Picture: the bitmap it was loaded from or the render target it is
/// drawn into, and its scale factor (pixels per logical unit).
/// </summary>
internal sealed class PictureState
{
    internal PictureState(Bitmap? loadedBitmap, RenderTargetBitmap? renderTarget, double scaleFactor)
    {
        LoadedBitmap = loadedBitmap;
        RenderTarget = renderTarget;
        ScaleFactor = scaleFactor;
    }

    internal Bitmap? LoadedBitmap { get; }

    internal RenderTargetBitmap? RenderTarget { get; }

    internal double ScaleFactor { get; }

    /// <summary>The image controls show: the drawn render target, else the loaded bitmap.</summary>
    internal IImage? GetImage() => (IImage?)RenderTarget ?? LoadedBitmap;
}
