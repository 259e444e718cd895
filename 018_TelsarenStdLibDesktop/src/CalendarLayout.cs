/*
 * Holds an immutable pair: a strip height and a visible row count.
 */
namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Neither value is validated; record equality compares both fields.
/// </summary>
internal readonly record struct CalendarAllDayLayout(double StripHeight, int VisibleRows);
