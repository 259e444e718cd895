/*
 * Registers the desktop view controls' compile-time metadata into a BuiltInTypeRegistry through
 * RegisterDesktopViewControlMembers. The method first gives eight of the controls a Control base
 * and a parameterless constructor in one loop, then fills four enums from BuiltInEnumRegistry.
 * Calendar and SegmentedButton are handed to their own registration methods. After that it
 * registers each control's properties, placement methods and change events, sharing Text and the
 * tab settings across the types that have them. Parameter descriptors built once are reused across
 * several method signatures.
 */
namespace Telsaren.StdLib;
using Telsaren.Compiler;

/// <summary>
/// The desktop ImageViewer, TabPanel, PagePanel, ScrollBox, Splitter, DateTimePicker, TimePicker,
/// Calendar, ColourPicker and SegmentedButton: the members the Studio's generated window code writes
/// for them (their designer properties and the calls that place hosted children), and the events a
/// designer handler joins.
/// </summary>
public static partial class StdLibMetadata
{
    private static void RegisterDesktopViewControlMembers(BuiltInTypeRegistry r)
    {
        // Calendar and SegmentedButton are not in this loop; Calendar gets its base below and its
        // members from RegisterCalendarMembers, and SegmentedButton gets its members from
        // SegmentedButtonApi. Each constructor description is built from the type's name, e.g.
        // "Creates a Splitter; AddControl places it in a window."
        foreach (var type in new[] { TypeSymbol.ImageViewer, TypeSymbol.TabPanel, TypeSymbol.PagePanel, TypeSymbol.ScrollBox, TypeSymbol.Splitter,
                     TypeSymbol.DateTimePicker, TypeSymbol.TimePicker, TypeSymbol.ColourPicker })
        {
            r.SetTypeBaseName(type.Name, "Control");
            r.RegisterMethod(type.Name, "Constructor", [], type, false, $"Creates a {type.Name}; AddControl places it in a window.");
        }
        // The enums these controls' settings take, with the members BuiltInEnumRegistry gives them.
        foreach (var type in new[] { TypeSymbol.ImageStretch, TypeSymbol.ImageStretchDirection, TypeSymbol.ImageAlignment, TypeSymbol.TabOverflowMode })
            if (BuiltInEnumRegistry.TryGetMembers(type.Name, out var members))
                RegisterEnumValues(r, type.Name, type, [.. members.Select(member => member.Name)]);
        // Calendar's base is set here, just before RegisterCalendarMembers adds its members.
        r.SetTypeBaseName("Calendar", "Control");
        RegisterCalendarMembers(r);
        SegmentedButtonApi.RegisterMetadata(r);
        // Text is registered for five types with one description covering them all. For a TabPanel
        // it is the selected tab's caption and for a TimePicker the time as shown. Calendar and
        // SegmentedButton receive it after their own registration methods have run.
        foreach (var type in new[] { "TabPanel", "DateTimePicker", "TimePicker", "Calendar", "SegmentedButton" })
            r.RegisterProperty(type, "Text", TypeSymbol.String, false, false, "The control's text: the selected tab's caption, the chosen date or time as shown, or the selected segment's caption.");

        // The ImageViewer's Stretch, StretchDirection and ImageAlignment take the enums filled
        // above, so their allowed values come from BuiltInEnumRegistry and not from this method.
        r.RegisterProperty("ImageViewer", "Image", TypeSymbol.Picture, false, false, "The picture shown, or Nothing.");
        r.RegisterProperty("ImageViewer", "Stretch", TypeSymbol.ImageStretch, false, false, "How the picture fills the viewer.");
        r.RegisterProperty("ImageViewer", "StretchDirection", TypeSymbol.ImageStretchDirection, false, false, "Whether the picture may grow, shrink or both.");
        r.RegisterProperty("ImageViewer", "ImageAlignment", TypeSymbol.ImageAlignment, false, false, "Where the picture sits in the viewer.");
        r.RegisterProperty("ImageViewer", "HasBorder", TypeSymbol.Boolean, false, false, "Whether the viewer draws a border.");
        r.RegisterEvent("ImageViewer", "Pressed", [], description: "Raised when the viewer is pressed.");

        // The control and index descriptors are made once and reused in the TabPanel, PagePanel,
        // ScrollBox and Splitter signatures below.
        var control = Param("control", TypeSymbol.Control);
        var index = Param("index", TypeSymbol.Integer);
        // AddControl and SetTabCaption grow the panel as needed: placing a control at index 2 on a
        // panel with one tab adds tabs up to index 2, so TabCount becomes 3. TabCaption, by
        // contrast, returns an empty string for an invalid index.
        r.RegisterMethod("TabPanel", "AddControl", [control, index], TypeSymbol.Void, false, "Places a control on the tab at the index, adding tabs up to it.");
        r.RegisterMethod("TabPanel", "TabCaption", [index], TypeSymbol.String, false, "The caption of a tab, or an empty string for an invalid index.");
        r.RegisterMethod("TabPanel", "SetTabCaption", [index, Param("caption", TypeSymbol.String)], TypeSymbol.Void, false, "Sets the caption of a tab, adding tabs up to it.");
        r.RegisterProperty("TabPanel", "TabCount", TypeSymbol.Integer, true, false, "The number of tabs.");
        // SelectedTabIndex is -1 when no tab is selected.
        r.RegisterProperty("TabPanel", "SelectedTabIndex", TypeSymbol.Integer, false, false, "The selected tab, or -1.");
        r.RegisterProperty("TabPanel", "TabFontSize", TypeSymbol.Double, false, false, "The size of the tab captions in points.");
        // TabPanel and PagePanel share the tab strip settings. TabFontSize stays outside this loop
        // and is registered separately for each of them.
        foreach (var type in new[] { "TabPanel", "PagePanel" })
        {
            r.RegisterProperty(type, "TabOverflowMode", TypeSymbol.TabOverflowMode, false, false, "Whether tab captions that do not fit wrap onto more rows or scroll.");
            r.RegisterProperty(type, "ShowCloseButtons", TypeSymbol.Boolean, false, false, "Whether the tabs show a close button.");
            r.RegisterProperty(type, "AllowTabReordering", TypeSymbol.Boolean, false, false, "Whether the user can drag tabs into another order.");
        }
        r.RegisterProperty("PagePanel", "TabFontSize", TypeSymbol.Double, false, false, "The size of the tab captions in points.");
        r.RegisterEvent("TabPanel", "TabChanged", [], description: "Raised after the selected tab changes.");
        // PagePanel follows TabPanel's rule of growing up to the index, but counts with
        // PanelCount, selects with SelectedPanelIndex and raises PanelChanged.
        r.RegisterMethod("PagePanel", "AddControl", [control, index], TypeSymbol.Void, false, "Places a control on the page at the index, adding pages up to it.");
        r.RegisterProperty("PagePanel", "PanelCount", TypeSymbol.Integer, true, false, "The number of pages.");
        r.RegisterProperty("PagePanel", "SelectedPanelIndex", TypeSymbol.Integer, false, false, "The page shown.");
        r.RegisterEvent("PagePanel", "PanelChanged", [], description: "Raised after the page shown changes.");

        // ScrollBox's AddControl takes no index, because the child is placed at its own Left and
        // Top within the scrolled contents.
        r.RegisterMethod("ScrollBox", "AddControl", [control], TypeSymbol.Void, false, "Places a control in the scrolled contents at its Left and Top.");
        // These four Double properties share an interpolated description, e.g. "The contents'
        // ScrollY, in logical pixels."
        foreach (var name in new[] { "ContentWidth", "ContentHeight", "ScrollX", "ScrollY" })
            r.RegisterProperty("ScrollBox", name, TypeSymbol.Double, false, false, $"The contents' {name}, in logical pixels.");
        r.RegisterProperty("ScrollBox", "ClipContents", TypeSymbol.Boolean, false, false, "Whether contents outside the box are hidden.");
        r.RegisterProperty("ScrollBox", "BackgroundColour", TypeSymbol.Colour, false, false, "The box's background colour.");

        // SetChild fills the panes in call order: the first control goes before the bar and the
        // next one after it.
        r.RegisterMethod("Splitter", "SetChild", [control, Param("name", TypeSymbol.String)], TypeSymbol.Void, false,
            "Places a control in the splitter: the first before the bar, the next after it.");
        // Orientation names the bar's direction, not the panes' arrangement, so Vertical puts the
        // panes side by side.
        r.RegisterProperty("Splitter", "Orientation", TypeSymbol.Orientation, false, false, "Vertical for a bar between panes side by side, Horizontal for panes above one another.");
        // Each of these gets an interpolated description, e.g. "The splitter's Thickness, in
        // logical pixels."
        foreach (var name in new[] { "Position", "Thickness", "MinimumBeforeArea", "MinimumAfterArea", "DragIncrement" })
            r.RegisterProperty("Splitter", name, TypeSymbol.Double, false, false, $"The splitter's {name}, in logical pixels.");
        r.RegisterProperty("Splitter", "ShowsPreview", TypeSymbol.Boolean, false, false, "Whether a drag shows a preview before the panes resize.");

        // The date members are registered in a loop over one type name, so another picker would
        // get the same set by adding its name to the array.
        foreach (var type in new[] { "DateTimePicker" })
        {
            r.RegisterProperty(type, "SelectedDate", TypeSymbol.DateTime, false, false, "The chosen date.");
            r.RegisterProperty(type, "Locale", TypeSymbol.Locale, false, false, "The locale the date is shown in.");
            r.RegisterProperty(type, "DisplayDateStart", TypeSymbol.DateTime, false, false, "The earliest date that can be chosen.");
            r.RegisterProperty(type, "DisplayDateEnd", TypeSymbol.DateTime, false, false, "The latest date that can be chosen.");
            r.RegisterProperty(type, "Watermark", TypeSymbol.String, false, false, "The hint shown while no date is chosen.");
            r.RegisterEvent(type, "ValueChanged", [], description: "Raised after the chosen date changes.");
        }
        // TimePicker holds the time as separate Integer parts as well as SelectedTime, a DateTime
        // on today's date. MinuteIncrement shares this loop, so its description reads "The
        // picker's MinuteIncrement."
        foreach (var name in new[] { "Hour", "Minute", "Second", "MinuteIncrement" })
            r.RegisterProperty("TimePicker", name, TypeSymbol.Integer, false, false, $"The picker's {name}.");
        r.RegisterProperty("TimePicker", "UseSeconds", TypeSymbol.Boolean, false, false, "Whether the picker shows seconds.");
        r.RegisterProperty("TimePicker", "Use24HourClock", TypeSymbol.Boolean, false, false, "Whether the picker shows a 24-hour clock.");
        r.RegisterProperty("TimePicker", "SelectedTime", TypeSymbol.DateTime, false, false, "The chosen time, on today's date.");
        r.RegisterEvent("TimePicker", "ValueChanged", [], description: "Raised after the chosen time changes.");

        r.RegisterProperty("ColourPicker", "SelectedColour", TypeSymbol.Colour, false, false, "The chosen colour.");
        r.RegisterProperty("ColourPicker", "ShowAlpha", TypeSymbol.Boolean, false, false, "Whether the picker offers opacity.");
        // ColourPickerView and ColourPickerPalette are given no values in this method, unlike the
        // four enums filled above.
        r.RegisterProperty("ColourPicker", "SelectedView", TypeSymbol.ColourPickerView, false, false, "The picker's view: Spectrum, Palette or Components.");
        r.RegisterProperty("ColourPicker", "Palette", TypeSymbol.ColourPickerPalette, false, false, "The colours the palette view offers.");
        r.RegisterEvent("ColourPicker", "ColourChanged", [], description: "Raised after the chosen colour changes.");
    }
}
