using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Provides built-in standard library type metadata.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers the desktop PDF viewer: its base type, properties, load methods and events, plus
    /// the two enumerations its members use.
    /// </summary>
    private static void RegisterDesktopPdfViewerMembers(BuiltInTypeRegistry r)
    {
        // ZoomMode, ErrorCode and LoadFailed use the PDFZoomMode and PDFViewerError types, so
        // their members are registered together with the viewer.
        RegisterPDFZoomModeMembers(r);
        RegisterPDFViewerErrorMembers(r);

        r.SetTypeBaseName("PDFViewer", "Control");
        r.RegisterMethod("PDFViewer", "Constructor", [], TypeSymbol.PDFViewer, false,
            "Creates an empty desktop PDF viewer.");
        // The two flags follow the isReadOnly, isStatic order named in the calendar registrations,
        // so false, false makes an assignable instance property.
        r.RegisterProperty("PDFViewer", "ResourceName", TypeSymbol.String, false, false,
            "The project-relative PDF resource. Assign an empty string to clear the document.");
        r.RegisterProperty("PDFViewer", "ShowToolbar", TypeSymbol.Boolean, false, false,
            "Shows page navigation, zoom and Save Copy controls. Defaults to True.");
        r.RegisterProperty("PDFViewer", "ShowDownloadButton", TypeSymbol.Boolean, false, false,
            "Shows the toolbar Save Copy action. Defaults to True.");
        // Zoom and ZoomMode are coupled: assigning Zoom selects Custom mode, and ZoomChanged
        // covers both the configured and the applied magnification.
        r.RegisterProperty("PDFViewer", "Zoom", TypeSymbol.Double, false, false,
            "Magnification between 0.1 and 8.0. Assigning selects Custom zoom.");
        r.RegisterProperty("PDFViewer", "ZoomMode", TypeSymbol.PDFZoomMode, false, false,
            "Custom, FitWidth (the default), or FitPage.");
        // Without a loaded document the text promises PageIndex -1, PageCount zero and
        // EffectiveZoom zero. These sentinel values are part of the documented contract.
        r.RegisterProperty("PDFViewer", "PageIndex", TypeSymbol.Integer, false, false,
            "The zero-based page index, or -1 without a loaded document.");
        // From here to ErrorMessage the read-only flag is true, so these members report state and
        // cannot be assigned.
        r.RegisterProperty("PDFViewer", "PageCount", TypeSymbol.Integer, true, false,
            "The loaded document's page count, or zero.");
        r.RegisterProperty("PDFViewer", "DocumentName", TypeSymbol.String, true, false,
            "The display name of the current load attempt.");
        r.RegisterProperty("PDFViewer", "IsLoaded", TypeSymbol.Boolean, true, false,
            "True after document metadata and its first page are prepared.");
        r.RegisterProperty("PDFViewer", "IsLoading", TypeSymbol.Boolean, true, false,
            "True while a document is loading.");
        r.RegisterProperty("PDFViewer", "EffectiveZoom", TypeSymbol.Double, true, false,
            "The applied magnification, or zero without a loaded document.");
        r.RegisterProperty("PDFViewer", "ErrorCode", TypeSymbol.PDFViewerError, true, false,
            "The current load failure category, or None.");
        r.RegisterProperty("PDFViewer", "ErrorMessage", TypeSymbol.String, true, false,
            "The current load failure explanation, or an empty string.");

        // Clear drops the document and any pending load but keeps view settings. Finalisation
        // releases the document only as a fallback.
        r.RegisterMethod("PDFViewer", "Clear", [], TypeSymbol.Void, false,
            "Releases the document and cancels pending loading, preserving view settings. Call for prompt document release; object finalisation is a fallback.");
        r.RegisterMethod("PDFViewer", "Load", [Param("document", TypeSymbol.MemoryBlock, false, false)], TypeSymbol.Void, false,
            "Loads an immutable snapshot, named document.pdf, of up to 16 MB and 1,000 pages.");
        // This overload shares the name Load and differs only by the extra name parameter. The
        // one-argument form documents document.pdf as its name and the 16 MB and 1,000-page
        // limits.
        r.RegisterMethod("PDFViewer", "Load", [Param("document", TypeSymbol.MemoryBlock, false, false), Param("name", TypeSymbol.String, false, false)],
            TypeSymbol.Void, false,
            "Loads an immutable snapshot with a PDF file name of up to 128 characters.");
        r.RegisterMethod("PDFViewer", "LoadResource", [Param("resourceName", TypeSymbol.String, false, false)], TypeSymbol.Void, false,
            "Loads or reloads a project PDF file resource.");
        r.RegisterMethod("PDFViewer", "LoadFile", [Param("path", TypeSymbol.String, false, false)], TypeSymbol.Void, false,
            "Loads a local PDF file asynchronously.");

        r.RegisterEvent("PDFViewer", "DocumentLoaded", [], null,
            "The document and first page are prepared.");
        r.RegisterEvent("PDFViewer", "LoadFailed", [Param("code", TypeSymbol.PDFViewerError, false, false), Param("message", TypeSymbol.String, false, false)],
            null, "A document could not be loaded. Encrypted documents report PasswordRequired.");
        r.RegisterEvent("PDFViewer", "PageChanged", [],
            null, "The current page changed.");
        r.RegisterEvent("PDFViewer", "ZoomChanged", [],
            null, "The configured or applied magnification changed.");
        // The fourth argument is the handler's result type. Boolean lets a script report the key
        // as handled, while null marks events whose handlers return nothing.
        r.RegisterEvent("PDFViewer", "KeyDown", [Param("keyName", TypeSymbol.String, false, false)],
            TypeSymbol.Boolean, "Fired when a key is pressed while the viewer has focus. Return True to handle it.");
        r.RegisterEvent("PDFViewer", "KeyUp", [Param("keyName", TypeSymbol.String, false, false)],
            null, "Fired when a key is released while the viewer has focus.");
        r.RegisterEvent("PDFViewer", "CharacterPressed", [Param("character", TypeSymbol.String, false, false)],
            TypeSymbol.Boolean, "Fired for text input while the viewer has focus. Return True to handle it.");
    }
    /// <summary>
    /// Registers the eight ChartType values.
    /// </summary>
    private static void RegisterChartTypeMembers(BuiltInTypeRegistry r)
    {
        // Each chart kind is a static read-only property typed as ChartType itself, so the values
        // are reached as ChartType.Bar and so on.
        r.RegisterProperty("ChartType", "Bar", TypeSymbol.ChartType, isReadOnly: true, isStatic: true, "Vertical bar chart.");
        r.RegisterProperty("ChartType", "HorizontalBar", TypeSymbol.ChartType, isReadOnly: true, isStatic: true, "Horizontal bar chart.");
        r.RegisterProperty("ChartType", "Line", TypeSymbol.ChartType, isReadOnly: true, isStatic: true, "Line chart with markers.");
        r.RegisterProperty("ChartType", "Pie", TypeSymbol.ChartType, isReadOnly: true, isStatic: true, "Pie chart.");
        r.RegisterProperty("ChartType", "Doughnut", TypeSymbol.ChartType, isReadOnly: true, isStatic: true, "Doughnut chart (pie with centre hole).");
        r.RegisterProperty("ChartType", "Scatter", TypeSymbol.ChartType, isReadOnly: true, isStatic: true, "Scatter plot.");
        r.RegisterProperty("ChartType", "StackedBar", TypeSymbol.ChartType, isReadOnly: true, isStatic: true, "Vertical bar chart stacking each series as a coloured segment of one bar per category.");
        r.RegisterProperty("ChartType", "StackedHorizontalBar", TypeSymbol.ChartType, isReadOnly: true, isStatic: true, "Horizontal bar chart stacking each series as a coloured segment of one bar per category.");
    }
    /// <summary>
    /// Registers the Calendar control together with the CalendarItem appointment type it holds.
    /// </summary>
    private static void RegisterCalendarMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("Calendar", "Constructor", [], TypeSymbol.Calendar, false,
            "Creates a new scheduler-style calendar control.");
        r.RegisterProperty("Calendar", "SelectedDate", TypeSymbol.DateTime, isReadOnly: true, isStatic: false, "The currently selected date.");
        r.RegisterProperty("Calendar", "DisplayDate", TypeSymbol.DateTime, isReadOnly: true, isStatic: false, "The date anchoring the currently visible period.");
        r.RegisterProperty("Calendar", "DisplayDateStart", TypeSymbol.DateTime, isReadOnly: true, isStatic: false, "The earliest date that can be displayed or selected.");
        r.RegisterProperty("Calendar", "DisplayDateEnd", TypeSymbol.DateTime, isReadOnly: true, isStatic: false, "The latest date that can be displayed or selected.");
        r.RegisterProperty("Calendar", "Locale", TypeSymbol.Locale, isReadOnly: true, isStatic: false, "The locale used for calendar date, time, and built-in scheduler text formatting.");
        // The 0 to 6 numbering, with Sunday first, matches System.DayOfWeek.
        r.RegisterProperty("Calendar", "FirstDayOfWeek", TypeSymbol.Integer, isReadOnly: true, isStatic: false, "The first day of the week, where 0 is Sunday and 6 is Saturday.");
        r.RegisterProperty("Calendar", "IsTodayHighlighted", TypeSymbol.Boolean, isReadOnly: true, isStatic: false, "Whether today is highlighted. Default True.");
        r.RegisterProperty("Calendar", "ViewMode", TypeSymbol.CalendarViewMode, isReadOnly: true, isStatic: false, "The visible calendar mode. Use CalendarViewMode.Month, CalendarViewMode.Week, or CalendarViewMode.Day.");
        r.RegisterProperty("Calendar", "ShowWeekends", TypeSymbol.Boolean, isReadOnly: true, isStatic: false, "Whether week and day views include weekend days. Default True.");
        r.RegisterProperty("Calendar", "WorkDayStartHour", TypeSymbol.Integer, isReadOnly: true, isStatic: false, "The first visible work-day hour in week/day timed grids. Default 8.");
        // The end hour is exclusive. With the defaults 8 and 18 the timed grid shows ten hours,
        // 8:00 to 17:59, which at 30-minute slots gives 20 selectable rows.
        r.RegisterProperty("Calendar", "WorkDayEndHour", TypeSymbol.Integer, isReadOnly: true, isStatic: false, "The hour after the last visible work-day hour in week/day timed grids. Default 18.");
        r.RegisterProperty("Calendar", "TimeSlotMinutes", TypeSymbol.Integer, isReadOnly: true, isStatic: false, "The selectable time slot length in minutes. Default 30.");
        r.RegisterProperty("Calendar", "ShowTimeIndicator", TypeSymbol.Boolean, isReadOnly: true, isStatic: false, "Whether week and day views draw the current time indicator. Default True.");
        r.RegisterMethod("Calendar", "AddItem", [Param("item", TypeSymbol.CalendarItem, false, false)], TypeSymbol.Void, false,
            "Adds an appointment item to the calendar.");
        r.RegisterMethod("Calendar", "RemoveItem", [Param("item", TypeSymbol.CalendarItem, false, false)], TypeSymbol.Void, false,
            "Removes an appointment item from the calendar.");
        r.RegisterMethod("Calendar", "RemoveAllItems", [], TypeSymbol.Void, false,
            "Removes all appointment items from the calendar.");
        r.RegisterMethod("Calendar", "Items", [], TypeSymbol.Array, false,
            "Returns the appointment items currently held by the calendar.");
        // Coordinates are relative to the calendar and only visible items can be hit. A point over
        // no item yields Nothing.
        r.RegisterMethod("Calendar", "ItemAtPoint", [Param("x", TypeSymbol.Double, false, false), Param("y", TypeSymbol.Double, false, false)], TypeSymbol.CalendarItem, false,
            "Returns the visible appointment item at coordinates relative to the calendar, or Nothing.");
        r.RegisterMethod("Calendar", "GoToToday", [], TypeSymbol.Void, false,
            "Sets DisplayDate and SelectedDate to today.");
        r.RegisterMethod("Calendar", "NextPeriod", [], TypeSymbol.Void, false,
            "Moves DisplayDate to the next month, week, or day based on ViewMode.");
        r.RegisterMethod("Calendar", "PreviousPeriod", [], TypeSymbol.Void, false,
            "Moves DisplayDate to the previous month, week, or day based on ViewMode.");
        r.RegisterMethod("Calendar", "ToPicture", [], TypeSymbol.Picture, false,
            "Returns a picture of the displayed month, week, or day, including all configured work hours in week and day views.");

        r.RegisterEvent("Calendar", "DatePressed", [Param("date", TypeSymbol.DateTime, false, false)], null,
            "Fired when the user clicks a date.");
        r.RegisterEvent("Calendar", "TimeSlotPressed", [Param("startTime", TypeSymbol.DateTime, false, false), Param("endTime", TypeSymbol.DateTime, false, false)], null,
            "Fired when the user clicks an empty time slot in week or day view.");
        r.RegisterEvent("Calendar", "ItemPressed", [Param("item", TypeSymbol.CalendarItem, false, false)], null,
            "Fired when the user clicks an appointment item.");
        // This event carries no argument, so handlers read SelectedDate. DisplayDateChanged, by
        // contrast, passes the new date.
        r.RegisterEvent("Calendar", "SelectionChanged", [], null,
            "Fired when SelectedDate changes.");
        r.RegisterEvent("Calendar", "DisplayDateChanged", [Param("date", TypeSymbol.DateTime, false, false)], null,
            "Fired when the visible period changes.");
        r.RegisterEvent("Calendar", "ViewModeChanged", [], null,
            "Fired when ViewMode changes.");

        r.RegisterMethod("CalendarItem", "Constructor", [], TypeSymbol.CalendarItem, false,
            "Creates a new calendar appointment item.");
        r.RegisterProperty("CalendarItem", "Title", TypeSymbol.String, isReadOnly: true, isStatic: false, "The item title.");
        r.RegisterProperty("CalendarItem", "StartDate", TypeSymbol.DateTime, isReadOnly: true, isStatic: false, "The inclusive item start date and time.");
        // Because the end is exclusive, an item from 9:00 to 10:00 and one from 10:00 to 11:00
        // touch without overlapping.
        r.RegisterProperty("CalendarItem", "EndDate", TypeSymbol.DateTime, isReadOnly: true, isStatic: false, "The exclusive item end date and time.");
        r.RegisterProperty("CalendarItem", "AllDay", TypeSymbol.Boolean, isReadOnly: true, isStatic: false, "Whether the item is shown in the all-day strip.");
        r.RegisterProperty("CalendarItem", "Colour", TypeSymbol.Colour, isReadOnly: true, isStatic: false, "The item background colour.");
        r.RegisterProperty("CalendarItem", "TextColour", TypeSymbol.Colour, isReadOnly: true, isStatic: false, "The item text colour.");
        r.RegisterProperty("CalendarItem", "Tag", TypeSymbol.Object, isReadOnly: true, isStatic: false, "Application-owned data associated with the item.");
    }
}
