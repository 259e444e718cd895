using Avalonia.Controls;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Stand-in for the desktop Calendar scheduler view, which the project does not hold: it shows
/// the month of Avalonia's Calendar. The Studio's theme preview is its only user.
/// </summary>
internal sealed class CalendarSchedulerControl : Border
{
    public CalendarSchedulerControl()
    {
        Child = new Calendar();
    }
}
