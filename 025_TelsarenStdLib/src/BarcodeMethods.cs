/*
 * Checks a format code and ASCII text, then encodes the text with ZXing as a single row of Code
 * 128 modules. QRCodeMethods draws that row as PNG bytes, which the shared methods return as a
 * memory block or as a picture. The two-argument forms use 3 pixels per module and a 100-pixel bar
 * height.
 */
using Telsaren.VM;
using ZXing;
using ZXing.Common;
using ZXing.OneD;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for Barcode: ASCII data encoded as a black-on-white Code 128 barcode (ZXing.Net)
/// with a 10-module quiet zone on each side, as PNG bytes or as a Picture.
/// </summary>
internal static class BarcodeMethods
{
    private const string Type = "Barcode";
    /// <summary>
    /// This is the only format value Png accepts; any other number, or a value that is not
    /// integral, is rejected.
    /// </summary>
    private const long Code128 = 0;

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        // For shared methods args[0] is the data and args[1] the format; the four-argument forms
        // send args[2] and args[3] through QRCodeMethods.Scale.
        registry.RegisterNativeSharedMethod(Type, "ToMemoryBlock", 2, (e, args) => QRCodeMethods.Block(e, Png(args[0].AsString, args[1], 3, 100)));
        registry.RegisterNativeSharedMethod(Type, "ToMemoryBlock", 4, (e, args) =>
            QRCodeMethods.Block(e, Png(args[0].AsString, args[1], QRCodeMethods.Scale(args[2]), QRCodeMethods.Scale(args[3]))));
        registry.RegisterNativeSharedMethod(Type, "ToPicture", 2, (e, args) => QRCodeMethods.ToPicture(e, Png(args[0].AsString, args[1], 3, 100)));
        registry.RegisterNativeSharedMethod(Type, "ToPicture", 4, (e, args) =>
            QRCodeMethods.ToPicture(e, Png(args[0].AsString, args[1], QRCodeMethods.Scale(args[2]), QRCodeMethods.Scale(args[3]))));
    }

    private static byte[] Png(string data, Value format, int pixelsPerModule, int barHeight)
    {
        if (!format.IsIntegral || format.AsIntegral != Code128)
            throw QRCodeMethods.Invalid("The barcode format is not supported.");
        // Any character above 127 fails here, before ZXing sees it, so non-ASCII text always gets
        // this message rather than an encoder error.
        if (data.Length == 0 || data.Any(c => c > 127))
            throw QRCodeMethods.Invalid("Barcode data must be non-empty ASCII text.");

        BitMatrix row;
        try
        {
            // Width 0 and height 1 leave the width to the writer and ask for one row of modules;
            // the MARGIN hint supplies the quiet zone.
            row = new Code128Writer().encode(data, BarcodeFormat.CODE_128, 0, 1, new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 10 });
        }
        catch (ArgumentException exception)
        {
            throw QRCodeMethods.Invalid("The data cannot be encoded as Code 128: " + exception.Message);
        }

        return QRCodeMethods.EncodePng(row, pixelsPerModule, barHeight);
    }
}
