using Avalonia.Headless.XUnit;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Tests;

public sealed class Issue44FTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("telsaren-issue44f-").FullName;

    public Issue44FTests() => StudioPaths.AppDataOverride = Path.Combine(_folder, "data");

    public void Dispose()
    {
        StudioPaths.AppDataOverride = null;
        Directory.Delete(_folder, recursive: true);
    }

    // A duplicated Mobile project's page keeps its Row and control in its group, under their new ids.
    [AvaloniaFact]
    public async Task ADuplicatedMobilePageKeepsItsRowAndControl()
    {
        var solution = SolutionFactory.CreateNew("Mobile", ProjectType.Mobile);
        var project = solution.Projects[0];
        var tab = new ItemTabViewModel(project.Sources.First(source => source.Kind == SourceKind.MobilePage), new UndoManager());
        tab.SetProject(project);
        Assert.True(tab.MobileDesigner!.AddControl("Label") && tab.MobileDesigner.AddControl("Row"));
        var vm = new MainWindowViewModel();
        await vm.LoadSolutionForOpeningAsync(solution, CancellationToken.None);

        var copy = vm.DuplicateMobileProject(project)!;

        var layout = MobileLayoutSerializer.Deserialize(copy.Sources.First(source => source.Kind == SourceKind.MobilePage).Layout);
        Assert.Equal(2, layout.PrimaryControlIds.Count + layout.SecondaryControlIds.Count);
        Assert.Empty(layout.Validate());
    }
}
