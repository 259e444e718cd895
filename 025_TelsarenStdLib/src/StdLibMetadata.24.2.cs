using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Object model registration for standard-library types.
/// Used by the compiler to resolve member access and assignment.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers the calendar control and its appointment item type. The compiler resolves member
    /// access and assignment on both from these entries.
    /// </summary>
    private static void RegisterCalendarMembers(BuiltInTypeRegistry r)
    {
        // A constructor is registered as a method named Constructor that returns the type being
        // built.
        r.RegisterMethod("Calendar", "Constructor", [], TypeSymbol.Calendar, description: "Creates a new scheduler-style calendar control.");
        r.RegisterProperty("Calendar", "SelectedDate", TypeSymbol.DateTime, isSettable: true, description: "The currently selected date.");
        r.RegisterProperty("Calendar", "DisplayDate", TypeSymbol.DateTime, isSettable: true, description: "The date anchoring the currently visible period.");
        r.RegisterProperty("Calendar", "DisplayDateStart", TypeSymbol.DateTime, isSettable: true, description: "The earliest date that can be displayed or selected.");
        r.RegisterProperty("Calendar", "DisplayDateEnd", TypeSymbol.DateTime, isSettable: true, description: "The latest date that can be displayed or selected.");
        r.RegisterProperty("Calendar", "Locale", TypeSymbol.Locale, isSettable: true, description: "The locale used for calendar date, time, and built-in scheduler text formatting.");
        // Days are numbered from 0 (Sunday) to 6 (Saturday).
        r.RegisterProperty("Calendar", "FirstDayOfWeek", TypeSymbol.Integer, isSettable: true, description: "The first day of the week, where 0 is Sunday and 6 is Saturday.");
        r.RegisterProperty("Calendar", "IsTodayHighlighted", TypeSymbol.Boolean, isSettable: true, description: "Whether today is highlighted. Default True.");
        r.RegisterProperty("Calendar", "ViewMode", TypeSymbol.CalendarViewMode, isSettable: true, description: "The visible calendar mode. Use CalendarViewMode.Month, CalendarViewMode.Week, or CalendarViewMode.Day.");
        r.RegisterProperty("Calendar", "ShowWeekends", TypeSymbol.Boolean, isSettable: true, description: "Whether week and day views include weekend days. Default True.");
        // The start hour is inclusive and the end hour exclusive. With the defaults of 8 and 18,
        // the grid shows ten hours, from 8:00 up to the end of the 17:00 hour.
        r.RegisterProperty("Calendar", "WorkDayStartHour", TypeSymbol.Integer, isSettable: true, description: "The first visible work-day hour in week/day timed grids. Default 8.");
        r.RegisterProperty("Calendar", "WorkDayEndHour", TypeSymbol.Integer, isSettable: true, description: "The hour after the last visible work-day hour in week/day timed grids. Default 18.");
        // With 30-minute slots there are two slots per hour, so the default 8 to 18 grid has 20
        // slots.
        r.RegisterProperty("Calendar", "TimeSlotMinutes", TypeSymbol.Integer, isSettable: true, description: "The selectable time slot length in minutes. Default 30.");
        r.RegisterProperty("Calendar", "ShowTimeIndicator", TypeSymbol.Boolean, isSettable: true, description: "Whether week and day views draw the current time indicator. Default True.");
        r.RegisterMethod("Calendar", "AddItem", [Param("item", TypeSymbol.CalendarItem)], TypeSymbol.Void, description: "Adds an appointment item to the calendar.");
        r.RegisterMethod("Calendar", "RemoveItem", [Param("item", TypeSymbol.CalendarItem)], TypeSymbol.Void, description: "Removes an appointment item from the calendar.");
        r.RegisterMethod("Calendar", "RemoveAllItems", [], TypeSymbol.Void, description: "Removes all appointment items from the calendar.");
        // Items is registered as a method rather than a property, so scripts call it and receive
        // an array.
        r.RegisterMethod("Calendar", "Items", [], TypeSymbol.Array, description: "Returns the appointment items currently held by the calendar.");
        // The coordinates are relative to the calendar, not the window. The result is Nothing when
        // no visible item lies at that point.
        r.RegisterMethod("Calendar", "ItemAtPoint", [Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double)], TypeSymbol.CalendarItem, description: "Returns the visible appointment item at coordinates relative to the calendar, or Nothing.");
        r.RegisterMethod("Calendar", "GoToToday", [], TypeSymbol.Void, description: "Sets DisplayDate and SelectedDate to today.");
        r.RegisterMethod("Calendar", "NextPeriod", [], TypeSymbol.Void, description: "Moves DisplayDate to the next month, week, or day based on ViewMode.");
        r.RegisterMethod("Calendar", "PreviousPeriod", [], TypeSymbol.Void, description: "Moves DisplayDate to the previous month, week, or day based on ViewMode.");
        r.RegisterEvent("Calendar", "DatePressed", [Param("date", TypeSymbol.DateTime)], description: "Fired when the user clicks a date.");
        // Both bounds of the clicked slot are passed, so a handler can create an item covering
        // exactly that slot.
        r.RegisterEvent("Calendar", "TimeSlotPressed", [Param("startTime", TypeSymbol.DateTime), Param("endTime", TypeSymbol.DateTime)], description: "Fired when the user clicks an empty time slot in week or day view.");
        r.RegisterEvent("Calendar", "ItemPressed", [Param("item", TypeSymbol.CalendarItem)], description: "Fired when the user clicks an appointment item.");
        r.RegisterEvent("Calendar", "SelectionChanged", [], description: "Fired when SelectedDate changes.");
        r.RegisterEvent("Calendar", "DisplayDateChanged", [Param("date", TypeSymbol.DateTime)], description: "Fired when the visible period changes.");
        r.RegisterEvent("Calendar", "ViewModeChanged", [], description: "Fired when ViewMode changes.");

        // A calendar item is built empty and then filled in through its settable properties before
        // being passed to AddItem.
        r.RegisterMethod("CalendarItem", "Constructor", [], TypeSymbol.CalendarItem, description: "Creates a new calendar appointment item.");
        r.RegisterProperty("CalendarItem", "Title", TypeSymbol.String, isSettable: true, description: "The item title.");
        // StartDate is inclusive and EndDate exclusive. An item from 9:00 to 10:00 does not
        // overlap one that starts at 10:00.
        r.RegisterProperty("CalendarItem", "StartDate", TypeSymbol.DateTime, isSettable: true, description: "The inclusive item start date and time.");
        r.RegisterProperty("CalendarItem", "EndDate", TypeSymbol.DateTime, isSettable: true, description: "The exclusive item end date and time.");
        r.RegisterProperty("CalendarItem", "AllDay", TypeSymbol.Boolean, isSettable: true, description: "Whether the item is shown in the all-day strip.");
        r.RegisterProperty("CalendarItem", "Colour", TypeSymbol.Colour, isSettable: true, description: "The item background colour.");
        r.RegisterProperty("CalendarItem", "TextColour", TypeSymbol.Colour, isSettable: true, description: "The item text colour.");
        // Tag holds any object the application attaches to the item, such as a record key.
        r.RegisterProperty("CalendarItem", "Tag", TypeSymbol.Object, isSettable: true, description: "Application-owned data associated with the item.");
    }
    private static void RegisterChartTypeMembers(BuiltInTypeRegistry r)
    {
        // Each chart style is registered as a member of ChartType whose type is ChartType itself.
        // This gives the fixed set of values written as ChartType.Bar and so on.
        const string d = "ChartType";
        r.RegisterProperty(d, "Bar", TypeSymbol.ChartType, true, true, "Vertical bar chart.");
        r.RegisterProperty(d, "HorizontalBar", TypeSymbol.ChartType, true, true, "Horizontal bar chart.");
        r.RegisterProperty(d, "Line", TypeSymbol.ChartType, true, true, "Line chart with markers.");
        r.RegisterProperty(d, "Pie", TypeSymbol.ChartType, true, true, "Pie chart.");
        r.RegisterProperty(d, "Doughnut", TypeSymbol.ChartType, true, true, "Doughnut chart (pie with centre hole).");
        r.RegisterProperty(d, "Scatter", TypeSymbol.ChartType, true, true, "Scatter plot.");
        r.RegisterProperty(d, "StackedBar", TypeSymbol.ChartType, true, true, "Vertical bar chart stacking each series as a coloured segment of one bar per category.");
        r.RegisterProperty(d, "StackedHorizontalBar", TypeSymbol.ChartType, true, true, "Horizontal bar chart stacking each series as a coloured segment of one bar per category.");
    }

    private static void RegisterDesktopPdfViewerMembers(BuiltInTypeRegistry r)
    {
        // Registering the zoom-mode and error types here means registering the viewer always
        // registers the two types its ZoomMode, ErrorCode and LoadFailed members use.
        RegisterPDFZoomModeMembers(r);
        RegisterPDFViewerErrorMembers(r);
        // Records Control as the base type name of PDFViewer. The members below are only the ones
        // specific to the viewer.
        r.SetTypeBaseName("PDFViewer", "Control");
        r.RegisterMethod("PDFViewer", "Constructor", [], TypeSymbol.PDFViewer,
            description: "Creates an empty desktop PDF viewer.");
        r.RegisterProperty("PDFViewer", "ResourceName", TypeSymbol.String, isSettable: false,
            description: "The project-relative PDF resource. Assign an empty string to clear the document.");
        r.RegisterProperty("PDFViewer", "ShowToolbar", TypeSymbol.Boolean, isSettable: false,
            description: "Shows page navigation, zoom and Save Copy controls. Defaults to True.");
        r.RegisterProperty("PDFViewer", "ShowDownloadButton", TypeSymbol.Boolean, isSettable: false,
            description: "Shows the toolbar Save Copy action. Defaults to True.");
        // The zoom is a plain factor, so 1.0 is actual size. The help text gives a range of 0.1 to
        // 8.0.
        r.RegisterProperty("PDFViewer", "Zoom", TypeSymbol.Double, isSettable: false,
            description: "Magnification between 0.1 and 8.0. Assigning selects Custom zoom.");
        r.RegisterProperty("PDFViewer", "ZoomMode", TypeSymbol.PDFZoomMode, isSettable: false,
            description: "Custom, FitWidth (the default), or FitPage.");
        // The page index is zero-based: the first page is 0, and the value is -1 while no document
        // is loaded.
        r.RegisterProperty("PDFViewer", "PageIndex", TypeSymbol.Integer, isSettable: false,
            description: "The zero-based page index, or -1 without a loaded document.");
        r.RegisterProperty("PDFViewer", "PageCount", TypeSymbol.Integer, isSettable: true,
            description: "The loaded document's page count, or zero.");
        r.RegisterProperty("PDFViewer", "DocumentName", TypeSymbol.String, isSettable: true,
            description: "The display name of the current load attempt.");
        r.RegisterProperty("PDFViewer", "IsLoaded", TypeSymbol.Boolean, isSettable: true,
            description: "True after document metadata and its first page are prepared.");
        r.RegisterProperty("PDFViewer", "IsLoading", TypeSymbol.Boolean, isSettable: true,
            description: "True while a document is loading.");
        // EffectiveZoom reports the magnification actually applied, which can differ from Zoom
        // when a fit mode is in use.
        r.RegisterProperty("PDFViewer", "EffectiveZoom", TypeSymbol.Double, isSettable: true,
            description: "The applied magnification, or zero without a loaded document.");
        r.RegisterProperty("PDFViewer", "ErrorCode", TypeSymbol.PDFViewerError, isSettable: true,
            description: "The current load failure category, or None.");
        r.RegisterProperty("PDFViewer", "ErrorMessage", TypeSymbol.String, isSettable: true,
            description: "The current load failure explanation, or an empty string.");
        // Clear keeps the view settings such as the zoom mode and toolbar options, and drops only
        // the document and any load in progress.
        r.RegisterMethod("PDFViewer", "Clear", [], TypeSymbol.Void,
            description: "Releases the document and cancels pending loading, preserving view settings. Call for prompt document release; object finalisation is a fallback.");
        // The two Load entries share a name and differ only in their parameter lists. This one
        // takes no name and uses document.pdf.
        r.RegisterMethod("PDFViewer", "Load", [Param("document", TypeSymbol.MemoryBlock)],
            TypeSymbol.Void, description: "Loads an immutable snapshot, named document.pdf, of up to 16 MB and 1,000 pages.");
        // The name given here is limited to 128 characters, per the help text. The size and page
        // limits come from the description of the other overload.
        r.RegisterMethod("PDFViewer", "Load",
            [Param("document", TypeSymbol.MemoryBlock), Param("name", TypeSymbol.String)], TypeSymbol.Void,
            description: "Loads an immutable snapshot with a PDF file name of up to 128 characters.");
        r.RegisterMethod("PDFViewer", "LoadResource", [Param("resourceName", TypeSymbol.String)],
            TypeSymbol.Void, description: "Loads or reloads a project PDF file resource.");
        r.RegisterMethod("PDFViewer", "LoadFile", [Param("path", TypeSymbol.String)], TypeSymbol.Void,
            description: "Loads a local PDF file asynchronously.");
        r.RegisterEvent("PDFViewer", "DocumentLoaded", [], description: "The document and first page are prepared.");
        // The event carries both the error category and the message text, so a handler does not
        // need to read ErrorCode and ErrorMessage separately.
        r.RegisterEvent("PDFViewer", "LoadFailed",
            [Param("code", TypeSymbol.PDFViewerError), Param("message", TypeSymbol.String)],
            description: "A document could not be loaded. Encrypted documents report PasswordRequired.");
        r.RegisterEvent("PDFViewer", "PageChanged", [], description: "The current page changed.");
        r.RegisterEvent("PDFViewer", "ZoomChanged", [], description: "The configured or applied magnification changed.");
        // KeyDown and CharacterPressed are the only viewer events registered with a Boolean
        // result. A handler that returns True marks the input as handled.
        r.RegisterEvent("PDFViewer", "KeyDown", [Param("keyName", TypeSymbol.String)], TypeSymbol.Boolean, "Fired when a key is pressed while the viewer has focus. Return True to handle it.");
        // KeyUp has no result, so a handler cannot mark a release as handled.
        r.RegisterEvent("PDFViewer", "KeyUp", [Param("keyName", TypeSymbol.String)], description: "Fired when a key is released while the viewer has focus.");
        r.RegisterEvent("PDFViewer", "CharacterPressed", [Param("character", TypeSymbol.String)], TypeSymbol.Boolean, "Fired for text input while the viewer has focus. Return True to handle it.");
    }

}
