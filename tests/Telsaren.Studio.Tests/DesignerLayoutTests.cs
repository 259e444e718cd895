using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Inspectors;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

// Window designer: a control placed from the library is written to the window's layout as one
// undoable step, and its text set in the inspector is undone and redone as another.
public sealed class WindowDesignerLibraryTests
{
    [AvaloniaFact]
    public void AControlPlacedFromTheLibraryAndItsTextEditAreSavedAndUndoable()
    {
        var window = SolutionFactory.CreateNew("Designed", ProjectType.Desktop).Projects[0].Sources.First(source => source.Kind == SourceKind.Window);
        var undo = new UndoManager();
        var tab = new ItemTabViewModel(window, undo);
        tab.LoadDesignerLayout();

        Assert.True(tab.AddDesignerLibraryControl("Button", 40, 60));
        var button = Assert.Single(tab.DesignerControls);
        Assert.Equal(("Button1", 40d, 60d), (button.Name, button.X, button.Y));
        tab.ApplyDesignerControlEdit(button, control => control.Text = "Say Hello");
        Assert.Contains("text=\"Say Hello\"", window.Layout);

        undo.UndoGlobal();
        Assert.Equal("Button1", button.Text);
        Assert.DoesNotContain("Say Hello", window.Layout);
        undo.UndoGlobal();
        Assert.Empty(LayoutSerializer.Deserialize(window.Layout).Controls);
        undo.RedoGlobal();
        undo.RedoGlobal();
        Assert.Equal("Say Hello", Assert.Single(LayoutSerializer.Deserialize(window.Layout).Controls).Text);
    }
}

// The control enums the desktop inspector and the Mobile catalogue read stand in the compiler's
// catalogue, so a window with controls and a mobile page open.
public sealed class DesignerEnumCatalogueTests
{
    [Fact]
    public void TheInspectorsAndTheMobileCatalogueFindTheirEnums()
    {
        Assert.True(DesktopInspectorFields.TryGet("control.Stretch", out var stretch));
        Assert.Equal(["None", "Fill", "Uniform", "UniformToFill"], stretch.Choices);
        Assert.True(BuiltInEnumRegistry.TryGetMembers("TextAlignment", out var alignment));
        Assert.Equal(alignment.First(member => member.Name == "Left").Value, alignment.First(member => member.Name == "Top").Value);
        Assert.True(StdLibMetadata.CreateMobileCatalog().ContainsType("TextStyle"));
    }
}

// Menu bar editor: its commands add a menu and an item inside it, and the item renamed in the
// inspector, all written to the menu bar's layout; undo takes the last edit back.
public sealed class MenuBarEditorTests
{
    [AvaloniaFact]
    public void MenusAndItemsAreAddedNestedAndRenamedInTheLayout()
    {
        var source = new SourceFile { Name = "MainMenuBar", Kind = SourceKind.MenuBar, Layout = "<MenuBar name=\"MainMenuBar\" />" };
        var undo = new UndoManager();
        var editor = new MenuBarEditorView();
        new Window { Content = editor }.Show();
        editor.DataContext = new ItemTabViewModel(source, undo);

        Click(editor, "Add Menu");
        Click(editor, "Add Item");
        var text = editor.GetLogicalDescendants().OfType<TextBox>().First(box => box.Text == "Menu Item");
        text.Text = "Export";
        text.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });

        var menu = Assert.Single(MenuBarSerializer.Deserialize(source.Layout, source.Name).Nodes);
        Assert.Equal(["Export"], menu.Children.Select(item => item.Text));
        undo.UndoGlobal();
        Assert.Equal(["Menu Item"], MenuBarSerializer.Deserialize(source.Layout, source.Name).Nodes[0].Children.Select(item => item.Text));
    }

    private static void Click(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(button => Equals(button.Content, text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}

// Toolbar designer: a text edited in the item inspector is written to the toolbar's layout, and a
// new name is accepted when it is free.
public sealed class ToolbarInspectorEditTests
{
    [AvaloniaFact]
    public void TheItemInspectorsTextAndNameEditsReachTheSavedLayout()
    {
        var document = new ToolbarDocument { Name = "MainToolbar" };
        document.Items.Add(new ToolbarNode { Name = "label", Kind = ToolbarNodeKind.Label, Text = "Label" });
        var source = new SourceFile { Name = "MainToolbar", Kind = SourceKind.Toolbar, Layout = ToolbarSerializer.Serialize(document) };
        var editor = new ToolbarEditorView();
        new Window { Content = editor }.Show();
        editor.DataContext = new ItemTabViewModel(source, new UndoManager());

        Commit(editor, "Label", "Status");
        Commit(editor, "label", "statusLabel");

        var item = Assert.Single(ToolbarSerializer.Deserialize(source.Layout, source.Name).Items);
        Assert.Equal(("statusLabel", "Status"), (item.Name, item.Text));
    }

    private static void Commit(Control root, string shown, string typed)
    {
        var box = root.GetLogicalDescendants().OfType<TextBox>().First(text => text.Text == shown);
        box.Text = typed;
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
    }
}
