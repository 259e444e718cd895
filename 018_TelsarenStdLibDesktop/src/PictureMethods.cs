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
        vm.RegisterNativeProperty("Picture", "Graphics", (v, args) => Graphics(v, args[0]));
    }

    internal static PictureState? GetState(TelsarenInstance instance) =>
        States.TryGetValue(instance, out var state) ? state : null;

    /// <summary>What has been drawn through a picture's Graphics, and how much of it is on its pixels.</summary>
    private sealed class Drawing(GraphicsMethods.Recording recording)
    {
        internal GraphicsMethods.Recording Recording { get; } = recording;
        internal int Drawn;
    }

    private static readonly ConditionalWeakTable<PictureState, Drawing> Drawings = new();

    /// <summary>
    /// The Graphics that draws on the picture. A loaded picture's pixels move into a render target
    /// first; every Graphics of a picture shares its drawing, whose commands reach the pixels when
    /// the picture is next shown or read.
    /// </summary>
    private static Value Graphics(VM.VM vm, Value receiver)
    {
        var state = GetState(receiver.AsObject) ?? throw new RuntimeError("Picture: The picture has not been initialised.", SourceLocation.None, ErrorCategory.InvalidArgument);
        if (state.RenderTarget is null)
        {
            var bitmap = state.LoadedBitmap!;
            state = Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
            {
                var target = new RenderTargetBitmap(bitmap.PixelSize, new Vector(96 * state.ScaleFactor, 96 * state.ScaleFactor));
                using (var context = target.CreateDrawingContext()) context.DrawImage(bitmap, new Rect(target.Size));
                return new PictureState(null, target, state.ScaleFactor);
            });
            States.AddOrUpdate(receiver.AsObject, state);
        }
        var size = state.RenderTarget!.Size;
        return GraphicsMethods.Begin(vm, Drawings.GetValue(state, _ => new Drawing(new GraphicsMethods.Recording(size.Width, size.Height))).Recording);
    }

    /// <summary>Draws on the picture's pixels what its Graphics has drawn since the last time.</summary>
    internal static void FlushGraphics(PictureState state)
    {
        if (!Drawings.TryGetValue(state, out var drawing) || drawing.Drawn == drawing.Recording.Commands.Count || state.RenderTarget is not { } target) return;
        var commands = drawing.Recording.Commands.ToArray();
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            using var context = target.CreateDrawingContext(false);
            // Text on a transparent picture is smoothed in grey; sub-pixel smoothing needs an opaque backdrop.
            using (context.PushRenderOptions(new Avalonia.Media.RenderOptions { TextRenderingMode = Avalonia.Media.TextRenderingMode.Antialias }))
                GraphicsMethods.Replay(context, commands, target.Size, drawing.Drawn);
        });
        drawing.Drawn = commands.Length;
    }

    /// <summary>The picture's current pixels: its render target, else its loaded bitmap.</summary>
    internal static Bitmap? CreateBitmapSnapshot(PictureState state)
    {
        FlushGraphics(state);
        return (Bitmap?)state.RenderTarget ?? state.LoadedBitmap;
    }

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
