using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Tests;

// The test gives the process a display, which no other test may see change.
[CollectionDefinition(nameof(DesktopAppDebugTests), DisableParallelization = true)]
[Collection(nameof(DesktopAppDebugTests))]
public sealed class DesktopAppDebugTests
{
    // Run of a Desktop app, in the desktop host built from the checkout: a breakpoint in Window1's
    // Opening handler pauses it with its variable, Step Over reaches the next line, and each line
    // the handler prints shows once in the output.
    [AvaloniaFact]
    public async Task ADesktopAppsHandlerPausesAtABreakpointStepsAndPrintsEachLineOnce()
    {
        var solution = SolutionFactory.CreateNew("PrintsOnce", ProjectType.Desktop);
        solution.Projects[0].Sources.Single(source => source.Name == "Window1").Code = "Class Window1 Inherits Window\n" +
            "Event Opening()\nVar word As String = \"opened\"\nPrint(word + \" once\")\nPrint(\"second line\")\nEnd Event\nEnd Class";
        var vm = new MainWindowViewModel();
        var output = new List<string>();
        vm.WriteTerminalOutput += output.Add;
        await vm.LoadSolutionForOpeningAsync(solution, CancellationToken.None);
        vm.ToggleBreakpoint("Window1", 4);

        // The app's window needs a display: without one, its own Xvfb, as xvfb-run gives one.
        using var xvfb = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
            ? Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true })
            : null;
        if (xvfb is not null)
            Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
        try
        {
            var run = vm.RunCommand.ExecuteAsync(null);
            await BottomPanelJobTests.WaitForAsync(() => vm.IsPaused && vm.Locals.Count > 0, "the pause at the breakpoint");
            Assert.Equal(4, vm.CurrentPausedLine);
            Assert.Equal("\"opened\"", vm.Locals.Single(local => local.Name == "word").Value);
            vm.StepOverCommand.Execute(null);
            await BottomPanelJobTests.WaitForAsync(() => vm.IsPaused && vm.CurrentPausedLine == 5, "Step Over to reach the next line");
            vm.ContinueExecutionCommand.Execute(null);
            await BottomPanelJobTests.WaitForAsync(() => string.Concat(output).Contains("second line"), "the handler's last line");
            vm.StopCommand.Execute(null);
            await BottomPanelJobTests.WaitForAsync(() => run.IsCompleted, "Stop to end the run", 30);
        }
        finally
        {
            if (xvfb is not null)
            {
                xvfb.Kill();
                Environment.SetEnvironmentVariable("DISPLAY", null);
            }
        }

        var lines = string.Concat(output).Split('\n');
        Assert.Single(lines, line => line == "opened once");
        Assert.Single(lines, line => line == "second line");
    }
}
