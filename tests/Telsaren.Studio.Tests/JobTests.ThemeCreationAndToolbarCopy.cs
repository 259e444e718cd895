using Avalonia.Headless.XUnit;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;
using Avalonia.Controls;

namespace Telsaren.Studio.Tests;

// New UI theme: the main window's command asks the dialog for a name and base, adds the theme to the
// desktop project, opens its editor, and Save writes it into the solution file.
public sealed class ApplicationThemeCreationTests
{
    [AvaloniaFact]
    public async Task ANewThemeIsAddedOpenedAndSavedWithTheSolution()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("telsaren-theme-").FullName, "Themed.tsln");
        SolutionWriter.Save(SolutionFactory.CreateNew("Themed", ProjectType.Desktop), path);
        var window = new MainWindowViewModel();
        await window.LoadSolutionForOpeningAsync(SolutionReader.Load(path), CancellationToken.None);
        var baseId = ApplicationThemeBaseOption.Choices[^1].Id;
        window.RequestNewApplicationThemeDialog = request => Task.FromResult(new ApplicationThemeCreationOptions("  Night  ", baseId));

        await window.NewApplicationThemeCommand.ExecuteAsync(null);
        var theme = Assert.Single(window.ActiveProject!.Themes);
        Assert.Equal(("Night", baseId), (theme.Name, theme.BaseDesignSystem));
        Assert.Equal(theme.Id, Assert.IsType<ThemeEditorViewModel>(window.ActiveTab).ThemeId);
        await window.SaveSolutionCommand.ExecuteAsync(null);

        var saved = Assert.Single(SolutionReader.Load(path).Projects[0].Themes);
        Assert.Equal((theme.Id, "Night", baseId), (saved.Id, saved.Name, saved.BaseDesignSystem));
    }
}

// Toolbar designer: Copy then Paste (the main window's Edit commands reach the editor through
// IMenuToolbarClipboardEditor) puts a renamed copy of the selected item after it in the saved layout.
public sealed class ToolbarItemCopyPasteTests
{
    [AvaloniaFact]
    public async Task ACopiedToolbarItemIsPastedAfterItUnderANewName()
    {
        var document = new ToolbarDocument { Name = "MainToolbar" };
        document.Items.Add(new ToolbarNode { Name = "SaveButton", Kind = ToolbarNodeKind.Button, Text = "Save" });
        var source = new SourceFile { Name = "MainToolbar", Kind = SourceKind.Toolbar, Layout = ToolbarSerializer.Serialize(document) };
        var editor = new ToolbarEditorView();
        new Window { Content = editor }.Show();
        editor.DataContext = new ItemTabViewModel(source, new UndoManager());

        IMenuToolbarClipboardEditor clipboard = editor;
        Assert.True(await clipboard.CopySelectionAsync());
        Assert.True(await clipboard.PasteSelectionAsync());

        var items = ToolbarSerializer.Deserialize(source.Layout, source.Name).Items;
        Assert.Equal(2, items.Count);
        Assert.Equal(["Save", "Save"], items.Select(item => item.Text));
        Assert.Equal("SaveButton", items[0].Name);
        Assert.NotEqual("SaveButton", items[1].Name);
    }
}
