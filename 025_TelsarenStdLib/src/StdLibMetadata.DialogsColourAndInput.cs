/*
 * Fills a BuiltInTypeRegistry with the compile-time description of several built-in types: two
 * file dialogs, Colour, MouseCursor, MouseButton, TileProjection and Key. Each private method
 * handles one type, named by a string, and only calls RegisterMethod and RegisterProperty on the
 * registry it is given. Each call passes a parameter list built with Param, a result TypeSymbol,
 * an isStatic flag and a help text. The methods keep no state of their own, and being private they
 * run only when other code in this partial class calls them.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Registers built-in type methods and properties into the compiler's symbol tables.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Describes the save dialog as an object that is constructed, configured through four String
    /// properties and AddFilter, then shown, with Show producing the result.
    /// </summary>
    private static void RegisterSaveFileDialogMembers(BuiltInTypeRegistry r)
    {
        // A constructor is registered as an ordinary instance method named "Constructor" with an
        // empty parameter list, and its result type is the dialog's own TypeSymbol, so a dialog is
        // created with no arguments.
        r.RegisterMethod("SaveFileDialog", "Constructor",
            new List<ParameterDescriptor>(), TypeSymbol.SaveFileDialog, isStatic: false,
            "Creates a new file save dialog.");

        // All four configuration properties are String-typed and instance-level, so they are
        // reached through a dialog value rather than through the type name.
        r.RegisterProperty("SaveFileDialog", "Title", TypeSymbol.String, getter: true, isStatic: false,
            "The title text shown in the dialog.");
        r.RegisterProperty("SaveFileDialog", "InitialFolder", TypeSymbol.String, getter: true, isStatic: false,
            "The initial folder path to display.");
        r.RegisterProperty("SaveFileDialog", "SuggestedFileName", TypeSymbol.String, getter: true, isStatic: false,
            "The suggested file name shown in the dialog.");
        r.RegisterProperty("SaveFileDialog", "DefaultExtension", TypeSymbol.String, getter: true, isStatic: false,
            "The default file extension (without dot).");

        // AddFilter takes two String arguments in the order name, patterns and returns Void; its
        // description says each call adds one filter, and patterns are joined by semicolons.
        r.RegisterMethod("SaveFileDialog", "AddFilter",
            new List<ParameterDescriptor>
            {
                Param("name", TypeSymbol.String),
                Param("patterns", TypeSymbol.String)
            }, TypeSymbol.Void, isStatic: false,
            "Adds a file type filter. Patterns are semicolon-separated (e.g. \"*.txt;*.md\").");

        // Show returns String rather than a Boolean or a separate result, so by its description
        // the empty string signals cancellation, and callers tell a cancel from a chosen path by
        // checking for emptiness.
        r.RegisterMethod("SaveFileDialog", "Show",
            new List<ParameterDescriptor>(), TypeSymbol.String, isStatic: false,
            "Shows the dialog and returns the selected file path. Empty string if cancelled.");
    }

    /// <summary>
    /// Same construct, configure and show shape as the save dialog, but with only Title and
    /// InitialFolder and no filter method or file name properties.
    /// </summary>
    private static void RegisterSelectFolderDialogMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("SelectFolderDialog", "Constructor",
            new List<ParameterDescriptor>(), TypeSymbol.SelectFolderDialog, isStatic: false,
            "Creates a new folder selection dialog.");

        r.RegisterProperty("SelectFolderDialog", "Title", TypeSymbol.String, getter: true, isStatic: false,
            "The title text shown in the dialog.");
        r.RegisterProperty("SelectFolderDialog", "InitialFolder", TypeSymbol.String, getter: true, isStatic: false,
            "The initial folder path to display.");

        r.RegisterMethod("SelectFolderDialog", "Show",
            new List<ParameterDescriptor>(), TypeSymbol.String, isStatic: false,
            "Shows the dialog and returns the selected folder path. Empty string if cancelled.");
    }

    /// <summary>
    /// Colour gets three groups in order: instance component properties, then instance and static
    /// methods, then static named colours. Red, Green and Blue are each registered twice, once as
    /// instance Integer components and once as static Colour constants, and the two registrations
    /// differ in isStatic and result type.
    /// </summary>
    private static void RegisterColourMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("Colour", "Red", TypeSymbol.Integer, getter: true, isStatic: false,
            "The red component (0-255).");
        r.RegisterProperty("Colour", "Green", TypeSymbol.Integer, getter: true, isStatic: false,
            "The green component (0-255).");
        r.RegisterProperty("Colour", "Blue", TypeSymbol.Integer, getter: true, isStatic: false,
            "The blue component (0-255).");
        r.RegisterProperty("Colour", "Alpha", TypeSymbol.Integer, getter: true, isStatic: false,
            "The alpha component (0-255).");
        // Hue, Saturation and Brightness are Double rather than Integer because they are described
        // on continuous scales, and IsDark is a Boolean described as derived from perceived
        // luminance.
        r.RegisterProperty("Colour", "Hue", TypeSymbol.Double, getter: true, isStatic: false,
            "The hue in degrees (0-360).");
        r.RegisterProperty("Colour", "Saturation", TypeSymbol.Double, getter: true, isStatic: false,
            "The HSV saturation (0-100).");
        r.RegisterProperty("Colour", "Brightness", TypeSymbol.Double, getter: true, isStatic: false,
            "The HSV brightness/value (0-100).");
        r.RegisterProperty("Colour", "IsDark", TypeSymbol.Boolean, getter: true, isStatic: false,
            "True if the perceived luminance is below 50%.");

        // Lighten, Darken and WithAlpha are instance methods returning Colour, and their
        // descriptions say they return a copy. Percent is a fraction, so 0.5 means half, not 50.
        r.RegisterMethod("Colour", "Lighten", new List<ParameterDescriptor> { Param("percent", TypeSymbol.Double) },
            TypeSymbol.Colour, isStatic: false, "Returns a lightened copy. Percent 0.0-1.0.");
        r.RegisterMethod("Colour", "Darken", new List<ParameterDescriptor> { Param("percent", TypeSymbol.Double) },
            TypeSymbol.Colour, isStatic: false, "Returns a darkened copy. Percent 0.0-1.0.");
        r.RegisterMethod("Colour", "WithAlpha", new List<ParameterDescriptor> { Param("alpha", TypeSymbol.Integer) },
            TypeSymbol.Colour, isStatic: false, "Returns a copy with a different alpha (0-255).");
        // By its description, ToHex's output length depends on alpha. An opaque colour gives seven
        // characters, #RRGGBB, while any alpha other than 255 adds two hex digits, for nine.
        r.RegisterMethod("Colour", "ToHex", new List<ParameterDescriptor>(), TypeSymbol.String,
            isStatic: false, "Returns #RRGGBB for opaque colours or #RRGGBBAA when alpha is not 255.");
        // FromHex is static and is described as accepting the same two shapes that ToHex produces,
        // so text written by ToHex is described as readable back.
        r.RegisterMethod("Colour", "FromHex", new List<ParameterDescriptor> { Param("hex", TypeSymbol.String) },
            TypeSymbol.Colour, isStatic: true, "Creates a colour from #RRGGBB or #RRGGBBAA hex text.");
        // RGB and RGBA are separate names rather than overloads of one name. RGB takes three
        // Integer parameters and is described as opaque, while RGBA takes alpha as a fourth
        // argument.
        r.RegisterMethod("Colour", "RGB",
            new List<ParameterDescriptor>
            {
                Param("red", TypeSymbol.Integer),
                Param("green", TypeSymbol.Integer),
                Param("blue", TypeSymbol.Integer)
            }, TypeSymbol.Colour, isStatic: true, "Creates an opaque colour from RGB components (0-255).");
        r.RegisterMethod("Colour", "RGBA",
            new List<ParameterDescriptor>
            {
                Param("red", TypeSymbol.Integer),
                Param("green", TypeSymbol.Integer),
                Param("blue", TypeSymbol.Integer),
                Param("alpha", TypeSymbol.Integer)
            }, TypeSymbol.Colour, isStatic: true, "Creates a colour with alpha from RGBA components (0-255).");
        // Random is registered twice under one name, with zero and with one parameter, an overload
        // by argument count. The one-argument form takes an Integer alpha in place of the opaque
        // alpha of the first.
        r.RegisterMethod("Colour", "Random", new List<ParameterDescriptor>(), TypeSymbol.Colour,
            isStatic: true, "Returns a random opaque colour.");
        r.RegisterMethod("Colour", "Random", new List<ParameterDescriptor> { Param("alpha", TypeSymbol.Integer) },
            TypeSymbol.Colour, isStatic: true, "Returns a random colour with the specified alpha (0-255).");
        // HSV and HSL take a Double hue in degrees and their other two components as 0.0-1.0
        // fractions, and both are described as producing opaque colours.
        r.RegisterMethod("Colour", "HSV",
            new List<ParameterDescriptor>
            {
                Param("hue", TypeSymbol.Double),
                Param("saturation", TypeSymbol.Double),
                Param("value", TypeSymbol.Double)
            }, TypeSymbol.Colour, isStatic: true, "Creates an opaque colour from HSV (hue 0-360, saturation/value 0.0-1.0).");
        r.RegisterMethod("Colour", "HSL",
            new List<ParameterDescriptor>
            {
                Param("hue", TypeSymbol.Double),
                Param("saturation", TypeSymbol.Double),
                Param("lightness", TypeSymbol.Double)
            }, TypeSymbol.Colour, isStatic: true, "Creates an opaque colour from HSL (hue 0-360, saturation/lightness 0.0-1.0).");
        // Mix takes two Colour values and a Double amount; for example, by its description an
        // amount of 0.25 gives a colour a quarter of the way from colour1 toward colour2.
        r.RegisterMethod("Colour", "Mix",
            new List<ParameterDescriptor>
            {
                Param("colour1", TypeSymbol.Colour),
                Param("colour2", TypeSymbol.Colour),
                Param("amount", TypeSymbol.Double)
            }, TypeSymbol.Colour, isStatic: true, "Blends two colours. Amount 0.0 = colour1, 1.0 = colour2.");

        // Each named colour is a static Colour property whose description lists the RGB triple it
        // is documented to hold.
        r.RegisterProperty("Colour", "Black", TypeSymbol.Colour, getter: true, isStatic: true,
            "Black (0, 0, 0).");
        r.RegisterProperty("Colour", "White", TypeSymbol.Colour, getter: true, isStatic: true,
            "White (255, 255, 255).");
        r.RegisterProperty("Colour", "Red", TypeSymbol.Colour, getter: true, isStatic: true,
            "Red (255, 0, 0).");
        r.RegisterProperty("Colour", "Green", TypeSymbol.Colour, getter: true, isStatic: true,
            "Green (0, 128, 0).");
        r.RegisterProperty("Colour", "Blue", TypeSymbol.Colour, getter: true, isStatic: true,
            "Blue (0, 0, 255).");
        r.RegisterProperty("Colour", "Yellow", TypeSymbol.Colour, getter: true, isStatic: true,
            "Yellow (255, 255, 0).");
        r.RegisterProperty("Colour", "Cyan", TypeSymbol.Colour, getter: true, isStatic: true,
            "Cyan (0, 255, 255).");
        r.RegisterProperty("Colour", "Magenta", TypeSymbol.Colour, getter: true, isStatic: true,
            "Magenta (255, 0, 255).");
        r.RegisterProperty("Colour", "Orange", TypeSymbol.Colour, getter: true, isStatic: true,
            "Orange (255, 165, 0).");
        r.RegisterProperty("Colour", "Purple", TypeSymbol.Colour, getter: true, isStatic: true,
            "Purple (128, 0, 128).");
        r.RegisterProperty("Colour", "Brown", TypeSymbol.Colour, getter: true, isStatic: true,
            "Brown (139, 69, 19).");
        r.RegisterProperty("Colour", "Pink", TypeSymbol.Colour, getter: true, isStatic: true,
            "Pink (255, 192, 203).");
        r.RegisterProperty("Colour", "Grey", TypeSymbol.Colour, getter: true, isStatic: true,
            "Grey (128, 128, 128).");
        r.RegisterProperty("Colour", "LightGrey", TypeSymbol.Colour, getter: true, isStatic: true,
            "Light grey (211, 211, 211).");
        r.RegisterProperty("Colour", "DarkGrey", TypeSymbol.Colour, getter: true, isStatic: true,
            "Dark grey (64, 64, 64).");
        // Transparent is the only named colour whose description gives an alpha, 0, instead of an
        // RGB triple.
        r.RegisterProperty("Colour", "Transparent", TypeSymbol.Colour, getter: true, isStatic: true,
            "Fully transparent (alpha 0).");
    }

    /// <summary>
    /// MouseCursor gets eleven static properties of its own type and no constructor or methods
    /// here, so it is used like an enumeration.
    /// </summary>
    private static void RegisterMouseCursorMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("MouseCursor", "Default", TypeSymbol.MouseCursor, getter: true, isStatic: true,
            "Default cursor.");
        r.RegisterProperty("MouseCursor", "Arrow", TypeSymbol.MouseCursor, getter: true, isStatic: true,
            "Arrow cursor.");
        r.RegisterProperty("MouseCursor", "IBeam", TypeSymbol.MouseCursor, getter: true, isStatic: true,
            "Text I-beam cursor.");
        r.RegisterProperty("MouseCursor", "Hand", TypeSymbol.MouseCursor, getter: true, isStatic: true,
            "Hand/pointer cursor.");
        r.RegisterProperty("MouseCursor", "Crosshair", TypeSymbol.MouseCursor, getter: true, isStatic: true,
            "Crosshair cursor.");
        r.RegisterProperty("MouseCursor", "SizeNS", TypeSymbol.MouseCursor, getter: true, isStatic: true,
            "Vertical resize cursor.");
        r.RegisterProperty("MouseCursor", "SizeWE", TypeSymbol.MouseCursor, getter: true, isStatic: true,
            "Horizontal resize cursor.");
        r.RegisterProperty("MouseCursor", "SizeAll", TypeSymbol.MouseCursor, getter: true, isStatic: true,
            "Move/resize all directions cursor.");
        r.RegisterProperty("MouseCursor", "Wait", TypeSymbol.MouseCursor, getter: true, isStatic: true,
            "Wait/busy cursor.");
        r.RegisterProperty("MouseCursor", "No", TypeSymbol.MouseCursor, getter: true, isStatic: true,
            "Not allowed cursor.");
        // None is described as a hidden cursor and No as the not-allowed cursor, so these two
        // similar names mean different things, and neither is the same as Default.
        r.RegisterProperty("MouseCursor", "None", TypeSymbol.MouseCursor, getter: true, isStatic: true,
            "Hidden cursor.");
    }

    /// <summary>
    /// Left, Right and Middle are static MouseButton values registered in the same enumeration-like
    /// way as MouseCursor.
    /// </summary>
    private static void RegisterMouseButtonMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("MouseButton", "Left", TypeSymbol.MouseButton, getter: true, isStatic: true,
            "Left mouse button.");
        r.RegisterProperty("MouseButton", "Right", TypeSymbol.MouseButton, getter: true, isStatic: true,
            "Right mouse button.");
        r.RegisterProperty("MouseButton", "Middle", TypeSymbol.MouseButton, getter: true, isStatic: true,
            "Middle mouse button.");
    }

    /// <summary>
    /// Two static TileProjection values choose between a rectangular grid and an isometric diamond
    /// grid.
    /// </summary>
    private static void RegisterTileProjectionMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("TileProjection", "Orthogonal", TypeSymbol.TileProjection, getter: true, isStatic: true,
            "Draws tiles in a rectangular grid.");
        r.RegisterProperty("TileProjection", "Isometric", TypeSymbol.TileProjection, getter: true, isStatic: true,
            "Draws tiles in an isometric diamond grid.");
    }

    /// <summary>
    /// Key members are not listed by hand but generated from KeyMethods.Constants. Adding or
    /// removing a constant there changes the registered Key properties without an edit here, and an
    /// empty collection registers none.
    /// </summary>
    private static void RegisterKeyMembers(BuiltInTypeRegistry r)
    {
        foreach (KeyMethods.KeyConstant constant in KeyMethods.Constants)
        {
            // Each key becomes a static property typed String rather than a Key type, using the
            // constant's Name as the property name and its Description as the help text. Two
            // constants sharing a Name would produce two registrations of the same property.
            r.RegisterProperty("Key", constant.Name, TypeSymbol.String, getter: true, isStatic: true,
                constant.Description);
        }
    }
}
