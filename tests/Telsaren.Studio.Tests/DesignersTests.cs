/*
 * Round-trips designer controls through LayoutSerializer. A window layout written to XML and read
 * back keeps its title, size, opacity, control order and each control's host, given by
 * ParentControlName. Malformed or foreign XML opens as an empty control list, and the rename
 * helpers rewrite a control's type or instance name inside the XML.
 */
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Tests;

public sealed class DesignersTests
{
    [Fact]
    public void AWindowDesignSavedAndReopenedKeepsItsControlsAndTheirHosts()
    {
        var box = new DesignerControlViewModel { ControlType = "GroupBox", BaseControlType = "GroupBox", Name = "Box", X = 10, Y = 20, Width = 200, Height = 120 };
        // The button is hosted by Box through ParentControlName, and the round trip must carry
        // that link over.
        var ok = new DesignerControlViewModel { ControlType = "Button", BaseControlType = "Button", Name = "OkButton", X = 12, Y = 30, Width = 80, Height = 24, Text = "OK", ParentControlName = "Box" };

        var xml = LayoutSerializer.Serialize([box, ok], 640, 480, "Main", opacity: 0.5);
        var layout = LayoutSerializer.Deserialize(xml);

        Assert.Equal(("Main", 640d, 480d, 0.5), (layout.Title, layout.Width, layout.Height, layout.Opacity));
        Assert.Equal(["Box", "OkButton"], layout.Controls.Select(control => control.Name));
        var button = layout.Controls[1];
        Assert.Equal(("Button", "OK", "Box", 80d), (button.ControlType, button.Text, button.ParentControlName, button.Width));
        // Text was set on the button, so the reopened control records Text as an explicitly set
        // property.
        Assert.True(button.HasExplicitDesignerProperty(nameof(DesignerControlViewModel.Text)));
    }

    [Fact]
    public void UnreadableLayoutsOpenAsAnEmptyWindowAndRenamesReachNestedControls()
    {
        Assert.Empty(LayoutSerializer.Deserialize("<Window").Controls);
        Assert.Empty(LayoutSerializer.Deserialize("<Other/>").Controls);

        var xml = LayoutSerializer.Serialize(
            [new DesignerControlViewModel { ControlType = "Card", BaseControlType = "ContainerControl", Name = "First" }], 300, 200, "W");
        Assert.True(LayoutSerializer.TryRenameControlType(xml, "Card", "Panel2", out var retyped));
        Assert.Equal("Panel2", LayoutSerializer.Deserialize(retyped).Controls[0].ControlType);
        // The control is named "First" but is looked up as "first", so instance matching ignores
        // case here. An unknown name returns false.
        Assert.True(LayoutSerializer.TryRenameControlInstance(xml, "first", "Second", out var renamed));
        Assert.Equal("Second", LayoutSerializer.Deserialize(renamed).Controls[0].Name);
        Assert.False(LayoutSerializer.TryRenameControlInstance(xml, "Missing", "X", out _));
    }
}
