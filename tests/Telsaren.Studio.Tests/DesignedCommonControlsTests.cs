/*
 * Places the common controls into a desktop Window1 through the designer's tab view model, then
 * gives Window1 handlers that write each control's new state into Label1. The solution is compiled
 * for Run and executed on a VM on a background thread. Meanwhile the test thread changes each
 * Avalonia control and pumps the dispatcher until the label shows the expected text. Closing the
 * window ends the VM thread, and the test then asserts that the VM recorded no error.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.VM;

namespace Telsaren.Studio.Tests;

/// <summary>The common controls the designer places beside the text controls, in a designed window that runs.</summary>
public sealed class DesignedCommonControlsTests
{
    [AvaloniaFact]
    public void ADesignedWindowOfTheCommonControlsRunsAndTheirHandlersSetTheLabel()
    {
        var solution = SolutionFactory.CreateNew("Desk", ProjectType.Desktop);
        var project = solution.Projects[0];
        var window1 = project.Sources.First(source => source.Name == "Window1");
        // Placed from the designer's control library, as a user drops them, and saved into the window's layout.
        var tab = new ItemTabViewModel(window1, new UndoManager());
        // The placed controls are referred to later by names such as Label1, Slider1 and
        // GroupBox1, which the handlers and the paste target below depend on.
        tab.LoadDesignerLayout();
        foreach (var (type, x, y) in new[]
        {
            ("Label", 20, 20), ("TextArea", 20, 50), ("ProgressBar", 240, 50), ("Slider", 240, 80), ("ComboBox", 20, 140), ("ToggleButton", 240, 140),
            ("RadioButton", 20, 180), ("RadioButtonGroup", 240, 180), ("NumericTextField", 20, 250), ("GroupBox", 240, 250), ("MeterBar", 20, 290),
            ("Separator", 20, 370), ("Link", 20, 390),
        })
            Assert.True(tab.AddDesignerLibraryControl(type, x, y), type);
        // The CheckBox is pasted into GroupBox1 rather than onto the window, so it turns up later
        // among a panel's visual descendants instead of as a surface child.
        Assert.True(tab.AddDesignerLibraryControl("CheckBox", 10, 10, new ItemTabViewModel.DesignerPasteTarget("GroupBox1", 0)));
        // Label1's width is changed after placement through ApplyDesignerControlEdit.
        tab.ApplyDesignerControlEdit(tab.DesignerControls.Single(control => control.Name == "Label1"), control => control.Width = 400);
        window1.Code = """
            Class Window1 Inherits Window
            Sub Slider1_ValueChanged()
              Label1.Text = $"Slider {Slider1.Value}"
              ProgressBar1.Value = Slider1.Value
              MeterBar1.Value = Slider1.Value
            End Sub
            Sub ComboBox1_Opening()
              ComboBox1.AddItem("Red")
              ComboBox1.AddItem("Green")
            End Sub
            Sub ComboBox1_SelectionChanged()
              Label1.Text = "Combo " + ComboBox1.Text
            End Sub
            Sub ToggleButton1_PressedChanged()
              Label1.Text = $"Toggle {ToggleButton1.Pressed}"
            End Sub
            Sub RadioButtonGroup1_Opening()
              RadioButtonGroup1.AddRow("Small")
              RadioButtonGroup1.AddRow("Large")
            End Sub
            Sub RadioButtonGroup1_SelectionChanged()
              Label1.Text = $"Size {RadioButtonGroup1.SelectedRowIndex}"
            End Sub
            Sub NumericTextField1_ValueChanged()
              Label1.Text = $"Number {NumericTextField1.Value}"
            End Sub
            Sub TextArea1_TextChanged()
              Label1.Text = "Notes " + TextArea1.Text
            End Sub
            Sub Link1_Pressed()
              Label1.Text = "Link " + Link1.URL
            End Sub
            End Class
            """;

        var (vm, thread) = Run(solution);

        // A VM error is rethrown at once instead of waiting out the 30-second timeout.
        var window = PumpUntil(() => vm.LastError is { } error ? throw new InvalidOperationException(error.ToString()) : WindowMethods.OpenWindows(vm).FirstOrDefault() is { AvaloniaWindow.IsVisible: true } open ? open : null);
        var controls = window.Surface.Children;
        var label = Assert.IsType<TextBlock>(Assert.IsType<Border>(controls[0]).Child);
        // Expect pumps until Label1 shows exactly the given text.
        string Expect(string text) => PumpUntil(() => label.Text == text ? text : null);

        var combo = controls.OfType<ComboBox>().Single();
        // The combo holds Red and Green once ComboBox1_Opening has run, so index 1 is Green.
        PumpUntil(() => combo.ItemCount == 2 ? combo : null);
        combo.SelectedIndex = 1;
        Expect("Combo Green");
        // Slider1_ValueChanged copies the value into the label, the progress bar and the meter
        // bar, so the ProgressBar is also checked for 70.
        controls.OfType<Slider>().Single().Value = 70;
        Expect("Slider 70");
        var progress = controls.OfType<ProgressBar>().Single();
        PumpUntil(() => progress.Value == 70 ? progress : null);
        // RadioButton derives from ToggleButton in Avalonia, so radio buttons are excluded to find
        // the single ToggleButton.
        controls.OfType<ToggleButton>().Single(toggle => toggle is not RadioButton).IsChecked = true;
        Expect("Toggle True");
        // The RadioButtonGroup is the only StackPanel, holding one RadioButton per row added in
        // its Opening handler. Checking Large gives a SelectedRowIndex of 1.
        var sizes = controls.OfType<StackPanel>().Single().Children.OfType<RadioButton>().ToList();
        Assert.Equal(["Small", "Large"], sizes.Select(row => row.Content));
        sizes[1].IsChecked = true;
        Expect("Size 1");
        var number = controls.OfType<NumericUpDown>().Single();
        number.Value = 6;
        Expect("Number 6");
        controls.OfType<TextBox>().Single().Text = "hello";
        Expect("Notes hello");
        // CheckBox1 sits inside GroupBox1, so it is searched for among the panels' visual
        // descendants.
        Assert.Contains(controls.OfType<Panel>().SelectMany(panel => panel.GetVisualDescendants()).OfType<CheckBox>(), box => box.Content as string == "CheckBox1");

        window.AvaloniaWindow!.Close();
        PumpUntil(() => thread.Join(0) ? window : null);
        Assert.Null(vm.LastError);
    }

    /// <summary>Compiles the solution's project as the Studio's Run does and runs it on a VM with the desktop classes.</summary>
    private static (VM.VM Vm, Thread Thread) Run(TelsarenSolution solution)
    {
        // Compiles and starts the VM thread without waiting for the window; the caller waits for
        // it.
        var compiled = solution.CompileProject(solution.Projects[0], CompilationTarget.Run);
        Assert.True(compiled.Errors.Count == 0, string.Join("\n", compiled.Errors.Select(error => $"{error.File}({error.Line}): {error.Message}")));
        var vm = new VM.VM();
        StdLibRegistry.Register(vm);
        StdLibDesktopRegistry.Register(vm);
        var thread = new Thread(() => vm.Execute(new TelsarenClosure(compiled.Function!))) { IsBackground = true };
        thread.Start();
        return (vm, thread);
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
