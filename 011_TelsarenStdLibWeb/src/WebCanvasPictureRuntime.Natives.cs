/*
 * Native entry points for Picture, QRCode and Barcode. Each validates its arguments, builds a
 * PictureState and wraps it as a script object. QR and Code 128 codes are encoded with ZXing and
 * then drawn module by module onto an opaque SkiaSharp bitmap by Modules. Modules rejects any
 * result wider or taller than MaximumCodePixels. Wrong argument types become errors raised through
 * Invalid.
 */
using SkiaSharp;
using Telsaren.Runtime.UI;
using Telsaren.VM;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace Telsaren.StdLib.Web;

internal sealed partial class WebCanvasPictureRuntime
{
    /// <summary>
    /// Caps each side of a generated code picture; PositiveSize also caps pixelsPerModule and
    /// barHeight to it.
    /// </summary>
    private const int MaximumCodePixels = 8192;

    // Picture(width), Picture(width, height) and Picture(width, height, scale): a blank, fully
    // transparent picture of the given logical size (square when only the width is given).
    private Value ConstructPicture1(VM.VM vm, ReadOnlySpan<Value> args)
        => Initialise(args[0], Blank(Number(args[1]), Number(args[1]), 1d));

    /// <summary>
    /// In constructors args[0] is the new instance and the sizes follow it. The static factories
    /// below read their first argument from args[0].
    /// </summary>
    private Value ConstructPicture2(VM.VM vm, ReadOnlySpan<Value> args)
        => Initialise(args[0], Blank(Number(args[1]), Number(args[2]), 1d));

    private Value ConstructPicture3(VM.VM vm, ReadOnlySpan<Value> args)
        => Initialise(args[0], Blank(Number(args[1]), Number(args[2]), Number(args[3])));

    private Value PictureFromSvg(VM.VM vm, ReadOnlySpan<Value> args)
        => Create(vm, LoadSvg(System.Text.Encoding.UTF8.GetBytes(Text(args[0], "Picture.FromSVG markup")), 1d));

    // FromSymbol(symbol, colour) at 16 points; FromSymbol(symbol, colour, pointSize).
    private Value PictureFromSymbol2(VM.VM vm, ReadOnlySpan<Value> args)
        => Create(vm, SymbolState(args[0].AsIntegral, args[1].AsColour, 16d));

    private Value PictureFromSymbol3(VM.VM vm, ReadOnlySpan<Value> args)
        => Create(vm, SymbolState(args[0].AsIntegral, args[1].AsColour, Number(args[2])));

    private Value PictureFromAsset1(VM.VM vm, ReadOnlySpan<Value> args)
        => Create(vm, AssetState(Text(args[0], "Picture.FromAsset name"), 1d));

    private Value PictureFromAsset2(VM.VM vm, ReadOnlySpan<Value> args)
        => Create(vm, AssetState(Text(args[0], "Picture.FromAsset name"), Number(args[1])));

    /// <summary>
    /// Without a quality argument, Save and Download both use 90.
    /// </summary>
    private Value SavePicture1(VM.VM vm, ReadOnlySpan<Value> args)
    {
        Save(State(args[0]), Text(args[1], "Picture.Save path"), 90);
        return Value.NothingValue;
    }

    private Value SavePicture2(VM.VM vm, ReadOnlySpan<Value> args)
    {
        Save(State(args[0]), Text(args[1], "Picture.Save path"), Quality(args[2]));
        return Value.NothingValue;
    }

    private Value DownloadPicture1(VM.VM vm, ReadOnlySpan<Value> args)
    {
        Download(State(args[0]), Text(args[1], "Picture.Download file name"), 90);
        return Value.NothingValue;
    }

    private Value DownloadPicture2(VM.VM vm, ReadOnlySpan<Value> args)
    {
        Download(State(args[0]), Text(args[1], "Picture.Download file name"), Quality(args[2]));
        return Value.NothingValue;
    }

    // QRCode.ToPicture(text[, pixelsPerModule]): black on white, error correction level M, a
    // four-module quiet zone, 10 pixels per module by default.
    private Value QRCodeToPicture1(VM.VM vm, ReadOnlySpan<Value> args)
        => Create(vm, QrState(Text(args[0], "QRCode text"), 10));

    private Value QRCodeToPicture2(VM.VM vm, ReadOnlySpan<Value> args)
        => Create(vm, QrState(Text(args[0], "QRCode text"), PositiveSize(args[1], "pixelsPerModule")));

    // Barcode.ToPicture(data, format[, pixelsPerModule, barHeight]): Code 128, black on white,
    // a 10-module quiet zone inside the image, 3 pixels per module and 100-pixel bars by default.
    private Value BarcodeToPicture2(VM.VM vm, ReadOnlySpan<Value> args)
        => Create(vm, BarcodeState(Text(args[0], "Barcode data"), args[1], 3, 100));

    private Value BarcodeToPicture4(VM.VM vm, ReadOnlySpan<Value> args)
        => Create(vm, BarcodeState(Text(args[0], "Barcode data"), args[1],
            PositiveSize(args[2], "pixelsPerModule"), PositiveSize(args[3], "barHeight")));

    private static PictureState QrState(string text, int pixelsPerModule)
    {
        // Empty text is refused before encoding. A WriterException, raised when the text does not
        // fit, becomes a script error.
        if (text.Length == 0) throw Invalid("QRCode text must not be empty.");
        QRCode code;
        try
        {
            code = Encoder.encode(text, ErrorCorrectionLevel.M,
                new Dictionary<EncodeHintType, object> { [EncodeHintType.CHARACTER_SET] = "UTF-8" });
        }
        catch (WriterException)
        {
            throw Invalid("QRCode text exceeds the QR code capacity.");
        }
        var matrix = code.Matrix;
        const int quietZone = 4;
        // Example: a 21-module matrix gets 4 quiet modules on each side, 29 in all. That is 290
        // pixels square at the default 10 per module.
        var modules = matrix.Width + 2 * quietZone;
        // Cells outside the matrix form the light quiet zone; inside it, a matrix value of 1 marks
        // a dark module.
        return Modules(modules, modules, pixelsPerModule, 1, (x, y) =>
            x >= quietZone && y >= quietZone && x < quietZone + matrix.Width && y < quietZone + matrix.Height
            && matrix[x - quietZone, y - quietZone] == 1);
    }

    private static PictureState BarcodeState(string data, Value format, int pixelsPerModule, int barHeight)
    {
        // Only ASCII data is accepted, and format 0 is the only format accepted.
        if (data.Length == 0 || data.Any(character => character > 127))
            throw Invalid("Barcode data must be non-empty ASCII text.");
        if (!format.IsIntegral || format.AsIntegral != 0)
            throw Invalid("Barcode format is not supported.");
        // Encoded with zero margin, so the quiet zone added below is the only margin. The result
        // is one row of bars.
        var bars = new ZXing.OneD.Code128Writer().encode(data, BarcodeFormat.CODE_128, 0, 1,
            new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 });
        const int quietZone = 10;
        // Example: 60 bar modules become 80 columns, 240 pixels wide and 100 high at the defaults.
        return Modules(bars.Width + 2 * quietZone, 1, pixelsPerModule, barHeight,
            (x, _) => x >= quietZone && x < quietZone + bars.Width && bars[x - quietZone, 0]);
    }

    /// <summary>A black-on-white picture of a module grid; each module is pixelsPerModule wide and moduleHeight times that high.</summary>
    private static PictureState Modules(int columns, int rows, int pixelsPerModule, int rowHeight, Func<int, int, bool> dark)
    {
        // Products are computed as long so an oversized picture fails the size check instead of
        // overflowing int. A single row is rowHeight high; otherwise modules are square.
        var width = (long)columns * pixelsPerModule;
        var height = (long)rows * (rows == 1 ? rowHeight : pixelsPerModule);
        if (width > MaximumCodePixels || height > MaximumCodePixels)
            throw Invalid("The code picture would be too large.");
        // Opaque, because the background is always filled with white before any module is drawn.
        var bitmap = new SKBitmap(new SKImageInfo((int)width, (int)height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = false })
        {
            canvas.Clear(SKColors.White);
            var moduleHeight = rows == 1 ? rowHeight : pixelsPerModule;
            // Each dark module becomes one rectangle, drawn without antialiasing.
            for (var y = 0; y < rows; y++)
                for (var x = 0; x < columns; x++)
                    if (dark(x, y))
                        canvas.DrawRect(x * pixelsPerModule, y * moduleHeight, pixelsPerModule, moduleHeight, paint);
        }
        return new PictureState(width, height, 1d, bitmap, false);
    }

    private static double Number(Value value)
        => value.IsNumber ? value.AsNumber : throw Invalid("A Picture size must be a number.");

    private static string Text(Value value, string what)
        => value.IsString ? value.AsString : throw Invalid($"{what} must be a String.");

    /// <summary>
    /// Zero, negatives and values above MaximumCodePixels are all refused with the same message.
    /// </summary>
    private static int PositiveSize(Value value, string what)
        => value.IsIntegral && value.AsIntegral is > 0 and <= MaximumCodePixels ? (int)value.AsIntegral
            : throw Invalid($"The {what} must be a positive Integer.");
}
