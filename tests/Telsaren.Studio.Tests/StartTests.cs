using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

public sealed class StartTests
{
    // The Studio's start: a solution saved on disk opens in a main window as App opens it, its
    // source opens in the editor, and the type error in it is among the diagnostics the editor
    // and the Errors panel show.
    [AvaloniaFact]
    public async Task ASavedSolutionOpensAndItsSourceShowsTheTypeError()
    {
        var folder = Directory.CreateTempSubdirectory("telsaren-start-").FullName;
        StudioPaths.AppDataOverride = Path.Combine(folder, "data");
        try
        {
            var path = Path.Combine(folder, "Broken.telsaren");
            var saved = SolutionFactory.CreateNew("Hello");
            saved.Projects[0].Sources.Add(new SourceFile
            {
                Name = "Broken",
                Kind = SourceKind.Module,
                Code = "Module Broken\nSub Go()\nVar x As Integer = \"text\"\nEnd Sub\nEnd Module",
            });
            saved.Projects[0].Sources.Add(new SourceFile
            {
                Name = "Checks",
                Kind = SourceKind.Class,
                BuildScope = SourceBuildScope.Test,
                Code = "Class Checks Inherits TestCase\nPublic Sub TestSum()\nVar y As Integer = \"no\"\nEnd Sub\nEnd Class",
            });
            SolutionWriter.Save(saved, path);

            var vm = new MainWindowViewModel();
            var window = new MainWindow { DataContext = vm };
            window.Show();
            await vm.LoadSolutionForOpeningAsync(SolutionReader.Load(path), CancellationToken.None);
            vm.OpenFile(vm.CurrentSolution!.Projects[0].Sources.Single(source => source.Name == "Broken"));

            var deadline = DateTime.UtcNow.AddSeconds(30);
            // The test compilation (Checks) reports after the application's; each error is listed once.
            while (vm.AnalysisErrors.Select(diagnostic => diagnostic.File).Distinct().Count() < 2 && DateTime.UtcNow < deadline)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(50);
            }

            var tab = Assert.IsType<ItemTabViewModel>(vm.ActiveTab);
            Assert.Contains("Var x As Integer", tab.EditorText);
            var errors = vm.AnalysisErrors.Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error).ToList();
            Assert.Equal(2, errors.Select(error => error.File).Distinct().Count());
            Assert.All(errors, error => Assert.Equal(3, error.Line));
            Assert.All(errors, error => Assert.Contains("'String'", error.Message));
            Assert.Equal(2, errors.Count);

            // Typing in the editor marks the tab as changed and checks the source again.
            var headerChanged = false;
            tab.PropertyChanged += (_, e) => headerChanged |= e.PropertyName == nameof(ItemTabViewModel.TabHeader);
            tab.ActiveDocument!.Replace(0, tab.ActiveDocument.TextLength, "Var x As Integer = True");
            deadline = DateTime.UtcNow.AddSeconds(30);
            while (!vm.AnalysisErrors.Any(diagnostic => diagnostic.Message.Contains("'Boolean'")) && DateTime.UtcNow < deadline)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(50);
            }
            Assert.True(headerChanged);
            Assert.EndsWith(" *", tab.TabHeader);
            Assert.Single(vm.AnalysisErrors, diagnostic => diagnostic.Message.Contains("'Boolean'"));
            window.Close();
        }
        finally
        {
            StudioPaths.AppDataOverride = null;
            Directory.Delete(folder, recursive: true);
        }
    }

    // A solution this build cannot edit asks how to open it; the caller gets the answer once the
    // dialog closes: here Recheck found it writable, so Open Editable with the reread solution.
    [AvaloniaFact]
    public async Task TheCompatibilityDialogGivesItsChoiceAndTheRereadSolutionOnceClosed()
    {
        var owner = new Window();
        owner.Show();
        var reread = SolutionFactory.CreateNew("Hello");
        var compatibility = new SolutionCompatibility(SolutionAccess.ReadOnly, [new SolutionCompatibilityReason("Hello", "format", "newer")]);
        var shown = SolutionCompatibilityDialog.Show(compatibility, false, false, "Hello.telsaren",
            () => Task.FromResult(reread), reread, owner, CancellationToken.None);

        var dialog = Assert.IsType<SolutionCompatibilityDialog>(Assert.Single(owner.OwnedWindows));
        dialog.RecheckButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await BottomPanelJobTests.WaitForAsync(() => shown.IsCompleted, "the dialog to close", 30);

        Assert.Same(dialog, await shown);
        Assert.Equal(SolutionCompatibilityDialogResult.OpenEditable, dialog.Result);
        Assert.Same(reread, dialog.UpdatedSolution);
        owner.Close();
    }
}
