using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

public sealed class MobileDesignerAndReplaceAllTests
{
    // The floating keyboard on a narrow custom viewport with a wide leading inset starts at the inset.
    [AvaloniaFact]
    public void AFloatingKeyboardFitsAWideLeadingInset()
    {
        var project = SolutionFactory.CreateNew("Mobile", ProjectType.Mobile).Projects[0];
        var tab = new ItemTabViewModel(project.Sources.First(source => source.Kind == SourceKind.MobilePage), new UndoManager());
        tab.SetProject(project);
        tab.MobileDesigner!.SetCustomDimensions(390, 844);
        tab.MobileDesigner.SetSafeInsets(0, 300, 0, 0);
        Assert.Equal(300, tab.MobileDesigner.DeriveKeyboardRectangle(MobileKeyboardClassification.Floating).X);
    }

    // A page with its own constructor calls the layout initialiser first in it, and keeps the layout code after its class line.
    [Fact]
    public void AMobilePagesOwnConstructorCallsTheLayoutInitialiserAndTheLayoutCodeFollowsTheClassLine()
    {
        var solution = SolutionFactory.CreateNew("Mobile", ProjectType.Mobile);
        var project = solution.Projects[0];
        var page = project.Sources.First(source => source.Kind == SourceKind.MobilePage);
        page.Code = "Class Page1 Inherits MobilePage\nConstructor()\nVar ready As Integer = 1\nEnd Constructor\nEnd Class";

        var code = solution.GetCompilationSourcesWithMap(project).Sources.Single(source => source.Source.Contains("Var ready")).Source;

        Assert.StartsWith("Class Page1 Inherits MobilePage\nPrivate Property __TelsarenMobileInitialised_Page1 As Boolean", code);
        Assert.Contains("Constructor()\n__TelsarenMobileInitialise_Page1()\nVar ready As Integer = 1\nEnd Constructor\nEnd Class", code);
    }

    // Replace All of "aa" in "aaa" replaces the first occurrence once, not both overlapping ones.
    [AvaloniaFact]
    public void ReplaceAllReplacesEachCharacterOnce()
    {
        var editor = new TelsarenCodeEditor();
        new Window { Content = editor }.Show();
        editor.TextEditor.Document.Text = "aaa";
        editor.ShowFindBar(true);
        editor.FindControl<TextBox>("FindField")!.Text = "aa";
        editor.FindControl<TextBox>("ReplaceField")!.Text = "b";
        Dispatcher.UIThread.RunJobs();
        editor.FindControl<Button>("ReplaceAllBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("ba", editor.TextEditor.Document.Text);
    }

    // A mobile page whose stored layout another designer made unreadable keeps that text: the
    // designer's next edit is refused instead of writing the stale layout back.
    [AvaloniaFact]
    public void AnUnreadableReloadedLayoutIsNotOverwritten()
    {
        var project = SolutionFactory.CreateNew("Mobile", ProjectType.Mobile).Projects[0];
        var page = project.Sources.First(source => source.Kind == SourceKind.MobilePage);
        var tab = new ItemTabViewModel(page, new UndoManager());
        tab.SetProject(project);
        Assert.True(tab.MobileDesigner!.AddControl("Label"));
        page.Layout = "not a layout";
        tab.MobileDesigner.Load();
        Assert.False(tab.MobileDesigner.AddControl("Button"));
        Assert.Equal("not a layout", page.Layout);
    }
}
