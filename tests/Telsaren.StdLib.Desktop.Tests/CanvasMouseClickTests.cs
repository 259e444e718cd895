/*
 * Runs a compiled desktop script on a background VM thread while the test thread pumps the
 * Avalonia dispatcher. It then sends two left clicks at the centre of a canvas and checks the
 * order of the printed handler output. Compile and PumpUntil come from DesktopAppTests. The
 * script's Opening event shows a window whose constructor adds a 200 by 150 canvas with MouseDown
 * and MouseUp handlers.
 */
using System.Text;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Telsaren.StdLib;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop.Tests;

/// <summary>A click on a control raises its MouseDown and MouseUp once each.</summary>
public sealed class CanvasMouseClickTests
{
    [AvaloniaFact]
    public void TwoClicksOnACanvasRaiseTwoMouseDownsAndTwoMouseUps()
    {
        var vm = new VM.VM();
        StdLibRegistry.Register(vm);
        StdLibDesktopRegistry.Register(vm);
        var output = new StringBuilder();
        vm.OnOutput += text => { lock (output) output.Append(text); };
        var function = DesktopAppTests.Compile("""
            Class MainWindow Inherits Window
              Property Board As Canvas

              Constructor()
                Super.Constructor()
                Board = New Canvas()
                Board.Width = 200
                Board.Height = 150
                Me.AddControl(Board)
                AddHandler Board.MouseDown, AddressOf Board_MouseDown
                AddHandler Board.MouseUp, AddressOf Board_MouseUp
              End Constructor

              Sub Board_MouseDown(x As Double, y As Double, button As MouseButton)
                Print("down")
              End Sub

              Sub Board_MouseUp(x As Double, y As Double, button As MouseButton)
                Print("up")
              End Sub
            End Class

            Class App Inherits DesktopApplication
              Event Opening(args() As String)
                Var window As MainWindow = New MainWindow()
                window.Show()
              End Event
            End Class
            """);
        var result = (InterpretResult?)null;
        // Execute blocks until the program ends, so it runs on its own thread; IsBackground keeps
        // a stuck run from holding the test process open.
        var vmThread = new Thread(() => result = vm.Execute(new TelsarenClosure(function))) { IsBackground = true };
        vmThread.Start();

        // Waits until the first open window's Avalonia window is visible.
        var window = DesktopAppTests.PumpUntil(() => WindowMethods.OpenWindows(vm).FirstOrDefault()?.AvaloniaWindow is { IsVisible: true } shown ? shown : null);
        var board = Assert.Single(WindowMethods.GetState(vm.GetOpenWindows()[0])!.Surface.Children);
        window.UpdateLayout();
        // (100, 75) is the middle of the 200 by 150 canvas, translated into window coordinates for
        // the headless mouse input.
        var centre = board.TranslatePoint(new Point(100, 75), window)!.Value;
        for (var click = 0; click < 2; click++)
        {
            window.MouseDown(centre, MouseButton.Left);
            window.MouseUp(centre, MouseButton.Left);
        }

        // The handlers print on the VM thread, so the dispatcher keeps pumping until four
        // non-empty lines exist; output is read under its lock.
        DesktopAppTests.PumpUntil(() => { lock (output) return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length >= 4 ? window : null; });
        window.Close();
        // After closing the window, the dispatcher keeps being pumped until the VM thread has
        // finished.
        DesktopAppTests.PumpUntil(() => vmThread.Join(0) ? window : null);
        Assert.True(result == InterpretResult.Ok, vm.LastError?.ToString());
        Assert.Equal(["down", "up", "down", "up"], output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
