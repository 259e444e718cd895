/*
 * Places HTMLViewer, PDFViewer, AudioPlayer and GameCanvas, each in a desktop Window1 beside
 * Label1, compiles for Run and executes on a VM with the desktop classes on a background thread.
 * Handlers write what they read back from a control into Label1, and the tests pump until the
 * label shows an exact string. The PDF test also fetches the viewer page, its assets and the
 * document over HTTP from the viewer's server, then hands the state a ready message. The audio
 * test plays a generated WAV file. Run, Label and Close are the shared steps: start until the
 * window shows, find the label, and finally close the window and require the VM thread to end
 * without error.
 */
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Models;
using Telsaren.VM;
using static Telsaren.Studio.Tests.DesktopSolutionRunTests;

namespace Telsaren.Studio.Tests;

/// <summary>HTMLViewer, PDFViewer, AudioPlayer and GameCanvas placed in a designed desktop window, compiled as the Studio's Run does and run on the desktop classes.</summary>
public sealed class DesignedMediaControlsTests
{
    [AvaloniaFact]
    public void ADesignedHTMLViewerTakesTheHTMLItsCodeSets()
    {
        // Opening assigns the HTML, then joins it with the designed base URL, the style sheet and
        // OpenLinksInBrowser into the label. The expected text has True for OpenLinksInBrowser,
        // which neither the layout nor the code sets.
        var (vm, thread, window) = Run("""<HTMLViewer name="HTMLViewer1" x="20" y="50" width="300" height="200" baseURL="https://example.org/" userStyleSheet="h1 { color: red }" />""", """
            Sub HTMLViewer1_Opening()
              HTMLViewer1.HTML = "<h1>Hello</h1>"
              Label1.Text = HTMLViewer1.HTML + " " + HTMLViewer1.BaseURL + " " + HTMLViewer1.UserStyleSheet + " " + $"{HTMLViewer1.OpenLinksInBrowser}"
            End Sub
            """);

        var label = Label(window);
        // The viewer is hosted as a NativeWebView inside a Border.
        Assert.IsType<Avalonia.Controls.NativeWebView>(Assert.IsType<Border>(window.Surface.Children[1]).Child);
        PumpUntil(() => label.Text == "<h1>Hello</h1> https://example.org/ h1 { color: red } True" ? label : null);
        Close(vm, thread, window);
    }

    [AvaloniaFact]
    public async Task ADesignedPDFViewerServesTheFileItsCodeLoadsToItsPageAndReportsThePageLoad()
    {
        // The file holds only a PDF header line and an end marker. The page count this test checks
        // comes from the ready message below, not from the file.
        var pdf = Path.Combine(Path.GetTempPath(), $"telsaren-media-{Guid.NewGuid():N}.pdf");
        await File.WriteAllBytesAsync(pdf, "%PDF-1.4\n%%EOF\n"u8.ToArray(), TestContext.Current.CancellationToken);
        try
        {
            // The double-dollar raw string interpolates the path through {{pdf}} while single
            // braces stay literal for the app's own interpolated label.
            var (vm, thread, window) = Run("""<PDFViewer name="PDFViewer1" x="20" y="50" width="300" height="300" pdfZoomMode="Percent" pdfZoom="1.5" />""", $$"""
                Sub PDFViewer1_Opening()
                  PDFViewer1.LoadFile("{{pdf}}")
                End Sub
                Sub PDFViewer1_DocumentLoaded()
                  Label1.Text = $"{PDFViewer1.PageCount} pages of {PDFViewer1.DocumentName} at {PDFViewer1.Zoom}"
                End Sub
                """);

            // The viewer's state is reached through the running window's PDFViewer1 field.
            // Document becomes non-empty once LoadFile has read the file.
            Assert.True(window.Instance.TryGetField("PDFViewer1", out var viewer));
            var state = PdfViewerMethods.GetState(viewer.AsObject);
            PumpUntil(() => state.Document.Length > 0 ? state : null);
            using var http = new HttpClient();
            // The viewer's server must answer with the page, each script and style asset, and the
            // document itself at document/{Generation}.pdf with the file's exact bytes.
            var page = await http.GetStringAsync(state.Server.ViewerUrl, TestContext.Current.CancellationToken);
            Assert.Contains("viewer.mjs", page);
            foreach (var asset in new[] { "viewer.mjs", "viewer.css", "pdfjs/pdf.min.mjs", "pdfjs/pdf.worker.min.mjs", "pdfjs/pdf_viewer.mjs", "pdfjs/pdf_viewer.css" })
                Assert.True((await http.GetAsync(new Uri(state.Server.ViewerUrl, asset), TestContext.Current.CancellationToken)).IsSuccessStatusCode, asset);
            Assert.Equal(await File.ReadAllBytesAsync(pdf, TestContext.Current.CancellationToken),
                await http.GetByteArrayAsync(new Uri(state.Server.ViewerUrl, $"document/{state.Generation}.pdf"), TestContext.Current.CancellationToken));

            // The page reports the document it drew, as viewer.mjs does.
            var ready = $$"""{"generation":{{state.Generation}},"kind":"ready","pageCount":2,"effectiveZoom":1.5}""";
            // The ready JSON is wrapped as a message named pdf and handed to Receive through the
            // state's Callbacks. The message carries the state's current Generation.
            state.Callbacks!.Post(_ => state.Receive(System.Text.Json.JsonSerializer.Serialize(new { name = "pdf", payload = ready })));
            var label = Label(window);
            // The 2 pages and the zoom of 1.5 come from the ready message; the name is the file
            // name of the path that LoadFile was given.
            PumpUntil(() => label.Text == $"2 pages of {Path.GetFileName(pdf)} at 1.5" ? label : null);
            Close(vm, thread, window);
        }
        finally { File.Delete(pdf); }
    }

    [AvaloniaFact]
    public async Task ADesignedAudioPlayerPlaysAWaveFileOnTheOutputDeviceUntilStopped()
    {
        var wav = Path.Combine(Path.GetTempPath(), $"telsaren-media-{Guid.NewGuid():N}.wav");
        // 44100 frames at 44100 samples a second make a one-second file, which the label later
        // reports as a Duration of 1.
        await File.WriteAllBytesAsync(wav, Wave(44100, 44100), TestContext.Current.CancellationToken);
        try
        {
            var (vm, thread, window) = Run("""
                <Button name="Button1" x="20" y="50" width="100" height="30" text="Play" />
                <AudioPlayer name="AudioPlayer1" x="0" y="0" width="32" height="32" audioVolume="0.5" />
                """, $$"""
                Sub Button1_Pressed()
                  If Not AudioPlayer1.IsPlaying Then
                    If AudioPlayer1.Load(New FileSystemItem("{{wav}}").ReadAllBytes(), "tone.wav") Then AudioPlayer1.Play()
                  Else
                    Var played As Double = AudioPlayer1.Position
                    AudioPlayer1.Stop()
                    Label1.Text = $"{played > 0.1} {AudioPlayer1.IsPlaying} {AudioPlayer1.Position} {AudioPlayer1.Duration} {AudioPlayer1.Volume}"
                  End If
                End Sub
                Sub AudioPlayer1_PlaybackStarted()
                  Label1.Text = "started " + AudioPlayer1.ResourceName
                End Sub
                """);

            var label = Label(window);
            var button = Assert.IsType<Button>(window.Surface.Children[1]);
            // The first press loads and plays the file, and PlaybackStarted then writes started
            // tone.wav.
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            PumpUntil(() => label.Text == "started tone.wav" ? label : null);
            // 300 ms of playback moves Position past 0.1 seconds before the second press stops it.
            await Task.Delay(300, TestContext.Current.CancellationToken);
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // True False 0 1 0.5 means more than 0.1 s was played, playback has stopped, the
            // position is reset to 0, the duration is one second and the volume is the 0.5 from
            // audioVolume.
            PumpUntil(() => label.Text == "True False 0 1 0.5" ? label : null);
            Close(vm, thread, window);
        }
        finally { File.Delete(wav); }
    }

    [AvaloniaFact]
    public void ADesignedGameCanvasPaintsAtItsFrameRateAndShowsTheFrameOffsetByItsCamera()
    {
        // backColour is given as a signed 32-bit value; the assertion below reads it back as the
        // unsigned ARGB value 0xFF0000FF.
        var (vm, thread, window) = Run("""<GameCanvas name="GameCanvas1" x="20" y="50" width="200" height="100" frameRate="50" backColour="-16776961" />""", """
            Sub GameCanvas1_Opening()
              GameCanvas1.CameraX = 40
            End Sub
            Sub GameCanvas1_Paint(g As Graphics)
              g.FillRectangle(50, 10, 20, 20)
              Label1.Text = Label1.Text + "|"
            End Sub
            """);

        var label = Label(window);
        var canvas = Assert.IsType<GameCanvasControl>(window.Surface.Children[1]);
        Assert.Equal((50, 0xFF0000FFu), (canvas.FrameRate, canvas.BackColour.ToUInt32()));
        // Each paint appends one bar to the label, so a label of five or more characters means at
        // least five frames have been painted.
        PumpUntil(() => label.Text?.Length >= 5 && canvas.Frame is { } ? label : null);
        // The rectangle is recorded at X 50 as drawn, and the camera offset is kept apart in
        // FrameTransform.
        Assert.Contains(canvas.Frame!.Commands, command => command.Type == DrawCommandType.FillRectangle && command.X == 50);
        // CameraX 40, set in Opening, shifts the frame 40 pixels left.
        Assert.Equal(Avalonia.Matrix.CreateTranslation(-40, 0), canvas.FrameTransform);
        Close(vm, thread, window);
    }

    /// <summary>A mono 16-bit PCM WAV file of the given length.</summary>
    private static byte[] Wave(int rate, int frames)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // The RIFF size is the 36 header bytes that follow the size field plus the sample data, at
        // two bytes per mono 16-bit frame.
        writer.Write("RIFF"u8); writer.Write(36 + frames * 2); writer.Write("WAVEfmt "u8);
        // The fmt chunk has a 16-byte body: PCM format 1, one channel, the sample rate, a byte
        // rate of rate times 2, a block align of 2 and 16 bits per sample.
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(frames * 2);
        // Each sample is a sine stepping 0.05 radians per frame, scaled to 8000, which stays
        // within the 16-bit range.
        for (var i = 0; i < frames; i++) writer.Write((short)(Math.Sin(i * 0.05) * 8000));
        return stream.ToArray();
    }

    /// <summary>
    /// Label1 is the first surface child, a Border wrapping a TextBlock.
    /// </summary>
    private static TextBlock Label(Telsaren.StdLib.Desktop.WindowState window) => Assert.IsType<TextBlock>(Assert.IsType<Border>(window.Surface.Children[0]).Child);

    /// <summary>
    /// Closing the window lets the VM thread finish. Polling Join(0) inside PumpUntil keeps UI jobs
    /// running while the test waits for it.
    /// </summary>
    private static void Close(VM.VM vm, Thread thread, Telsaren.StdLib.Desktop.WindowState window)
    {
        window.AvaloniaWindow!.Close();
        PumpUntil(() => thread.Join(0) ? window : null);
        Assert.Null(vm.LastError);
    }

    /// <summary>A new Desktop solution whose Window1 holds a Label and the given controls, run until the window shows.</summary>
    private static (VM.VM Vm, Thread Thread, Telsaren.StdLib.Desktop.WindowState Window) Run(string controls, string handlers)
    {
        var solution = SolutionFactory.CreateNew("Desk", ProjectType.Desktop);
        var project = solution.Projects[0];
        var window1 = project.Sources.First(source => source.Name == "Window1");
        // Label1 starts with empty text, so everything it shows comes from the handlers.
        window1.Layout = $"""
            <Window width="600" height="400" title="Window1">
              <Label name="Label1" x="20" y="20" width="300" height="24" text="" />
              {controls}
            </Window>
            """;
        window1.Code = "Class Window1 Inherits Window\n" + handlers + "\nEnd Class";
        var compiled = solution.CompileProject(project, CompilationTarget.Run);
        Assert.True(compiled.Errors.Count == 0, string.Join("\n", compiled.Errors.Select(error => $"{error.File}({error.Line}): {error.Message}")));
        var vm = new VM.VM();
        StdLibRegistry.Register(vm);
        StdLibDesktopRegistry.Register(vm);
        var thread = new Thread(() => vm.Execute(new TelsarenClosure(compiled.Function!))) { IsBackground = true };
        thread.Start();
        // A VM error fails the test at once through an xUnit exception; otherwise the first
        // visible window's state is returned.
        var window = PumpUntil(() => vm.LastError is { } error ? throw new Xunit.Sdk.XunitException(error.ToString())
            : WindowMethods.OpenWindows(vm).FirstOrDefault() is { AvaloniaWindow.IsVisible: true } open ? open : null);
        return (vm, thread, window);
    }
}
