/*
 * Tests that each rich control (chart, radial gauge, tag field, popup menu, Markdown viewer,
 * calendar and image viewer) works once it is placed from the designer's library into a Desktop
 * window. The `Run` helper builds the window, compiles it and starts the programme. Each test's
 * handler code then acts on the running control: on `Opening`, on a value change, or on simulated
 * input from the test thread. The test polls with `PumpUntil` until `Label1` shows the handler's
 * result. Each test ends with `finish`, which closes the window, waits for the VM thread to end
 * and requires that no runtime error was recorded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ColorTextBlock.Avalonia;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.VM;
using static Telsaren.Studio.Tests.DesktopSolutionRunTests;

namespace Telsaren.Studio.Tests;

/// <summary>
/// The designer's Chart, RadialGauge, TagField, PopupMenu and MarkdownViewer, a Calendar's
/// appointments and a Picture drawn through its Graphics, placed from the control library into a
/// designed window that runs with a handler doing each one's job.
/// </summary>
public sealed class DesignedRichControlsTests
{
    [AvaloniaFact]
    public void ADesignedChartShowsTheTwoSeriesItsCodeSets()
    {
        var (window, label, finish) = Run(["Chart"], """
            Sub Chart1_Opening()
              Chart1.SetLabels(["Q1", "Q2", "Q3"])
              Var north() As Double = [12.0, 18.5, 9.0]
              Chart1.AddSeries("North", north)
              Var south() As Double = [7.0, 11.0, 15.0]
              Chart1.AddSeries("South", south)
              Chart1.Type = ChartType.Line
              Label1.Text = Chart1.Title + "charted"
            End Sub
            """);
        // `Children[0]` is always `Label1`, because `Run` places it before the requested controls,
        // so the first requested control is at index 1.
        var chart = Assert.IsType<ChartControl>(window.Surface.Children[1]);
        // `Label1` takes this text only when `Opening` has run to its last line, so the chart's
        // series and labels are all set by the time the asserts below read `Snapshot`.
        PumpUntil(() => label.Text == "charted" ? label : null);
        // The control's `Type` holds the value from `ChartTypeMethods`, which the script's
        // `ChartType.Line` is expected to map to.
        Assert.Equal(ChartTypeMethods.Line, chart.Type);
        Assert.Equal(["Q1", "Q2", "Q3"], chart.Snapshot.Labels);
        Assert.Equal(["North", "South"], chart.Snapshot.Series.Select(series => series.Name));
        Assert.Equal([7.0, 11.0, 15.0], chart.Snapshot.Series[1].Values);
        finish();
    }

    [AvaloniaFact]
    public void ADesignedRadialGaugeTakesTheValueTheSliderGivesIt()
    {
        var (window, label, finish) = Run(["RadialGauge", "Slider"], """
            Sub Slider1_ValueChanged()
              RadialGauge1.Value = Slider1.Value
              Label1.Text = $"Gauge {RadialGauge1.Value} of {RadialGauge1.SweepAngle}"
            End Sub
            """);
        Assert.IsType<RadialGaugeControl>(window.Surface.Children[1]);
        // Setting the slider's value on the test thread raises `ValueChanged` in the running
        // programme, and its handler copies the value into the gauge. With 40 and a sweep angle of
        // 360, the label reads "Gauge 40 of 360".
        window.Surface.Children.OfType<Slider>().Single().Value = 40;
        PumpUntil(() => label.Text == "Gauge 40 of 360" ? label : null);
        finish();
    }

    [AvaloniaFact]
    public void ADesignedTagFieldReportsTheTagsTypedAndClosed()
    {
        var (window, label, finish) = Run(["TagField"], """
            Sub TagField1_TagAdded(index As Integer)
              Label1.Text = $"Added {TagField1.TagText(index)}: {TagField1.Text}"
            End Sub
            Sub TagField1_TagRemoved(index As Integer, viaCloseButton As Boolean)
              Label1.Text = $"Removed {index} {viaCloseButton}: {TagField1.TagCount}"
            End Sub
            """);
        var field = Assert.IsType<TagFieldControl>(window.Surface.Children[1]);
        field.Editor.Text = "red";
        // Pressing Enter in the editor commits its text as a tag, which raises `TagAdded` with
        // that tag's index.
        field.Editor.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        PumpUntil(() => label.Text == "Added red: red" ? label : null);
        // A trailing comma also commits the text without any key press. "green," becomes a second
        // tag, and `Text` then joins both tags as "red, green".
        field.Editor.Text = "green,";
        PumpUntil(() => label.Text == "Added green: red, green" ? label : null);
        // The first `Button` under the field is taken to be the close button of the first tag,
        // "red". Its click is expected to report index 0, `viaCloseButton` True, and one tag left.
        field.GetLogicalDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        PumpUntil(() => label.Text == "Removed 0 True: 1" ? label : null);
        Assert.Equal(["green"], field.Texts);
        finish();
    }

    [AvaloniaFact]
    public void ADesignedPopupMenuReportsTheChosenRow()
    {
        var (window, label, finish) = Run(["PopupMenu"], """
            Sub PopupMenu1_Opening()
              PopupMenu1.AddRow("Small")
              PopupMenu1.AddRow("Large")
              PopupMenu1.AddRowAt(1, "Medium")
            End Sub
            Sub PopupMenu1_ValueChanged(text As String)
              Label1.Text = $"{PopupMenu1.SelectedRowIndex} {text} of {PopupMenu1.RowCount}"
            End Sub
            """);
        // A designed `PopupMenu` is realised as an Avalonia `ComboBox`.
        var menu = Assert.IsType<ComboBox>(window.Surface.Children[1]);
        // Waits for the three rows added in `Opening`. `AddRowAt(1, ...)` inserts "Medium" between
        // the two others, so the order is Small, Medium, Large.
        PumpUntil(() => menu.ItemCount == 3 ? menu : null);
        // Choosing index 1 raises `ValueChanged` with "Medium", which gives the label "1 Medium of
        // 3".
        menu.SelectedIndex = 1;
        PumpUntil(() => label.Text == "1 Medium of 3" ? label : null);
        finish();
    }

    [AvaloniaFact]
    public void ADesignedMarkdownViewerRendersItsHeadingsListAndLink()
    {
        // The `edit` callback sets the viewer's Markdown in the designer before compiling, so the
        // text is part of the layout rather than set by code.
        var (window, label, finish) = Run(["MarkdownViewer"], """
            Function MarkdownViewer1_LinkPressed(url As String) As Boolean
              Label1.Text = "Link " + url
              Return True
            End Function
            """, control => control.MarkdownText = "# Notes\n\n## Today\n\n- milk\n- bread\n\n[Shop](https://shop.example/)");
        var viewer = Assert.IsType<Border>(window.Surface.Children[1]);
        var blocks = PumpUntil(() => viewer.GetLogicalDescendants().OfType<CTextBlock>().ToList() is { Count: > 0 } found ? found : null);
        // Each list item renders as two blocks, a bullet and its text. Headings and the link
        // paragraph give one block each.
        Assert.Equal(["Notes", "Today", "•", "milk", "•", "bread", "Shop"], blocks.Select(block => block.Text));
        var link = blocks[^1].Content.OfType<CHyperlink>().Single();
        // Invokes the hyperlink's command with its own parameter, just as a click would. This
        // passes the URL to `LinkPressed`, whose `True` result marks the press as handled.
        link.Command!(link.CommandParameter!);
        PumpUntil(() => label.Text == "Link https://shop.example/" ? label : null);
        finish();
    }

    [AvaloniaFact]
    public void ADesignedCalendarShowsTheAppointmentItsCodeAddsAndFindsItAtThePointPressed()
    {
        // The test application has no theme; the month needs one to lay out its days.
        var theme = new Avalonia.Themes.Fluent.FluentTheme();
        // The theme is added for this test only and is removed in `finally`, so later tests on the
        // same application keep running without it.
        Application.Current!.Styles.Add(theme);
        try
        {
            var (window, label, finish) = Run(["Calendar"], """
                Sub Calendar1_Opening()
                  Calendar1.DisplayDate = New DateTime(2026, 3, 1)
                  Var visit As CalendarItem = New CalendarItem()
                  visit.Title = "Dentist"
                  visit.StartDate = New DateTime(2026, 3, 10, 9, 0, 0)
                  visit.EndDate = New DateTime(2026, 3, 10, 10, 0, 0)
                  Calendar1.AddItem(visit)
                End Sub
                Sub Calendar1_MouseUp(x As Double, y As Double, button As MouseButton)
                  Var found As CalendarItem = Calendar1.ItemAtPoint(x, y)
                  If found <> Nothing Then Label1.Text = $"{found.Title} at {found.StartDate.Hour}"
                End Sub
                """, control => { control.Width = 300; control.Height = 300; });
            // The designed control is a wrapper whose visual tree contains exactly one Avalonia
            // `Calendar`.
            var month = Assert.IsType<Calendar>(window.Surface.Children[1].GetVisualDescendants().OfType<Calendar>().Single());
            var day = PumpUntil(() =>
            {
                // Layout is forced on every probe because the day buttons only exist after the
                // month has been measured and arranged.
                window.AvaloniaWindow!.UpdateLayout();
                // Day buttons carry their date as `DataContext`. This picks the button for 10
                // March, the day of the appointment that `Opening` adds.
                return month.GetVisualDescendants().OfType<CalendarDayButton>().FirstOrDefault(button => button.DataContext is DateTime { Month: 3, Day: 10 });
            });
            // The appointment's bar is drawn along the bottom of its day.
            var bar = day.TranslatePoint(new Point(day.Bounds.Width / 2, day.Bounds.Height - 3), window.AvaloniaWindow!)!.Value;
            // A full press and release is sent, because the handler listens for `MouseUp`. It maps
            // the pointer's position back to the appointment through `ItemAtPoint`.
            window.AvaloniaWindow!.MouseDown(bar, MouseButton.Left);
            window.AvaloniaWindow.MouseUp(bar, MouseButton.Left);
            PumpUntil(() => label.Text == "Dentist at 9" ? label : null);
            finish();
        }
        finally { Application.Current.Styles.Remove(theme); }
    }

    [AvaloniaFact]
    public void APictureDrawnThroughItsGraphicsShowsInADesignedImageViewer()
    {
        var (window, label, finish) = Run(["ImageViewer", "Button"], """
            Sub Button1_Pressed()
              Var p As Picture = New Picture(60, 40)
              Var g As Graphics = p.Graphics
              g.DrawingColour = Colour.RGBA(255, 0, 0, 255)
              g.FillRectangle(0, 0, 30, 40)
              ImageViewer1.Image = p
              Label1.Text = $"{g.Width}x{g.Height}"
            End Sub
            """);
        // A designed `ImageViewer` is a `Border` whose child is the `Image` that shows the
        // picture.
        var image = Assert.IsType<Image>(Assert.IsType<Border>(window.Surface.Children[1]).Child);
        window.Surface.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        PumpUntil(() => label.Text == "60x40" ? label : null);
        // Assigning a `Picture` to the viewer gives the `Image` a `RenderTargetBitmap` of the
        // picture's pixel size, here 60 by 40.
        Assert.Equal(new PixelSize(60, 40), Assert.IsType<RenderTargetBitmap>(image.Source).PixelSize);
        finish();
    }

    /// <summary>
    /// A new Desktop solution whose Window1 holds Label1 and the given controls, placed from the
    /// designer's control library (the first edited as asked), compiled as the Studio's Run does and
    /// run until its window shows; finish closes it and checks the programme ended without an error.
    /// </summary>
    internal static (Telsaren.StdLib.Desktop.WindowState Window, TextBlock Label, Action Finish) Run(string[] types, string handlers,
        Action<DesignerControlViewModel>? edit = null)
    {
        // Each call builds a fresh solution, so tests share no project, layout or VM state.
        var solution = SolutionFactory.CreateNew("Desk", ProjectType.Desktop);
        var project = solution.Projects[0];
        var window1 = project.Sources.First(source => source.Name == "Window1");
        var tab = new ItemTabViewModel(window1, new UndoManager());
        tab.LoadDesignerLayout();
        Assert.True(tab.AddDesignerLibraryControl("Label", 10, 10));
        // `Label1` sits at y 10, and each requested control goes 320 below the last one. This
        // keeps a control sized at 300 high, like the calendar, from overlapping the next.
        var y = 40;
        foreach (var type in types)
        {
            Assert.True(tab.AddDesignerLibraryControl(type, 10, y), type);
            y += 320;
        }
        // `Label1` is widened to 400 before the caller's own edit is applied.
        tab.ApplyDesignerControlEdit(tab.DesignerControls.Single(control => control.Name == "Label1"), control => control.Width = 400);
        // The designer names a first placed control as its type name plus 1, which is how the edit
        // finds the first requested control.
        if (edit != null) tab.ApplyDesignerControlEdit(tab.DesignerControls.Single(control => control.Name == types[0] + "1"), edit);
        // The handler code replaces the window's code whole, wrapped in a `Window1` class that
        // inherits `Window`.
        window1.Code = $"Class Window1 Inherits Window\n{handlers}\nEnd Class";

        var compiled = solution.CompileProject(project, CompilationTarget.Run);
        // On failure, the message lists every compile error as `file(line): message`.
        Assert.True(compiled.Errors.Count == 0, string.Join("\n", compiled.Errors.Select(error => $"{error.File}({error.Line}): {error.Message}")));
        var vm = new VM.VM();
        StdLibRegistry.Register(vm);
        StdLibDesktopRegistry.Register(vm);
        // The programme runs on its own background thread, so the test thread stays free to pump
        // the UI. A programme that never ends cannot keep the test process alive.
        var thread = new Thread(() => vm.Execute(new TelsarenClosure(compiled.Function!))) { IsBackground = true };
        thread.Start();
        // A runtime error recorded by the VM is rethrown at once, rather than waiting for a window
        // that may never appear. Otherwise the probe returns the first open window once it is
        // visible.
        var window = PumpUntil(() => vm.LastError is { } error ? throw new InvalidOperationException(error.ToString())
            : WindowMethods.OpenWindows(vm).FirstOrDefault() is { AvaloniaWindow.IsVisible: true } open ? open : null);
        // `Label1` is realised as a `Border` wrapping a `TextBlock`, and the tests read that
        // block's `Text`.
        var label = Assert.IsType<TextBlock>(Assert.IsType<Border>(window.Surface.Children[0]).Child);
        return (window, label, () =>
        {
            // Closing the window ends the programme. The VM thread is then polled with `Join(0)`
            // until it exits, and only after that is its last error checked.
            window.AvaloniaWindow!.Close();
            PumpUntil(() => thread.Join(0) ? window : null);
            Assert.Null(vm.LastError);
        });
    }
}
