/*
 * Adds the Barcode and BarcodeFormat members to the compiler's built-in type registry, giving each
 * a signature, return type and doc text. Barcode gets a static ToMemoryBlock in a two-parameter
 * and a four-parameter overload; BarcodeFormat gets a static read-only Code128 property.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    private static void RegisterBarcodeMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("Barcode", "ToMemoryBlock",
            [Param("data", TypeSymbol.String), Param("format", TypeSymbol.BarcodeFormat)],
            TypeSymbol.MemoryBlock, isStatic: true, doc: "Returns the text encoded as a black-on-white Code 128 barcode PNG in a MemoryBlock, using 3 pixels per module, 100-pixel bars, and a 10-module quiet zone on each side inside the image. Raises InvalidArgumentException for empty data, non-ASCII characters, an unsupported format, or an excessive image size.");
        // Shares its name with the entry above; the two extra Integer parameters, pixelsPerModule
        // and barHeight, set this overload apart from the two-parameter one.
        r.RegisterMethod("Barcode", "ToMemoryBlock",
            [
                Param("data", TypeSymbol.String),
                Param("format", TypeSymbol.BarcodeFormat),
                Param("pixelsPerModule", TypeSymbol.Integer),
                Param("barHeight", TypeSymbol.Integer),
            ],
            TypeSymbol.MemoryBlock, isStatic: true, doc: "Returns the text encoded as a black-on-white Code 128 barcode PNG in a MemoryBlock, using the given positive pixels-per-module scale and positive bar height in pixels (excluding any caption), with a 10-module quiet zone on each side inside the image. Raises InvalidArgumentException for empty data, non-ASCII characters, an unsupported format, non-positive sizes, or an excessive image size.");
    }

    private static void RegisterBarcodeFormatMembers(BuiltInTypeRegistry r)
    {
        // Registered as a static value of the BarcodeFormat type, which both ToMemoryBlock
        // overloads take as their format parameter.
        r.RegisterProperty("BarcodeFormat", "Code128", TypeSymbol.BarcodeFormat, isStatic: true, isReadonly: true, doc: "Ordinary Code 128 with automatic code-set selection and the symbol checksum.");
    }
}
