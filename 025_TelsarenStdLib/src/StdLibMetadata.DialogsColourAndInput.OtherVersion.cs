/*
 * Declares the script-visible surface of several built-in types by recording, in a
 * BuiltInTypeRegistry, each type's methods and properties with their parameter types, return
 * types, two flags and a description text. Each private method handles one type and takes the
 * registry as its only state, so the registry's contents depend on which of these methods are
 * called. The types covered are the save and folder dialogs, Colour, the mouse cursor and button
 * sets, tile projection and keys.
 */
using Telsaren.Compiler;
using static Telsaren.Compiler.BuiltInTypeRegistry;
using static Telsaren.Compiler.TypeSymbol;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{

  /// <summary>
  /// The dialog is configured through four string properties and AddFilter, then read back through
  /// Show, whose only result is a String path.
  /// </summary>
  private static void RegisterSaveFileDialogMembers(BuiltInTypeRegistry r)
  {
    // Construction is registered as an ordinary parameterless method named "Constructor" whose
    // return type is the dialog type itself.
    r.RegisterMethod("SaveFileDialog", "Constructor", [], SaveFileDialog,
        comment: "Creates a new file save dialog.");

    // The last flag is false for these per-instance settings; the named constant values further
    // down pass true instead.
    r.RegisterProperty("SaveFileDialog", "Title", String, true, false, "The title text shown in the dialog.");
    r.RegisterProperty("SaveFileDialog", "InitialFolder", String, true, false, "The initial folder path to display.");
    r.RegisterProperty("SaveFileDialog", "SuggestedFileName", String, true, false, "The suggested file name shown in the dialog.");
    r.RegisterProperty("SaveFileDialog", "DefaultExtension", String, true, false, "The default file extension (without dot).");

    // Both filter arguments are plain strings, so the registration itself does not check the
    // semicolon-separated pattern format described in the text.
    r.RegisterMethod("SaveFileDialog", "AddFilter",
        [Param("name", String), Param("patterns", String)], Void,
        comment: "Adds a file type filter. Patterns are semicolon-separated (e.g. \"*.txt;*.md\").");

    r.RegisterMethod("SaveFileDialog", "Show", [], String,
        comment: "Shows the dialog and returns the selected file path. Empty string if cancelled.");
  }

  /// <summary>
  /// Mirrors the save dialog registration minus the file-name, extension and filter members,
  /// leaving a constructor, two string properties and Show.
  /// </summary>
  private static void RegisterSelectFolderDialogMembers(BuiltInTypeRegistry r)
  {
    r.RegisterMethod("SelectFolderDialog", "Constructor", [], SelectFolderDialog,
        comment: "Creates a new folder selection dialog.");

    r.RegisterProperty("SelectFolderDialog", "Title", String, true, false, "The title text shown in the dialog.");
    r.RegisterProperty("SelectFolderDialog", "InitialFolder", String, true, false, "The initial folder path to display.");

    r.RegisterMethod("SelectFolderDialog", "Show", [], String,
        comment: "Shows the dialog and returns the selected folder path. Empty string if cancelled.");
  }

  /// <summary>
  /// Registers instance components, colour-producing methods and named preset colours for the
  /// Colour type.
  /// </summary>
  private static void RegisterColourMembers(BuiltInTypeRegistry r)
  {
    // Red, Green and Blue are registered here as Integer properties with the last flag false, and
    // again further down as Colour properties with the last flag true, so the two sets share names
    // and differ only in type and that flag.
    r.RegisterProperty("Colour", "Red", Integer, true, false, "The red component (0-255).");
    r.RegisterProperty("Colour", "Green", Integer, true, false, "The green component (0-255).");
    r.RegisterProperty("Colour", "Blue", Integer, true, false, "The blue component (0-255).");
    r.RegisterProperty("Colour", "Alpha", Integer, true, false, "The alpha component (0-255).");
    // The descriptions put Saturation and Brightness on 0-100, while the HSV factory's description
    // takes saturation and value on 0.0-1.0; by those texts a Saturation of 50 corresponds to 0.5
    // when passed back to HSV.
    r.RegisterProperty("Colour", "Hue", Double, true, false, "The hue in degrees (0-360).");
    r.RegisterProperty("Colour", "Saturation", Double, true, false, "The HSV saturation (0-100).");
    r.RegisterProperty("Colour", "Brightness", Double, true, false, "The HSV brightness/value (0-100).");
    r.RegisterProperty("Colour", "IsDark", Boolean, true, false, "True if the perceived luminance is below 50%.");

    // Lighten, Darken and WithAlpha are instance methods returning a new Colour, and ToHex is an
    // instance method returning a String; the registrations that follow pass isStatic: true and
    // become type-level factories.
    r.RegisterMethod("Colour", "Lighten", [Param("percent", Double)], Colour, comment: "Returns a lightened copy. Percent 0.0-1.0.");
    r.RegisterMethod("Colour", "Darken", [Param("percent", Double)], Colour, comment: "Returns a darkened copy. Percent 0.0-1.0.");
    r.RegisterMethod("Colour", "WithAlpha", [Param("alpha", Integer)], Colour, comment: "Returns a copy with a different alpha (0-255).");
    r.RegisterMethod("Colour", "ToHex", [], String, comment: "Returns #RRGGBB for opaque colours or #RRGGBBAA when alpha is not 255.");
    r.RegisterMethod("Colour", "FromHex", [Param("hex", String)], Colour, isStatic: true, comment: "Creates a colour from #RRGGBB or #RRGGBBAA hex text.");
    r.RegisterMethod("Colour", "RGB", [Param("red", Integer), Param("green", Integer), Param("blue", Integer)], Colour, isStatic: true, comment: "Creates an opaque colour from RGB components (0-255).");
    r.RegisterMethod("Colour", "RGBA", [Param("red", Integer), Param("green", Integer), Param("blue", Integer), Param("alpha", Integer)], Colour, isStatic: true, comment: "Creates a colour with alpha from RGBA components (0-255).");
    // Random is registered twice under one name, with zero and one Integer parameter, giving two
    // overloads distinguished by parameter count.
    r.RegisterMethod("Colour", "Random", [], Colour, isStatic: true, comment: "Returns a random opaque colour.");
    r.RegisterMethod("Colour", "Random", [Param("alpha", Integer)], Colour, isStatic: true, comment: "Returns a random colour with the specified alpha (0-255).");
    r.RegisterMethod("Colour", "HSV", [Param("hue", Double), Param("saturation", Double), Param("value", Double)], Colour, isStatic: true, comment: "Creates an opaque colour from HSV (hue 0-360, saturation/value 0.0-1.0).");
    r.RegisterMethod("Colour", "HSL", [Param("hue", Double), Param("saturation", Double), Param("lightness", Double)], Colour, isStatic: true, comment: "Creates an opaque colour from HSL (hue 0-360, saturation/lightness 0.0-1.0).");
    // Mix takes two Colour parameters, so it is the one factory here that consumes existing
    // colours instead of numeric components.
    r.RegisterMethod("Colour", "Mix", [Param("colour1", Colour), Param("colour2", Colour), Param("amount", Double)], Colour, isStatic: true, comment: "Blends two colours. Amount 0.0 = colour1, 1.0 = colour2.");

    // Each preset passes true for the last flag, and each description states its RGB triple.
    r.RegisterProperty("Colour", "Black", Colour, true, true, "Black (0, 0, 0).");
    r.RegisterProperty("Colour", "White", Colour, true, true, "White (255, 255, 255).");
    r.RegisterProperty("Colour", "Red", Colour, true, true, "Red (255, 0, 0).");
    r.RegisterProperty("Colour", "Green", Colour, true, true, "Green (0, 128, 0).");
    r.RegisterProperty("Colour", "Blue", Colour, true, true, "Blue (0, 0, 255).");
    r.RegisterProperty("Colour", "Yellow", Colour, true, true, "Yellow (255, 255, 0).");
    r.RegisterProperty("Colour", "Cyan", Colour, true, true, "Cyan (0, 255, 255).");
    r.RegisterProperty("Colour", "Magenta", Colour, true, true, "Magenta (255, 0, 255).");
    r.RegisterProperty("Colour", "Orange", Colour, true, true, "Orange (255, 165, 0).");
    r.RegisterProperty("Colour", "Purple", Colour, true, true, "Purple (128, 0, 128).");
    r.RegisterProperty("Colour", "Brown", Colour, true, true, "Brown (139, 69, 19).");
    r.RegisterProperty("Colour", "Pink", Colour, true, true, "Pink (255, 192, 203).");
    r.RegisterProperty("Colour", "Grey", Colour, true, true, "Grey (128, 128, 128).");
    r.RegisterProperty("Colour", "LightGrey", Colour, true, true, "Light grey (211, 211, 211).");
    r.RegisterProperty("Colour", "DarkGrey", Colour, true, true, "Dark grey (64, 64, 64).");
    r.RegisterProperty("Colour", "Transparent", Colour, true, true, "Fully transparent (alpha 0).");
  }
  /// <summary>
  /// Registers each cursor shape as a MouseCursor-typed property with both flags true.
  /// </summary>
  private static void RegisterMouseCursorMembers(BuiltInTypeRegistry r)
  {
    r.RegisterProperty("MouseCursor", "Default", MouseCursor, true, true, "Default cursor.");
    r.RegisterProperty("MouseCursor", "Arrow", MouseCursor, true, true, "Arrow cursor.");
    r.RegisterProperty("MouseCursor", "IBeam", MouseCursor, true, true, "Text I-beam cursor.");
    r.RegisterProperty("MouseCursor", "Hand", MouseCursor, true, true, "Hand/pointer cursor.");
    r.RegisterProperty("MouseCursor", "Crosshair", MouseCursor, true, true, "Crosshair cursor.");
    r.RegisterProperty("MouseCursor", "SizeNS", MouseCursor, true, true, "Vertical resize cursor.");
    r.RegisterProperty("MouseCursor", "SizeWE", MouseCursor, true, true, "Horizontal resize cursor.");
    r.RegisterProperty("MouseCursor", "SizeAll", MouseCursor, true, true, "Move/resize all directions cursor.");
    r.RegisterProperty("MouseCursor", "Wait", MouseCursor, true, true, "Wait/busy cursor.");
    r.RegisterProperty("MouseCursor", "No", MouseCursor, true, true, "Not allowed cursor.");
    r.RegisterProperty("MouseCursor", "None", MouseCursor, true, true, "Hidden cursor.");
  }

  /// <summary>
  /// Registers three button constants typed as MouseButton.
  /// </summary>
  private static void RegisterMouseButtonMembers(BuiltInTypeRegistry r)
  {
    r.RegisterProperty("MouseButton", "Left", MouseButton, true, true, "Left mouse button.");
    r.RegisterProperty("MouseButton", "Right", MouseButton, true, true, "Right mouse button.");
    r.RegisterProperty("MouseButton", "Middle", MouseButton, true, true, "Middle mouse button.");
  }

  /// <summary>
  /// Registers the two projection choices as TileProjection-typed constants.
  /// </summary>
  private static void RegisterTileProjectionMembers(BuiltInTypeRegistry r)
  {
    r.RegisterProperty("TileProjection", "Orthogonal", TileProjection, true, true, "Draws tiles in a rectangular grid.");
    r.RegisterProperty("TileProjection", "Isometric", TileProjection, true, true, "Draws tiles in an isometric diamond grid.");
  }

  /// <summary>
  /// Keys come from KeyMethods.Constants, so adding an entry there registers a new key with no
  /// change here.
  /// </summary>
  private static void RegisterKeyMembers(BuiltInTypeRegistry r)
  {
    // Each key is registered as a String-typed property with both flags true, taking its name and
    // description from the entry.
    foreach (var key in KeyMethods.Constants)
      r.RegisterProperty("Key", key.Name, String, true, true, key.Description);
  }
}
