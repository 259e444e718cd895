/*
 * Runs headless Avalonia tests on a main window opened on a freshly saved command-line solution.
 * Each test gets its own temporary folder with Studio data redirected into it. It builds a
 * solution whose app prints one line, saves it, and loads it through the view model. It then
 * inspects the bottom panel: the console's width on the output tab and beside the debugger, the
 * add-watch button's plus, and the console text after a full run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.IO;
using Telsaren.Studio.Services;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

/// <summary>
/// This empty class only names the collection for the attribute below.
/// </summary>
[CollectionDefinition(nameof(BottomPanelConsoleTests), DisableParallelization = true)]
public sealed class BottomPanelConsoleCollection;

/// <summary>The bottom panel of a main window on a command-line solution: the console's width, the watch's "+" and a run's console.</summary>
/// <remarks>Its run rebuilds the command-line host, so it runs after the other classes, alone.</remarks>
[Collection(nameof(BottomPanelConsoleTests))]
public sealed class BottomPanelConsoleTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("telsaren-console-").FullName;

    /// <summary>
    /// Each instance points Studio's app data at its own folder; Dispose clears the override before
    /// deleting the folder.
    /// </summary>
    public BottomPanelConsoleTests() => StudioPaths.AppDataOverride = Path.Combine(_folder, "data");

    public void Dispose()
    {
        StudioPaths.AppDataOverride = null;
        Directory.Delete(_folder, recursive: true);
    }

    private async Task<(MainWindow Window, MainWindowViewModel Vm)> OpenAsync(string name)
    {
        var solution = SolutionFactory.CreateNew(name);
        // A command-line app whose Run event prints one line and returns 0; the run test looks for
        // that line in the console.
        solution.Projects[0].Sources[0].Code = "Class App Inherits CommandLineApplication\nEvent Run(args() As String) As Integer\n" +
            "Print(\"Hello from the app\")\nReturn 0\nEnd Event\nEnd Class";
        var path = Path.Combine(_folder, name + ".telsaren");
        SolutionWriter.Save(solution, path);
        var vm = new MainWindowViewModel();
        // The Studio's App includes its theme; the test application has none.
        var window = new MainWindow { DataContext = vm, Width = 1200, Height = 800 };
        window.Styles.Add(new StyleInclude(new Uri("avares://Telsaren.Studio/")) { Source = new Uri("avares://Telsaren.AppThemes/TelsarenTheme.axaml") });
        window.Show();
        await vm.LoadSolutionForOpeningAsync(SolutionReader.Load(path), CancellationToken.None);
        // Running queued dispatcher jobs lets bindings and layout catch up with the loaded
        // solution before the tests query the visual tree.
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    /// <summary>
    /// Single asserts that the window holds exactly one terminal console at that moment.
    /// </summary>
    private static TerminalOutputControl Console(MainWindow window) =>
        window.GetVisualDescendants().OfType<TerminalOutputControl>().Single();

    [AvaloniaFact]
    public async Task TheOutputTabsConsoleTakesThePanelsWidthAndSharesItWithTheDebugger()
    {
        var (window, vm) = await OpenAsync("Widths");
        var panel = window.FindControl<Grid>("BottomPanel")!;

        vm.SelectedBottomPanelIndex = 0;
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        // On tab 0 the console spans the whole panel, compared to one decimal place.
        Assert.Equal(panel.Bounds.Width, Console(window).Bounds.Width, 1);

        vm.SelectedBottomPanelIndex = 2;
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        // On tab 2 the console sits beside the debugger and gets half the panel; e.g. a panel 1180
        // wide leaves 590.
        Assert.Equal(panel.Bounds.Width / 2, Console(window).Bounds.Width, 1);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheAddWatchButtonDrawsItsPlus()
    {
        var (window, vm) = await OpenAsync("Plus");
        vm.SelectedBottomPanelIndex = 2;
        vm.ShowDebuggerWatchesCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        // The button has no name to find it by, so it is located by its tooltip text.
        var add = window.GetVisualDescendants().OfType<DebuggerPanelView>().Single().GetLogicalDescendants()
            .OfType<Button>().Single(button => Equals(ToolTip.GetTip(button), "Add watch"));
        // The content must be a Path with a stroke brush set, so the plus is drawn as lines.
        Assert.NotNull(Assert.IsType<Avalonia.Controls.Shapes.Path>(add.Content).Stroke);
        window.Close();
    }

    // The app's own name is new to the checkout, so the command-line host is built again first.
    [AvaloniaFact]
    public async Task ARunsConsoleShowsTheAppsOutputWithoutTheHostsBuild()
    {
        // Eight hex characters from a new Guid make the app name unique on each run.
        var (window, vm) = await OpenAsync("Quiet" + Guid.NewGuid().ToString("N")[..8]);

        var run = vm.RunCommand.ExecuteAsync(null);
        var deadline = DateTime.UtcNow.AddSeconds(300);
        // The UI dispatcher is pumped while waiting so that jobs posted by the run can proceed;
        // the 300-second deadline bounds a slow host build.
        while (!run.IsCompleted)
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the run");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(100);
        }
        Dispatcher.UIThread.RunJobs();

        var console = Console(window);
        console.SelectAll();
        // Copying through the clipboard reads the console text as a user would get it.
        await console.CopySelectionToClipboardAsync();
        // The backend line followed directly by the app's line shows that no host build output
        // sits between them.
        Assert.StartsWith("Runtime backend: VM\nHello from the app", await window.Clipboard!.TryGetTextAsync());
        Assert.Equal("Finished", vm.RunStatusText);
        window.Close();
    }
}
