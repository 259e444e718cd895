/*
 * Declares the Picture type's scripting-language surface to the compiler's built-in type registry.
 * It covers three constructors, static factories that load from an asset, bytes, SVG markup or a
 * system symbol, six read-only properties, and instance methods for encoding, saving and per-pixel
 * access. RegisterPictureMembers makes one registry call per member. Each call pairs a type name
 * and member name with a parameter list built from Param descriptors, a TypeSymbol return type, a
 * static flag and a doc string. An overload is declared by registering the same name again with a
 * different parameter list. The doc strings describe runtime behaviour; nothing here loads or
 * checks a picture.
 */
namespace Telsaren.StdLib;

using System.Collections.Generic;
using Telsaren.Compiler;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Only adds entries to r and returns nothing. Every parameter here is registered with
    /// hasDefault: false, so optional values are offered as separate shorter overloads, such as
    /// ToJPEG() beside ToJPEG(quality).
    /// </summary>
    private static void RegisterPictureMembers(BuiltInTypeRegistry r)
    {
        // Constructors are registered under the member name "Constructor" with false in the flag
        // after the return type, unlike the factories below, which pass isStatic: true. This
        // overload takes a single String path.
        r.RegisterMethod("Picture", "Constructor", new List<ParameterDescriptor>
                { Param("path",     TypeSymbol.String,  isOut: false, hasDefault: false) },
            TypeSymbol.Picture, false, doc: "Loads a picture from a file path. Supports SVG, PNG, JPEG, BMP, GIF, TIFF, and WebP. SVG remains vector-backed until a pixel operation is requested.");

        // Width and height are Double, so the signature accepts fractional logical sizes. This
        // two-argument form is the 1x-scale counterpart of the three-argument overload that
        // follows.
        r.RegisterMethod("Picture", "Constructor", new List<ParameterDescriptor>
                { Param("width",    TypeSymbol.Double,  isOut: false, hasDefault: false),
                 Param("height",   TypeSymbol.Double,  isOut: false, hasDefault: false) },
            TypeSymbol.Picture, false,
            doc: "Creates a blank picture with the specified logical dimensions at 1x scale.");

        // Same parameter types as the previous overload plus scaleFactor. The constructor
        // overloads whose parameters are all Double differ only in their parameter count.
        r.RegisterMethod("Picture", "Constructor", new List<ParameterDescriptor>
                { Param("width",      TypeSymbol.Double, isOut: false, hasDefault: false),
                 Param("height",     TypeSymbol.Double, isOut: false, hasDefault: false),
                 Param("scaleFactor", TypeSymbol.Double, isOut: false, hasDefault: false) },
            TypeSymbol.Picture, false,
            doc: "Creates a blank picture with the specified logical dimensions and backing scale factor.");

        // The one-argument form takes the current display scale. The overload below takes an
        // explicit requestedScale, and only that one documents a check on the scale value.
        r.RegisterMethod("Picture", "FromAsset", new List<ParameterDescriptor>
                { Param("name", TypeSymbol.String, isOut: false, hasDefault: false) },
            TypeSymbol.Picture, isStatic: true,
            doc: "Loads a picture from a bundled project image asset, preserving SVG vectors or choosing the best raster HiDPI variant for the current display scale. Raises RuntimeException if the asset cannot be resolved or loaded.");

        r.RegisterMethod("Picture", "FromAsset", new List<ParameterDescriptor>
                { Param("name", TypeSymbol.String, isOut: false, hasDefault: false),
                 Param("requestedScale", TypeSymbol.Double, isOut: false, hasDefault: false) },
            TypeSymbol.Picture, isStatic: true,
            doc: "Loads a bundled project picture, preserving SVG vectors or choosing the best raster match for the requested backing scale. Raises InvalidArgumentException if requestedScale is zero or negative, or RuntimeException if the asset cannot be resolved or loaded.");

        // Takes a MemoryBlock, the same type ToPNG and ToJPEG return, so bytes encoded from one
        // picture can be loaded back through this method.
        r.RegisterMethod("Picture", "FromBytes", new List<ParameterDescriptor>
                { Param("data", TypeSymbol.MemoryBlock, isOut: false, hasDefault: false) },
            TypeSymbol.Picture, isStatic: true,
            doc: "Loads a picture from SVG, PNG, JPEG, BMP, GIF, TIFF, or WebP bytes.");

        // Unlike FromBytes, the input is a String of markup rather than bytes, and the doc
        // describes the result as vector-backed.
        r.RegisterMethod("Picture", "FromSVG", new List<ParameterDescriptor>
                { Param("markup", TypeSymbol.String, isOut: false, hasDefault: false) },
            TypeSymbol.Picture, isStatic: true,
            doc: "Loads a vector-backed picture from SVG XML markup. External file and network resources are not loaded.");

        // The symbol is typed as SystemSymbol, and the doc names its None member as an invalid
        // argument; this form uses the documented default of 24 points.
        r.RegisterMethod("Picture", "FromSymbol", new List<ParameterDescriptor>
                { Param("symbol", TypeSymbol.SystemSymbol, isOut: false, hasDefault: false),
                 Param("colour", TypeSymbol.Colour, isOut: false, hasDefault: false) },
            TypeSymbol.Picture, isStatic: true,
            doc: "Returns a named system symbol (the same catalogue Button's symbol picker uses) as a vector-backed Picture with the colour baked in, at the default 24-point size. Raises InvalidArgumentException for SystemSymbol.None.");

        // Adds pointSize to the previous signature. The doc gives the accepted range as above zero
        // and at most 4096.
        r.RegisterMethod("Picture", "FromSymbol", new List<ParameterDescriptor>
                { Param("symbol", TypeSymbol.SystemSymbol, isOut: false, hasDefault: false),
                 Param("colour", TypeSymbol.Colour, isOut: false, hasDefault: false),
                 Param("pointSize", TypeSymbol.Double, isOut: false, hasDefault: false) },
            TypeSymbol.Picture, isStatic: true,
            doc: "Returns a named system symbol as a vector-backed Picture with the colour baked in, at the requested positive point size of up to 4096 points. Raises InvalidArgumentException for SystemSymbol.None or a non-positive or excessive point size.");

        // All six properties register getter: true and setter: false, which matches the Read-only
        // wording in their docs.
        r.RegisterProperty("Picture", "Width",
            TypeSymbol.Double, getter: true, setter: false,
            doc: "Read-only. The width of the picture in logical points.");
        r.RegisterProperty("Picture", "Height",
            TypeSymbol.Double, getter: true, setter: false,
            doc: "Read-only. The height of the picture in logical points.");
        r.RegisterProperty("Picture", "ScaleFactor",
            TypeSymbol.Double, getter: true, setter: false,
            doc: "Read-only. The internal backing scale factor (1.0, 2.0, etc.).");
        r.RegisterProperty("Picture", "HasAlpha",
            TypeSymbol.Boolean, getter: true, setter: false,
            doc: "Read-only. Whether the picture has an alpha channel.");
        // IsVector is the only property whose doc says its value changes during a picture's life:
        // reading Graphics or editing pixels turns it to False.
        r.RegisterProperty("Picture", "IsVector",
            TypeSymbol.Boolean, getter: true, setter: false,
            doc: "Read-only. True while an SVG picture remains vector-backed. Pixel editing or accessing Graphics rasterises it and changes this to False.");
        r.RegisterProperty("Picture", "Graphics",
            TypeSymbol.Graphics, getter: true, setter: false,
            doc: "Read-only. Returns a Graphics object for drawing into this picture.");

        // An empty parameter list registers a zero-argument instance method.
        r.RegisterMethod("Picture", "ToPNG",
            new List<ParameterDescriptor>(),
            TypeSymbol.MemoryBlock, isStatic: false,
            doc: "Encodes the picture as PNG bytes.");

        // The no-argument form documents quality 90, which lies inside the 0 to 100 range stated
        // by the overload that takes quality.
        r.RegisterMethod("Picture", "ToJPEG",
            new List<ParameterDescriptor>(),
            TypeSymbol.MemoryBlock, isStatic: false,
            doc: "Encodes the picture as JPEG bytes using quality 90.");

        r.RegisterMethod("Picture", "ToJPEG", new List<ParameterDescriptor>
                { Param("quality", TypeSymbol.Integer, isOut: false, hasDefault: false) },
            TypeSymbol.MemoryBlock, isStatic: false,
            doc: "Encodes the picture as JPEG bytes using a quality from 0 to 100.");

        // The output format comes from the path's extension. The two-argument overload below adds
        // a JPEG quality under the same name.
        r.RegisterMethod("Picture", "Save", new List<ParameterDescriptor>
                { Param("path", TypeSymbol.String, isOut: false, hasDefault: false) },
            TypeSymbol.Void, isStatic: false,
            doc: "Saves the picture to a file. Format inferred from extension (.png, .jpg).");

        r.RegisterMethod("Picture", "Save", new List<ParameterDescriptor>
                { Param("path",    TypeSymbol.String,  isOut: false, hasDefault: false),
                 Param("quality", TypeSymbol.Integer, isOut: false, hasDefault: false) },
            TypeSymbol.Void, isStatic: false,
            doc: "Saves the picture to a file with the specified JPEG quality (0-100).");

        // Coordinates are Integer, while Width and Height are Double logical points. Pixel returns
        // a Colour and SetPixel takes one, so a value read by one can be written back by the
        // other.
        r.RegisterMethod("Picture", "Pixel", new List<ParameterDescriptor>
                { Param("x", TypeSymbol.Integer, isOut: false, hasDefault: false),
                 Param("y", TypeSymbol.Integer, isOut: false, hasDefault: false) },
            TypeSymbol.Colour, isStatic: false,
            doc: "Returns the colour of the pixel at (x, y).");

        r.RegisterMethod("Picture", "SetPixel", new List<ParameterDescriptor>
                { Param("x",      TypeSymbol.Integer, isOut: false, hasDefault: false),
                 Param("y",      TypeSymbol.Integer, isOut: false, hasDefault: false),
                 Param("colour", TypeSymbol.Colour,  isOut: false, hasDefault: false) },
            TypeSymbol.Void, isStatic: false,
            doc: "Sets the colour of the pixel at (x, y).");
    }
}
