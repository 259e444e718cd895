using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Telsaren.StdLib.Desktop;
using static Telsaren.Studio.Tests.DesktopSolutionRunTests;

namespace Telsaren.Studio.Tests;

/// <summary>A designed TagField's tags typed with Enter, the last removed by Backspace in the empty editor.</summary>
public sealed class DesignedTagFieldTests
{
    [AvaloniaFact]
    public void BackspaceInADesignedTagFieldsEmptyEditorRemovesItsLastTag()
    {
        // The test application has no theme; the editor handles its keys as a user's only in the template one gives it.
        var theme = new Avalonia.Themes.Fluent.FluentTheme();
        Application.Current!.Styles.Add(theme);
        try
        {
            var (window, label, finish) = DesignedRichControlsTests.Run(["TagField"], """
                Sub TagField1_TagAdded(index As Integer)
                  Label1.Text = $"Added {TagField1.TagText(index)}: {TagField1.Text}"
                End Sub
                Sub TagField1_TagRemoved(index As Integer, viaCloseButton As Boolean)
                  Label1.Text = $"Removed {index} {viaCloseButton}: {TagField1.Text}"
                End Sub
                """);
            var field = Assert.IsType<TagFieldControl>(window.Surface.Children[1]);
            var keys = window.AvaloniaWindow!;
            field.Editor.Focus();
            foreach (var tag in new[] { "red", "blue" })
            {
                keys.KeyTextInput(tag);
                keys.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            }
            PumpUntil(() => label.Text == "Added blue: red, blue" ? label : null);
            keys.KeyPressQwerty(PhysicalKey.Backspace, RawInputModifiers.None);
            PumpUntil(() => label.Text == "Removed 1 False: red" ? label : null);
            finish();
        }
        finally { Application.Current.Styles.Remove(theme); }
    }
}
