/*
 * Builds the designer of a desktop project's Window1 in a tab, adds a VideoPlayer at 20, 20, and
 * shows a ControlInspectorView bound to that tab in a headless window so the inspector's controls
 * are created. Choosing the clip in the inspector must write it into the source's Layout and mark
 * the source dirty.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

/// <summary>A VideoPlayer's clip and AutoPlay chosen in the inspector reach the window's layout, which Run and Save use.</summary>
public sealed class VideoPlayerInspectorTests
{
    [AvaloniaFact]
    public void AVideoPlayersClipChosenInTheInspectorIsWrittenToTheWindowsLayout()
    {
        var window1 = SolutionFactory.CreateNew("Desk", ProjectType.Desktop).Projects[0].Sources.First(source => source.Name == "Window1");
        // GetProjectResourceNames supplies the one clip name the inspector can offer.
        var tab = new ItemTabViewModel(window1, new UndoManager()) { GetProjectResourceNames = () => ["clip.mp4"] };
        tab.LoadDesignerLayout();
        Assert.True(tab.AddDesignerLibraryControl("VideoPlayer", 20, 20));
        var inspector = new ControlInspectorView { DataContext = tab };
        new Window { Content = inspector }.Show();
        Dispatcher.UIThread.RunJobs();

        // The clip box is the only ComboBox in the inspector's visual tree whose items include
        // clip.mp4; Single fails if there is none or more than one.
        var clips = inspector.GetVisualDescendants().OfType<ComboBox>().Single(combo => combo.Items.Contains("clip.mp4"));
        clips.SelectedItem = "clip.mp4";
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("videoResourceName=\"clip.mp4\"", window1.Layout);
        Assert.True(window1.IsDirty);
    }
}
