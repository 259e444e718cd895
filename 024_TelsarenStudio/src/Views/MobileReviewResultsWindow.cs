/*
 * Shows one MobileReviewResult in a fixed window built entirely in the constructor: a heading
 * picked by ActionRequired, the message as selectable text, and a version and build line read from
 * result.Operation. The content is set only once, so later changes to the result are not
 * reflected, and the only action offered is closing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Telsaren.Studio.Services.MobilePublishing;

namespace Telsaren.Studio.Views;

/// <summary>
/// Read-only summary of one App Review operation, built in code as the publication summary is: its
/// outcome, the message and the version and build it concerns.
/// </summary>
internal sealed class MobileReviewResultsWindow : Window
{
    internal MobileReviewResultsWindow(MobileReviewResult result)
    {
        Title = "App Review";
        Width = 520;
        Height = 320;
        MinWidth = 360;
        MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Spacing = 12, Margin = new Thickness(20) };
        // ActionRequired true gives the action-needed heading; false gives the sent heading.
        panel.Children.Add(new TextBlock
        {
            Name = "MobileReviewResultHeading",
            Text = result.ActionRequired ? "Action needed for App Review" : "Sent to App Review",
            FontSize = 20,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        panel.Children.Add(new SelectableTextBlock
        {
            Name = "MobileReviewResultMessage",
            Text = result.Message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"Version {result.Operation.Version} (build {result.Operation.BuildNumber})",
            Classes = { "SecondaryText" },
        });
        // IsDefault and IsCancel together make both Enter and Escape press this button, so either
        // key closes the window.
        var close = new Button { Name = "MobileReviewResultClose", Content = "Close", HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        close.Click += (_, _) => Close();
        var layout = new DockPanel();
        // The button is added first and docked at the bottom, so the ScrollViewer added last fills
        // the rest; only the text scrolls and Close stays visible.
        DockPanel.SetDock(close, Dock.Bottom);
        close.Margin = new Thickness(20, 0, 20, 20);
        layout.Children.Add(close);
        layout.Children.Add(new ScrollViewer { Content = panel });
        Content = layout;
    }
}
