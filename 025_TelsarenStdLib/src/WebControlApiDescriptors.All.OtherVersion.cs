/*
 * Builds, once during type initialization, the fixed list of descriptors that defines which
 * properties, methods and events each built-in Web control exposes to code. Each entry pairs a
 * control name with a base name and a member list. "Control" names "Object" as its base, and every
 * other entry names "Control". Most member lists are written inline through the Property, Method
 * and Event factories of WebApiMemberDescriptor. Others come from helper methods, from other
 * static types, or from two builders that put shared choice-control members before a few
 * control-specific ones. Overloads, such as Canvas Refresh, PDFViewer Load and TabPanel
 * TabVisible, are separate entries that share a name and differ in their parameter lists.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Control-specific Web API contributions. Client-side members execute in the browser; server-side members update the application VM.
/// </summary>
public static partial class WebControlApiDescriptors
{
    /// <summary>
    /// Web API descriptors for each built-in Web control.
    /// </summary>
    public static IReadOnlyList<WebControlApiDescriptor> All { get; } =
    [
        new WebControlApiDescriptor("Control", "Object", true,
        [
            WebApiMemberDescriptor.Property("Name", TypeSymbol.String,
                "The identifier used to refer to the control from code."),
            WebApiMemberDescriptor.Property("AccessibleName", TypeSymbol.String,
                "The accessible name announced when visible text or a label does not provide one."),
            WebApiMemberDescriptor.Property("Enabled", TypeSymbol.Boolean,
                "Whether the control accepts user interaction."),
            WebApiMemberDescriptor.Property("Visible", TypeSymbol.Boolean,
                "Whether the control is visible in the page."),
            WebApiMemberDescriptor.Property("Tag", TypeSymbol.Object,
                "Application data associated with the control."),
            WebApiMemberDescriptor.Property("Parent", TypeSymbol.Object,
                "The direct logical parent control or WebPage.", isReadOnly: true),
            WebApiMemberDescriptor.Property("TabIndex", TypeSymbol.Integer,
                "The keyboard traversal order within the current page scope."),
            WebApiMemberDescriptor.Property("TabStop", TypeSymbol.Boolean,
                "Whether the control participates in keyboard Tab traversal."),
            WebApiMemberDescriptor.Property("Opacity", TypeSymbol.Double,
                "The control opacity from zero through one."),
            WebApiMemberDescriptor.Property("ToolTip", TypeSymbol.String,
                "The browser tooltip shown for the control."),
            WebApiMemberDescriptor.Property("FontName", TypeSymbol.String,
                "The preferred browser font family."),
            WebApiMemberDescriptor.Property("FontSize", TypeSymbol.Double,
                "The browser font size in logical pixels."),
            WebApiMemberDescriptor.Property("Bold", TypeSymbol.Boolean,
                "Whether control text is bold."),
            WebApiMemberDescriptor.Property("Italic", TypeSymbol.Boolean,
                "Whether control text is italic."),
            WebApiMemberDescriptor.Property("FocusVisible", TypeSymbol.Boolean,
                "Whether keyboard navigation focus is visibly indicated.", isReadOnly: true),
            WebApiMemberDescriptor.Property("MouseCursor", TypeSymbol.MouseCursor,
                "The cursor shown while the pointer is over the control."),
            WebApiMemberDescriptor.Method("SetFocus", TypeSymbol.Void, [],
                "Moves keyboard focus to the control when it can receive focus.", WebApiExecutionSide.Client),
            WebApiMemberDescriptor.Method("Refresh", TypeSymbol.Void,
                summary: "Requests a redraw without changing layout."),
            WebApiMemberDescriptor.Event("Opening", summary: "Fired once when the control is first activated."),
            WebApiMemberDescriptor.Event("MouseDown", new[]
            {
                new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "button", Type = TypeSymbol.MouseButton }
            }, "Fired when a mouse button is pressed over the control."),
            WebApiMemberDescriptor.Event("MouseUp", new[]
            {
                new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "button", Type = TypeSymbol.MouseButton }
            }, "Fired when a mouse button is released over the control."),
            WebApiMemberDescriptor.Event("MouseMove", new[]
            {
                new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double }
            }, "Fired when the mouse moves over the control."),
            WebApiMemberDescriptor.Event("MouseDrag", new[]
            {
                new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double }
            }, "Fired when the mouse moves over the control while a button is held."),
            WebApiMemberDescriptor.Event("MouseWheel", new[]
            {
                new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "deltaX", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "deltaY", Type = TypeSymbol.Double }
            }, "Fired when the mouse wheel is scrolled over the control."),
            WebApiMemberDescriptor.Event("FocusLost", summary:
                "Fired when the control loses keyboard focus."),
            WebApiMemberDescriptor.Event("FocusReceived", summary:
                "Fired when the control receives keyboard focus."),
            WebApiMemberDescriptor.Event("MouseEnter", summary:
                "Fired when the pointer enters the control."),
            WebApiMemberDescriptor.Event("MouseExit", summary:
                "Fired when the pointer leaves the control."),
            WebApiMemberDescriptor.Event("DragEnter", new[]
            {
                new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "data", Type = TypeSymbol.DragData }
            }, "Fired after bounded browser drag data enters the control."),
            WebApiMemberDescriptor.Event("DragOver", new[]
            {
                new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "data", Type = TypeSymbol.DragData }
            }, "Fired while accepted browser drag data is over the control."),
            WebApiMemberDescriptor.Event("DragExit", new[]
            {
                new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "data", Type = TypeSymbol.DragData }
            }, "Fired when browser drag data leaves without a drop."),
            WebApiMemberDescriptor.Event("Drop", new[]
            {
                new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "data", Type = TypeSymbol.DragData }
            }, "Fired after bounded browser data is uploaded into this private Web session.")
        ]),
        new WebControlApiDescriptor("Button", "Control",
        [
            WebApiMemberDescriptor.Property("Text", TypeSymbol.String,
                "The text shown on the button."),
            WebApiMemberDescriptor.Property("Style", TypeSymbol.ButtonStyle,
                "The fixed visual style used by the button."),
            WebApiMemberDescriptor.Property("Symbol", TypeSymbol.SystemSymbol,
                "A semantic system symbol shown on the button, or SystemSymbol.None for no symbol."),
            WebApiMemberDescriptor.Property("SymbolPosition", TypeSymbol.SymbolPosition,
                "Where the symbol sits relative to the label: SymbolPosition.Leading (default), Trailing, Above, or Below."),
            WebApiMemberDescriptor.Event("Pressed", summary: "Fired when the button is clicked.")
        ]),
        new WebControlApiDescriptor("Label", "Control",
        [
            WebApiMemberDescriptor.Property("Text", TypeSymbol.String,
                "The text shown by the label."),
            WebApiMemberDescriptor.Property("Multiline", TypeSymbol.Boolean,
                "Whether the label text may wrap onto multiple lines."),
            WebApiMemberDescriptor.Property("TextAlignment", TypeSymbol.TextAlignment,
                "The horizontal alignment of the label text."),
            WebApiMemberDescriptor.Property("TextColour", TypeSymbol.Colour,
                "The colour used to draw the label text."),
            WebApiMemberDescriptor.Property("ForControl", TypeSymbol.Control,
                "The control identified by this label.")
        ]),
        new WebControlApiDescriptor("NavigationBar", "Control", WebNavigationBarApi.BarMembers),
        new WebControlApiDescriptor("Link", "Control",
        [
            WebApiMemberDescriptor.Property("Text", TypeSymbol.String,
                "The caption shown by the link."),
            WebApiMemberDescriptor.Property("URL", TypeSymbol.String,
                "The destination opened when the link is activated: an http, https, mailto, or tel address, an application route beginning with a single '/', a '#' fragment, or empty for no destination. Maximum 65536 UTF-16 code units; invalid assignments raise InvalidArgumentException."),
            WebApiMemberDescriptor.Property("OpenInNewTab", TypeSymbol.Boolean,
                "Whether activation opens the destination in a new browser tab. Desktop links always open through the operating system's default URL handler.")
        ]),
        new WebControlApiDescriptor("MarkdownViewer", "Control", MarkdownViewerMembers()),
        new WebControlApiDescriptor("TextField", "Control",
        [
            WebApiMemberDescriptor.Property("Text", TypeSymbol.String,
                "The current text in the field."),
            WebApiMemberDescriptor.Property("PlaceholderText", TypeSymbol.String,
                "The hint text shown when the field is empty."),
            WebApiMemberDescriptor.Property("ReadOnly", TypeSymbol.Boolean,
                "Whether the user can edit the field."),
            WebApiMemberDescriptor.Property("Password", TypeSymbol.Boolean,
                "Whether the browser masks the field contents."),
            WebApiMemberDescriptor.Property("HasPasswordRevealButton", TypeSymbol.Boolean,
                "Shows an inset reveal button in password mode. Defaults to False."),
            WebApiMemberDescriptor.Property("ShowPasswordLabel", TypeSymbol.String,
                "The reveal button’s accessible label when masked. Defaults to Show password."),
            WebApiMemberDescriptor.Property("HidePasswordLabel", TypeSymbol.String,
                "The reveal button’s accessible label when revealed. Defaults to Hide password."),
            WebApiMemberDescriptor.Method("HidePassword", TypeSymbol.Void,
                summary: "Restores password masking while keeping the text and selection."),
            WebApiMemberDescriptor.Property("InputMask", TypeSymbol.String,
                "The input mask constraining entry and supplying fixed displayed characters, for example \"##/##/####\" for a UK date. Empty (the default) disables masking. # = required digit, 9 = optional digit, A/a = required/optional alphanumeric, ? = optional letter, &/C = required/optional character, \\x = literal x; every other character is a literal. Text returns the displayed string including literals and _ prompts; MaximumCharactersAllowed is ignored while a mask is set."),
            WebApiMemberDescriptor.Property("IsMaskComplete", TypeSymbol.Boolean,
                "Whether every required slot of the input mask is filled; the idiomatic gate before parsing Text. Read-only.",
                isReadOnly: true),
            WebApiMemberDescriptor.Property("MaximumCharactersAllowed", TypeSymbol.Integer,
                "The maximum number of characters accepted, or zero for the Web limit."),
            WebApiMemberDescriptor.Property("TextAlignment", TypeSymbol.TextAlignment,
                "The horizontal alignment of the text."),
            WebApiMemberDescriptor.Property("TextColour", TypeSymbol.Colour,
                "The colour used to draw the text."),
            WebApiMemberDescriptor.Property("SelectionStart", TypeSymbol.Integer,
                "The zero-based start of the current selection or insertion point."),
            WebApiMemberDescriptor.Property("SelectionLength", TypeSymbol.Integer,
                "The number of selected characters."),
            WebApiMemberDescriptor.Property("SelectedText", TypeSymbol.String,
                "The selected text; assigning replaces the current selection."),
            WebApiMemberDescriptor.Event("TextChanged", summary:
                "Fired when the text content changes."),
            WebApiMemberDescriptor.Event("TextCommitted", summary:
                "Fired when the user commits edited text by pressing Enter/Return or leaving the field."),
            WebApiMemberDescriptor.Event("SelectionChanged", summary:
                "Fired when the selection or insertion point changes."),
            WebApiMemberDescriptor.Event("KeyDown", new[]
            {
                new ParameterDescriptor { Name = "keyName", Type = TypeSymbol.String }
            }, "Fired when a key is pressed while the field has focus."),
            WebApiMemberDescriptor.Event("KeyUp", new[]
            {
                new ParameterDescriptor { Name = "keyName", Type = TypeSymbol.String }
            }, "Fired when a key is released while the field has focus."),
            WebApiMemberDescriptor.Event("CharacterPressed", new[]
            {
                new ParameterDescriptor { Name = "text", Type = TypeSymbol.String }
            }, "Fired when text is committed through the browser text-input pipeline: a typed character, a dead-key completion, or an input-method commit. Return True to consume the text before it is inserted.",
                returnType: TypeSymbol.Boolean, isAwaitable: false)
        ]),
        new WebControlApiDescriptor("TextArea", "Control",
        [
            WebApiMemberDescriptor.Property("AllowFocusRing", TypeSymbol.Boolean,
                "Whether to show the standard inset focus ring. Defaults to True."),
            WebApiMemberDescriptor.Property("Text", TypeSymbol.String,
                "The current multiline text in the field."),
            WebApiMemberDescriptor.Property("PlaceholderText", TypeSymbol.String,
                "The hint text shown when the field is empty."),
            WebApiMemberDescriptor.Property("ReadOnly", TypeSymbol.Boolean,
                "Whether the user can edit the field."),
            WebApiMemberDescriptor.Property("MaximumCharactersAllowed", TypeSymbol.Integer,
                "The maximum number of characters accepted, or zero for the Web limit."),
            WebApiMemberDescriptor.Property("TextAlignment", TypeSymbol.TextAlignment,
                "The horizontal alignment of the text."),
            WebApiMemberDescriptor.Property("TextColour", TypeSymbol.Colour,
                "The colour used to draw the text."),
            WebApiMemberDescriptor.Property("SelectionStart", TypeSymbol.Integer,
                "The zero-based start of the current selection or insertion point."),
            WebApiMemberDescriptor.Property("SelectionLength", TypeSymbol.Integer,
                "The number of selected characters."),
            WebApiMemberDescriptor.Property("SelectedText", TypeSymbol.String,
                "The selected text; assigning replaces the current selection."),
            WebApiMemberDescriptor.Event("TextChanged", summary:
                "Fired when the text content changes."),
            WebApiMemberDescriptor.Event("TextCommitted", summary:
                "Fired when the user commits edited text by leaving the field."),
            WebApiMemberDescriptor.Event("SelectionChanged", summary:
                "Fired when the selection or insertion point changes."),
            WebApiMemberDescriptor.Event("KeyDown", new[]
            {
                new ParameterDescriptor { Name = "keyName", Type = TypeSymbol.String }
            }, "Fired when a key is pressed while the area has focus."),
            WebApiMemberDescriptor.Event("KeyUp", new[]
            {
                new ParameterDescriptor { Name = "keyName", Type = TypeSymbol.String }
            }, "Fired when a key is released while the area has focus."),
            WebApiMemberDescriptor.Event("CharacterPressed", new[]
            {
                new ParameterDescriptor { Name = "text", Type = TypeSymbol.String }
            }, "Fired when text is committed through the browser text-input pipeline: a typed character, a dead-key completion, or an input-method commit. Return True to consume the text before it is inserted.",
                returnType: TypeSymbol.Boolean, isAwaitable: false)
        ]),
        new WebControlApiDescriptor("NumericTextField", "Control",
        [
            WebApiMemberDescriptor.Property("Value", TypeSymbol.Double, "The current finite numeric value."),
            WebApiMemberDescriptor.Property("Minimum", TypeSymbol.Double, "The minimum accepted value."),
            WebApiMemberDescriptor.Property("Maximum", TypeSymbol.Double, "The maximum accepted value."),
            WebApiMemberDescriptor.Property("Increment", TypeSymbol.Double, "The positive step between accepted values."),
            WebApiMemberDescriptor.Property("DecimalPlaces", TypeSymbol.Integer,
                "The number of fractional decimal places, from zero to fifteen."),
            WebApiMemberDescriptor.Property("UseGroupingSeparators", TypeSymbol.Boolean,
                "Whether locale-aware grouping separators are displayed."),
            WebApiMemberDescriptor.Property("HasUpDownButtons", TypeSymbol.Boolean,
                "Whether the explicit increment and decrement buttons are shown."),
            WebApiMemberDescriptor.Property("PlaceholderText", TypeSymbol.String,
                "The hint text shown when the field is empty."),
            WebApiMemberDescriptor.Property("ReadOnly", TypeSymbol.Boolean,
                "Whether the user can edit the field."),
            WebApiMemberDescriptor.Property("TextAlignment", TypeSymbol.TextAlignment,
                "The horizontal alignment of the displayed value."),
            WebApiMemberDescriptor.Property("TextColour", TypeSymbol.Colour,
                "The colour used to draw the displayed value."),
            WebApiMemberDescriptor.Event("ValueChanged", summary:
                "Fired after the browser accepts a changed numeric value."),
            WebApiMemberDescriptor.Event("ValueCommitted", summary:
                "Fired after the browser commits a numeric value."),
            WebApiMemberDescriptor.Event("TextChanged", summary:
                "Fired when the displayed text changes."),
            WebApiMemberDescriptor.Event("KeyDown", new[]
            {
                new ParameterDescriptor { Name = "keyName", Type = TypeSymbol.String }
            }, "Fired when a key is pressed while the field has focus."),
            WebApiMemberDescriptor.Event("KeyUp", new[]
            {
                new ParameterDescriptor { Name = "keyName", Type = TypeSymbol.String }
            }, "Fired when a key is released while the field has focus."),
            WebApiMemberDescriptor.Event("CharacterPressed", new[]
            {
                new ParameterDescriptor { Name = "text", Type = TypeSymbol.String }
            }, "Fired when text is committed through the browser text-input pipeline: a typed character, a dead-key completion, or an input-method commit. Return True to consume the text before it is inserted.",
                returnType: TypeSymbol.Boolean, isAwaitable: false)
        ]),
        new WebControlApiDescriptor("SearchField", "Control",
        [
            WebApiMemberDescriptor.Property("Text", TypeSymbol.String,
                "The current search text."),
            WebApiMemberDescriptor.Property("PlaceholderText", TypeSymbol.String,
                "The hint text shown when the search field is empty."),
            WebApiMemberDescriptor.Property("ReadOnly", TypeSymbol.Boolean,
                "Whether the user can edit the field."),
            WebApiMemberDescriptor.Property("HasClearButton", TypeSymbol.Boolean,
                "Whether the explicit clear button is available."),
            WebApiMemberDescriptor.Property("MaximumCharactersAllowed", TypeSymbol.Integer,
                "The maximum number of characters accepted, or zero for the Web limit."),
            WebApiMemberDescriptor.Property("TextAlignment", TypeSymbol.TextAlignment,
                "The horizontal alignment of the search text."),
            WebApiMemberDescriptor.Property("TextColour", TypeSymbol.Colour,
                "The colour used to draw the search text and built-in icons."),
            WebApiMemberDescriptor.Method("Clear", TypeSymbol.Void, summary:
                "Clears the search text."),
            WebApiMemberDescriptor.Event("TextChanged", summary:
                "Fired when the search text changes."),
            WebApiMemberDescriptor.Event("Pressed", summary:
                "Fired when the user presses Enter or Return in the search field."),
            WebApiMemberDescriptor.Event("Cleared", summary:
                "Fired after the user activates the search field's clear button."),
            WebApiMemberDescriptor.Event("KeyDown", new[]
            {
                new ParameterDescriptor { Name = "keyName", Type = TypeSymbol.String }
            }, "Fired when a key is pressed while the field has focus."),
            WebApiMemberDescriptor.Event("KeyUp", new[]
            {
                new ParameterDescriptor { Name = "keyName", Type = TypeSymbol.String }
            }, "Fired when a key is released while the field has focus."),
            WebApiMemberDescriptor.Event("CharacterPressed", new[]
            {
                new ParameterDescriptor { Name = "text", Type = TypeSymbol.String }
            }, "Fired when text is committed through the browser text-input pipeline: a typed character, a dead-key completion, or an input-method commit. Return True to consume the text before it is inserted.",
                returnType: TypeSymbol.Boolean, isAwaitable: false)
        ]),
        new WebControlApiDescriptor("FileUploader", "Control",
        [
            WebApiMemberDescriptor.Property("AcceptedFileTypes", TypeSymbol.String,
                "Semicolon-separated picker hints such as *.png;*.jpg;application/pdf. Empty accepts all files."),
            WebApiMemberDescriptor.Property("AllowMultiple", TypeSymbol.Boolean,
                "Whether more than one file may be selected."),
            WebApiMemberDescriptor.Property("IsUploading", TypeSymbol.Boolean,
                "True while this control has queued or active uploads.", isReadOnly: true),
            WebApiMemberDescriptor.Property("MaximumFileCount", TypeSymbol.Integer,
                "The application limit on selected files when multiple files are allowed. Zero uses the host limit; a positive value may lower but never raise it."),
            WebApiMemberDescriptor.Property("MaximumFileSize", TypeSymbol.Integer,
                "The application limit on bytes per file. Zero uses the host limit; a positive value may lower but never raise it."),
            WebApiMemberDescriptor.Property("MaximumTotalSize", TypeSymbol.Integer,
                "The application limit on combined bytes for one browser selection. Zero uses the host limit; a positive value may lower but never raise it."),
            WebApiMemberDescriptor.Property("Style", TypeSymbol.ButtonStyle,
                "The fixed visual style used by the control."),
            WebApiMemberDescriptor.Property("Symbol", TypeSymbol.SystemSymbol,
                "A semantic system symbol shown on the control, or SystemSymbol.None for no symbol."),
            WebApiMemberDescriptor.Property("SymbolPosition", TypeSymbol.SymbolPosition,
                "Where the symbol sits relative to the label: SymbolPosition.Leading (default), Trailing, Above, or Below."),
            WebApiMemberDescriptor.Property("Text", TypeSymbol.String,
                "The caption shown on the control."),
            WebApiMemberDescriptor.Method("Cancel", TypeSymbol.Void, summary:
                "Idempotently cancels every queued or active upload owned by this control."),
            WebApiMemberDescriptor.Event("UploadRequested", new[]
            {
                new ParameterDescriptor { Name = "upload", Type = TypeSymbol.FileUpload }
            }, "Fired after bounded metadata is validated but before content transfer. Return True to cancel this file; no handler accepts it.",
                returnType: TypeSymbol.Boolean, isAwaitable: true),
            WebApiMemberDescriptor.Event("UploadProgressed", new[]
            {
                new ParameterDescriptor { Name = "upload", Type = TypeSymbol.FileUpload }
            }, "Fired with monotonic, coalesced progress while bytes are committed to the private server file."),
            WebApiMemberDescriptor.Event("UploadFinished", new[]
            {
                new ParameterDescriptor { Name = "upload", Type = TypeSymbol.FileUpload }
            }, "Fired exactly once after the upload reaches Completed, Cancelled, or Failed.")
        ]),
        new WebControlApiDescriptor("TagField", "Control", TagFieldMembers()),
        new WebControlApiDescriptor("SegmentedButton", "Control", SegmentedButtonApi.Members),
        RadioButtonGroupDescriptor(),
        PopupMenuDescriptor(),
        new WebControlApiDescriptor("ComboBox", "Control", ComboBoxMembers()),
        new WebControlApiDescriptor("ListBox", "Control", ListBoxMembers()),
        new WebControlApiDescriptor("TreeView", "Control", TreeViewMembers()),
        new WebControlApiDescriptor("Slider", "Control",
        [
            WebApiMemberDescriptor.Property("Value", TypeSymbol.Double,
                "The current slider value."),
            WebApiMemberDescriptor.Property("Minimum", TypeSymbol.Double,
                "The minimum slider value."),
            WebApiMemberDescriptor.Property("Maximum", TypeSymbol.Double,
                "The maximum slider value."),
            WebApiMemberDescriptor.Property("Increment", TypeSymbol.Double,
                "The positive slider step."),
            WebApiMemberDescriptor.Event("ValueChanged", summary:
                "Fired while the user changes the slider value."),
            WebApiMemberDescriptor.Event("ValueCommitted", summary:
                "Fired when the user commits the slider value.")
        ]),
        new WebControlApiDescriptor("DateTimePicker", "Control",
        [
            WebApiMemberDescriptor.Property("SelectedDate", TypeSymbol.DateTime,
                "The selected local calendar date, or DateTime.Empty when no date is selected."),
            WebApiMemberDescriptor.Property("DisplayDateStart", TypeSymbol.DateTime,
                "The earliest selectable local calendar date."),
            WebApiMemberDescriptor.Property("DisplayDateEnd", TypeSymbol.DateTime,
                "The latest selectable local calendar date."),
            WebApiMemberDescriptor.Event("ValueChanged", summary:
                "Fired after the selected date changes.")
        ]),
        new WebControlApiDescriptor("TimePicker", "Control",
        [
            WebApiMemberDescriptor.Property("SelectedTime", TypeSymbol.DateTime,
                "The selected local time, or DateTime.Empty when no time is selected."),
            WebApiMemberDescriptor.Property("MinuteIncrement", TypeSymbol.Integer,
                "The minute stepping interval from one to fifty-nine."),
            WebApiMemberDescriptor.Property("UseSeconds", TypeSymbol.Boolean,
                "Whether the picker displays and accepts seconds."),
            WebApiMemberDescriptor.Event("ValueChanged", summary:
                "Fired after the selected time changes.")
        ]),
        new WebControlApiDescriptor("ColourPicker", "Control",
        [
            WebApiMemberDescriptor.Property("SelectedColour", TypeSymbol.Colour,
                "The selected opaque sRGB colour."),
            WebApiMemberDescriptor.Event("ColourChanged", summary:
                "Fired after the selected colour changes.")
        ]),
        new WebControlApiDescriptor("MeterBar", "Control", MeterBarApi.Members),
        new WebControlApiDescriptor("RadialGauge", "Control", RadialGaugeApi.Members),
        new WebControlApiDescriptor("ProgressBar", "Control",
        [
            WebApiMemberDescriptor.Property("Value", TypeSymbol.Double,
                "The current progress value."),
            WebApiMemberDescriptor.Property("Minimum", TypeSymbol.Double,
                "The minimum progress value."),
            WebApiMemberDescriptor.Property("Maximum", TypeSymbol.Double,
                "The maximum progress value."),
            WebApiMemberDescriptor.Property("Indeterminate", TypeSymbol.Boolean,
                "Whether progress is indeterminate.")
        ]),
        new WebControlApiDescriptor("Separator", "Control",
        [
            WebApiMemberDescriptor.Property("Orientation", TypeSymbol.Orientation,
                "Whether the separator is horizontal or vertical."),
            WebApiMemberDescriptor.Property("Thickness", TypeSymbol.Double,
                "The separator thickness in CSS pixels.")
        ]),
        new WebControlApiDescriptor("Spinner", "Control",
        [
            WebApiMemberDescriptor.Property("Active", TypeSymbol.Boolean,
                "Whether the busy indicator is shown and animated."),
            WebApiMemberDescriptor.Property("Colour", TypeSymbol.Colour,
                "The indicator colour. Follows the application accent until explicitly assigned.")
        ]),
        new WebControlApiDescriptor("RadioButton", "Control",
        [
            WebApiMemberDescriptor.Property("Checked", TypeSymbol.Boolean,
                "Whether this radio button is selected."),
            WebApiMemberDescriptor.Property("GroupName", TypeSymbol.String,
                "Case-insensitive group scoped to the owning page instance. Empty means independent."),
            WebApiMemberDescriptor.Property("Text", TypeSymbol.String,
                "The label beside the radio button."),
            WebApiMemberDescriptor.Event("CheckedChanged", summary:
                "Fired after the checked state changes, including programmatic and peer changes.")
        ]),
        new WebControlApiDescriptor("CheckBox", "Control",
        [
            WebApiMemberDescriptor.Property("Checked", TypeSymbol.Boolean,
                "Whether the check box is checked."),
            WebApiMemberDescriptor.Property("Text", TypeSymbol.String,
                "The text shown beside the check box."),
            WebApiMemberDescriptor.Event("CheckedChanged", summary:
                "Fired after the checked state changes.")
        ]),
        new WebControlApiDescriptor("ImageViewer", "Control",
        [
            WebApiMemberDescriptor.Property("AssetName", TypeSymbol.String,
                "The logical name of the declared project image, or an empty string to clear it."),
            WebApiMemberDescriptor.Property("Stretch", TypeSymbol.ImageStretch,
                "How the image scales within the control."),
            WebApiMemberDescriptor.Property("AlternativeText", TypeSymbol.String,
                "The image alternative text exposed to assistive technology."),
            WebApiMemberDescriptor.Event("Pressed", summary:
                "Fired when the image viewer is clicked.")
        ]),
        new WebControlApiDescriptor("ContainerControl", "Control",
        [
            WebApiMemberDescriptor.Method("Controls", TypeSymbol.ArrayOf(TypeSymbol.Control),
                summary: "Returns a snapshot array of the direct child controls in the container, in stable designer order."),
            WebApiMemberDescriptor.Method("FindControl", TypeSymbol.Control,
                [new ParameterDescriptor { Name = "name", Type = TypeSymbol.String }],
                "Returns the first direct or nested child control with the given name, or Nothing when no match exists."),
            WebApiMemberDescriptor.Method("FindControlByTag", TypeSymbol.Control,
                [new ParameterDescriptor { Name = "tag", Type = TypeSymbol.Object }],
                "Returns the first direct or nested child control with the given tag, or Nothing when no match exists.")
        ]),
        new WebControlApiDescriptor("GroupBox", "Control",
        [
            WebApiMemberDescriptor.Property("Caption", TypeSymbol.String,
                "The caption shown in the GroupBox border."),
            WebApiMemberDescriptor.Property("ShowCaption", TypeSymbol.Boolean,
                "Whether the GroupBox caption is visible."),
            WebApiMemberDescriptor.Property("CaptionColour", TypeSymbol.Colour,
                "The colour used to draw the caption; follows the theme until explicitly assigned."),
            WebApiMemberDescriptor.Property("HasCaptionColour", TypeSymbol.Boolean,
                "Whether CaptionColour overrides the theme caption colour. Default: false. Set to false to resume following the theme."),
            WebApiMemberDescriptor.Property("BorderColour", TypeSymbol.Colour,
                "The colour used to draw the border; follows the theme until explicitly assigned."),
            WebApiMemberDescriptor.Property("HasBorderColour", TypeSymbol.Boolean,
                "Whether BorderColour overrides the theme border colour. Default: false. Set to false to resume following the theme."),
            WebApiMemberDescriptor.Property("BorderThickness", TypeSymbol.Integer,
                "The border thickness in pixels; zero hides the border."),
            WebApiMemberDescriptor.Property("CornerRadius", TypeSymbol.Integer,
                "The border corner radius in pixels; zero draws square corners."),
            WebApiMemberDescriptor.Method("ResetColourOverrides", TypeSymbol.Void,
                summary: "Clears both explicit colour overrides and resumes following the theme."),
            WebApiMemberDescriptor.Method("Controls", TypeSymbol.ArrayOf(TypeSymbol.Control),
                summary: "Returns a snapshot array of the direct child controls in the GroupBox, in stable designer order."),
            WebApiMemberDescriptor.Method("FindControl", TypeSymbol.Control,
                [new ParameterDescriptor { Name = "name", Type = TypeSymbol.String }],
                "Returns the first direct or nested child control with the given name, or Nothing when no match exists."),
            WebApiMemberDescriptor.Method("FindControlByTag", TypeSymbol.Control,
                [new ParameterDescriptor { Name = "tag", Type = TypeSymbol.Object }],
                "Returns the first direct or nested child control with the given tag, or Nothing when no match exists.")
        ]),
        new WebControlApiDescriptor("PagePanel", "Control",
        [
            WebApiMemberDescriptor.Property("PanelCount", TypeSymbol.Integer,
                "The number of design-time pages in the panel.",
                isReadOnly: true),
            WebApiMemberDescriptor.Property("SelectedPanelIndex", TypeSymbol.Integer,
                "The zero-based index of the visible page."),
            WebApiMemberDescriptor.Method("Controls", TypeSymbol.ArrayOf(TypeSymbol.Control),
                [new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer }],
                "Returns a snapshot array of the direct child controls on the page at a zero-based index, in stable designer order."),
            WebApiMemberDescriptor.Method("FindControl", TypeSymbol.Control,
                [new ParameterDescriptor { Name = "name", Type = TypeSymbol.String }],
                "Returns the first direct or nested child control on any page with the given name, or Nothing when no match exists."),
            WebApiMemberDescriptor.Method("FindControlByTag", TypeSymbol.Control,
                [new ParameterDescriptor { Name = "tag", Type = TypeSymbol.Object }],
                "Returns the first direct or nested child control on any page with the given tag, or Nothing when no match exists."),
            WebApiMemberDescriptor.Event("PanelChanged", summary:
                "Fired after the visible page changes.")
        ]),
        new WebControlApiDescriptor("TabPanel", "Control",
        [
            WebApiMemberDescriptor.Property("AllowTabReordering", TypeSymbol.Boolean,
                "Enables built-in header drag and Control+Shift+PageUp/PageDown reordering. Default False. MoveTab remains available when False."),
            WebApiMemberDescriptor.Method("MoveTab", TypeSymbol.Void,
                [new ParameterDescriptor { Name = "sourceIndex", Type = TypeSymbol.Integer },
                 new ParameterDescriptor { Name = "destinationIndex", Type = TypeSymbol.Integer }],
                "Moves a logical tab to its final index, including hidden tabs, retaining its identity, controls and selection. Invalid indices raise InvalidArgument."),
            WebApiMemberDescriptor.Property("TabCount", TypeSymbol.Integer,
                "The number of design-time tabs in the panel, including hidden tabs.",
                isReadOnly: true),
            WebApiMemberDescriptor.Property("SelectedTabIndex", TypeSymbol.Integer,
                "The logical index of the selected tab, or -1 when every tab is hidden."),
            WebApiMemberDescriptor.Property("ShowCloseButtons", TypeSymbol.Boolean,
                "Whether visible closable tabs display a close button. Default: False."),
            WebApiMemberDescriptor.Method("TabCaption", TypeSymbol.String,
                [new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer }],
                "Returns the caption of a design-time tab, or an empty String for an invalid index."),
            WebApiMemberDescriptor.Method("SetTabCaption", TypeSymbol.Void,
                [new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer },
                 new ParameterDescriptor { Name = "caption", Type = TypeSymbol.String }],
                "Changes the caption of a design-time tab when the index is valid."),
            WebApiMemberDescriptor.Method("Controls", TypeSymbol.ArrayOf(TypeSymbol.Control),
                [new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer }],
                "Returns a snapshot array of the direct child controls on the tab at a zero-based index, in stable designer order."),
            WebApiMemberDescriptor.Method("TabVisible", TypeSymbol.Boolean,
                [new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer }],
                "Returns whether the logical tab is visible. An invalid index raises InvalidArgument."),
            WebApiMemberDescriptor.Method("TabVisible", TypeSymbol.Void,
                [new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer },
                 new ParameterDescriptor { Name = "visible", Type = TypeSymbol.Boolean }],
                "Shows or hides a tab while retaining its controls and logical index. An invalid index raises InvalidArgument."),
            WebApiMemberDescriptor.Method("TabID", TypeSymbol.String,
                [new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer }],
                "Returns the tab's opaque identity within this panel instance. An invalid index raises InvalidArgument."),
            WebApiMemberDescriptor.Method("TabIndexFromID", TypeSymbol.Integer,
                [new ParameterDescriptor { Name = "tabID", Type = TypeSymbol.String }],
                "Returns the current logical index for an exact tab identity, or -1 when absent."),
            WebApiMemberDescriptor.Method("TabClosable", TypeSymbol.Boolean,
                [new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer }],
                "Returns whether a tab can receive a user close request. An invalid index raises InvalidArgument."),
            WebApiMemberDescriptor.Method("SetTabClosable", TypeSymbol.Void,
                [new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer },
                 new ParameterDescriptor { Name = "closable", Type = TypeSymbol.Boolean }],
                "Changes user-close eligibility without hiding the tab or changing selection. An invalid index raises InvalidArgument."),
            WebApiMemberDescriptor.Event("TabChanged", summary:
                "Fired after the selected tab changes."),
            WebApiMemberDescriptor.Event("TabCloseRequested", new[]
            {
                new ParameterDescriptor { Name = "tabID", Type = TypeSymbol.String }
            }, "Requests closing a tab without changing selection or hiding it. Accept by resolving TabIndexFromID and calling TabVisible(index, False)."),
            WebApiMemberDescriptor.Event("TabReordered", new[]
            {
                new ParameterDescriptor { Name = "tabID", Type = TypeSymbol.String },
                new ParameterDescriptor { Name = "oldIndex", Type = TypeSymbol.Integer },
                new ParameterDescriptor { Name = "newIndex", Type = TypeSymbol.Integer },
                new ParameterDescriptor { Name = "userInitiated", Type = TypeSymbol.Boolean }
            }, "Fired after a committed move, before any resulting TabChanged. Indices are historical snapshots; use TabIndexFromID for the current index.")
        ]),
        new WebControlApiDescriptor("Chart", "Control",
        [
            WebApiMemberDescriptor.Method("Constructor", TypeSymbol.Chart,
                summary: "Creates a Web Chart control."),
            WebApiMemberDescriptor.Property("Type", TypeSymbol.ChartType,
                "The chart type. Use a ChartType constant."),
            WebApiMemberDescriptor.Property("Title", TypeSymbol.String,
                "The title drawn above the chart."),
            WebApiMemberDescriptor.Property("Subtitle", TypeSymbol.String,
                "The subordinate caption drawn below the chart title."),
            WebApiMemberDescriptor.Property("TitleFontName", TypeSymbol.String,
                "The browser font family used for the title, or an empty String for the default."),
            WebApiMemberDescriptor.Property("TitleFontSize", TypeSymbol.Double,
                "The title font size in logical pixels."),
            WebApiMemberDescriptor.Property("LegendFontName", TypeSymbol.String,
                "The browser font family used for the legend, or an empty String for the default."),
            WebApiMemberDescriptor.Property("LegendFontSize", TypeSymbol.Double,
                "The legend font size in logical pixels."),
            WebApiMemberDescriptor.Property("BackgroundColour", TypeSymbol.Colour,
                "The colour drawn behind the chart; its initial rendering follows the active theme."),
            WebApiMemberDescriptor.Property("BackdropAssetName", TypeSymbol.String,
                "The logical name of the declared project image drawn behind the chart."),
            WebApiMemberDescriptor.Property("BackdropStretch", TypeSymbol.ImageStretch,
                "How the declared backdrop image scales within the chart."),
            WebApiMemberDescriptor.Property("ShowLegend", TypeSymbol.Boolean,
                "Whether the chart legend is visible."),
            WebApiMemberDescriptor.Property("ShowGrid", TypeSymbol.Boolean,
                "Whether grid lines are visible for charts with axes."),
            WebApiMemberDescriptor.Property("ShowTooltips", TypeSymbol.Boolean,
                "Whether local data-point tooltips are visible."),
            WebApiMemberDescriptor.Property("ShowValues", TypeSymbol.Boolean,
                "Whether raw values are drawn for axis charts or whole percentages are drawn inside pie and doughnut slices."),
            WebApiMemberDescriptor.Method("AddSeries", TypeSymbol.Void,
                [new ParameterDescriptor { Name = "name", Type = TypeSymbol.String },
                    new ParameterDescriptor { Name = "values",
                        Type = TypeSymbol.ArrayOf(TypeSymbol.Double) }],
                "Copies and appends one named data series."),
            WebApiMemberDescriptor.Method("RemoveSeries", TypeSymbol.Void,
                [new ParameterDescriptor { Name = "name", Type = TypeSymbol.String }],
                "Removes every series with a case-insensitively matching name."),
            WebApiMemberDescriptor.Method("ClearSeries", TypeSymbol.Void,
                summary: "Removes every data series while preserving labels and appearance."),
            WebApiMemberDescriptor.Method("SetLabels", TypeSymbol.Void,
                [new ParameterDescriptor { Name = "labels",
                    Type = TypeSymbol.ArrayOf(TypeSymbol.String) }],
                "Copies and replaces the category labels."),
            WebApiMemberDescriptor.Method("SetSeriesColour", TypeSymbol.Void,
                [new ParameterDescriptor { Name = "name", Type = TypeSymbol.String },
                 new ParameterDescriptor { Name = "colour", Type = TypeSymbol.Colour }],
                "Overrides the colour of the first case-insensitively matching series."),
            WebApiMemberDescriptor.Method("Refresh", TypeSymbol.Void,
                summary: "Requests a coalesced redraw from the current chart data."),
            WebApiMemberDescriptor.Event("SeriesClicked", new[]
            {
                new ParameterDescriptor { Name = "seriesName", Type = TypeSymbol.String },
                new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer },
                new ParameterDescriptor { Name = "value", Type = TypeSymbol.Double }
            }, "Fired after a validated mouse, touch, or keyboard data-point activation.")
        ]),
        new WebControlApiDescriptor("Canvas", "Control",
        [
            WebApiMemberDescriptor.Property("AllowFocus", TypeSymbol.Boolean,
                "Whether the Canvas participates in keyboard focus."),
            WebApiMemberDescriptor.Property("AllowFocusRing", TypeSymbol.Boolean,
                "Whether the browser draws the standard keyboard focus ring."),
            WebApiMemberDescriptor.Property("Backdrop", TypeSymbol.Picture,
                "The Picture drawn behind Canvas Paint output."),
            WebApiMemberDescriptor.Property("BackdropAssetName", TypeSymbol.String,
                "The logical name of the declared project image drawn behind each Canvas frame."),
            WebApiMemberDescriptor.Property("BackdropStretch", TypeSymbol.ImageStretch,
                "How the Canvas backdrop scales within the control."),
            WebApiMemberDescriptor.Property("CaptureDrawingGestures", TypeSymbol.Boolean,
                "Whether touch and pen gestures belong to Canvas instead of browser page panning."),
            WebApiMemberDescriptor.Property("Left", TypeSymbol.Double,
                "The optional logical horizontal runtime offset; zero clears the override."),
            WebApiMemberDescriptor.Property("Top", TypeSymbol.Double,
                "The optional logical vertical runtime offset; zero clears the override."),
            WebApiMemberDescriptor.Property("Width", TypeSymbol.Double,
                "The measured logical browser width; assigning a positive value sets a fixed runtime override."),
            WebApiMemberDescriptor.Property("Height", TypeSymbol.Double,
                "The measured logical browser height; assigning a positive value sets a fixed runtime override."),
            WebApiMemberDescriptor.Property("ScaleFactor", TypeSymbol.Double,
                "The current browser backing-store scale factor.", isReadOnly: true),
            WebApiMemberDescriptor.Method("Refresh", TypeSymbol.Void,
                summary: "Runs Canvas Paint synchronously on the application VM and schedules browser presentation."),
            WebApiMemberDescriptor.Method("Refresh", TypeSymbol.Void,
                new[]
                {
                    new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
                    new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
                    new ParameterDescriptor { Name = "width", Type = TypeSymbol.Double },
                    new ParameterDescriptor { Name = "height", Type = TypeSymbol.Double }
                },
                "Runs a full Canvas Paint synchronously; the region is retained as a future optimisation hint."),
            WebApiMemberDescriptor.Method("ToPicture", TypeSymbol.Picture,
                summary: "Returns a server-side snapshot of the retained Canvas frame and backdrop."),
            WebApiMemberDescriptor.Event("Paint", new[]
            {
                new ParameterDescriptor { Name = "g", Type = TypeSymbol.Graphics }
            }, "Fired on the application VM when the Canvas must redraw.", isAwaitable: false),
            WebApiMemberDescriptor.Event("FocusLost",
                summary: "Fired in the browser when the Canvas loses keyboard focus.", isAwaitable: false),
            WebApiMemberDescriptor.Event("FocusReceived",
                summary: "Fired in the browser when the Canvas receives keyboard focus.", isAwaitable: false),
            WebApiMemberDescriptor.Event("MouseEnter",
                summary: "Fired in the browser when the pointer enters the Canvas.", isAwaitable: false),
            WebApiMemberDescriptor.Event("MouseExit",
                summary: "Fired in the browser when the pointer leaves the Canvas.", isAwaitable: false),
            WebApiMemberDescriptor.Event("Pressed", new[]
            {
                new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double }
            }, "Fired in the browser when a mouse, touch, or pen press and release completes over the Canvas.", isAwaitable: false),
            WebApiMemberDescriptor.Event("DoublePressed", new[]
            {
                new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
                new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double }
            }, "Fired in the browser on a double-click over the Canvas.", isAwaitable: false),
            WebApiMemberDescriptor.Event("ScaleFactorChanged",
                summary: "Fired in the browser when the Canvas backing-store scale factor changes.", isAwaitable: false),
            WebApiMemberDescriptor.Event("KeyDown",
                new[] { new ParameterDescriptor { Name = "keyName", Type = TypeSymbol.String } },
                "Fired for an accepted key press. Return True when the Telsaren action handled it.",
                returnType: TypeSymbol.Boolean, isAwaitable: false),
            WebApiMemberDescriptor.Event("KeyUp",
                new[] { new ParameterDescriptor { Name = "keyName", Type = TypeSymbol.String } },
                "Fired when an accepted key is released.", isAwaitable: false),
            WebApiMemberDescriptor.Event("CharacterPressed",
                new[] { new ParameterDescriptor { Name = "text", Type = TypeSymbol.String } },
                "Fired when text is committed through the browser text-input pipeline: a typed character, a dead-key completion, or an input-method commit. Return True to consume the text.",
                returnType: TypeSymbol.Boolean, isAwaitable: false)
        ]),
        new WebControlApiDescriptor("PDFViewer", "Control",
        [
            WebApiMemberDescriptor.Property("DocumentName", TypeSymbol.String,
                "The safe file name for the current load attempt, or an empty String after Clear.",
                isReadOnly: true),
            WebApiMemberDescriptor.Property("EffectiveZoom", TypeSymbol.Double,
                "The most recently browser-reported applied magnification, or zero when no presentation measurement is available.",
                isReadOnly: true),
            WebApiMemberDescriptor.Property("ErrorCode", TypeSymbol.PDFViewerError,
                "The error for the current document attempt, or PDFViewerError.None.",
                isReadOnly: true),
            WebApiMemberDescriptor.Property("ErrorMessage", TypeSymbol.String,
                "A sanitised explanation for ErrorCode, or an empty String.",
                isReadOnly: true),
            WebApiMemberDescriptor.Property("IsLoaded", TypeSymbol.Boolean,
                "True after the current document's metadata and first page have been prepared for display.",
                isReadOnly: true),
            WebApiMemberDescriptor.Property("IsLoading", TypeSymbol.Boolean,
                "True while the current load attempt is being prepared and transferred.",
                isReadOnly: true),
            WebApiMemberDescriptor.Property("PageCount", TypeSymbol.Integer,
                "The current document's page count, or zero while empty, loading, or failed.",
                isReadOnly: true),
            WebApiMemberDescriptor.Property("PageIndex", TypeSymbol.Integer,
                "The zero-based current page, or -1 while empty, loading, or failed."),
            WebApiMemberDescriptor.Property("ResourceName", TypeSymbol.String,
                "The canonical project-relative path of the deployed PDF resource to load, or an empty String. Assigning a non-empty path loads that resource; assigning an empty String clears the document."),
            WebApiMemberDescriptor.Property("ShowDownloadButton", TypeSymbol.Boolean,
                "Whether the toolbar's download affordance is shown when the toolbar is visible."),
            WebApiMemberDescriptor.Property("ShowToolbar", TypeSymbol.Boolean,
                "Whether the viewer's navigation, zoom, find, and download toolbar is shown. Hiding it keeps the document and local keyboard behaviour."),
            WebApiMemberDescriptor.Property("Zoom", TypeSymbol.Double,
                "The stored custom magnification from 0.1 through 8.0, where 1.0 is 100%. Assigning it also selects PDFZoomMode.Custom."),
            WebApiMemberDescriptor.Property("ZoomMode", TypeSymbol.PDFZoomMode,
                "How the viewer scales the current page: Custom uses Zoom; FitWidth and FitPage fit the page to the viewport."),
            WebApiMemberDescriptor.Method("Constructor", TypeSymbol.PDFViewer,
                summary: "Creates a Web PDFViewer control."),
            WebApiMemberDescriptor.Method("Clear", TypeSymbol.Void,
                summary: "Idempotently releases the current document and returns to the empty state while preserving zoom and toolbar settings."),
            WebApiMemberDescriptor.Method("Load", TypeSymbol.Void,
                new[] { new ParameterDescriptor { Name = "data", Type = TypeSymbol.MemoryBlock } },
                "Asynchronously displays an immutable snapshot of the PDF bytes as document.pdf."),
            WebApiMemberDescriptor.Method("Load", TypeSymbol.Void,
                new[]
                {
                    new ParameterDescriptor { Name = "data", Type = TypeSymbol.MemoryBlock },
                    new ParameterDescriptor { Name = "fileName", Type = TypeSymbol.String }
                },
                "Asynchronously displays an immutable snapshot of the PDF bytes with a safe file name."),
            WebApiMemberDescriptor.Method("LoadResource", TypeSymbol.Void,
                new[] { new ParameterDescriptor { Name = "resourceName", Type = TypeSymbol.String } },
                "Loads or reloads the explicitly deployed project PDF resource and sets ResourceName."),
            WebApiMemberDescriptor.Event("DocumentLoaded",
                summary: "Fired once after the current load attempt's document metadata and first page are ready for display."),
            WebApiMemberDescriptor.Event("LoadFailed", new[]
            {
                new ParameterDescriptor { Name = "code", Type = TypeSymbol.PDFViewerError },
                new ParameterDescriptor { Name = "message", Type = TypeSymbol.String }
            }, "Fired once after the current load attempt fails; the arguments equal ErrorCode and ErrorMessage."),
            WebApiMemberDescriptor.Event("PageChanged",
                summary: "Fired after the current page genuinely changes through code, the toolbar, an internal destination, or scrolling."),
            WebApiMemberDescriptor.Event("ZoomChanged",
                summary: "Fired after the configured Zoom or ZoomMode genuinely changes through code or the toolbar.")
        ])
    ];

    /// <summary>
    /// Builds the RadioButtonGroup entry of All. It takes the shared choice-control members and
    /// appends three layout properties after them. It is called from the All initializer, so it
    /// runs once while the class is initialized. Its result sits in All between the SegmentedButton
    /// entry and the PopupMenu entry. If it throws, the whole All list fails to initialize. That
    /// failure surfaces as a TypeInitializationException the first time the class is touched.
    /// </summary>
    private static WebControlApiDescriptor RadioButtonGroupDescriptor()
    {
        // The two phrases are the only arguments passed to the shared helper. PopupMenuDescriptor
        // calls the same helper with "popup menu" and "row", so the phrase pair is the only input
        // that differs between the two callers. Any change to the helper changes the member lists
        // of both RadioButtonGroup and PopupMenu together. The result is read twice: its Count
        // sizes the array, and enumerating it fills the array.
        var choiceMembers = ChoiceControlMembers("radio button group", "radio button");
        // Sizes the array as the shared member count plus 3, one slot for each property appended
        // below. For example, if the helper returns 10 members, the array has 13 slots: 0 through
        // 9 hold shared members, and RowHeight, RowSpacing and Orientation land at 10, 11 and 12.
        // The constant must match the number of appends. A fourth append without raising it throws
        // IndexOutOfRangeException during type initialization. Raising it without adding an append
        // leaves a null slot at the end. index is the single write cursor shared by the copy loop
        // and the appends.
        var members = new WebApiMemberDescriptor[3 + choiceMembers.Count]; int index = 0;
        // Copies the shared members first, in the helper's enumeration order, so they occupy the
        // lowest slots and precede the control-specific members. This relies on the enumeration
        // yielding exactly Count items. With more items, the array overflows before the appends
        // run. With fewer, the final slots stay null. When the loop ends, index equals the shared
        // member count.
        foreach (var member in choiceMembers) members[index++] = member;
        // Each append uses index++, which both writes the current slot and advances the cursor.
        // The three appends therefore fill consecutive slots without offset arithmetic, and their
        // order here is their order in the descriptor. The summary documents 0 as a request for
        // the platform default, not a zero-height row. Any code that applies this property has to
        // keep treating 0 that way.
        members[index++] = WebApiMemberDescriptor.Property("RowHeight", TypeSymbol.Integer,
            "Height of each radio row in CSS pixels. 0 uses the platform default.");
        // This call passes only a name, a type and a summary, so the default of 4 is stated in
        // documentation text and is not set or enforced by this descriptor. Changing the real
        // default elsewhere would leave this summary stale. The same applies to the Vertical
        // default stated for Orientation on the next append.
        members[index++] = WebApiMemberDescriptor.Property("RowSpacing", TypeSymbol.Integer,
            "Gap between radio buttons along the layout direction. Defaults to 4.");
        // This is the last of the three appends. After it runs, index equals members.Length, and
        // every slot holds a descriptor. Any further append must raise the constant of 3 first. It
        // uses TypeSymbol.Orientation, the same type the Separator entry in All uses for its own
        // Orientation property.
        members[index++] = WebApiMemberDescriptor.Property("Orientation", TypeSymbol.Orientation,
            "Layout direction of the radio buttons. Defaults to Vertical. Horizontal does not wrap.");
        // Passes the filled array directly as the member list. No entry is null as long as the
        // size constant and the number of appends agree. The name "RadioButtonGroup" is fixed here
        // rather than in the All initializer, so a rename has to be made in this method.
        return new WebControlApiDescriptor("RadioButtonGroup", "Control", members);
    }

    /// <summary>
    /// Builds the PopupMenu entry of All the same way RadioButtonGroupDescriptor builds its entry.
    /// The shared choice-control members come first, followed by two row-enablement methods
    /// specific to this control. It runs once from the All initializer, and its result sits between
    /// the RadioButtonGroup and ComboBox entries. Because both builders call ChoiceControlMembers,
    /// a change to that helper changes both controls' APIs at once.
    /// </summary>
    private static WebControlApiDescriptor PopupMenuDescriptor()
    {
        // Requests the shared members with the phrases "popup menu" and "row". These are the only
        // arguments that differ from the radio button group's call of the same helper. As in that
        // builder, the result is read twice: its Count sizes the array, and enumerating it fills
        // the array.
        var choiceMembers = ChoiceControlMembers("popup menu", "row");
        // Sizes the array as the shared member count plus 2, one slot each for RowEnabled and
        // SetRowEnabled. For example, with 10 shared members the array holds 12: slots 0 through 9
        // are shared, slot 10 is RowEnabled and slot 11 is SetRowEnabled. The 2 must match the
        // number of appends below. An extra append without raising it throws
        // IndexOutOfRangeException during type initialization, and a surplus slot stays null.
        var members = new WebApiMemberDescriptor[2 + choiceMembers.Count]; int index = 0;
        // This is the same copy loop as in the radio group builder. The shared members keep their
        // enumeration order in the lowest slots. Afterwards index equals the shared member count,
        // which is where the two appends start writing.
        foreach (var member in choiceMembers) members[index++] = member;
        // RowEnabled and SetRowEnabled are declared as methods, not a property, because each takes
        // a zero-based row index. According to its summary, the getter returns False for an
        // invalid index instead of raising. TabPanel's index methods in All, by contrast, document
        // InvalidArgument for invalid indexes.
        members[index++] = WebApiMemberDescriptor.Method("RowEnabled", TypeSymbol.Boolean,
            [new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer }],
            "Returns whether the row at a zero-based index is enabled. Returns False for invalid indexes.");
        // The setter takes the index first and the enabled flag second, so it uses the same index
        // as RowEnabled. The summary states that disabling a row keeps it visible but blocks
        // selection. Disabling is therefore distinct from removing the row. This post-increment
        // fills the final slot, leaving index equal to members.Length.
        members[index++] = WebApiMemberDescriptor.Method("SetRowEnabled", TypeSymbol.Void,
            [new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer },
             new ParameterDescriptor { Name = "enabled", Type = TypeSymbol.Boolean }],
            "Enables or disables the row at a zero-based index. Disabled rows stay visible but cannot be selected.");
        // Passes the filled array as the member list and names "Control" as the base, like every
        // other entry in All except the root Control entry. The name "PopupMenu" is fixed here,
        // not in the All initializer, so a rename has to be made in this method.
        return new WebControlApiDescriptor("PopupMenu", "Control", members);
    }
}
