/*
 * Runs a short script under the headless Avalonia test runner and checks that a notification made
 * from a title alone leaves its message and tag empty.
 */
using Avalonia.Headless.XUnit;

namespace Telsaren.StdLib.Desktop.Tests;

/// <summary>A desktop notification made with its title alone.</summary>
public sealed class DesktopNotificationTests
{
    [AvaloniaFact]
    public void ANotificationMadeWithItsTitleReportsThatTitleAndNoMessageOrTag()
    {
        var output = DesktopClassTests.RunApp("""
            Var note As New DesktopNotification("Saved")
            Print($"{note.Title}|{note.Message}|{note.Tag}")
            """);

        // Both empty properties print as nothing, so the two separators sit together after the
        // title.
        Assert.Equal(["Saved||"], output);
    }
}
