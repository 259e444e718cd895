/*
 * Declares, for the compiler's BuiltInTypeRegistry, the signatures of the Picture type and of the
 * static ToPicture methods on QRCode and Barcode that return a Picture. Each entry passes a class
 * name, a member name, a parameter list built with Param, a result TypeSymbol, a static flag and a
 * summary string. Overloads are separate calls under one member name with different parameter
 * lists. Constructors use the member name "Constructor" with isStatic false and Picture as the
 * result. Argument ranges and defaults appear only in the summary text; nothing in this code
 * checks them.
 */
namespace Telsaren.StdLib;

using System.Collections.Generic;
using Telsaren.Compiler;

/// <summary>
/// Registers standard library classes and methods in the type registry.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers the Picture constructors, factory methods, properties and instance methods.
    /// </summary>
    private static void RegisterPictureMembers (BuiltInTypeRegistry r)
    {
        // First of three Constructor overloads, which differ in parameter count and types: one
        // String here, then two Doubles, then three Doubles.
        r.RegisterMethod("Picture", "Constructor",
            new List<ParameterDescriptor>
            {
                Param("path", TypeSymbol.String),
            },
            TypeSymbol.Picture,
            isStatic: false,
            summary: "Loads a picture from a file path. Supports SVG, PNG, JPEG, BMP, GIF, TIFF, and WebP. SVG remains vector-backed until a pixel operation is requested.");

        // Width and height are Doubles in logical points, as the Width and Height property
        // summaries say, and the summary fixes the scale at 1x; the next overload takes the scale
        // as a third Double instead.
        r.RegisterMethod("Picture", "Constructor",
            new List<ParameterDescriptor>
            {
                Param("width", TypeSymbol.Double),
                Param("height", TypeSymbol.Double),
            },
            TypeSymbol.Picture,
            isStatic: false,
            summary: "Creates a blank picture with the specified logical dimensions at 1x scale.");
        r.RegisterMethod("Picture", "Constructor",
            new List<ParameterDescriptor>
            {
                Param("width", TypeSymbol.Double),
                Param("height", TypeSymbol.Double),
                Param("scaleFactor", TypeSymbol.Double),
            },
            TypeSymbol.Picture,
            isStatic: false,
            summary: "Creates a blank picture with the specified logical dimensions and backing scale factor.");
        // FromAsset is registered as static, unlike the constructors. Only the two-argument
        // overload documents InvalidArgumentException, raised when requestedScale is zero or
        // below, so 0 or -1.5 fails while 0.5 does not; this overload picks the scale from the
        // current display instead.
        r.RegisterMethod("Picture", "FromAsset",
            new List<ParameterDescriptor>
            {
                Param("name", TypeSymbol.String),
            },
            TypeSymbol.Picture,
            isStatic: true,
            summary: "Loads a picture from a bundled project image asset, preserving SVG vectors or choosing the best raster HiDPI variant for the current display scale. Raises RuntimeException if the asset cannot be resolved or loaded.");
        r.RegisterMethod("Picture", "FromAsset",
            new List<ParameterDescriptor>
            {
                Param("name", TypeSymbol.String),
                Param("requestedScale", TypeSymbol.Double),
            },
            TypeSymbol.Picture,
            isStatic: true,
            summary: "Loads a bundled project picture, preserving SVG vectors or choosing the best raster match for the requested backing scale. Raises InvalidArgumentException if requestedScale is zero or negative, or RuntimeException if the asset cannot be resolved or loaded.");

        // Takes a MemoryBlock, the same type ToPNG and ToJPEG return, so their encoded output
        // type-checks as input here.
        r.RegisterMethod("Picture", "FromBytes",
            new List<ParameterDescriptor>
            {
                Param("data", TypeSymbol.MemoryBlock),
            },
            TypeSymbol.Picture,
            isStatic: true,
            summary: "Loads a picture from SVG, PNG, JPEG, BMP, GIF, TIFF, or WebP bytes.");

        // Takes SVG as a String of markup, where FromBytes takes a MemoryBlock and the first
        // constructor takes a path.
        r.RegisterMethod("Picture", "FromSVG",
            new List<ParameterDescriptor>
            {
                Param("markup", TypeSymbol.String),
            },
            TypeSymbol.Picture,
            isStatic: true,
            summary: "Loads a vector-backed picture from SVG XML markup. External file and network resources are not loaded.");

        // The colour is part of the signature because the summary says it is baked into the
        // picture; this overload states a fixed 24-point size and rejects SystemSymbol.None.
        r.RegisterMethod("Picture", "FromSymbol",
            new List<ParameterDescriptor>
            {
                Param("symbol", TypeSymbol.SystemSymbol),
                Param("colour", TypeSymbol.Colour),
            },
            TypeSymbol.Picture,
            isStatic: true,
            summary: "Returns a named system symbol (the same catalogue Button's symbol picker uses) as a vector-backed Picture with the colour baked in, at the default 24-point size. Raises InvalidArgumentException for SystemSymbol.None.");
        // Per the summary the accepted point size is above zero and at most 4096, so 4096 passes
        // while 0 and 4097 raise InvalidArgumentException.
        r.RegisterMethod("Picture", "FromSymbol",
            new List<ParameterDescriptor>
            {
                Param("symbol", TypeSymbol.SystemSymbol),
                Param("colour", TypeSymbol.Colour),
                Param("pointSize", TypeSymbol.Double),
            },
            TypeSymbol.Picture,
            isStatic: true,
            summary: "Returns a named system symbol as a vector-backed Picture with the colour baked in, at the requested positive point size of up to 4096 points. Raises InvalidArgumentException for SystemSymbol.None or a non-positive or excessive point size.");

        // All six properties are instance members registered read-only, so scripts can read them
        // but not assign them.
        r.RegisterProperty("Picture", "Width", TypeSymbol.Double, isStatic: false, isReadOnly: true,
            summary: "Read-only. The width of the picture in logical points.");
        r.RegisterProperty("Picture", "Height", TypeSymbol.Double, isStatic: false, isReadOnly: true,
            summary: "Read-only. The height of the picture in logical points.");
        r.RegisterProperty("Picture", "ScaleFactor", TypeSymbol.Double, isStatic: false, isReadOnly: true,
            summary: "Read-only. The internal backing scale factor (1.0, 2.0, etc.).");
        r.RegisterProperty("Picture", "HasAlpha", TypeSymbol.Boolean, isStatic: false, isReadOnly: true,
            summary: "Read-only. Whether the picture has an alpha channel.");
        // The summary ties this flag to Graphics and pixel editing: reading Graphics or calling
        // SetPixel on an SVG picture rasterises it, and IsVector then reads False.
        r.RegisterProperty("Picture", "IsVector", TypeSymbol.Boolean, isStatic: false, isReadOnly: true,
            summary: "Read-only. True while an SVG picture remains vector-backed. Pixel editing or accessing Graphics rasterises it and changes this to False.");
        // Per the IsVector summary, reading this property on a vector picture has the side effect
        // of rasterising it.
        r.RegisterProperty("Picture", "Graphics", TypeSymbol.Graphics, isStatic: false, isReadOnly: true,
            summary: "Read-only. Returns a Graphics object for drawing into this picture.");

        // An empty parameter list, not null, marks a method with no arguments.
        r.RegisterMethod("Picture", "ToPNG",
            new List<ParameterDescriptor>(),
            TypeSymbol.MemoryBlock,
            isStatic: false,
            summary: "Encodes the picture as PNG bytes.");
        // The no-argument overload documents a fixed quality of 90; the next overload takes it as
        // an Integer from 0 to 100.
        r.RegisterMethod("Picture", "ToJPEG",
            new List<ParameterDescriptor>(),
            TypeSymbol.MemoryBlock,
            isStatic: false,
            summary: "Encodes the picture as JPEG bytes using quality 90.");
        r.RegisterMethod("Picture", "ToJPEG",
            new List<ParameterDescriptor>
            {
                Param("quality", TypeSymbol.Integer),
            },
            TypeSymbol.MemoryBlock,
            isStatic: false,
            summary: "Encodes the picture as JPEG bytes using a quality from 0 to 100.");

        // Returns Void; the format comes from the extension, and the summary names only .png and
        // .jpg.
        r.RegisterMethod("Picture", "Save",
            new List<ParameterDescriptor>
            {
                Param("path", TypeSymbol.String),
            },
            TypeSymbol.Void,
            isStatic: false,
            summary: "Saves the picture to a file. Format inferred from extension (.png, .jpg).");
        // The quality argument is described only as JPEG quality, with the same 0 to 100 range as
        // ToJPEG.
        r.RegisterMethod("Picture", "Save",
            new List<ParameterDescriptor>
            {
                Param("path", TypeSymbol.String),
                Param("quality", TypeSymbol.Integer),
            },
            TypeSymbol.Void,
            isStatic: false,
            summary: "Saves the picture to a file with the specified JPEG quality (0-100).");

        // Coordinates are Integers, while Width and Height are Doubles in logical points.
        r.RegisterMethod("Picture", "Pixel",
            new List<ParameterDescriptor>
            {
                Param("x", TypeSymbol.Integer),
                Param("y", TypeSymbol.Integer),
            },
            TypeSymbol.Colour,
            isStatic: false,
            summary: "Returns the colour of the pixel at (x, y).");
        // Per the IsVector summary, calling this on an SVG-backed picture rasterises it first.
        r.RegisterMethod("Picture", "SetPixel",
            new List<ParameterDescriptor>
            {
                Param("x", TypeSymbol.Integer),
                Param("y", TypeSymbol.Integer),
                Param("colour", TypeSymbol.Colour),
            },
            TypeSymbol.Void,
            isStatic: false,
            summary: "Sets the colour of the pixel at (x, y).");
    }

    /// <summary>
    /// Registers the static ToPicture overloads of both QRCode and Barcode, all returning Picture
    /// and taking the encoded content as a String.
    /// </summary>
    private static void RegisterQRCodePictureMembers(BuiltInTypeRegistry r)
    {
        // By the summary's figures, a 21-module QR symbol with a four-module quiet zone on each
        // side spans 29 modules, so at 10 pixels per module the image is 290 pixels square.
        r.RegisterMethod("QRCode", "ToPicture",
            new List<ParameterDescriptor>
            {
                Param("text", TypeSymbol.String),
            },
            TypeSymbol.Picture,
            isStatic: true,
            summary: "Returns the text encoded as a black-on-white QR code Picture, using 10 pixels per module, error correction level M, and the standard four-module quiet zone. Raises InvalidArgumentException for empty text, text beyond QR capacity, or an excessive image size.");

        // Same encoding as the one-argument overload with an Integer scale; zero, negative or
        // excessive values raise InvalidArgumentException, and so does empty text.
        r.RegisterMethod("QRCode", "ToPicture",
            new List<ParameterDescriptor>
            {
                Param("text", TypeSymbol.String),
                Param("pixelsPerModule", TypeSymbol.Integer),
            },
            TypeSymbol.Picture,
            isStatic: true,
            summary: "Returns the text encoded as a black-on-white QR code Picture, using the given positive pixels-per-module scale, error correction level M, and the standard four-module quiet zone. Raises InvalidArgumentException for empty text, text beyond QR capacity, a non-positive or excessive scale.");

        // The summary names Code 128 as the encoding, so a format other than that raises
        // InvalidArgumentException. At 3 pixels per module, the 10-module quiet zones add 30
        // pixels on each side, 60 in all, inside the image width.
        r.RegisterMethod("Barcode", "ToPicture",
            new List<ParameterDescriptor>
            {
                Param("data", TypeSymbol.String),
                Param("format", TypeSymbol.BarcodeFormat),
            },
            TypeSymbol.Picture,
            isStatic: true,
            summary: "Returns the text encoded as a black-on-white Code 128 barcode Picture, using 3 pixels per module, 100-pixel bars, and a 10-module quiet zone on each side inside the image. Raises InvalidArgumentException for empty data, non-ASCII characters, an unsupported format, or an excessive image size.");

        // barHeight is in pixels and excludes any caption; with pixelsPerModule 2 the quiet zones
        // take 20 pixels on each side, and a zero or negative value for either size raises
        // InvalidArgumentException.
        r.RegisterMethod("Barcode", "ToPicture",
            new List<ParameterDescriptor>
            {
                Param("data", TypeSymbol.String),
                Param("format", TypeSymbol.BarcodeFormat),
                Param("pixelsPerModule", TypeSymbol.Integer),
                Param("barHeight", TypeSymbol.Integer),
            },
            TypeSymbol.Picture,
            isStatic: true,
            summary: "Returns the text encoded as a black-on-white Code 128 barcode Picture, using the given positive pixels-per-module scale and positive bar height in pixels (excluding any caption), with a 10-module quiet zone on each side inside the image. Raises InvalidArgumentException for empty data, non-ASCII characters, an unsupported format, non-positive sizes, or an excessive image size.");
    }
}
