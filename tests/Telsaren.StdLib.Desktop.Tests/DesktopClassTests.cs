/*
 * Runs short scripts against the desktop classes on a VM and compares the lines they print. RunApp
 * executes a compiled script on a background thread while the test thread drains the Avalonia UI
 * dispatcher. Compile builds the bytecode against the built-in API catalogue of a second VM
 * registered the same way, so the script is checked against the same classes it runs with. A
 * separate test checks that the enum classes registered at run time hold the integer values the
 * compiler's enum registry gives their members.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop.Tests;

/// <summary>The desktop classes the catalogue offers beside the window's controls: TrayIcon, Spinner, VideoPlayer, SpeechSynthesiser.</summary>
public sealed class DesktopClassTests
{
    [AvaloniaFact]
    public void ATrayIconShowsWithItsIconAndReportsTheNotificationArea()
    {
        // Any of the three availability values passes, so the result does not depend on whether
        // the headless platform offers a notification area.
        var output = RunApp("""
            Var tray As New TrayIcon("tray1", New Picture(16, 16))
            tray.ToolTip = "Tray 1"
            tray.Show()
            Print($"{tray.Identifier} {tray.IsVisible} {tray.Icon.Width} {tray.ToolTip}")
            Print($"{tray.Availability = TrayIconAvailability.Available Or tray.Availability = TrayIconAvailability.Unavailable Or tray.Availability = TrayIconAvailability.Checking}")
            tray.Hide()
            Print($"{tray.IsVisible}")
            """);

        Assert.Equal(["tray1 True 16 Tray 1", "True", "False"], output);
    }

    [AvaloniaFact]
    public void ASpinnerIsActiveInTheAccentColourUntilGivenItsOwn()
    {
        var output = RunApp("""
            Var busy As New Spinner()
            busy.Active = True
            Print($"{busy.Active} {busy.Width} {busy.Colour}")
            busy.Colour = Colour.RGBA(255, 0, 0, 255)
            busy.Active = False
            Print($"{busy.Active} {busy.Colour}")
            """);

        Assert.Equal(2, output.Length);
        // The default colour only has to be an eight-digit hex value, so the accent colour itself
        // is not pinned. RGBA(255, 0, 0, 255) then prints as 0xFFFF0000, with alpha first.
        Assert.Matches("^True 24 0x[0-9A-F]{8}$", output[0]);
        Assert.Equal("False 0xFFFF0000", output[1]);
    }

    [AvaloniaFact]
    public void AVideoPlayerReportsAMissingFileAndReachesTheVideoBackendLoader()
    {
        // The second load uses the test assembly's own path, a file that exists. The player
        // therefore gets past the missing-file check and reaches the backend loader, which reports
        // that backend as unavailable.
        var output = RunApp("""
            Var player As New VideoPlayer()
            player.LoadFile("/nonexistent/clip.mp4")
            Print(player.ErrorMessage)
            player.LoadFile("__MEDIA__")
            Print(player.ErrorMessage)
            Print($"{player.State = VideoPlayerState.Error} {player.ErrorCode = VideoPlayerError.BackendUnavailable}")
            """.Replace("__MEDIA__", typeof(DesktopClassTests).Assembly.Location));

        Assert.Equal("The video file does not exist.", output[0]);
        Assert.Contains("Video playback was not included", output[1]);
        Assert.Equal("True True", output[2]);
    }

    [AvaloniaFact]
    public void TheSpeechSynthesiserWithoutAnEngineSaysSoAndRefusesToSpeak()
    {
        var output = RunApp("""
            Var voice As New SpeechSynthesiser()
            Print($"{voice.IsEngineAvailable} {voice.Voices.Count} {voice.IsSpeaking}")
            Try
              voice.Speak("Hello")
            Catch e As Exception
              Print(e.Message)
            End Try
            """);

        Assert.Equal("False 0 False", output[0]);
        Assert.Contains("requires a speech engine", output[1]);
    }

    [AvaloniaFact]
    public void CheckingARadioButtonUnchecksTheOtherInItsGroup()
    {
        var output = RunApp("""
            Var window As New Window()
            Var first As New RadioButton()
            Var second As New RadioButton()
            first.GroupName = "Size"
            second.GroupName = "Size"
            window.AddControl(first)
            window.AddControl(second)
            first.Checked = True
            second.Checked = True
            Print($"{first.Checked} {second.Checked}")
            """);

        Assert.Equal(["False True"], output);
    }

    /// <summary>Runs a script on a VM with the desktop classes, the UI thread pumped meanwhile; its printed lines.</summary>
    internal static string[] RunApp(string script)
    {
        var vm = new VM.VM();
        StdLibRegistry.Register(vm);
        StdLibDesktopRegistry.Register(vm);
        var output = new StringBuilder();
        // The handler runs on the script's thread, while the test thread reads the builder at the
        // end or in a timeout message, so both sides take the lock.
        vm.OnOutput += text => { lock (output) output.Append(text); };
        var function = Compile(script);
        var result = (InterpretResult?)null;
        // The script runs off the test thread so that thread stays free to run UI jobs. As a
        // background thread, a hung script cannot keep the test process alive.
        var thread = new Thread(() => result = vm.Execute(new TelsarenClosure(function))) { IsBackground = true };
        thread.Start();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls the thread without blocking and runs queued UI jobs between polls, so work the
        // script posts to the UI thread gets done. After 30 seconds the test fails and shows the
        // output printed so far.
        while (!thread.Join(0))
        {
            if (DateTime.UtcNow > deadline) lock (output) throw new TimeoutException("The script did not finish in time: " + output);
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Assert.True(result == InterpretResult.Ok, vm.LastError?.ToString());
        // Output is split on newlines, each entry trimmed and empty ones dropped: "a\r\n\nb" gives
        // ["a", "b"].
        lock (output) return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    [Fact]
    public void TheDesktopEnumClassesHoldTheValuesTheCompilerGivesTheirMembers()
    {
        var vm = new VM.VM();
        StdLibRegistry.Register(vm);
        StdLibDesktopRegistry.Register(vm);

        foreach (var definition in BuiltInEnumRegistry.All)
        {
            // Enums with no global class of that name on this VM are skipped.
            if (!vm.TryGetGlobal(definition.Type.Name, out var found) || !found.IsClass) continue;
            var enumClass = found.AsClass;
            foreach (var member in definition.Members)
            {
                // A member's run-time value comes from a native $get_ getter if the class has one,
                // otherwise from its shared fields, otherwise from its declared fields.
                var value = enumClass.NativeMethods?.TryGetValue("$get_" + member.Name, out var getter) == true ? getter.Function(vm, [])
                    : enumClass.SharedFields.TryGetValue(member.Name, out var shared) ? shared
                    : enumClass.DeclaredFields[member.Name];
                Assert.True(value.IsInt && value.AsInt == member.Value, $"{definition.Type.Name}.{member.Name} is {value} at run time, {member.Value} compiled");
            }
        }
    }

    private static TelsarenFunction Compile(string source)
    {
        // This VM only supplies the catalogue for compiling; the script itself runs on RunApp's
        // VM.
        var catalogVm = new VM.VM();
        StdLibRegistry.Register(catalogVm);
        StdLibDesktopRegistry.Register(catalogVm);
        // The setup hook, when one is registered, prepares the catalogue before it is read.
        catalogVm.SourceCompilationSetup?.Invoke();
        var catalog = catalogVm.SourceCompilationCatalog;
        var lexer = new Lexer(source, "main.tls", builtInApiCatalog: catalog);
        var statements = new Parser(lexer.Tokenize()).Parse();
        var typeChecked = new TypeChecker(catalog).Check(statements);
        Assert.False(typeChecked.HasErrors, string.Join("\n", typeChecked.Errors.Select(e => e.ToString())));
        var emitter = new BytecodeEmitter(typeChecked, CompilationInstrumentation.None, catalog);
        var function = emitter.Compile(statements);
        Assert.False(emitter.HasErrors, string.Join("\n", emitter.Errors.Select(e => e.ToString())));
        return function;
    }
}
