#pragma warning disable CS9113

using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers one button type under the given name with Control as its base and a parameterless
    /// constructor that returns that same type. The toggle flag decides the variant-specific
    /// members and the name of the event.
    /// </summary>
    private static void RegisterButtonMembers(BuiltInTypeRegistry r, string typeName, bool toggle)
    {
        r.EnsureType(typeName);
        r.SetTypeBaseName(typeName, "Control");
        r.RegisterMethod(typeName, "Constructor", [], TypeSymbol.FromBuiltInName(typeName), false,
            "Creates a new button.");
        // Only a plain button gets corner rounding and the IsDefault and IsCancel keyboard
        // bindings. A toggle button instead gets a Boolean Pressed property that holds its state.
        if (!toggle)
        {
            r.RegisterProperty(typeName, "CornerRadius", TypeSymbol.Integer, false, false,
                "The stored custom radius in logical pixels for all four corners. Assigning it enables HasCornerRadius. Zero draws square corners.");
            r.RegisterProperty(typeName, "HasCornerRadius", TypeSymbol.Boolean, false, false,
                "Whether CornerRadius overrides the theme. Defaults to False. Set to False to follow the live theme again without discarding the stored radius.");
            r.RegisterProperty(typeName, "IsDefault", TypeSymbol.Boolean, false, false,
                "Whether unhandled Return/Enter invokes this button's Pressed event. Default False. Replaces the previous default button in its Window; does not close the Window.");
            r.RegisterProperty(typeName, "IsCancel", TypeSymbol.Boolean, false, false,
                "Whether unhandled Escape invokes this button's Pressed event. Default False. Replaces the previous cancel button in its Window; does not close the Window.");
        }
        else
            r.RegisterProperty(typeName, "Pressed", TypeSymbol.Boolean, false, false, "Whether the toggle button stays pressed. Defaults to False.");
        // Both variants register the properties from here on. The Has… flags let a stored colour
        // stay in place while the theme value is used again.
        r.RegisterProperty(typeName, "Text", TypeSymbol.String, false, false, "The text displayed on the button.");
        r.RegisterProperty(typeName, "Icon", TypeSymbol.Picture, false, false,
            "A custom Picture icon shown on the button. Assigning an icon clears Symbol; set to Nothing to clear.");
        r.RegisterProperty(typeName, "IconSize", TypeSymbol.Double, false, false,
            "The width and height in logical UI units used to display the button's Picture icon or SystemSymbol. Default: 16. Picture icons preserve their aspect ratio inside this square bounding box; the value must be finite and greater than zero.");
        r.RegisterProperty(typeName, "Symbol", TypeSymbol.SystemSymbol, false, false, "A semantic system symbol shown on the button. Assigning a non-None symbol clears Icon.");
        r.RegisterProperty(typeName, "SymbolPosition", TypeSymbol.SymbolPosition, false, false,
            "Where the icon sits relative to the label: SymbolPosition.Leading (default), Trailing, Above, or Below.");
        r.RegisterProperty(typeName, "TextAlign", TypeSymbol.String, false, false, "Horizontal text alignment: \"Left\", \"Centre\", or \"Right\".");
        r.RegisterProperty(typeName, "BackgroundColour", TypeSymbol.Colour, false, false,
            "The custom background colour drawn behind the button's label when HasBackgroundColour is true. Assigning this property automatically sets HasBackgroundColour to true.");
        r.RegisterProperty(typeName, "HasBackgroundColour", TypeSymbol.Boolean, false, false,
            "Whether BackgroundColour overrides the current theme button background. Default: false. Set to false to restore the live theme appearance without discarding the stored colour.");
        r.RegisterProperty(typeName, "TextColour", TypeSymbol.Colour, false, false,
            "The custom colour used to draw the button's label and symbol when HasTextColour is true. Assigning this property automatically sets HasTextColour to true. It takes precedence over the contrasting colour an authored background would otherwise derive.");
        r.RegisterProperty(typeName, "HasTextColour", TypeSymbol.Boolean, false, false,
            "Whether TextColour overrides the button's caption colour. Default: false. Set to false to restore the theme caption colour (or the contrasting colour an authored background derives) without discarding the stored colour.");
        // A toggle already has a property named Pressed, so its event is called PressedChanged. A
        // plain button fires Pressed on click. Both pass an empty parameter list and a null return
        // type, where the Run events below pass a return type.
        r.RegisterEvent(typeName, toggle ? "PressedChanged" : "Pressed", [], null,
            toggle ? "Fired once whenever the persistent pressed state changes, including programmatic changes." : "Fired when the button is clicked.");
    }

    private static void RegisterCommandLineMembers(BuiltInTypeRegistry r)
    {
        // Declares the command-line entry point as a Run event on CommandLineApplication. It takes
        // the arguments and returns an Integer exit code.
        r.RegisterEvent("CommandLineApplication", "Run",
        [
            new ParameterDescriptor
            {
                // With IsArray set, args is a String array and not a single String.
                Name = "args",
                Type = TypeSymbol.String,
                IsArray = true
            }
        ], TypeSymbol.Integer,
            "Called when the command-line application starts. Receives command-line arguments and returns an exit code.");
    }

    /// <summary>
    /// Declares the worker entry point as a Run event that takes one WorkerJobContext named job,
    /// built with the Param helper, and returns a WorkerMessage as the job's result.
    /// </summary>
    private static void RegisterWorkerApplicationMembers(BuiltInTypeRegistry r)
        => r.RegisterEvent("WorkerApplication", "Run",
        [
            Param("job", TypeSymbol.WorkerJobContext)
        ], TypeSymbol.WorkerMessage, "Called for one job in an isolated Worker process and returns its result message.");
}
