/*
 * Describes the mobile platform's built-in types as data and copies that data into the compiler's
 * registry of built-in types. Each entry in All pairs a type symbol with two flags and a list of
 * member descriptors. Those descriptors are built by the short helpers A, P, M, E and Gesture.
 * Register walks All and, for each entry, sets the type's base name and capability flags before it
 * registers each member as a property, method or event according to its kind. All is the class's
 * only state: a list built once as a static property's initial value and never reassigned.
 */
namespace Telsaren.StdLib;

using System.Collections.Generic;
using Telsaren.Compiler;

/// <summary>
/// Authoritative mobile API metadata exposed as one first-class item family.
/// </summary>
public static class MobileApiDescriptors
{
    /// <summary>
    /// Copies every descriptor in All into the given registry, one type at a time in list order.
    /// For each type it first makes the two type-level calls, then registers that type's members in
    /// the order they are listed. The class keeps no record of having run, so each call repeats the
    /// same sequence of registry calls; what a repeated registration does is up to the registry.
    /// Nothing is returned, and the registry calls' results are not inspected, so any rejection or
    /// conflict has to be reported by the registry itself.
    /// </summary>
    internal static void Register(BuiltInTypeRegistry registry)
    {
        // Iteration follows the order of the All initializer below, so MobileApplication reaches
        // the registry first and Canvas last. All is built no later than this first read of it. A
        // type whose member list were empty would still have its base name and flags set, because
        // those two calls come before the inner loop.
        foreach (var type in All)
        {
            // The base name comes from the symbol's own Parent, not from anything in this list.
            // For a symbol with no Parent, the null-conditional yields null, and that null is what
            // the registry receives as the base name. Supplying a different base type therefore
            // means changing the TypeSymbol, not the descriptor entry.
            registry.SetTypeBaseName(type.Type.Name, type.Type.Parent?.Name);
            // The two flags pass through unchanged from the descriptor. In the list below, the
            // first boolean argument is true for exactly the types that also list a Constructor
            // entry. It is false for MobileApplication, MobileNavigation, MobileTabs,
            // MobileNavigationEventArgs and Control, which list none. The second boolean is false
            // only for MobileNavigation, MobileTabs and MobileNavigationEventArgs.
            registry.SetTypeCapabilities(type.Type.Name, type.Constructible, type.Inheritable);
            // Members are registered in their listed order, and names are not checked for repeats
            // here. TreeView and TreeViewNode each list AddNode twice, TreeViewNode lists
            // Constructor twice, and Canvas lists Refresh twice, each time with different
            // parameters. Every one of these entries produces its own registry call, and how
            // same-named entries are kept apart is left to the registry.
            foreach (var member in type.Members)
            {
                // The registry call is chosen by the member's kind, which the helpers fix: P
                // always yields Property, M yields Method, and E, and Gesture through it, yields
                // Event. For example, Gesture("Tapped") passes through E and arrives here as an
                // Event. A kind matched by none of the three cases falls through the switch with
                // no registry call and no error.
                switch (member.Kind)
                {
                    // Properties carry no parameters, so only the name, value type, read-only flag
                    // and description are passed on. IsReadonly is whatever P was given. A
                    // property listed without the final true is therefore registered as writable;
                    // Cancel on MobileNavigationEventArgs and Header on MobilePage are examples.
                    case MemberDescriptorKind.Property:
                        // The description reaches the registry unchanged as a named argument. The
                        // initial values, ranges and rules written in these texts exist here only
                        // as text. Examples are a slider's clamping, a time picker's allowed
                        // minute increments and the 16 KiB limit on RestorationState, and nothing
                        // in this class enforces any of them.
                        registry.RegisterProperty(type.Type.Name, member.Name, member.Type, member.IsReadonly,
                            description: member.Description);
                        // Each case ends in break, so one member descriptor produces exactly one
                        // registry call.
                        break;
                    // Constructors are not a separate kind. They are Method entries named
                    // Constructor whose return type is the type being described, such as Button
                    // returning Button, and they go through this same call.
                    case MemberDescriptorKind.Method:
                        // The spread copies the descriptor's parameters into a new collection of
                        // whatever type RegisterMethod's parameter declares, so the registry never
                        // receives the descriptor's own array. A method built by M with no
                        // parameter arguments, such as Pop or PopToRoot, passes an empty
                        // collection. member.Type here is the return type; for Push, for example,
                        // it is the symbol produced by TaskOf for Boolean.
                        registry.RegisterMethod(type.Type.Name, member.Name, [.. member.Parameters], member.Type,
                            description: member.Description);
                        // Ends the method case so that only RegisterMethod runs for this member.
                        break;
                    // Events use the same shape of call as methods, with a name, a parameter list,
                    // a type and a description.
                    case MemberDescriptorKind.Event:
                        // For any entry built by E or Gesture, the type argument is Void, since E
                        // fixes it. The parameters are the values a handler receives: x and y as
                        // doubles for every gesture, for example, or previousIndex and
                        // currentIndex for the tab SelectionChanged event. As with methods, the
                        // spread gives the registry a new collection rather than the descriptor's
                        // array.
                        registry.RegisterEvent(type.Type.Name, member.Name, [.. member.Parameters], member.Type,
                            description: member.Description);
                        // Ends the event case; no default branch follows, so unmatched kinds are
                        // skipped.
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Builds one parameter from a name and a type symbol and sets nothing else, so IsArray keeps
    /// its default. That is why the application's Opening event writes its array-valued args
    /// parameter with an object initializer instead of calling A.
    /// </summary>
    private static ParameterDescriptor A(string name, TypeSymbol type) => new() { Name = name, Type = type };

    /// <summary>
    /// Builds a property descriptor. readOnly defaults to false, so a property is writable unless
    /// the call passes true as the fourth argument; for example, Tabs on MobileApplication is
    /// read-only. Parameters is not set here, and Register never reads it for properties.
    /// </summary>
    private static MemberDescriptor P(string name, TypeSymbol type, string description, bool readOnly = false) =>
        new() { Name = name, Kind = MemberDescriptorKind.Property, Type = type, IsReadonly = readOnly, Description = description };

    /// <summary>
    /// Builds a method descriptor whose Type is the return type, with parameters kept in call
    /// order. When no parameters are given, the params array is empty rather than null, so the
    /// spread in Register always has a collection to copy. Overloads are simply separate M calls
    /// with the same name and different parameter lists.
    /// </summary>
    private static MemberDescriptor M(string name, TypeSymbol type, string description, params ParameterDescriptor[] parameters) =>
        new() { Name = name, Kind = MemberDescriptorKind.Method, Type = type, Parameters = parameters, Description = description };

    /// <summary>
    /// Builds an event descriptor with Type fixed to Void, so no entry made through this helper can
    /// declare an event result. The parameters are what handlers receive, in call order. IsReadonly
    /// stays at its default, and Register does not read it for events.
    /// </summary>
    private static MemberDescriptor E(string name, string description, params ParameterDescriptor[] parameters) =>
        new() { Name = name, Kind = MemberDescriptorKind.Event, Type = TypeSymbol.Void, Parameters = parameters, Description = description };

    /// <summary>
    /// Provides one shared event shape for opted-in gestures: the given name, x and y as doubles in
    /// local logical points, and a common description. MobilePage, Label and ImageViewer use it for
    /// Tapped and LongPressed, and Canvas uses it for Pressed and DoublePressed. Canvas's Touch and
    /// Key events are written out with E because their descriptions, and for the Key events their
    /// parameters, differ.
    /// </summary>
    private static MemberDescriptor Gesture(string name) =>
        E(name, "An opted-in gesture in local logical points.", A("x", TypeSymbol.Double), A("y", TypeSymbol.Double));

    /// <summary>
    /// The whole catalogue, assigned once as the static property's initial value and reachable only
    /// through a getter. Each entry is a positional MobileApiTypeDescriptor made of a type symbol,
    /// two booleans and a member list, which Register reads back as Type, Constructible,
    /// Inheritable and Members. Member names such as Text, TextColour, Opening and SelectionChanged
    /// repeat across entries, and each is registered under its own type's name. Adding, removing or
    /// reordering entries or members changes exactly the registry calls Register makes, in the same
    /// order.
    /// </summary>
    public static IReadOnlyList<MobileApiTypeDescriptor> All { get; } =
    [
        new(TypeSymbol.MobileApplication, false, true,
        [
            P("Tabs", TypeSymbol.MobileTabs, "The configured tabs, or Nothing for a root without tabs.", true),
            E("Opening", "Once at launch, before constructing the root composition.", new ParameterDescriptor { Name = "args", Type = TypeSymbol.String, IsArray = true }),
            E("Activated", "The application session becomes interactive."),
            E("Deactivated", "The application session stops being interactive; it may remain visible."),
            E("Backgrounded", "The application session has no visible presentation."),
            E("Foregrounded", "The application session becomes visible again; interaction may follow later."),
            E("Closing", "Best-effort notification before normal runtime teardown."),
        ]),
        new(TypeSymbol.MobilePage, true, true,
        [
            M("Constructor", TypeSymbol.MobilePage, "Creates an unattached content page."),
            P("RestorationEnabled", TypeSymbol.Boolean, "Opt into reconstructing this page after process loss; initially False. Requires a generated restoration factory."),
            P("RestorationState", TypeSymbol.String, "Incrementally maintained JSON object for restoring this page; initially {}. Maximum 16 KiB UTF-8."),
            E("Restoring", "Applies saved state to a reconstructed instance after Opening and before navigation-to.", A("state", TypeSymbol.String)),
            P("Header", TypeSymbol.String, "The navigation title; initially the authored header or an empty string."),
            P("Application", TypeSymbol.MobileApplication, "The running application.", true),
            P("Navigation", TypeSymbol.MobileNavigation, "The hosting stack, or Nothing for unattached or standalone content.", true),
            M("OwnTimer", TypeSymbol.Void, "Associates a timer with this page; successful departure stops it.", A("timer", TypeSymbol.Timer)),
            E("Opening", "Once per instance, before its first navigation-to."),
            E("Navigating", "Cancellable departure; async handlers are awaited.", A("args", TypeSymbol.MobileNavigationEventArgs)),
            E("NavigatedFrom", "Successful departure after transition.", A("args", TypeSymbol.MobileNavigationEventArgs)),
            E("NavigatedTo", "Successful arrival after transition.", A("args", TypeSymbol.MobileNavigationEventArgs)),
            Gesture("Tapped"),
            Gesture("LongPressed"),
        ]),
        new(TypeSymbol.MobileNavigation, false, false,
        [
            P("CanGoBack", TypeSymbol.Boolean, "Whether the stack contains a page above its root.", true),
            P("StackDepth", TypeSymbol.Integer, "Number of retained pages, including the root.", true),
            P("CurrentPage", TypeSymbol.MobilePage, "The current content page.", true),
            P("IsNavigating", TypeSymbol.Boolean, "Whether a navigation transition is pending.", true),
            M("Push", TypeSymbol.TaskOf(TypeSymbol.Boolean), "Pushes an unowned page; returns whether navigation committed.", A("page", TypeSymbol.MobilePage)),
            M("Pop", TypeSymbol.TaskOf(TypeSymbol.Boolean), "Returns to the preceding page; False at the root or on cancellation."),
            M("PopToRoot", TypeSymbol.TaskOf(TypeSymbol.Boolean), "Returns to the original root instance."),
            M("Replace", TypeSymbol.TaskOf(TypeSymbol.Boolean), "Replaces the current page; False for the same instance or cancellation.", A("page", TypeSymbol.MobilePage)),
        ]),
        new(TypeSymbol.MobileTabs, false, false,
        [
            P("Count", TypeSymbol.Integer, "The number of configured tabs.", true),
            P("SelectedIndex", TypeSymbol.Integer, "The zero-based selected tab index.", true),
            P("IsNavigating", TypeSymbol.Boolean, "Whether a tab transition is pending.", true),
            M("Select", TypeSymbol.TaskOf(TypeSymbol.Boolean), "Selects a tab, retaining every stack; False for no change or cancellation.", A("index", TypeSymbol.Integer)),
            E("SelectionChanged", "Once after a successful tab change.", A("previousIndex", TypeSymbol.Integer), A("currentIndex", TypeSymbol.Integer)),
        ]),
        new(TypeSymbol.MobileNavigationEventArgs, false, false,
        [
            P("Kind", TypeSymbol.MobileNavigationKind, "The requested navigation operation.", true),
            P("SourcePage", TypeSymbol.MobilePage, "The departing page; Nothing for initial arrival.", true),
            P("DestinationPage", TypeSymbol.MobilePage, "The arriving page.", true),
            P("Cancel", TypeSymbol.Boolean, "Initially False. Writable only during Navigating and its awaited continuations."),
        ]),
        new(TypeSymbol.Control, false, true,
        [
            P("Name", TypeSymbol.String, "The designer-assigned control identifier."),
            P("Enabled", TypeSymbol.Boolean, "Whether interaction is enabled; initially True."),
            P("Visible", TypeSymbol.Boolean, "Whether the control participates in layout; initially True."),
            P("Tag", TypeSymbol.Object, "Author data; initially Nothing."),
            P("AccessibleName", TypeSymbol.String, "Accessibility name override; empty derives the name."),
            P("AccessibleHint", TypeSymbol.String, "Optional accessibility hint; initially empty."),
            P("Focused", TypeSymbol.Boolean, "Whether the control holds focus.", true),
            M("SetFocus", TypeSymbol.Void, "Moves focus here when visible and enabled."),
            M("ClearFocus", TypeSymbol.Void, "Releases focus and dismisses a text field's keyboard."),
            E("Opening", "Once per page instance at its first activation."),
            E("FocusReceived", "Focus gained."),
            E("FocusLost", "Focus lost."),
        ]),
        new(TypeSymbol.Button, true, true,
        [
            M("Constructor", TypeSymbol.Button, "Creates a button."),
            P("Text", TypeSymbol.String, "The caption; initially empty."),
            P("Symbol", TypeSymbol.SystemSymbol, "The semantic system symbol drawn with the caption; initially None."),
            P("SymbolPosition", TypeSymbol.SymbolPosition, "Where the symbol sits relative to the caption; initially Leading."),
            P("TextColour", TypeSymbol.Colour, "The caption and symbol colour override; unassigned renders the system button colour. Reads report the last assigned colour, initially opaque black."),
            E("Pressed", "One successful semantic activation from any input route."),
        ]),
        new(TypeSymbol.Label, true, true,
        [
            M("Constructor", TypeSymbol.Label, "Creates a label."),
            P("Text", TypeSymbol.String, "The caption; initially empty."),
            P("TextStyle", TypeSymbol.TextStyle, "Semantic typography; initially Body."),
            P("TextAlignment", TypeSymbol.TextAlignment, "Horizontal alignment; initially Left."),
            P("TextColour", TypeSymbol.Colour, "The text colour override; unassigned renders the system label colour. Reads report the last assigned colour, initially opaque black."),
            P("Multiline", TypeSymbol.Boolean, "Whether text wraps; initially True."),
            Gesture("Tapped"),
            Gesture("LongPressed"),
        ]),
        new(TypeSymbol.TextField, true, true,
        [
            M("Constructor", TypeSymbol.TextField, "Creates a text field."),
            P("Text", TypeSymbol.String, "Latest logical text including active composition; initially empty."),
            P("PlaceholderText", TypeSymbol.String, "Placeholder shown when empty; initially empty."),
            P("Password", TypeSymbol.Boolean, "Secure text entry; initially False."),
            P("ReadOnly", TypeSymbol.Boolean, "Selectable but not editable text; initially False."),
            P("MaximumCharactersAllowed", TypeSymbol.Integer, "Character limit; zero means unlimited."),
            P("TextColour", TypeSymbol.Colour, "The text colour override; unassigned renders the system field colour. Reads report the last assigned colour, initially opaque black."),
            P("TextAlignment", TypeSymbol.TextAlignment, "Horizontal alignment of the field's text; initially Left."),
            P("KeyboardType", TypeSymbol.KeyboardType, "Soft-keyboard hint; initially Default."),
            P("ReturnKey", TypeSymbol.ReturnKeyType, "Return action and focus behaviour; initially Default."),
            P("ClearOnReturn", TypeSymbol.Boolean, "Clear native input immediately after an accepted return; the handler observes submitted text. Initially False."),
            E("TextChanged", "An effective change of logical text."),
            E("TextCommitted", "Accepted return or editing end with changed committed text."),
            E("ReturnPressed", "Successful return action, including unchanged text."),
        ]),
        new(TypeSymbol.ToggleSwitch, true, true,
        [
            M("Constructor", TypeSymbol.ToggleSwitch, "Creates a toggle switch."),
            P("Text", TypeSymbol.String, "The caption; initially empty."),
            P("Checked", TypeSymbol.Boolean, "The switch state; initially False."),
            E("CheckedChanged", "An effective change of Checked."),
        ]),
        new(TypeSymbol.TextArea, true, true,
        [
            M("Constructor", TypeSymbol.TextArea, "Creates a multiline text area."),
            P("Text", TypeSymbol.String, "Latest logical text including active composition; initially empty."),
            P("PreferredHeight", TypeSymbol.Double, "Authored height in logical points; initially 110. The area scrolls its content when text exceeds it."),
            P("PlaceholderText", TypeSymbol.String, "Placeholder shown when empty; initially empty."),
            P("ReadOnly", TypeSymbol.Boolean, "Selectable but not editable text; initially False."),
            P("MaximumCharactersAllowed", TypeSymbol.Integer, "Character limit; zero means unlimited."),
            P("TextColour", TypeSymbol.Colour, "The text colour override; unassigned renders the system text colour. Reads report the last assigned colour, initially opaque black."),
            P("TextAlignment", TypeSymbol.TextAlignment, "Horizontal alignment of the text; initially Left."),
            E("TextChanged", "An effective change of logical text."),
            E("TextCommitted", "Editing ends with changed committed text."),
        ]),
        new(TypeSymbol.SearchField, true, true,
        [
            M("Constructor", TypeSymbol.SearchField, "Creates a search field with a magnifying glass icon and clear button."),
            P("Text", TypeSymbol.String, "Latest logical search text including active composition; initially empty."),
            P("PlaceholderText", TypeSymbol.String, "Placeholder shown when the field is empty; initially Search."),
            P("ReadOnly", TypeSymbol.Boolean, "Selectable but not editable text; initially False."),
            P("HasClearButton", TypeSymbol.Boolean, "Whether the clear button is shown while text is present; initially True."),
            P("MaximumCharactersAllowed", TypeSymbol.Integer, "Character limit; zero means unlimited."),
            P("TextColour", TypeSymbol.Colour, "The text colour override; unassigned renders the system search text colour. Reads report the last assigned colour, initially opaque black."),
            P("TextAlignment", TypeSymbol.TextAlignment, "Horizontal alignment of the search text; initially Left."),
            M("Clear", TypeSymbol.Void, "Clears the search text."),
            E("TextChanged", "An effective change of logical text."),
            E("Pressed", "The return key's search action."),
            E("Cleared", "The clear button removed the text."),
        ]),
        new(TypeSymbol.Slider, true, true,
        [
            M("Constructor", TypeSymbol.Slider, "Creates a horizontal slider."),
            P("Value", TypeSymbol.Double, "Current value, clamped into the range; initially 0."),
            P("Minimum", TypeSymbol.Double, "Lower bound; initially 0. Must not exceed Maximum."),
            P("Maximum", TypeSymbol.Double, "Upper bound; initially 100. Must not be less than Minimum."),
            E("ValueChanged", "An effective value change; drag notifications may coalesce to the settled value."),
        ]),
        new(TypeSymbol.ProgressBar, true, true,
        [
            M("Constructor", TypeSymbol.ProgressBar, "Creates a progress bar."),
            P("Value", TypeSymbol.Double, "Current value, clamped into the range; initially 0."),
            P("Minimum", TypeSymbol.Double, "Lower bound; initially 0. Must not exceed Maximum."),
            P("Maximum", TypeSymbol.Double, "Upper bound; initially 100. Must not be less than Minimum."),
            P("Indeterminate", TypeSymbol.Boolean, "Whether the bar shows ongoing activity instead of a value; initially False."),
        ]),
        new(TypeSymbol.TimePicker, true, true,
        [
            M("Constructor", TypeSymbol.TimePicker, "Creates a time picker."),
            P("SelectedTime", TypeSymbol.DateTime, "The selected time of day combined with today's local date; the seconds component is always zero. Initially the device's current local time."),
            P("Hour", TypeSymbol.Integer, "The selected hour, 0-23."),
            P("Minute", TypeSymbol.Integer, "The selected minute, 0-59."),
            P("Use24HourClock", TypeSymbol.Boolean, "Whether the picker displays 24-hour time; initially True."),
            P("MinuteIncrement", TypeSymbol.Integer, "The minute wheel stepping; initially 1. One of 1, 5, 10, 15 or 30."),
            E("ValueChanged", "An effective change of the selected time."),
        ]),
        new(TypeSymbol.DatePicker, true, true,
        [
            M("Constructor", TypeSymbol.DatePicker, "Creates a date picker."),
            P("SelectedDate", TypeSymbol.DateTime, "The selected date at local midnight; the time-of-day component is always zero. Initially the device's current local date."),
            E("ValueChanged", "An effective change of the selected date."),
        ]),
        new(TypeSymbol.ColourPicker, true, true,
        [
            M("Constructor", TypeSymbol.ColourPicker, "Creates a colour picker."),
            P("SelectedColour", TypeSymbol.Colour, "The selected colour; initially white."),
            P("ShowAlpha", TypeSymbol.Boolean, "Whether the picker offers transparency; initially True."),
            P("SelectedView", TypeSymbol.ColourPickerView, "The picker's opening view; initially Spectrum."),
            P("Palette", TypeSymbol.ColourPickerPalette, "The swatch grid offered in Palette view; initially Standard."),
            E("ColourChanged", "An effective change of the selected colour."),
        ]),
        new(TypeSymbol.PopupMenu, true, true,
        [
            M("Constructor", TypeSymbol.PopupMenu, "Creates a popup selector; initially empty with no selection."),
            M("AddRow", TypeSymbol.Void, "Appends a selectable row.", A("text", TypeSymbol.String)),
            M("AddSeparator", TypeSymbol.Void, "Appends a non-selectable separator."),
            M("AddRowAt", TypeSymbol.Void, "Inserts a row; invalid indexes are ignored.", A("index", TypeSymbol.Integer), A("text", TypeSymbol.String)),
            M("RemoveRow", TypeSymbol.Void, "Removes a row; invalid indexes are ignored.", A("index", TypeSymbol.Integer)),
            M("RemoveAllRows", TypeSymbol.Void, "Removes every row and clears selection."),
            M("RowTextAt", TypeSymbol.String, "Returns row text, or empty for an invalid index.", A("index", TypeSymbol.Integer)),
            M("RowTag", TypeSymbol.Object, "Returns row data, or Nothing for an invalid index.", A("index", TypeSymbol.Integer)),
            M("SetRowTag", TypeSymbol.Void, "Sets row data; invalid indexes are ignored.", A("index", TypeSymbol.Integer), A("tag", TypeSymbol.Object)),
            M("RowEnabled", TypeSymbol.Boolean, "False for disabled rows, separators and invalid indexes.", A("index", TypeSymbol.Integer)),
            M("SetRowEnabled", TypeSymbol.Void, "Sets row availability; disabling the selected row clears selection. Separators and invalid indexes are ignored.", A("index", TypeSymbol.Integer), A("enabled", TypeSymbol.Boolean)),
            M("SelectRowWithText", TypeSymbol.Void, "Selects the first enabled text match, ignoring case; no match preserves selection.", A("value", TypeSymbol.String)),
            M("SelectRowWithTag", TypeSymbol.Void, "Selects the first enabled tag match; no match preserves selection.", A("value", TypeSymbol.Object)),
            P("SelectedRowIndex", TypeSymbol.Integer, "Selected index, initially -1; invalid indexes clear selection, disabled/separator indexes preserve it."),
            P("SelectedRowText", TypeSymbol.String, "Selected text, or empty without selection.", true),
            P("RowCount", TypeSymbol.Integer, "Number of rows, including separators.", true),
            E("SelectionChanged", "An effective change of the selected row, including programmatic writes."),
        ]),
        new(TypeSymbol.ListBox, true, true,
        [
            M("Constructor", TypeSymbol.ListBox, "Creates a list box."),
            P("SelectedRowIndex", TypeSymbol.Integer, "The selected row index; -1 when nothing is selected."),
            P("SelectedRowText", TypeSymbol.String, "The text of the selected row; empty when nothing is selected.", true),
            P("RowCount", TypeSymbol.Integer, "The number of rows; initially 0.", true),
            M("AddRow", TypeSymbol.Integer, "Appends a row and returns its index.", A("text", TypeSymbol.String)),
            M("InsertRow", TypeSymbol.Void, "Inserts a row before the given index.", A("index", TypeSymbol.Integer), A("text", TypeSymbol.String)),
            M("RemoveRow", TypeSymbol.Void, "Removes the row at the given index.", A("index", TypeSymbol.Integer)),
            M("RemoveAllRows", TypeSymbol.Void, "Removes every row and clears the selection."),
            M("RowTextAt", TypeSymbol.String, "The text of the row at the given index.", A("index", TypeSymbol.Integer)),
            M("SetRowText", TypeSymbol.Void, "Replaces the text of the row at the given index.", A("index", TypeSymbol.Integer), A("text", TypeSymbol.String)),
            M("RowTag", TypeSymbol.Object, "The author data of the row at the given index; initially Nothing.", A("index", TypeSymbol.Integer)),
            M("SetRowTag", TypeSymbol.Void, "Sets the author data of the row at the given index.", A("index", TypeSymbol.Integer), A("tag", TypeSymbol.Object)),
            M("RowSecondaryTextAt", TypeSymbol.String, "The row's secondary text; initially empty.", A("index", TypeSymbol.Integer)),
            M("SetRowSecondaryText", TypeSymbol.Void, "Sets the row's secondary text.", A("index", TypeSymbol.Integer), A("text", TypeSymbol.String)),
            M("RowSectionAt", TypeSymbol.String, "The row's section heading; initially empty.", A("index", TypeSymbol.Integer)),
            M("SetRowSection", TypeSymbol.Void, "Sets the row's section heading.", A("index", TypeSymbol.Integer), A("text", TypeSymbol.String)),
            M("RowIconAt", TypeSymbol.Picture, "The row's icon; initially Nothing.", A("index", TypeSymbol.Integer)),
            M("SetRowIcon", TypeSymbol.Void, "Sets the row's icon.", A("index", TypeSymbol.Integer), A("icon", TypeSymbol.Picture)),
            M("RowCompleted", TypeSymbol.Boolean, "The row's completion state; initially False.", A("index", TypeSymbol.Integer)),
            M("SetRowCompleted", TypeSymbol.Void, "Sets the row's completion state.", A("index", TypeSymbol.Integer), A("completed", TypeSymbol.Boolean)),
            M("RowCompletionVisible", TypeSymbol.Boolean, "The row's completion-circle visibility; initially False.", A("index", TypeSymbol.Integer)),
            M("SetRowCompletionVisible", TypeSymbol.Void, "Sets the row's completion-circle visibility.", A("index", TypeSymbol.Integer), A("visible", TypeSymbol.Boolean)),
            M("RowDetailVisible", TypeSymbol.Boolean, "The row's details-button visibility; initially False.", A("index", TypeSymbol.Integer)),
            M("SetRowDetailVisible", TypeSymbol.Void, "Sets the row's details-button visibility.", A("index", TypeSymbol.Integer), A("visible", TypeSymbol.Boolean)),
            M("RowDisclosureVisible", TypeSymbol.Boolean, "The row's disclosure-indicator visibility; initially False.", A("index", TypeSymbol.Integer)),
            M("SetRowDisclosureVisible", TypeSymbol.Void, "Sets the row's decorative disclosure-indicator visibility.", A("index", TypeSymbol.Integer), A("visible", TypeSymbol.Boolean)),
            M("RowFullSwipeEnabled", TypeSymbol.Boolean, "The row's full-swipe activation availability; initially False.", A("index", TypeSymbol.Integer)),
            M("SetRowFullSwipeEnabled", TypeSymbol.Void, "Sets the row's full-swipe activation availability.", A("index", TypeSymbol.Integer), A("enabled", TypeSymbol.Boolean)),
            M("AddRowLeadingAction", TypeSymbol.Void, "Appends an action revealed by swiping right.", A("index", TypeSymbol.Integer), A("title", TypeSymbol.String), A("tag", TypeSymbol.String), A("destructive", TypeSymbol.Boolean)),
            M("AddRowTrailingAction", TypeSymbol.Void, "Appends an action revealed by swiping left.", A("index", TypeSymbol.Integer), A("title", TypeSymbol.String), A("tag", TypeSymbol.String), A("destructive", TypeSymbol.Boolean)),
            M("RemoveAllRowActions", TypeSymbol.Void, "Removes every leading and trailing action for a row.", A("index", TypeSymbol.Integer)),
            E("CompletionPressed", "Requests a completion change; the app commits it with SetRowCompleted.", A("index", TypeSymbol.Integer)),
            E("DetailPressed", "Requests details for a row.", A("index", TypeSymbol.Integer)),
            E("RowActionPressed", "An action button or enabled full swipe requests an app-committed action.", A("index", TypeSymbol.Integer), A("tag", TypeSymbol.String)),
            E("SelectionChanged", "An effective change of the selected row."),
            E("RowPressed", "A row was tapped.", A("index", TypeSymbol.Integer)),
        ]),
        new(TypeSymbol.Expander, true, true,
        [
            M("Constructor", TypeSymbol.Expander, "Creates an expander."),
            P("Text", TypeSymbol.String, "The header caption; initially empty."),
            P("Expanded", TypeSymbol.Boolean, "Whether the content is revealed; initially False."),
            E("ExpandedChanged", "An effective change of Expanded."),
        ]),
        new(TypeSymbol.TreeView, true, true,
        [
            M("Constructor", TypeSymbol.TreeView, "Creates a tree view."),
            P("SelectedNode", TypeSymbol.TreeViewNode, "The selected node, or Nothing when nothing is selected."),
            P("RootNodeCount", TypeSymbol.Integer, "The number of root nodes; initially 0.", true),
            M("AddNode", TypeSymbol.TreeViewNode, "Appends a root node with the given text and returns it.", A("text", TypeSymbol.String)),
            M("AddNode", TypeSymbol.TreeViewNode, "Appends a root node with the given text and icon and returns it.", A("text", TypeSymbol.String), A("icon", TypeSymbol.Picture)),
            M("InsertNode", TypeSymbol.TreeViewNode, "Inserts a root node before the given index; the root count appends.", A("index", TypeSymbol.Integer), A("text", TypeSymbol.String)),
            M("RemoveNode", TypeSymbol.Void, "Removes the root node at the given index.", A("index", TypeSymbol.Integer)),
            M("RemoveAllNodes", TypeSymbol.Void, "Removes every node and clears the selection."),
            M("RootNodeAt", TypeSymbol.TreeViewNode, "Returns the root node at the given index.", A("index", TypeSymbol.Integer)),
            M("ExpandAll", TypeSymbol.Void, "Expands every node in the tree."),
            M("CollapseAll", TypeSymbol.Void, "Collapses every node in the tree."),
            M("DeselectAll", TypeSymbol.Void, "Clears the node selection."),
            E("SelectionChanged", "An effective change of the selected node."),
            E("NodeExpanded", "A node's children were revealed.", A("node", TypeSymbol.TreeViewNode)),
            E("NodeCollapsed", "A node's children were hidden.", A("node", TypeSymbol.TreeViewNode)),
            E("NodePressed", "A node row was tapped.", A("node", TypeSymbol.TreeViewNode)),
        ]),
        new(TypeSymbol.TreeViewNode, true, true,
        [
            M("Constructor", TypeSymbol.TreeViewNode, "Creates a tree view node with the given text.", A("text", TypeSymbol.String)),
            M("Constructor", TypeSymbol.TreeViewNode, "Creates a tree view node with the given text and icon.", A("text", TypeSymbol.String), A("icon", TypeSymbol.Picture)),
            P("Text", TypeSymbol.String, "The display text of the node."),
            P("Icon", TypeSymbol.Picture, "The icon displayed to the left of the node text. Nothing = no icon."),
            P("Tag", TypeSymbol.Object, "Author data attached to the node; initially Nothing."),
            P("IsExpanded", TypeSymbol.Boolean, "Whether the node's children are visible; initially False."),
            P("ChildCount", TypeSymbol.Integer, "The number of direct children; initially 0.", true),
            P("Parent", TypeSymbol.TreeViewNode, "The parent node, or Nothing for root nodes.", true),
            P("Depth", TypeSymbol.Integer, "The nesting depth; 0 for root nodes.", true),
            M("AddNode", TypeSymbol.TreeViewNode, "Appends a child node with the given text and returns it.", A("text", TypeSymbol.String)),
            M("AddNode", TypeSymbol.TreeViewNode, "Appends a child node with the given text and icon and returns it.", A("text", TypeSymbol.String), A("icon", TypeSymbol.Picture)),
            M("InsertNode", TypeSymbol.TreeViewNode, "Inserts a child node before the given index; the child count appends.", A("index", TypeSymbol.Integer), A("text", TypeSymbol.String)),
            M("RemoveNode", TypeSymbol.Void, "Removes the child node at the given index.", A("index", TypeSymbol.Integer)),
            M("RemoveAllNodes", TypeSymbol.Void, "Removes every child node."),
            M("ChildAt", TypeSymbol.TreeViewNode, "Returns the child node at the given index.", A("index", TypeSymbol.Integer)),
            M("IndexOf", TypeSymbol.Integer, "Returns the index of the given child node, or -1 if it is not a child of this node.", A("child", TypeSymbol.TreeViewNode)),
        ]),
        new(TypeSymbol.ImageViewer, true, true,
        [
            M("Constructor", TypeSymbol.ImageViewer, "Creates an image viewer."),
            P("Image", TypeSymbol.Picture, "The displayed picture; initially Nothing."),
            P("Stretch", TypeSymbol.ImageStretch, "Image sizing; initially Uniform."),
            P("ImageAlignment", TypeSymbol.ImageAlignment, "Image placement; initially Centre."),
            P("AlternativeText", TypeSymbol.String, "Accessible alternative for a meaningful image; initially empty."),
            Gesture("Tapped"),
            Gesture("LongPressed"),
        ]),
        new(TypeSymbol.Canvas, true, true,
        [
            M("Constructor", TypeSymbol.Canvas, "Creates an adaptive drawing surface."),
            P("PreferredHeight", TypeSymbol.Double, "Authored adaptive row height in logical points; initially 200."),
            P("Width", TypeSymbol.Double, "Current arranged width in logical points.", true),
            P("Height", TypeSymbol.Double, "Current arranged height in logical points.", true),
            P("ScaleFactor", TypeSymbol.Double, "Current render scale.", true),
            P("Backdrop", TypeSymbol.Picture, "Picture drawn behind Paint; initially Nothing."),
            P("BackdropStretch", TypeSymbol.ImageStretch, "Backdrop scaling; initially Uniform."),
            P("AllowFocus", TypeSymbol.Boolean, "Whether keyboard focus is allowed; initially False."),
            P("AllowFocusRing", TypeSymbol.Boolean, "Whether to show the standard focus ring; initially True."),
            M("Refresh", TypeSymbol.Void, "Requests a full Paint."),
            M("Refresh", TypeSymbol.Void, "Requests Paint; the rectangle is a future optimisation hint.", A("x", TypeSymbol.Double), A("y", TypeSymbol.Double), A("width", TypeSymbol.Double), A("height", TypeSymbol.Double)),
            M("ToPicture", TypeSymbol.Picture, "Captures the most recent Canvas frame."),
            E("Paint", "Draws one synchronous frame.", A("g", TypeSymbol.Graphics)),
            Gesture("Pressed"),
            Gesture("DoublePressed"),
            E("TouchPressed", "A finger, pen or pointer contact begins on the canvas; local logical points. Declaring any Touch handler makes the canvas claim its contacts, so drags stop scrolling the page.", A("x", TypeSymbol.Double), A("y", TypeSymbol.Double)),
            E("TouchMoved", "The contact moves while down; local logical points. Move samples may coalesce to the latest position.", A("x", TypeSymbol.Double), A("y", TypeSymbol.Double)),
            E("TouchReleased", "The contact ends over the canvas; local logical points. A cancelled contact (interruption, page replacement) reports nothing.", A("x", TypeSymbol.Double), A("y", TypeSymbol.Double)),
            E("KeyDown", "A key is pressed while the canvas holds focus. Requires AllowFocus = True. Unlike the desktop canvas, the handler returns no value.", A("keyName", TypeSymbol.String)),
            E("KeyUp", "A key is released while the canvas holds focus.", A("keyName", TypeSymbol.String)),
            E("ScaleFactorChanged", "The display scale factor changed; the next Paint uses the new ScaleFactor."),
        ]),
    ];
}
