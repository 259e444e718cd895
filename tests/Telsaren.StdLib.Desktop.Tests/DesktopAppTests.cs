/*
 * Runs a compiled desktop program on a VM and drives its window through headless Avalonia, and
 * separately checks the audio output buffer. Compile takes source through the lexer, parser, type
 * checker and bytecode emitter, against the built-in catalogue of a separate VM that has the
 * standard and desktop libraries registered. PumpUntil runs dispatcher jobs until a probe returns
 * a value. The button test starts the VM on a background thread, waits for the window and clicks
 * the button's centre. It then waits for the VM to finish after the handler closes the window.
 */
using System.Text;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.VM;
using AvaloniaButton = Avalonia.Controls.Button;

namespace Telsaren.StdLib.Desktop.Tests;

public sealed class DesktopAppTests
{
    /// <summary>
    /// The Pressed handler prints and then closes its window; the test waits for the VM thread to
    /// end after the click.
    /// </summary>
    private const string WindowWithButton = """
        Class MainWindow Inherits Window
          Property OkButton As Button

          Constructor()
            Super.Constructor()
            Me.Title = "Greeting"
            OkButton = New Button()
            OkButton.Text = "OK"
            Me.AddControl(OkButton)
            AddHandler OkButton.Pressed, AddressOf OkButton_Pressed
          End Constructor

          Sub OkButton_Pressed()
            Print("pressed " + OkButton.Text)
            Self.Close()
          End Sub
        End Class

        Class App Inherits DesktopApplication
          Event Opening(args() As String)
            Var window As MainWindow = New MainWindow()
            window.Show()
          End Event
        End Class
        """;

    [AvaloniaFact]
    public void WindowOpensWithItsButtonAndPressingItRunsTheHandler()
    {
        var vm = new VM.VM();
        StdLibRegistry.Register(vm);
        StdLibDesktopRegistry.Register(vm);
        var output = new StringBuilder();
        vm.OnOutput += text => { lock (output) output.Append(text); };
        var function = Compile(WindowWithButton);
        var result = (InterpretResult?)null;
        var vmThread = new Thread(() => result = vm.Execute(new TelsarenClosure(function))) { IsBackground = true };
        vmThread.Start();

        var window = PumpUntil(() => WindowMethods.OpenWindows(vm).FirstOrDefault()?.AvaloniaWindow is { IsVisible: true } shown ? shown : null);
        Assert.Equal("Greeting", window.Title);
        var button = Assert.IsType<AvaloniaButton>(Assert.Single(WindowMethods.GetState(vm.GetOpenWindows()[0])!.Surface.Children));
        Assert.Equal("OK", button.Content);

        window.UpdateLayout();
        // The button's centre, taken from its own bounds, is translated into window coordinates.
        var centre = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);

        // Pumping continues until the VM thread ends.
        PumpUntil(() => vmThread.Join(0) ? window : null);
        Assert.True(result == InterpretResult.Ok, vm.LastError?.ToString());
        Assert.Equal("pressed OK", output.ToString().Trim());
    }

    [Fact]
    public void AudioBufferTakesWhatFitsAndCountsAnUnderrunOnlyWhilePlaying()
    {
        // A frame here holds two samples; the buffer takes four of the five frames offered and
        // then reports AvailableFrames of 0.
        var buffer = new AudioOutputBuffer(2, 48000, 4);
        float[] frames = [0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1.0f];

        Assert.Equal(4, buffer.Write(frames, 0, 5));
        Assert.Equal(0, buffer.AvailableFrames);

        var period = new float[6];
        // Six floats are three frames, all present, so no underrun is counted.
        buffer.Read(period);
        Assert.Equal([0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f], period);
        Assert.Equal(0, buffer.UnderrunCount);

        buffer.Playing = true;
        // Only one frame (0.7, 0.8) remains, so the rest of the period is zero-filled, and with
        // Playing now true one underrun is counted.
        buffer.Read(period);
        Assert.Equal([0.7f, 0.8f, 0f, 0f, 0f, 0f], period);
        Assert.Equal(1, buffer.UnderrunCount);
    }

    internal static T PumpUntil<T>(Func<T?> probe) where T : class
    {
        // Each pass runs pending UI jobs before probing, so work queued for the UI thread gets
        // done; it sleeps 10 ms between passes and throws after 30 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } found) return found;
            Thread.Sleep(10);
        }
        throw new TimeoutException("The desktop app did not get there in time.");
    }

    internal static TelsarenFunction Compile(string source)
    {
        // A separate VM is used only for its catalogue; its SourceCompilationSetup, if set, runs
        // before the catalogue is read.
        var catalogVm = new VM.VM();
        StdLibRegistry.Register(catalogVm);
        StdLibDesktopRegistry.Register(catalogVm);
        catalogVm.SourceCompilationSetup?.Invoke();
        var catalog = catalogVm.SourceCompilationCatalog;
        var lexer = new Lexer(source, "main.tls", builtInApiCatalog: catalog);
        var tokens = lexer.Tokenize();
        // Each stage's errors fail the test before the next stage runs on bad input.
        Assert.False(lexer.HasErrors);
        var statements = new Parser(tokens).Parse();
        var typeChecked = new TypeChecker(catalog).Check(statements);
        Assert.False(typeChecked.HasErrors, string.Join("\n", typeChecked.Errors.Select(e => e.ToString())));
        var emitter = new BytecodeEmitter(typeChecked, CompilationInstrumentation.None, catalog);
        var function = emitter.Compile(statements);
        Assert.False(emitter.HasErrors);
        return function;
    }
}
