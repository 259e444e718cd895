/*
 * Registers static ToPicture overloads for two types, QRCode and Barcode, in the built-in type
 * registry, each returning a Picture. Every longer overload adds explicit size parameters to a
 * shorter form whose doc fixes the defaults, and no parameter has a default value.
 */
namespace Telsaren.StdLib;

using System.Collections.Generic;
using Telsaren.Compiler;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Adds four entries, two for each type.
    /// </summary>
    private static void RegisterQRCodePictureMembers(BuiltInTypeRegistry r)
    {
        // The default scale is 10 pixels per module with a four-module quiet zone on every side.
        // For the smallest, 21-module QR symbol, that gives 21 + 8 = 29 modules, or 290 pixels
        // square.
        r.RegisterMethod("QRCode", "ToPicture", new List<ParameterDescriptor>
                { Param("text", TypeSymbol.String, isOut: false, hasDefault: false) },
            TypeSymbol.Picture, isStatic: true,
            doc: "Returns the text encoded as a black-on-white QR code Picture, using 10 pixels per module, error correction level M, and the standard four-module quiet zone. Raises InvalidArgumentException for empty text, text beyond QR capacity, or an excessive image size.");

        r.RegisterMethod("QRCode", "ToPicture", new List<ParameterDescriptor>
                { Param("text", TypeSymbol.String,  isOut: false, hasDefault: false),
                 Param("pixelsPerModule", TypeSymbol.Integer, isOut: false, hasDefault: false) },
            TypeSymbol.Picture, isStatic: true,
            doc: "Returns the text encoded as a black-on-white QR code Picture, using the given positive pixels-per-module scale, error correction level M, and the standard four-module quiet zone. Raises InvalidArgumentException for empty text, text beyond QR capacity, a non-positive or excessive scale.");

        // Registered under Barcode, not QRCode. format is a BarcodeFormat value, and the doc names
        // Code 128 as the encoding and an unsupported format as an error.
        r.RegisterMethod("Barcode", "ToPicture", new List<ParameterDescriptor>
                { Param("data",    TypeSymbol.String,        isOut: false, hasDefault: false),
                 Param("format",  TypeSymbol.BarcodeFormat, isOut: false, hasDefault: false) },
            TypeSymbol.Picture, isStatic: true,
            doc: "Returns the text encoded as a black-on-white Code 128 barcode Picture, using 3 pixels per module, 100-pixel bars, and a 10-module quiet zone on each side inside the image. Raises InvalidArgumentException for empty data, non-ASCII characters, an unsupported format, or an excessive image size.");

        // Adds pixelsPerModule and barHeight as Integer parameters. The quiet zone stays at 10
        // modules per side, so it widens with scale: 30 pixels per side at the default 3 pixels
        // per module.
        r.RegisterMethod("Barcode", "ToPicture", new List<ParameterDescriptor>
                { Param("data",             TypeSymbol.String,        isOut: false, hasDefault: false),
                 Param("format",           TypeSymbol.BarcodeFormat, isOut: false, hasDefault: false),
                 Param("pixelsPerModule",  TypeSymbol.Integer,       isOut: false, hasDefault: false),
                 Param("barHeight",       TypeSymbol.Integer,       isOut: false, hasDefault: false) },
            TypeSymbol.Picture, isStatic: true,
            doc: "Returns the text encoded as a black-on-white Code 128 barcode Picture, using the given positive pixels-per-module scale and positive bar height in pixels (excluding any caption), with a 10-module quiet zone on each side inside the image. Raises InvalidArgumentException for empty data, non-ASCII characters, an unsupported format, non-positive sizes, or an excessive image size.");
    }
}
