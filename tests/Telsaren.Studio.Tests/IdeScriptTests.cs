/*
 * Runs IDE scripts through MainWindowViewModel and watches the results through its terminal output
 * and error events, StatusText and debugger state. WriteScript saves source into a fresh temporary
 * folder under the script extension and wraps it in a menu entry. The tests cover a successful
 * run, a compile failure reported with file and position, and a debug run that pauses at a
 * breakpoint until it is continued.
 */
using Avalonia.Headless.XUnit;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Tests;

// An IDE script runs in the extension host program built beside the Studio and acts on the
// Studio through the main window's automation service.
public sealed class IdeScriptTests
{
    private static IdeScriptMenuEntry WriteScript(string name, string source)
    {
        // Each call gets its own temporary subdirectory, so scripts with the same name never
        // collide.
        var path = Path.Combine(Directory.CreateTempSubdirectory("telsaren-ide-script-").FullName, name + IdeScriptDocument.FileExtension);
        File.WriteAllText(path, source);
        return new IdeScriptMenuEntry(name, path);
    }

    [AvaloniaFact]
    public async Task APersonalScriptAsksTheStudioForItsVersionAndWritesToItsOutput()
    {
        var window = new MainWindowViewModel();
        var output = new List<string>();
        window.WriteTerminalOutput += output.Add;

        await window.RunPersonalIdeScriptAsync(WriteScript("Announce", "Studio.AppendOutput(\"Running in Studio \" + Studio.ProductVersion)\n"));

        // Exactly one output line is expected. It shows that AppendOutput reaches
        // WriteTerminalOutput and that Studio.ProductVersion equals StudioBuildInfo.Version.
        Assert.Equal(["Running in Studio " + StudioBuildInfo.Version], output);
        Assert.Equal("Announce" + IdeScriptDocument.FileExtension + " finished.", window.StatusText);
        Assert.False(window.IsIdeScriptRunning);
    }

    // A script that does not compile never runs: its diagnostics reach the output as errors.
    [AvaloniaFact]
    public async Task AScriptThatDoesNotCompileReportsWhereItFails()
    {
        var window = new MainWindowViewModel();
        var output = new List<string>();
        var errors = new List<string>();
        window.WriteTerminalOutput += output.Add;
        window.WriteTerminalError += errors.Add;

        await window.RunPersonalIdeScriptAsync(WriteScript("Broken", "Studio.AppendOutput(\"never\")\nDim x As Integer = \"text\" +\n"));

        Assert.Empty(output);
        // The error must point at the second line, which holds the incomplete expression. It is
        // written as the file name followed by an opening "(2,".
        Assert.Contains(errors, line => line.Contains("Broken" + IdeScriptDocument.FileExtension + "(2,", StringComparison.Ordinal));
        Assert.StartsWith("Broken" + IdeScriptDocument.FileExtension + " failed: ", window.StatusText);
    }

    // A debugged script stops at its tab's breakpoint before the line runs, and goes on when continued.
    [AvaloniaFact]
    public async Task ADebuggedScriptPausesAtItsBreakpoint()
    {
        var window = new MainWindowViewModel();
        var output = new List<string>();
        window.WriteTerminalOutput += output.Add;
        window.WriteTerminalError += output.Add;
        using var script = new IdeScriptTabViewModel(new IdeScriptDocument("Var greeting As String = \"hi\"\nStudio.AppendOutput(greeting)\n"));
        script.DebuggerState.Breakpoints[2] = "";

        // The run is not awaited yet, because it stays pending while paused. The loop polls every
        // 20 ms until the script pauses, completes or 30 seconds pass.
        var run = window.DebugIdeScriptAsync(script);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!window.IsPaused && !run.IsCompleted && DateTime.UtcNow < deadline)
            await Task.Delay(20);

        Assert.True(window.IsPaused, window.StatusText);
        Assert.Equal(2, window.CurrentPausedLine);
        Assert.Empty(output);
        // Continuing resumes the script, and awaiting the run then guarantees the output line has
        // been written.
        window.ContinueExecutionCommand.Execute(null);
        await run;
        Assert.Equal(["hi"], output);
    }
}
