/*
 * Declares the members of the desktop's common controls in the compile-time registry. A first loop
 * gives ten control types the base name Control and a parameterless Constructor that returns the
 * type. Loops over lists of type-name strings then attach the properties and events that several
 * controls share, and single calls add each control's own members. Every call is keyed by the
 * plain name string, so a list entry spelt differently from the TypeSymbol name in the first loop
 * lands on another type. ToggleButton and MeterBar are not in these lists; the two calls at the
 * end of the method supply their members.
 */
namespace Telsaren.StdLib;
using Telsaren.Compiler;

/// <summary>
/// The desktop catalogue of the common controls the Studio's designer places beside the text controls: TextArea,
/// ProgressBar, Slider, ComboBox, ToggleButton, RadioButton and RadioButtonGroup, NumericTextField, GroupBox, MeterBar,
/// Separator and Link; the members the window layout writes and the events their handlers take.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Called from RegisterDesktopMembers after the text-control and list-box groups. It uses no
    /// state beyond the registry passed in.
    /// </summary>
    private static void RegisterDesktopCommonControlMembers(BuiltInTypeRegistry r)
    {
        // ToggleButton and MeterBar are absent from this list, so this loop gives them no base
        // name and no Constructor.
        foreach (var type in new[]
        {
            TypeSymbol.TextArea, TypeSymbol.ProgressBar, TypeSymbol.Slider, TypeSymbol.ComboBox, TypeSymbol.RadioButton,
            TypeSymbol.RadioButtonGroup, TypeSymbol.NumericTextField, TypeSymbol.GroupBox, TypeSymbol.Separator, TypeSymbol.Link,
        })
        {
            r.SetTypeBaseName(type.Name, "Control");
            // The description interpolates type.Name, so for a type named Slider it reads "Creates
            // a Slider; AddControl places it in a window."
            r.RegisterMethod(type.Name, "Constructor", [], type, false, $"Creates a {type.Name}; AddControl places it in a window.");
        }
        // Seven of the ten take Text. ProgressBar, Slider and Separator get no Text in this file.
        foreach (var type in new[] { "TextArea", "ComboBox", "RadioButton", "RadioButtonGroup", "NumericTextField", "GroupBox", "Link" })
            r.RegisterProperty(type, "Text", TypeSymbol.String, false, false, "The control's text.");
        // These five members mirror the ones TextField gets in RegisterDesktopTextControlMembers,
        // but they are registered separately for these two types.
        foreach (var type in new[] { "TextArea", "NumericTextField" })
        {
            r.RegisterProperty(type, "PlaceholderText", TypeSymbol.String, false, false, "The hint shown while the control is empty.");
            r.RegisterProperty(type, "ReadOnly", TypeSymbol.Boolean, false, false, "Whether the user can edit the text.");
            r.RegisterProperty(type, "TextAlignment", TypeSymbol.TextAlignment, false, false, "The horizontal alignment of the text.");
            r.RegisterProperty(type, "MaximumCharactersAllowed", TypeSymbol.Integer, false, false, "The most characters the control takes, or zero for no limit.");
            r.RegisterEvent(type, "TextChanged", [], description: "Raised when the text changes.");
        }
        foreach (var type in new[] { "TextArea", "NumericTextField", "Link" })
        {
            // TextColour and HasTextColour are registered as a pair on each type, since
            // TextColour's description refers to HasTextColour.
            r.RegisterProperty(type, "TextColour", TypeSymbol.Colour, false, false, "The text colour; assigning it sets HasTextColour.");
            r.RegisterProperty(type, "HasTextColour", TypeSymbol.Boolean, false, false, "Whether TextColour overrides the theme's text colour.");
        }
        r.RegisterProperty("TextArea", "AcceptTabs", TypeSymbol.Boolean, false, false, "Whether Tab types a tab instead of moving the focus.");
        r.RegisterProperty("TextArea", "WrapText", TypeSymbol.Boolean, false, false, "Whether long lines wrap.");

        // The nested loops make nine registrations. The description lower-cases the name, so
        // Minimum gives "The control's minimum."
        foreach (var type in new[] { "ProgressBar", "Slider", "NumericTextField" })
            foreach (var name in new[] { "Minimum", "Maximum", "Value" })
                r.RegisterProperty(type, name, TypeSymbol.Double, false, false, $"The control's {name.ToLowerInvariant()}.");
        r.RegisterProperty("ProgressBar", "Indeterminate", TypeSymbol.Boolean, false, false, "Whether the bar shows activity without a value.");
        r.RegisterProperty("ProgressBar", "FillColour", TypeSymbol.Colour, false, false, "The colour of the filled part.");
        r.RegisterProperty("Slider", "TickFrequency", TypeSymbol.Double, false, false, "The distance between tick marks, or zero for none.");
        // Typed by the TickPlacement enum, which RegisterTickPlacementMembers fills with None,
        // TopLeft, BottomRight and Outside.
        r.RegisterProperty("Slider", "TickPlacement", TypeSymbol.TickPlacement, false, false, "Where the tick marks show.");
        r.RegisterProperty("Slider", "SnapToTicks", TypeSymbol.Boolean, false, false, "Whether the thumb stops only on tick marks.");
        // Typed by the Orientation enum, which RegisterOrientationMembers fills with Horizontal
        // and Vertical.
        foreach (var type in new[] { "Slider", "Separator", "RadioButtonGroup" })
            r.RegisterProperty(type, "Orientation", TypeSymbol.Orientation, false, false, "Whether the control runs horizontally or vertically.");
        foreach (var type in new[] { "Slider", "NumericTextField" })
            r.RegisterEvent(type, "ValueChanged", [], description: "Raised when the value changes.");
        r.RegisterProperty("NumericTextField", "Increment", TypeSymbol.Double, false, false, "The step of the up and down buttons and arrow keys.");
        r.RegisterProperty("NumericTextField", "DecimalPlaces", TypeSymbol.Integer, false, false, "The decimal places the value shows.");
        r.RegisterProperty("NumericTextField", "UseGroupingSeparators", TypeSymbol.Boolean, false, false, "Whether thousands are separated.");
        r.RegisterProperty("NumericTextField", "HasUpDownButtons", TypeSymbol.Boolean, false, false, "Whether the field shows up and down buttons.");

        // ComboBox takes both spellings, Placeholder and PlaceholderText, as two separate String
        // properties with one description, so either name compiles.
        foreach (var name in new[] { "Placeholder", "PlaceholderText" })
            r.RegisterProperty("ComboBox", name, TypeSymbol.String, false, false, "The hint shown while nothing is chosen.");
        r.RegisterProperty("ComboBox", "SelectedRowIndex", TypeSymbol.Integer, false, false, "The chosen row, or -1.");
        // RowCount is the only property in this file passed true in the fourth argument, the slot
        // that RegisterFromWebControl fills from a member's IsReadonly.
        r.RegisterProperty("ComboBox", "RowCount", TypeSymbol.Integer, true, false, "The number of rows.");
        r.RegisterMethod("ComboBox", "AddItem", [Param("text", TypeSymbol.String)], TypeSymbol.Void, false, "Adds a row to the list.");
        r.RegisterMethod("ComboBox", "RemoveAllRows", [], TypeSymbol.Void, false, "Removes every row.");
        r.RegisterMethod("ComboBox", "RowTextAt", [Param("index", TypeSymbol.Integer)], TypeSymbol.String, false, "The text of a row.");
        // The event is parameterless on both types.
        foreach (var type in new[] { "ComboBox", "RadioButtonGroup" })
            r.RegisterEvent(type, "SelectionChanged", [], description: "Raised after the chosen row changes.");

        // RegisterDesktopMembers calls the same routine for Button with toggle false. Here the
        // flag is true.
        RegisterButtonMembers(r, "ToggleButton", toggle: true);
        r.RegisterProperty("RadioButton", "Checked", TypeSymbol.Boolean, false, false, "Whether the button is chosen.");
        r.RegisterProperty("RadioButton", "GroupName", TypeSymbol.String, false, false, "The group whose buttons exclude each other.");
        r.RegisterEvent("RadioButton", "CheckedChanged", [], description: "Raised after the checked state changes.");
        // RadioButtonGroup follows the ComboBox row model: AddRow adds a choice, and
        // SelectedRowIndex is -1 when nothing is chosen.
        r.RegisterProperty("RadioButtonGroup", "SelectedRowIndex", TypeSymbol.Integer, false, false, "The chosen row, or -1.");
        r.RegisterProperty("RadioButtonGroup", "RowHeight", TypeSymbol.Integer, false, false, "The height of a row in logical pixels.");
        r.RegisterProperty("RadioButtonGroup", "RowSpacing", TypeSymbol.Integer, false, false, "The space between rows in logical pixels.");
        r.RegisterMethod("RadioButtonGroup", "AddRow", [Param("text", TypeSymbol.String)], TypeSymbol.Void, false, "Adds a choice.");

        r.RegisterProperty("GroupBox", "Caption", TypeSymbol.String, false, false, "The caption on the frame.");
        r.RegisterProperty("GroupBox", "ShowCaption", TypeSymbol.Boolean, false, false, "Whether the caption shows.");
        r.RegisterProperty("GroupBox", "ClipContents", TypeSymbol.Boolean, false, false, "Whether content outside the frame is cut off.");
        r.RegisterProperty("GroupBox", "BorderColour", TypeSymbol.Colour, false, false, "The frame's colour.");
        r.RegisterProperty("GroupBox", "BorderThickness", TypeSymbol.Integer, false, false, "The frame's thickness.");
        r.RegisterProperty("GroupBox", "CornerRadius", TypeSymbol.Integer, false, false, "The frame's corner radius.");
        r.RegisterProperty("GroupBox", "CaptionColour", TypeSymbol.Colour, false, false, "The caption's colour.");
        // The parameter is typed as the base Control, so any control type registered with that
        // base name can be passed.
        r.RegisterMethod("GroupBox", "SetContent", [Param("control", TypeSymbol.Control)], TypeSymbol.Void, false, "Places a control inside the frame.");

        r.RegisterProperty("Separator", "Thickness", TypeSymbol.Double, false, false, "The line's thickness.");
        r.RegisterProperty("Link", "URL", TypeSymbol.String, false, false, "The address opened when the link is pressed without a handler.");
        r.RegisterEvent("Link", "Pressed", [], description: "Raised when the link is pressed.");
        // MeterBar's members come from MeterBarApi's own registration, not from the lists above.
        MeterBarApi.RegisterMetadata(r);
    }
}
