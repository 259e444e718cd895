/*
 * Describes, for the compiler's built-in type registry, the eight ChartType values and the members
 * of the Calendar control and its CalendarItem appointments, so script code using them can be
 * checked against names, types and descriptions. Each Register call adds one entry keyed by type
 * name and member name, and nothing is computed. The two methods do not depend on each other.
 * Calendar's members fall into three groups: settings read as properties, commands such as AddItem
 * and NextPeriod, and events whose parameter lists fix what a handler receives. CalendarItem is
 * registered in the same method, and Calendar's item methods and events take or return it.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Provides built-in standard library type metadata.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers the eight ChartType values.
    /// </summary>
    private static void RegisterChartTypeMembers(BuiltInTypeRegistry r)
    {
        // Each chart kind is a static read-only property typed as ChartType itself, so the values
        // are reached as ChartType.Bar and so on.
        r.RegisterProperty("ChartType", "Bar", TypeSymbol.ChartType, isReadOnly: true, isStatic: true, "Vertical bar chart.");
        // The two stacked variants at the end stack every series inside one bar per category, so a
        // chart with three series and four categories draws four bars of three segments each.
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
        // The constructor is registered as a method named Constructor that takes no parameters and
        // returns a Calendar, the same shape every type in this document uses.
        r.RegisterMethod("Calendar", "Constructor", [], TypeSymbol.Calendar, false,
            "Creates a new scheduler-style calendar control.");
        // SelectedDate and DisplayDate are kept apart. DisplayDate anchors which month, week or
        // day is on screen, and SelectedDate is the chosen date that SelectionChanged handlers
        // read.
        r.RegisterProperty("Calendar", "SelectedDate", TypeSymbol.DateTime, isReadOnly: true, isStatic: false, "The currently selected date.");
        r.RegisterProperty("Calendar", "DisplayDate", TypeSymbol.DateTime, isReadOnly: true, isStatic: false, "The date anchoring the currently visible period.");
        // Together with DisplayDateEnd this sets the span of dates the control may show or select.
        r.RegisterProperty("Calendar", "DisplayDateStart", TypeSymbol.DateTime, isReadOnly: true, isStatic: false, "The earliest date that can be displayed or selected.");
        r.RegisterProperty("Calendar", "DisplayDateEnd", TypeSymbol.DateTime, isReadOnly: true, isStatic: false, "The latest date that can be displayed or selected.");
        r.RegisterProperty("Calendar", "Locale", TypeSymbol.Locale, isReadOnly: true, isStatic: false, "The locale used for calendar date, time, and built-in scheduler text formatting.");
        // The 0 to 6 numbering, with Sunday first, matches System.DayOfWeek.
        r.RegisterProperty("Calendar", "FirstDayOfWeek", TypeSymbol.Integer, isReadOnly: true, isStatic: false, "The first day of the week, where 0 is Sunday and 6 is Saturday.");
        r.RegisterProperty("Calendar", "IsTodayHighlighted", TypeSymbol.Boolean, isReadOnly: true, isStatic: false, "Whether today is highlighted. Default True.");
        // ViewMode sets the step of NextPeriod and PreviousPeriod. The weekend, work-hour,
        // slot-length and time-indicator settings below are described only for week and day views.
        r.RegisterProperty("Calendar", "ViewMode", TypeSymbol.CalendarViewMode, isReadOnly: true, isStatic: false, "The visible calendar mode. Use CalendarViewMode.Month, CalendarViewMode.Week, or CalendarViewMode.Day.");
        r.RegisterProperty("Calendar", "ShowWeekends", TypeSymbol.Boolean, isReadOnly: true, isStatic: false, "Whether week and day views include weekend days. Default True.");
        r.RegisterProperty("Calendar", "WorkDayStartHour", TypeSymbol.Integer, isReadOnly: true, isStatic: false, "The first visible work-day hour in week/day timed grids. Default 8.");
        // The end hour is exclusive. With the defaults 8 and 18 the timed grid shows ten hours,
        // 8:00 to 17:59, which at 30-minute slots gives 20 selectable rows.
        r.RegisterProperty("Calendar", "WorkDayEndHour", TypeSymbol.Integer, isReadOnly: true, isStatic: false, "The hour after the last visible work-day hour in week/day timed grids. Default 18.");
        // Over the default ten-hour span, a slot length of 60 gives 10 rows and a length of 15
        // gives 40.
        r.RegisterProperty("Calendar", "TimeSlotMinutes", TypeSymbol.Integer, isReadOnly: true, isStatic: false, "The selectable time slot length in minutes. Default 30.");
        r.RegisterProperty("Calendar", "ShowTimeIndicator", TypeSymbol.Boolean, isReadOnly: true, isStatic: false, "Whether week and day views draw the current time indicator. Default True.");
        r.RegisterMethod("Calendar", "AddItem", [Param("item", TypeSymbol.CalendarItem, false, false)], TypeSymbol.Void, false,
            "Adds an appointment item to the calendar.");
        r.RegisterMethod("Calendar", "RemoveItem", [Param("item", TypeSymbol.CalendarItem, false, false)], TypeSymbol.Void, false,
            "Removes an appointment item from the calendar.");
        r.RegisterMethod("Calendar", "RemoveAllItems", [], TypeSymbol.Void, false,
            "Removes all appointment items from the calendar.");
        // Items takes no arguments and is declared with the plain Array symbol, not an array typed
        // by CalendarItem of the kind TypeSymbol.ArrayOf builds for Shell's arguments.
        r.RegisterMethod("Calendar", "Items", [], TypeSymbol.Array, false,
            "Returns the appointment items currently held by the calendar.");
        // Coordinates are relative to the calendar and only visible items can be hit. A point over
        // no item yields Nothing.
        r.RegisterMethod("Calendar", "ItemAtPoint", [Param("x", TypeSymbol.Double, false, false), Param("y", TypeSymbol.Double, false, false)], TypeSymbol.CalendarItem, false,
            "Returns the visible appointment item at coordinates relative to the calendar, or Nothing.");
        // GoToToday moves both dates at once. NextPeriod and PreviousPeriod move only DisplayDate,
        // by one month, week or day depending on ViewMode.
        r.RegisterMethod("Calendar", "GoToToday", [], TypeSymbol.Void, false,
            "Sets DisplayDate and SelectedDate to today.");
        r.RegisterMethod("Calendar", "NextPeriod", [], TypeSymbol.Void, false,
            "Moves DisplayDate to the next month, week, or day based on ViewMode.");
        r.RegisterMethod("Calendar", "PreviousPeriod", [], TypeSymbol.Void, false,
            "Moves DisplayDate to the previous month, week, or day based on ViewMode.");
        // In week and day views the picture spans every configured work hour, which is ten hours
        // with the defaults 8 and 18.
        r.RegisterMethod("Calendar", "ToPicture", [], TypeSymbol.Picture, false,
            "Returns a picture of the displayed month, week, or day, including all configured work hours in week and day views.");

        // Events are registered with null in the fourth position, and their parameter lists give
        // what a handler receives. DatePressed passes the clicked date, and TimeSlotPressed passes
        // a start and an end time for the pressed slot.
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
        // Like SelectionChanged, ViewModeChanged carries no argument, so a handler reads ViewMode
        // to learn the new mode.
        r.RegisterEvent("Calendar", "ViewModeChanged", [], null,
            "Fired when ViewMode changes.");

        // A script constructs a CalendarItem and passes it to AddItem or RemoveItem, and gets one
        // back from ItemPressed and ItemAtPoint.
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
        // Tag is typed Object, so any value can be kept with the item, such as a key linking it
        // back to application records.
        r.RegisterProperty("CalendarItem", "Tag", TypeSymbol.Object, isReadOnly: true, isStatic: false, "Application-owned data associated with the item.");
    }
}
