using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The desktop Picture class as the other desktop classes and plugins reach it: the state behind
/// a Picture instance, its pixels, and new Picture values made from a bitmap.
/// </summary>
internal static partial class PictureMethods
{
    private static readonly ConditionalWeakTable<TelsarenInstance, PictureState> States = new();

    internal static void Register(VM.VM vm)
    {
        if (vm.TryGetGlobal("Picture", out var existing) && existing.IsClass) return;
        var picture = new TelsarenClass("Picture");
        if (vm.TryGetGlobal("Object", out var objectClass)) picture.InheritFrom(objectClass.AsClass);
        vm.RegisterBuiltInClass(picture);
        RegisterNatives(vm);
    }

    internal static PictureState? GetState(TelsarenInstance instance) =>
        States.TryGetValue(instance, out var state) ? state : null;

    /// <summary>
    /// Completes drawing still pending on the picture. Drawing goes straight to its render
    /// target, so nothing is left to complete.
    /// </summary>
    internal static void FlushGraphics(PictureState state)
    {
    }

    /// <summary>The picture's current pixels: its render target, else its loaded bitmap.</summary>
    internal static Bitmap? CreateBitmapSnapshot(PictureState state) =>
        (Bitmap?)state.RenderTarget ?? state.LoadedBitmap;

    /// <summary>Copies the bitmap's pixels, row by row, into memory of the given stride and format.</summary>
    internal static void CopyBitmapPixels(Bitmap bitmap, nint address, int stride, PixelFormat format, AlphaFormat alphaFormat)
    {
        if (bitmap.Format is { } actual && actual != format || bitmap.AlphaFormat is { } alpha && alpha != alphaFormat)
            throw new NotSupportedException($"The picture's pixels are {bitmap.Format}/{bitmap.AlphaFormat}, not {format}/{alphaFormat}.");
        var size = bitmap.PixelSize;
        bitmap.CopyPixels(new PixelRect(size), address, checked(stride * size.Height), stride);
    }

    internal static PictureState CreateStateFromBitmap(Bitmap bitmap, double scaleFactor) =>
        new(bitmap, null, scaleFactor);

    /// <summary>A new Picture instance backed by the state.</summary>
    internal static Value CreatePictureValue(VM.VM vm, PictureState state)
    {
        if (!vm.TryGetGlobal("Picture", out var pictureClass) || !pictureClass.IsClass)
            throw new RuntimeError("Picture class is not available.", SourceLocation.None);
        var value = vm.CreateInstanceFromNative(pictureClass.AsClass, []);
        States.AddOrUpdate(value.AsObject, state);
        return value;
    }
}
