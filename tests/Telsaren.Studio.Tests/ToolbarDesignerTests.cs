using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

public sealed class ToolbarDesignerTests
{
    [Fact]
    public void ACopiedToolbarItemPastesAsANewItemAndOtherTextIsNoToolbarItem()
    {
        var source = new SourceFile { Name = "MainToolbar", Kind = SourceKind.Toolbar };
        var item = new ToolbarNode { Kind = ToolbarNodeKind.ToggleButton, Name = "boldButton", Text = "Bold" };

        var text = MenuToolbarClipboardTransfer.WriteToolbarItem(source, item);

        Assert.True(MenuToolbarClipboardTransfer.TryRead(text, out var content));
        Assert.Equal((MenuToolbarClipboardKind.ToolbarItem, source.Id), (content!.Kind, content.SourceFileId));
        Assert.Equal((ToolbarNodeKind.ToggleButton, "boldButton", "Bold"), (content.ToolbarItem!.Kind, content.ToolbarItem.Name, content.ToolbarItem.Text));
        Assert.NotEqual(item.Id, content.ToolbarItem.Id);
        Assert.False(MenuToolbarClipboardTransfer.TryRead("Sub Main()", out _));
        Assert.False(MenuToolbarClipboardTransfer.TryRead("<Toolbar name=\"x\" />", out _));
    }

    [Fact]
    public void AMenuCaptionKeyJoinsTheDefaultLocaleAndItsUndoPutsLayoutAndTablesBack()
    {
        var project = new TelsarenProject();
        var file = new SourceFile { Name = "MainToolbar", Kind = SourceKind.Toolbar, Layout = "<Toolbar name=\"MainToolbar\" />" };
        var before = project.LocalisedStrings.Select(table => table.DeepClone()).ToList();

        var after = ChangeMenuLocalisationAction.WithCaptionKey(project, "Menu.Open", "Open");

        Assert.Empty(project.LocalisedStrings);
        var table = Assert.Single(after);
        Assert.Equal((project.Metadata.DefaultLocale, "Open"), (table.Locale, table.Entries["Menu.Open"]));

        var action = new ChangeMenuLocalisationAction(null, project, file, file.Layout, "<Toolbar name=\"Keyed\" />", before, after);
        action.Redo();
        Assert.Equal("<Toolbar name=\"Keyed\" />", file.Layout);
        Assert.Equal("Open", Assert.Single(project.LocalisedStrings).Entries["Menu.Open"]);
        action.Undo();
        Assert.Equal("<Toolbar name=\"MainToolbar\" />", file.Layout);
        Assert.Empty(project.LocalisedStrings);
        Assert.True(file.IsDirty);
    }
}
