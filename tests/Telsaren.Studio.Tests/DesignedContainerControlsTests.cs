/*
 * Lays out a desktop Window1 directly in XML with view and container controls, some of which hold
 * child controls. It compiles the solution for Run and executes it on a VM with the desktop
 * classes on a background thread. The test checks which Avalonia control each designed control
 * becomes, including where hosted children end up. It then presses Button1, whose handler reads
 * several control properties into Label1. The dispatcher is pumped throughout, and closing the
 * window ends the VM thread before the test asserts no VM error.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Models;
using Telsaren.VM;

namespace Telsaren.Studio.Tests;

/// <summary>A designed window holding the designer's view and container controls, compiled as the Studio's Run does and run on the desktop classes.</summary>
public sealed class DesignedContainerControlsTests
{
    [AvaloniaFact]
    public void ADesignedWindowShowsItsViewAndContainerControlsWithTheirHostedChildren()
    {
        var solution = SolutionFactory.CreateNew("Desk", ProjectType.Desktop);
        var project = solution.Projects[0];
        var window1 = project.Sources.First(source => source.Name == "Window1");
        // TabPanel and PagePanel place children by index, while ScrollBox and Splitter take them
        // directly. &#10; is a newline inside the attribute, so the tabs start as One and Two, and
        // Button1 sits at y 300 inside a ScrollBox 100 high.
        window1.Layout = """
            <Window width="900" height="700" title="Window1">
              <Label name="Label1" x="10" y="10" width="400" height="24" text="Label" />
              <ImageViewer name="ImageViewer1" x="10" y="40" width="80" height="80" />
              <TabPanel name="TabPanel1" x="100" y="40" width="300" height="150" initialTabs="One&#10;Two">
                <Tab index="1"><Label name="TabLabel" x="10" y="10" width="100" height="24" text="On two" /></Tab>
              </TabPanel>
              <ScrollBox name="ScrollBox1" x="420" y="40" width="200" height="100">
                <Button name="Button1" x="10" y="300" width="100" height="30" text="Go" />
              </ScrollBox>
              <PagePanel name="PagePanel1" x="640" y="40" width="200" height="100" initialPanelCount="2">
                <Panel index="1"><CheckBox name="PageCheck" x="10" y="10" width="100" height="24" text="Page two" /></Panel>
              </PagePanel>
              <DateTimePicker name="DateTimePicker1" x="10" y="200" width="200" height="32" />
              <TimePicker name="TimePicker1" x="220" y="200" width="240" height="32" />
              <Calendar name="Calendar1" x="10" y="240" width="240" height="240" />
              <ColourPicker name="ColourPicker1" x="260" y="240" width="120" height="32" />
              <SegmentedButton name="SegmentedButton1" x="400" y="240" width="240" height="34" segments="[{&quot;text&quot;:&quot;Left&quot;},{&quot;text&quot;:&quot;Right&quot;}]" />
              <Splitter name="Splitter1" x="400" y="300" width="300" height="150">
                <TextField name="LeftField" x="0" y="0" width="100" height="30" />
                <TextField name="RightField" x="0" y="0" width="100" height="30" />
              </Splitter>
            </Window>
            """;
        // PageCheck_Opening runs for a control on the second page, and the test waits for it.
        // Button1_Pressed sets a picture and an hour, then writes values read back from four
        // controls into the label.
        window1.Code = """
            Class Window1 Inherits Window
            Sub PageCheck_Opening()
              PageCheck.Text = "Opened"
            End Sub
            Sub Button1_Pressed()
              ImageViewer1.Image = New Picture(16, 16)
              TimePicker1.Hour = 9
              Label1.Text = TabPanel1.TabCaption(1) + " " + $"{SegmentedButton1.SegmentCount} {TimePicker1.Hour} {PagePanel1.PanelCount}"
            End Sub
            End Class
            """;

        var compiled = solution.CompileProject(project, CompilationTarget.Run);
        Assert.True(compiled.Errors.Count == 0, string.Join("\n", compiled.Errors.Select(error => $"{error.File}({error.Line}): {error.Message}")));
        var vm = new VM.VM();
        StdLibRegistry.Register(vm);
        StdLibDesktopRegistry.Register(vm);
        var thread = new Thread(() => vm.Execute(new TelsarenClosure(compiled.Function!))) { IsBackground = true };
        thread.Start();

        // A VM error fails the test at once through an xUnit exception; otherwise the first
        // visible window is returned.
        var window = PumpUntil(() => vm.LastError is { } error ? throw new Xunit.Sdk.XunitException(error.ToString())
            : WindowMethods.OpenWindows(vm).FirstOrDefault() is { AvaloniaWindow.IsVisible: true } open ? open : null);
        // Surface children follow the layout's top-level order, from Label1 at 0 to Splitter1 at
        // 10; hosted children are not among them.
        var controls = window.Surface.Children;
        var image = Assert.IsType<Image>(Assert.IsType<Border>(controls[1]).Child);
        var tabs = Assert.IsType<TabControl>(controls[2]);
        Assert.Equal(["One", "Two"], tabs.Items.OfType<TabItem>().Select(tab => tab.Header));
        // The second tab's content is a Canvas whose only child is TabLabel, shown as a Border.
        Assert.IsType<Border>(Assert.IsType<Canvas>(((TabItem)tabs.Items[1]!).Content).Children.Single());
        var button = Assert.IsType<Button>(Assert.IsType<Canvas>(Assert.IsType<ScrollViewer>(controls[3]).Content).Children.Single());
        // PagePanel1 becomes a Grid whose Children[1] is the second page's Canvas, holding
        // PageCheck.
        var pageCheck = Assert.IsType<CheckBox>(Assert.IsType<Canvas>(Assert.IsType<Grid>(controls[4]).Children[1]).Children.Single());
        // Waits until PageCheck_Opening has set the checkbox text.
        PumpUntil(() => pageCheck.Content as string == "Opened" ? pageCheck : null);
        Assert.IsType<CalendarDatePicker>(controls[5]);
        Assert.IsType<TimePicker>(controls[6]);
        // Calendar1 sits in a Viewbox, as the first child of the Panel the Viewbox wraps.
        Assert.IsType<Calendar>(Assert.IsType<Panel>(Assert.IsType<Viewbox>(controls[7]).Child).Children[0]);
        Assert.IsType<ColorPicker>(controls[8]);
        Assert.IsType<SegmentedButtonView>(controls[9]);
        // Splitter1 becomes a three-child Grid: a left Panel, a GridSplitter and a right Panel,
        // each Panel holding one text field.
        var splitter = Assert.IsType<Grid>(controls[10]);
        Assert.IsType<TextBox>(Assert.IsType<Panel>(splitter.Children[0]).Children.Single());
        Assert.IsType<GridSplitter>(splitter.Children[1]);
        Assert.IsType<TextBox>(Assert.IsType<Panel>(splitter.Children[2]).Children.Single());

        var label = Assert.IsType<TextBlock>(Assert.IsType<Border>(controls[0]).Child);
        // Raising Click directly runs Button1_Pressed without any pointer input.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Two is TabCaption(1), 2 is the number of segments in the segments attribute, 9 is the
        // hour just set, and 2 comes from initialPanelCount.
        PumpUntil(() => label.Text == "Two 2 9 2" ? label : null);
        // The width of 16 comes from the New Picture(16, 16) the handler assigned.
        Assert.Equal(16, image.Source!.Size.Width);

        window.AvaloniaWindow!.Close();
        PumpUntil(() => thread.Join(0) ? window : null);
        Assert.Null(vm.LastError);
    }

    private static T PumpUntil<T>(Func<T?> probe) where T : class
    {
        // Pumps UI jobs and probes every 10 ms for up to 30 seconds, returning the first non-null
        // result or throwing TimeoutException.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } found) return found;
            Thread.Sleep(10);
        }
        throw new TimeoutException("The desktop app did not get there in time.");
    }
}
