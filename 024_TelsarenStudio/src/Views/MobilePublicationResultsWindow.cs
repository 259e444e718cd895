/*
 * Shows the outcome of a TestFlight publication in a dialog. The constructor picks a heading, icon
 * and colour resource from the operation's phase and the result's flags. It then lays out version
 * and group details, the result message and a next-step hint chosen by phase, adds a reveal button
 * for each captured file path that is set, and pins a Close button under a scrolling body.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.MobilePublishing;
using System;
using System.Linq;

namespace Telsaren.Studio.Views;

internal sealed class MobilePublicationResultsWindow : Window
{
    internal MobilePublicationResultsWindow(MobilePublicationResult result)
    {
        Title = "Mobile Publication";
        Width = 600;
        Height = 520;
        MinWidth = 360;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var operation = result.Operation;
        // Arm order matters: the Failed, ReadyForTesting and Cancelled phases win over the Stopped
        // and ActionRequired flags. So a Failed result with Stopped set still reads as a failure,
        // and only a result with neither flag falls through to the processing message.
        var (heading, icon, tone) = operation.Phase switch
        {
            MobilePublicationPhase.Failed => ("Failed to publish to TestFlight", UiStatusIconKind.Error, "StatusErrorText"),
            MobilePublicationPhase.ReadyForTesting => ("Ready for testing", UiStatusIconKind.Success, "StatusSuccessText"),
            MobilePublicationPhase.Cancelled => ("TestFlight publication stopped", UiStatusIconKind.Neutral, "SecondaryText"),
            _ when result.Stopped => ("TestFlight publication stopped", UiStatusIconKind.Neutral, "SecondaryText"),
            _ when result.ActionRequired => ("Action needed for TestFlight", UiStatusIconKind.Warning, "StatusWarningText"),
            _ => ("Apple is processing your build", UiStatusIconKind.Pending, "SecondaryText"),
        };
        var panel = new StackPanel { Spacing = 12, Margin = new Thickness(0, 0, 0, 12) };
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10,
        };
        // The icon is created with a transparent brush and recoloured below from the tone
        // resource.
        var statusIcon = UiIconFactory.CreateStatusIcon(icon, Avalonia.Media.Brushes.Transparent, 24);
        statusIcon.Name = "MobilePublicationResultIcon";
        statusIcon.VerticalAlignment = VerticalAlignment.Top;
        statusIcon.Margin = new Thickness(0, 2, 0, 0);
        // Each Shape that already has a stroke or fill is bound to the tone resource, so it
        // follows theme changes. A shape whose Stroke or Fill is null stays unpainted on that
        // property.
        foreach (var shape in statusIcon.GetVisualDescendants().OfType<Shape>())
        {
            if (shape.Stroke is not null)
                shape.Bind(Shape.StrokeProperty, shape.GetResourceObservable(tone));
            if (shape.Fill is not null)
                shape.Bind(Shape.FillProperty, shape.GetResourceObservable(tone));
        }
        header.Children.Add(statusIcon);

        var title = new TextBlock
        {
            Name = "MobilePublicationResultHeading",
            Text = heading,
            FontSize = 20,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        Grid.SetColumn(title, 1);
        header.Children.Add(title);
        panel.Children.Add(header);
        // A null group shows the "No TestFlight group" placeholder rather than an empty name.
        panel.Children.Add(new TextBlock
        {
            Text = $"Version: {operation.MarketingVersion} ({operation.BuildNumber})\nTestFlight group: {operation.Group?.Name ?? "No TestFlight group"}",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            Name = "MobilePublicationResultStatus",
            Text = result.Message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        // This choice uses only the phase, so stopped, action-needed and still-processing results
        // all share the default "resume" hint.
        panel.Children.Add(new TextBlock
        {
            Name = "MobilePublicationResultNextStep",
            Text = operation.Phase switch
            {
                MobilePublicationPhase.Failed => "Fix the reported problems, then use Publish to start a new publication. The failed publication and its captured files are retained.",
                MobilePublicationPhase.ReadyForTesting => "Open TestFlight on your iPhone or iPad to install this build.",
                MobilePublicationPhase.Cancelled => "Use Publish to start a new publication when you are ready. Captured files are retained.",
                _ => "Use Publish to resume this publication. Its captured source, build number and testing group are retained.",
            },
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });

        var actions = new WrapPanel
        {
            Name = "MobilePublicationResultFiles",
            Orientation = Avalonia.Layout.Orientation.Horizontal,
        };
        // Only non-null paths get a button, and the panel is added even when none do. Each lambda
        // captures its own iteration's path.
        foreach (var (name, path) in new[]
        {
            ("Captured source", operation.SnapshotPath),
            ("Signed IPA", operation.IpaPath),
            ("Xcode archive", operation.ArchivePath),
            ("Crash-report symbols", operation.SymbolsPath),
        })
        {
            if (path is null)
                continue;
            var button = new Button { Content = "Show " + name, Margin = new Thickness(0, 0, 8, 8) };
            button.Click += (_, _) => FileSystemRevealService.RevealItem(path);
            actions.Children.Add(button);
        }
        panel.Children.Add(actions);
        // The star row gives the scrolling body the spare height, and the auto row keeps Close
        // visible below it.
        var root = new Grid { Margin = new Thickness(16) };
        root.RowDefinitions = new RowDefinitions("*,Auto");
        // Disabling horizontal scrolling makes the wrapped text blocks wrap at the window width
        // instead of growing sideways.
        root.Children.Add(new ScrollViewer
        {
            Name = "MobilePublicationResultBody",
            Content = panel,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });
        var close = new Button
        {
            Name = "MobilePublicationResultClose",
            Content = "Close",
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        close.Click += (_, _) => Close();
        Grid.SetRow(close, 1);
        root.Children.Add(close);
        Content = root;
    }
}
