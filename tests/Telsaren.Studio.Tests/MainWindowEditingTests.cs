/*
 * Drives MainWindowViewModel and its views headlessly for editing tasks, saving solutions into
 * temporary folders. Solutions come from SolutionFactory and reach the window through
 * LoadSolutionForOpeningAsync. Saved files are read back with SolutionReader to check what was
 * written. TwoMethods is a module with two empty subs, which gives the member sidebar and the
 * navigator something to list.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

// Editing in the main window: the member sidebar, saving a new solution, the Search
// panel, the workspace restored on reopening, and the inspector's rename field.
public sealed class MainWindowEditingTests
{
    private const string TwoMethods = "Module Tools\n    Sub First()\n    End Sub\n    Sub Second()\n    End Sub\nEnd Module";

    [AvaloniaFact]
    public void TheMemberSidebarListsTheTabsMethodsAndSelectingOneLoadsItIntoTheEditor()
    {
        var tab = new ItemTabViewModel(new SourceFile { Name = "Tools", Kind = SourceKind.Module, Code = TwoMethods }, new UndoManager());
        var sidebar = new MemberSidebarView();
        // The sidebar is placed in a shown window so that GetVisualDescendants can find its
        // TreeView.
        new Window { Content = sidebar }.Show();
        sidebar.DataContext = tab;

        var tree = sidebar.GetVisualDescendants().OfType<TreeView>().Single();
        // The members appear under a single Methods group node, with First and Second as its
        // children in source order.
        var methods = Assert.Single(tree.Items.OfType<MemberNodeViewModel>());
        Assert.Equal("Methods", methods.Name);
        Assert.Equal(["First", "Second"], methods.Children.Select(node => node.Name));
        Assert.True(tab.NoMemberSelected);

        // Selecting a tree node alone updates the tab's current member. No command is run.
        tree.SelectedItem = methods.Children[1];

        Assert.False(tab.NoMemberSelected);
        Assert.Equal("Second", tab.CurrentMemberInfo?.Name);
        Assert.True(tab.IsMethodSelected);
    }

    [AvaloniaFact]
    public async Task SavingANewSolutionAsksWhereAndWritesItClean()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("telsaren-editing-").FullName, "Fresh.objosln");
        var window = new MainWindowViewModel();
        await window.LoadSolutionForOpeningAsync(SolutionFactory.CreateNew("Fresh", ProjectType.CommandLine), CancellationToken.None);
        var asked = 0;
        // A new solution has no path yet, so Save asks through SaveSolutionAsDialogRequested. This
        // handler counts the calls and saves to the temporary path in place of a dialog.
        window.SaveSolutionAsDialogRequested = async () =>
        {
            asked++;
            await window.SaveSolutionAsAsync(path, saveACopy: false);
        };

        await window.SaveSolutionCommand.ExecuteAsync(null);

        Assert.Equal(1, asked);
        Assert.True(File.Exists(path));
        // After the save no unsaved changes remain, and reading the file back gives the solution's
        // name.
        Assert.False(window.HasUnsavedChanges);
        Assert.Equal("Fresh", SolutionReader.Load(path).Name);
    }

    [AvaloniaFact]
    public void ReplaceOpensTheSearchPanelInReplaceModeEvenWhenFindHadOpenedIt()
    {
        var window = new MainWindowViewModel();
        // Find opens the panel first. The later replace call must switch the already open panel
        // into replace mode.
        window.OpenSearchPanel(replace: false);
        window.OpenSearchPanel(replace: true);

        Assert.True(window.IsSearchPanelVisible);
        Assert.False(window.IsBottomPanelCollapsed);
        Assert.True(window.IsSearchReplaceVisible);
    }

    [AvaloniaFact]
    public async Task ASolutionReopensWithTheTabsOpenWhenItsWindowClosed()
    {
        var folder = Directory.CreateTempSubdirectory("telsaren-editing-").FullName;
        // Redirects Studio's app data into the temporary folder for this test. The finally block
        // clears the override so other tests see the default.
        StudioPaths.AppDataOverride = Path.Combine(folder, "data");
        try
        {
            var path = Path.Combine(folder, "Tabs.objosln");
            var solution = SolutionFactory.CreateNew("Tabs", ProjectType.CommandLine);
            solution.Projects[0].Sources.Add(new SourceFile { Name = "Tools", Kind = SourceKind.Module, Code = TwoMethods });
            SolutionWriter.Save(solution, path);

            var first = new MainWindowViewModel();
            var window = new MainWindow { DataContext = first };
            window.Show();
            await first.LoadSolutionForOpeningAsync(SolutionReader.Load(path), CancellationToken.None);
            first.OpenFile(first.CurrentSolution!.Projects[0].Sources.Single(source => source.Name == "Tools"));
            // Closing the view is the step that must record the open tabs. The second view model
            // loads the same file and must reopen Tools.
            window.Close();

            var second = new MainWindowViewModel();
            await second.LoadSolutionForOpeningAsync(SolutionReader.Load(path), CancellationToken.None);
            Assert.Contains(second.OpenTabs.OfType<ItemTabViewModel>(), tab => tab.SourceFile.Name == "Tools");
        }
        finally
        {
            StudioPaths.AppDataOverride = null;
        }
    }

    [AvaloniaFact]
    public async Task RenameShowsTheSelectedSourcesNameInTheInspectorsFocusedNameField()
    {
        var window = new MainWindowViewModel();
        var solution = SolutionFactory.CreateNew("Named", ProjectType.CommandLine);
        var tools = new SourceFile { Name = "Tools", Kind = SourceKind.Module, Code = TwoMethods };
        solution.Projects[0].Sources.Add(tools);
        await window.LoadSolutionForOpeningAsync(solution, CancellationToken.None);
        var inspector = new InspectorView { DataContext = window.Inspector };
        new Window { Content = inspector }.Show();

        // Flatten walks the navigator tree so the node for the Tools source is found at any depth,
        // matched by reference.
        var node = window.NavigatorNodes.SelectMany(Flatten).First(candidate => ReferenceEquals(candidate.SourceFile, tools));
        // Renaming must show the source's current name in the inspector's ClassNameBox and give
        // that box focus.
        window.RenameNavigatorItem(node);

        var nameBox = inspector.FindControl<TextBox>("ClassNameBox")!;
        Assert.Equal("Tools", nameBox.Text);
        Assert.True(nameBox.IsVisible);
        Assert.True(nameBox.IsFocused);
    }

    /// <summary>
    /// Yields each node before its children, recursively, covering the whole subtree.
    /// </summary>
    private static IEnumerable<NavigatorNodeViewModel> Flatten(NavigatorNodeViewModel node) =>
        new[] { node }.Concat(node.Children.SelectMany(Flatten));
}
