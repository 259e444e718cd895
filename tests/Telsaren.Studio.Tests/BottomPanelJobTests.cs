/*
 * Drives a real MainWindow on the headless platform against a saved solution with an app class,
 * two modules and a test class. Each test opens the solution through OpenAsync, then runs, debugs,
 * tests or profiles the app, or runs an IDE script. The tests wait by polling while pumping the UI
 * dispatcher, and they read the console through select-all and copy, as a user would. Studio data
 * goes to the test's temporary folder through a static override that the constructor sets and
 * Dispose clears.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Profiler;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;
using Telsaren.Testing;
using Telsaren.VM;

namespace Telsaren.Studio.Tests;

/// <summary>
/// The bottom panel's jobs in a main window, on a command-line solution with two modules and a
/// test class: the console of a run, the debugger, the tests and the profiler.
/// </summary>
public sealed class BottomPanelJobTests : IDisposable
{
    /// <summary>
    /// The app asks for a name, reads one line, then prints the greeting and Square(3) + 1, that is
    /// 9 + 1 = 10.
    /// </summary>
    private const string AppCode = "Class App Inherits CommandLineApplication\nEvent Run(args() As String) As Integer\n" +
        "Print(\"What is your name?\")\nVar name As String = Input()\nVar total As Integer = Calc.Square(3) + 1\n" +
        "Print(Greeting.Hello(name))\nPrint(total)\nReturn 0\nEnd Event\nEnd Class";

    private readonly string _folder = Directory.CreateTempSubdirectory("telsaren-bottom-panel-").FullName;

    /// <summary>
    /// The override is static, so it must be reset in Dispose, or later code would keep using a
    /// folder that has been deleted.
    /// </summary>
    public BottomPanelJobTests() => StudioPaths.AppDataOverride = Path.Combine(_folder, "data");

    public void Dispose()
    {
        StudioPaths.AppDataOverride = null;
        Directory.Delete(_folder, recursive: true);
    }

    private string SaveSolution()
    {
        var solution = SolutionFactory.CreateNew("Greeter");
        var project = solution.Projects[0];
        project.Sources[0].Code = AppCode;
        project.Sources.Add(new SourceFile { Name = "Calc", Kind = SourceKind.Module,
            Code = "Module Calc\nFunction Square(n As Integer) As Integer\nVar result As Integer = n * n\nReturn result\nEnd Function\nEnd Module" });
        project.Sources.Add(new SourceFile { Name = "Greeting", Kind = SourceKind.Module,
            Code = "Module Greeting\nFunction Hello(name As String) As String\nReturn \"Hello, \" + name + \"!\"\nEnd Function\nEnd Module" });
        project.Sources.Add(new SourceFile { Name = "Checks", Kind = SourceKind.Class, BuildScope = SourceBuildScope.Test,
            Code = "Class Checks Inherits TestCase\nPublic Sub TestSquare()\nAssert.Equal(9, Calc.Square(3))\nEnd Sub\n" +
                "Public Sub TestHello()\nAssert.Equal(\"Hi, Ann!\", Greeting.Hello(\"Ann\"))\nEnd Sub\nEnd Class" });
        var path = Path.Combine(_folder, "Greeter.telsaren");
        SolutionWriter.Save(solution, path);
        return path;
    }

    /// <summary>
    /// The window is shown before the solution loads, so its visual tree exists when the tests look
    /// up controls.
    /// </summary>
    private async Task<(MainWindow Window, MainWindowViewModel Vm)> OpenAsync()
    {
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.LoadSolutionForOpeningAsync(SolutionReader.Load(SaveSolution()), CancellationToken.None);
        return (window, vm);
    }

    // A run builds the command-line host from the checkout the first time, so the waits are long.
    internal static async Task WaitForAsync(Func<bool> done, string what, int seconds = 240)
    {
        // Fails through Assert once the deadline passes. Each poll runs pending UI jobs, then
        // waits 50 ms so background work can post its results.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    private static TerminalOutputControl Console(MainWindow window) =>
        window.GetVisualDescendants().OfType<TerminalOutputControl>().Single();

    // What the console shows, read as a user copies it.
    private static async Task<string> ConsoleTextAsync(MainWindow window)
    {
        // The copy goes through the window's clipboard, so the test reads the same text a user
        // would get.
        var console = Console(window);
        console.SelectAll();
        await console.CopySelectionToClipboardAsync();
        return await window.Clipboard!.TryGetTextAsync() ?? "";
    }

    private static async Task WaitForConsoleAsync(MainWindow window, string text)
    {
        var shown = "";
        var deadline = DateTime.UtcNow.AddSeconds(240);
        // Polls the copied text every 100 ms for up to 240 seconds. The failure message includes
        // what the console showed last.
        while (!(shown = await ConsoleTextAsync(window)).Contains(text, StringComparison.Ordinal))
        {
            Assert.True(DateTime.UtcNow < deadline, $"The console never showed '{text}':\n{shown}");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(100);
        }
    }

    private static void TypeLine(MainWindow window, string line)
    {
        // Focus comes first so that the typed text and Enter reach the console's input rather than
        // another control.
        Console(window).Focus();
        window.KeyTextInput(line);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
    }

    [AvaloniaFact]
    public async Task RunShowsTheAppsOutputInTheConsoleTakesATypedLineAndStops()
    {
        var (window, vm) = await OpenAsync();

        var run = vm.RunCommand.ExecuteAsync(null);
        await WaitForConsoleAsync(window, "What is your name?");
        TypeLine(window, "Ann");
        await WaitForAsync(() => run.IsCompleted, "the run to end");

        var shown = await ConsoleTextAsync(window);
        // The typed line appears between the prompt and the greeting, and 10 is Square(3) + 1.
        Assert.Contains("What is your name?\nAnn\nHello, Ann!\n10", shown);
        Assert.Equal("Finished", vm.RunStatusText);

        // A second run waits for its input until Stop ends it.
        run = vm.RunCommand.ExecuteAsync(null);
        // Waiting for IsInputPending makes Stop reach the run while it is blocked on Input, which
        // is the case under test.
        await WaitForAsync(() => vm.IsRunning && Console(window).IsInputPending, "the second run to wait for input");
        await WaitForConsoleAsync(window, "What is your name?");
        vm.StopCommand.Execute(null);
        await WaitForAsync(() => run.IsCompleted, "Stop to end the run", 30);

        Assert.Equal("Stopped", vm.RunStatusText);
        // Stopping also clears the console's pending input request.
        Assert.False(Console(window).IsInputPending);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ABreakpointSetAtTheCaretPausesTheRunWithItsVariablesAndStepsAndWatchesWork()
    {
        var (window, vm) = await OpenAsync();
        var calc = vm.CurrentSolution!.Projects[0].Sources.Single(source => source.Name == "Calc");
        vm.OpenFile(calc);
        await WaitForAsync(() => window.GetVisualDescendants().OfType<MethodEditorView>().Any(view => view.IsEffectivelyVisible), "the Calc editor");

        // The caret on the member's first line is line 3 of Calc, where Run > Toggle Breakpoint sets it.
        var editor = window.GetVisualDescendants().OfType<TelsarenCodeEditor>().First(view => view.IsEffectivelyVisible).TextEditor;
        editor.TextArea.Caret.Line = 2;
        editor.TextArea.Caret.Line = 1;
        Assert.Equal(3, vm.CursorLine);
        vm.ToggleBreakpointMenuCommand.Execute(null);
        vm.ShowAllBreakpointsCommand.Execute(null);
        await WaitForAsync(() => vm.BreakpointListEntries.Count == 1, "the breakpoint list");
        Assert.Equal(("Calc", 1), (vm.BreakpointListEntries[0].File, vm.BreakpointListEntries[0].Line));

        var run = vm.RunCommand.ExecuteAsync(null);
        await WaitForConsoleAsync(window, "What is your name?");
        TypeLine(window, "Ann");
        // Square is reached only after the name is typed, because App.Run calls it after Input
        // returns.
        await WaitForAsync(() => vm.IsPaused && vm.Locals.Count > 0, "the pause at the breakpoint");

        Assert.Equal(3, vm.CurrentPausedLine);
        // n is 3 because App.Run calls Calc.Square(3).
        Assert.Equal("3", vm.Locals.Single(local => local.Name == "n").Value);
        vm.WatchExpressionText = "n";
        vm.AddWatchCommand.Execute(null);
        await WaitForAsync(() => vm.Watches.Single().Value == "3", "the watch's value");

        vm.StepOverCommand.Execute(null);
        await WaitForAsync(() => vm.IsPaused && vm.CurrentPausedLine == 4, "Step Over to reach the next line");
        vm.StepOutCommand.Execute(null);
        // Stepping out of Square leaves only App.Run's frame on the call stack.
        await WaitForAsync(() => vm.IsPaused && vm.CallStack.Count == 1, "Step Out to return to App.Run");

        vm.ContinueExecutionCommand.Execute(null);
        await WaitForAsync(() => run.IsCompleted, "the run to end");
        Assert.Contains("Hello, Ann!", await ConsoleTextAsync(window));
        Assert.Equal("Finished", vm.RunStatusText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task RunAllTestsShowsBothTestsInTheTestsTabWithTheFailuresMessage()
    {
        var (window, vm) = await OpenAsync();

        await vm.RunAllTestsSolutionCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        var tree = window.FindControl<TreeView>("TestTree")!;
        Assert.True(tree.IsEffectivelyVisible);
        // Flattens the explorer's tree of projects, then classes, then tests into the list of test
        // nodes.
        var tests = vm.TestExplorer.RootNodes.SelectMany(project => project.Children).SelectMany(testClass => testClass.Children).ToList();
        Assert.Equal(TestResultStatus.Passed, tests.Single(test => test.Name == "TestSquare").Status);
        vm.TestExplorer.SelectedNode = tests.Single(test => test.Name == "TestHello");
        Assert.Equal(TestResultStatus.Failed, vm.TestExplorer.SelectedNode.Status);
        Assert.Contains("Expected: Hi, Ann!", vm.TestExplorer.DetailsText);
        Assert.StartsWith("2 tests · 1 passed · 1 failed", vm.TestExplorer.SummaryText);
        window.Close();
    }

    // In a test source's editor, a test not yet run shows the neutral glyph, a skipped test the
    // skipped one and a timed-out test the failed one.
    [AvaloniaFact]
    public void TheEditorsGlyphOfATestFollowsItsStatus()
    {
        var vm = new MainWindowViewModel();
        var source = new SourceFile { Name = "Checks", Kind = SourceKind.Class, BuildScope = SourceBuildScope.Test };
        // The manifest holds a single descriptor that ties test id "t" to this source's Id; the
        // results below are applied by that id.
        vm.TestExplorer.UpdateDiscovery(new TestManifest(TestingVersions.ManifestSchema, TestingVersions.Api, "s", "Greeter", "p", "Greeter",
            TestProjectKind.Console, 0, "", "", [new TestDescriptor("t", "TestLater", "Checks.TestLater", "s", "p", source.Id, "Checks", "Checks",
                TestSourceScope.Test, 2, 1, 1, 1, "Checks", "TestLater", "TestLater/", "TestLater/", false, null, null)]));

        Assert.Equal(Editor.TestGlyphState.Neutral, vm.GetTestGlyphState(source, 2));
        vm.TestExplorer.ApplyResult(new Telsaren.Testing.TestResult("t", "TestLater", TestResultStatus.Skipped, TimeSpan.Zero));
        Assert.Equal(Editor.TestGlyphState.Skipped, vm.GetTestGlyphState(source, 2));
        vm.TestExplorer.ApplyResult(new Telsaren.Testing.TestResult("t", "TestLater", TestResultStatus.TimedOut, TimeSpan.Zero));
        Assert.Equal(Editor.TestGlyphState.Failed, vm.GetTestGlyphState(source, 2));
    }

    // Profile stops at the licence check; behind it, the profile run (as RunService.ProfileAsync
    // makes it: instrumented bytecode, the command-line host reporting over the profile pipe) fills
    // the Profiler tab.
    [AvaloniaFact]
    public async Task BehindTheLicenceCheckAProfileRunListsTheAppsFunctionsInTheProfilerTab()
    {
        var (window, vm) = await OpenAsync();
        var solution = vm.CurrentSolution!;
        var project = solution.Projects[0];
        // Builds a debug compilation for the local OS with profile instrumentation, the bytecode a
        // profile run executes.
        var compilation = solution.GetCompilationSourcesWithMap(project);
        var analysis = MultiFileCompiler.Analyze(compilation.Sources, CancellationToken.None,
            nestedSegments: compilation.NestedSegments, builtInApiCatalog: compilation.BuiltInApiCatalog,
            options: CompilationOptions.DebugBuild with { Target = project.Type.ToCompilationTargetKind(), TargetOS = BuildTargetInfo.GetLocalTargetOS() },
            eventHandlerSources: compilation.EventHandlerSources);
        var compiled = MultiFileCompiler.EmitBytecode(analysis, CancellationToken.None, CompilationInstrumentation.Profile);
        Assert.Empty(compiled.Errors);

        var runService = new RunService();
        // The session listens on a new named pipe. The host connects to it through ProfilePipe and
        // sends its report, which ProfileCompleted captures as JSON.
        using var profileSession = new RemoteDebugSession(new NamedPipeServerTransport(NamedPipeNames.CreateDebugPipeName("op")));
        string? reportJson = null;
        profileSession.ProfileCompleted += json => reportJson = json;
        // The connection wait is not awaited, so the pipe is already listening while the host
        // starts.
        _ = profileSession.WaitForConnectionAsync(CancellationToken.None);
        runService.ProfilePipe = profileSession.ConnectionInfo;
        // RunCommandLineAsync is private, so reflection calls it directly, past the licence check.
        // The input callback answers the app's Input with "Ann", and both output callbacks drop
        // their text.
        var runCommandLine = typeof(RunService).GetMethod("RunCommandLineAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var run = (Task<RunResult>)runCommandLine.Invoke(runService, [compiled.Function, new BuildSettings { AppName = "Greeter" },
            project.Metadata, Array.Empty<DeployResource>(), null, null, null, (Action<string>)(_ => { }), (Action<string>)(_ => { }),
            (Func<string?>)(() => "Ann"), CancellationToken.None])!;
        // Waits for both the run and the report, since either may finish first.
        await WaitForAsync(() => run.IsCompleted && reportJson is not null, "the profile report");

        var session = new ProfileSessionViewModel(ProfileJson.Deserialize(reportJson!), project.Name, "This Computer");
        vm.ProfileSessions.Add(session);
        vm.SelectedProfileSession = session;
        vm.SelectedBottomPanelIndex = 7;
        Dispatcher.UIThread.RunJobs();

        var grid = window.GetVisualDescendants().OfType<ProfilerPanelView>().Single().FindControl<DataGrid>("HotMethodsGrid")!;
        Assert.True(grid.IsEffectivelyVisible);
        var methods = grid.ItemsSource!.Cast<ProfileMethodResult>().Select(method => method.DisplayName).ToList();
        // Both module functions that App.Run calls must appear among the hot methods.
        Assert.Contains(methods, name => name.Contains("Calc.Square", StringComparison.Ordinal));
        Assert.Contains(methods, name => name.Contains("Greeting.Hello", StringComparison.Ordinal));
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnIdeScriptsOutputShowsInTheConsole()
    {
        var (window, vm) = await OpenAsync();
        // The file takes the IDE script extension, like a saved personal script.
        var path = Path.Combine(_folder, "Announce" + IdeScriptDocument.FileExtension);
        File.WriteAllText(path, "Print(\"Hello from a script\")\nPrint(6 * 7)\n");

        await vm.RunPersonalIdeScriptAsync(new IdeScriptMenuEntry("Announce", path));
        Dispatcher.UIThread.RunJobs();

        // 6 * 7 prints as 42 on the line after the greeting.
        Assert.Contains("Hello from a script\n42", await ConsoleTextAsync(window));
        window.Close();
    }
}
