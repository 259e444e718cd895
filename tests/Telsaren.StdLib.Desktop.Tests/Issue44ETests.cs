using Avalonia.Headless.XUnit;

namespace Telsaren.StdLib.Desktop.Tests;

/// <summary>Issue 44: a desktop notification made with its title alone.</summary>
public sealed class Issue44ETests
{
    [AvaloniaFact]
    public void ANotificationMadeWithItsTitleReportsThatTitleAndNoMessageOrTag()
    {
        var output = Issue26Tests.RunApp("""
            Var note As New DesktopNotification("Saved")
            Print($"{note.Title}|{note.Message}|{note.Tag}")
            """);

        Assert.Equal(["Saved||"], output);
    }
}
