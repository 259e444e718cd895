/*
 * Three tests share a fixture that sends the Studio's application data into a fresh temporary
 * folder for each test instance and deletes that folder on disposal. The first saves a two-source
 * solution, reopens it in a headless main window, and waits for the background analysis to offer
 * members after a dot before it asks the code editor for parameter hints after a plus sign. The
 * second scans the locals of a code fragment that ends at an Else. The third duplicates a Mobile
 * project whose page holds two controls and checks the layout of the copy.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

public sealed class ParameterHintAndMobileDuplicateTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, so repeated or parallel runs never share
    /// saved solutions or settings.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("telsaren-hints-").FullName;

    /// <summary>
    /// The override is static, so it is set before any Studio code reads its paths, and Dispose
    /// puts it back.
    /// </summary>
    public ParameterHintAndMobileDuplicateTests() => StudioPaths.AppDataOverride = Path.Combine(_folder, "data");

    public void Dispose()
    {
        // The override is cleared before the folder is deleted, so nothing later resolves a path
        // inside a folder that no longer exists.
        StudioPaths.AppDataOverride = null;
        Directory.Delete(_folder, recursive: true);
    }

    // The parameter hints of a call typed after an operator are that call's, not those of a member
    // of an earlier dotted name.
    [AvaloniaFact]
    public async Task ParameterHintsOfACallAfterAnOperatorAreItsOwn()
    {
        var solution = SolutionFactory.CreateNew("Greeter");
        var project = solution.Projects[0];
        project.Sources[0].Code = "Class App Inherits CommandLineApplication\nEvent Run(args() As String) As Integer\n" +
            "Var n As Integer = Greeting.Size() + Twice(2)\nReturn n\nEnd Event\n" +
            "Function Twice(x As Integer) As Integer\nReturn x * 2\nEnd Function\nEnd Class";
        project.Sources.Add(new SourceFile { Name = "Greeting", Kind = SourceKind.Module,
            Code = "Module Greeting\nFunction Size() As Integer\nReturn 1\nEnd Function\nEnd Module" });
        var path = Path.Combine(_folder, "Greeter.telsaren");
        SolutionWriter.Save(solution, path);
        // The themes are added once per application: the code editor takes its template from
        // Fluent and AvaloniaEdit's styles, and the check keeps a later test from adding them a
        // second time.
        if (!Application.Current!.Styles.OfType<FluentTheme>().Any())
        {
            Application.Current.Styles.Add(new FluentTheme());
            Application.Current.Styles.Add(new StyleInclude(new Uri("avares://AvaloniaEdit/"))
                { Source = new Uri("avares://AvaloniaEdit/Themes/Fluent/AvaloniaEdit.xaml") });
        }
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.LoadSolutionForOpeningAsync(SolutionReader.Load(path), CancellationToken.None);
        vm.OpenFile(vm.CurrentSolution!.Projects[0].Sources.Single(source => source.Name == "App"));
        TelsarenCodeEditor? editor = null;
        var text = "";
        // The poll pumps the dispatcher on each try and passes only when the editor of the visible
        // member view returns members after "Greeting.". That shows the analysis has finished, so
        // the hint query below runs against analysed code.
        await BottomPanelJobTests.WaitForAsync(() =>
        {
            Dispatcher.UIThread.RunJobs();
            editor = window.GetVisualDescendants().OfType<MethodEditorView>().FirstOrDefault(view => view.IsEffectivelyVisible)?
                .GetVisualDescendants().OfType<TelsarenCodeEditor>().FirstOrDefault();
            text = editor?.TextEditor.Document.Text ?? "";
            // 9 is the length of "Greeting.", so the dot completion is asked for at the offset
            // just after the dot.
            return editor?.GetCompletions(CompletionTrigger.Dot, text.IndexOf("Greeting.", StringComparison.Ordinal) + 9)?.Items.Count > 0;
        }, "the analysis", 60);

        // The offset plus 6 is just after "Twice(", inside the call that follows the plus sign. At
        // that point the hints must name Twice and not Size, the member of the dotted name before
        // the operator.
        var afterPlus = editor!.GetCompletions(CompletionTrigger.ParameterHint, text.IndexOf("Twice(2", StringComparison.Ordinal) + 6)!;
        Assert.Contains(afterPlus.Items, item => item.Label == "Twice");
        window.Close();
    }

    // An If whose condition is in parentheses, with code after Then on its line, opens no block:
    // the Else of the If around it ends the locals of that If's Then branch.
    [Fact]
    public void ASingleLineIfWithAParenthesisedConditionOpensNoLocalScope()
    {
        // The inner If has code after Then, so it ends on its own line. The Else then ends the
        // outer If's Then branch, and a scan at the end of the text must no longer list a.
        var code = "If ok Then\nVar a As Integer = 1\nIf (a > 0) Then a = 0\nElse\n";
        Assert.DoesNotContain(CompletionProvider.ScanLocalVariables(code, code.Length), local => local.Name == "a");
    }

    // A duplicated Mobile project's page keeps its Row and control in its group, under their new ids.
    [AvaloniaFact]
    public async Task ADuplicatedMobilePageKeepsItsRowAndControl()
    {
        var solution = SolutionFactory.CreateNew("Mobile", ProjectType.Mobile);
        var project = solution.Projects[0];
        var tab = new ItemTabViewModel(project.Sources.First(source => source.Kind == SourceKind.MobilePage), new UndoManager());
        tab.SetProject(project);
        // Two controls are added, a Label and a Row, so the copy's primary and secondary lists
        // must hold two ids between them.
        Assert.True(tab.MobileDesigner!.AddControl("Label") && tab.MobileDesigner.AddControl("Row"));
        var vm = new MainWindowViewModel();
        await vm.LoadSolutionForOpeningAsync(solution, CancellationToken.None);

        var copy = vm.DuplicateMobileProject(project)!;

        var layout = MobileLayoutSerializer.Deserialize(copy.Sources.First(source => source.Kind == SourceKind.MobilePage).Layout);
        Assert.Equal(2, layout.PrimaryControlIds.Count + layout.SecondaryControlIds.Count);
        // An empty result from Validate is taken to mean the copy's new ids and groups fit
        // together.
        Assert.Empty(layout.Validate());
    }
}
