/*
 * Compiles desktop solutions built by the Studio's factory and checks how they run or compile. The
 * UI tests use Run to start the program on a VM on a background thread. They then call PumpUntil,
 * which runs the Avalonia dispatcher's jobs until a probe sees the expected window, control or
 * label text. Finally they close the app's window, wait for the VM thread to end, and assert that
 * the VM recorded no error. The two plain facts only compile: one checks that Me in a handler is
 * the control that raised the event, and the other checks where the designer's generated code is
 * placed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Models;
using Telsaren.VM;

namespace Telsaren.Studio.Tests;

/// <summary>Desktop solutions as the Studio makes and compiles them, run on the desktop classes.</summary>
public sealed class DesktopSolutionRunTests
{
    [AvaloniaFact]
    public void ANewDesktopSolutionRunsAndOpensItsWindowWithTheStarterMenuBar()
    {
        var solution = SolutionFactory.CreateNew("Desk", ProjectType.Desktop);

        var (vm, thread) = Run(solution);

        // The pattern only matches once the window's Avalonia window exists and is visible. Until
        // then the probe returns null, so PumpUntil keeps pumping while the VM thread opens the
        // window.
        var window = PumpUntil(() => WindowMethods.OpenWindows(vm).FirstOrDefault() is { AvaloniaWindow.IsVisible: true } open ? open : null);
        Assert.Equal("Window1", window.AvaloniaWindow!.Title);
        // The menu bar's items can appear after the window shows, so they get their own wait. The
        // window is returned only as a non-null sign that the wait is over.
        PumpUntil(() => window.MenuHost.Items.Count > 0 ? window : null);
        Assert.Equal(["File", "Edit", "Help"], window.MenuHost.Items.OfType<MenuItem>().Select(item => item.Header));
        window.AvaloniaWindow.Close();
        // Join(0) checks without blocking, so dispatcher jobs keep running while the VM thread
        // finishes after the window closes.
        PumpUntil(() => thread.Join(0) ? window : null);
        Assert.Null(vm.LastError);
    }

    [AvaloniaFact]
    public void ADesignedWindowCopiesTheTypedTextIntoTheLabelListsItsRowsAndRunsItsMenuHandler()
    {
        var solution = SolutionFactory.CreateNew("Desk", ProjectType.Desktop);
        var project = solution.Projects[0];
        var window1 = project.Sources.First(source => source.Name == "Window1");
        // The order of controls in this layout fixes the Surface.Children indices read below:
        // Label 0, TextField 1, Button 2, ListBox 3, CheckBox 4.
        window1.Layout = $"""
            <Window width="600" height="400" title="Window1" menuBar="MainMenuBar">
              <Label name="Label1" x="20" y="20" width="300" height="24" text="Label" />
              <TextField name="TextField1" x="20" y="60" width="200" height="30" />
              <Button name="Button1" x="240" y="60" width="100" height="30" text="Copy" />
              <ListBox name="ListBox1" x="20" y="110" width="200" height="120" hasBorder="true" borderThickness="1" borderColour="-16777216" />
              <CheckBox name="CheckBox1" x="20" y="250" width="200" height="24" text="Check me" />
            </Window>
            """;
        // Handlers join controls by name and event, as in Button1_Pressed. ListBox1_Opening adds
        // the two rows counted below. In newItem_Pressed, Me is the menu item, so its text "New"
        // yields "New: New".
        window1.Code = """
            Class Window1 Inherits Window
            Sub Button1_Pressed()
              Label1.Text = TextField1.Text
            End Sub
            Sub ListBox1_Opening()
              ListBox1.AddRow("First")
              ListBox1.AddRow("Second")
            End Sub
            Sub newItem_Pressed()
              Label1.Text = "New: " + Me.Text
            End Sub
            End Class
            """;
        var menuBar = project.Sources.First(source => source.Name == "MainMenuBar");
        // Replace needs this exact element text from the starter menu bar. If the text is absent
        // the layout stays unchanged, no handler is joined, and the wait for "New: New" times out.
        menuBar.Layout = menuBar.Layout!.Replace("""<MenuItem name="newItem" text="New" shortcut="Ctrl+N" />""",
            """<MenuItem name="newItem" text="New" shortcut="Ctrl+N"><Handlers><Handler event="Pressed" ownerKind="Window" ownerName="Window1" method="newItem_Pressed" /></Handlers></MenuItem>""");

        var (vm, thread) = Run(solution);

        var window = PumpUntil(() => WindowMethods.OpenWindows(vm).FirstOrDefault() is { AvaloniaWindow.IsVisible: true } open ? open : null);
        var controls = window.Surface.Children;
        // A designed Label is shown as a TextBlock wrapped in a Border, and a ListBox is shown as
        // a DataGrid.
        var label = Assert.IsType<TextBlock>(Assert.IsType<Border>(controls[0]).Child);
        var field = Assert.IsType<TextBox>(controls[1]);
        var button = Assert.IsType<Button>(controls[2]);
        var list = Assert.IsType<DataGrid>(controls[3]);
        Assert.IsType<CheckBox>(controls[4]);
        Assert.Equal(2, list.ItemsSource!.Cast<object>().Count());

        // The field must hold focus, because KeyTextInput types into the focused element.
        field.Focus();
        window.AvaloniaWindow!.KeyTextInput("Hello Telsaren");
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        PumpUntil(() => label.Text == "Hello Telsaren" ? label : null);

        // Takes the first item of the first top-level menu, which is the starter menu's New item
        // that the replaced layout joins to newItem_Pressed.
        var newItem = PumpUntil(() => window.MenuHost.Items.OfType<MenuItem>().FirstOrDefault()?.Items.OfType<MenuItem>().FirstOrDefault());
        newItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        PumpUntil(() => label.Text == "New: New" ? label : null);

        window.AvaloniaWindow.Close();
        PumpUntil(() => thread.Join(0) ? window : null);
        Assert.Null(vm.LastError);
    }

    /// <summary>
    /// In Button1_Pressed, Me is the Button. A Button has no Title, so the error names both Title
    /// and Button, while Self reaches the window's Title.
    /// </summary>
    [Fact]
    public void InAHandlerTheLayoutJoinsMeIsTheControlWhoseEventItHandles()
    {
        var solution = SolutionFactory.CreateNew("Desk", ProjectType.Desktop);
        var project = solution.Projects[0];
        var window1 = project.Sources.First(source => source.Name == "Window1");
        window1.Layout = $"""<Window width="600" height="400" title="Window1"><Button name="Button1" x="20" y="20" width="100" height="30" text="Go" /></Window>""";
        window1.Code = "Class Window1 Inherits Window\nSub Button1_Pressed()\nMe.Title = Me.Text\nEnd Sub\nEnd Class";

        var compiled = solution.CompileProject(project);

        Assert.Contains(compiled.Errors, error => error.Message.Contains("Title") && error.Message.Contains("Button"));
        window1.Code = "Class Window1 Inherits Window\nSub Button1_Pressed()\nSelf.Title = Me.Text\nEnd Sub\nEnd Class";
        Assert.Empty(solution.CompileProject(project).Errors);

        // The same for a handler the window's code joins itself.
        window1.Code = "Class Window1 Inherits Window\nEvent Opening()\nVar extra As New Button()\nAddHandler extra.Pressed, AddressOf ExtraPressed\nEnd Event\nSub ExtraPressed()\nMe.Title = Me.Text\nEnd Sub\nEnd Class";
        // A handler joined with AddHandler in the window's own code follows the same rule: Me is
        // the extra Button.
        Assert.Contains(solution.CompileProject(project).Errors, error => error.Message.Contains("Title") && error.Message.Contains("Button"));
        window1.Code = window1.Code.Replace("Me.Title = Me.Text", "Self.Title = Me.Text");
        Assert.Empty(solution.CompileProject(project).Errors);
    }

    [Fact]
    public void AWindowsOwnConstructorCallsTheLayoutInitialiserAndTheLayoutCodeFollowsTheClassLine()
    {
        var solution = SolutionFactory.CreateNew("Desk", ProjectType.Desktop);
        var project = solution.Projects[0];
        var window1 = project.Sources.First(source => source.Name == "Window1");
        window1.Layout = $"""<Window width="600" height="400" title="Window1"><Button name="Button1" x="20" y="20" width="100" height="30" text="Go" /></Window>""";
        window1.Code = "Class Window1 Inherits Window\nConstructor()\nTitle = \"Ready\"\nEnd Constructor\nEnd Class";

        // Picks, from the sources that compilation actually uses, the one holding the window's
        // code, identified by its own constructor line.
        var code = solution.GetCompilationSourcesWithMap(project).Sources.Single(source => source.Source.Contains("Title = \"Ready\"")).Source;

        // The designer's control properties are inserted straight after the class line and before
        // any code the user wrote.
        Assert.StartsWith("Class Window1 Inherits Window\nProperty Button1 As Button", code);
        // The window's own constructor gets the designer initialiser call as its first statement,
        // so the controls exist before Title is set.
        Assert.Contains("Constructor()\n__TelsarenStudioInitialiseDesigner_Window1()\nTitle = \"Ready\"\nEnd Constructor\nEnd Class", code);
        Assert.Empty(solution.CompileProject(project).Errors);
    }

    [AvaloniaFact]
    public void ADesignedToolbarShowsUnderTheMenuAndRunsItsItemsHandlers()
    {
        var solution = SolutionFactory.CreateNew("Desk", ProjectType.Desktop);
        var project = solution.Projects[0];
        project.Sources.Add(new SourceFile
        {
            Name = "MainToolbar",
            Kind = SourceKind.Toolbar,
            Code = "",
            Layout = """
                <Toolbar name="MainToolbar">
                  <ToolbarButton name="goItem" text="Go" tooltip="Says hello"><Handlers><Handler event="Pressed" ownerName="Window1" method="goItem_Pressed" /></Handlers></ToolbarButton>
                  <ToolbarToggleButton name="boldItem" text="Bold" />
                  <ToolbarSeparator />
                  <ToolbarSearchField name="findItem" placeholderText="Find"><Handlers><Handler event="Pressed" ownerName="Window1" method="findItem_Pressed" /></Handlers></ToolbarSearchField>
                  <ToolbarMenuButton name="moreItem" text="More">
                    <Menu name="moreMenu" text="More"><MenuItem name="alphaItem" text="Alpha"><Handlers><Handler event="Pressed" ownerKind="Window" ownerName="Window1" method="alphaItem_Pressed" /></Handlers></MenuItem></Menu>
                  </ToolbarMenuButton>
                </Toolbar>
                """,
        });
        var window1 = project.Sources.First(source => source.Name == "Window1");
        window1.Layout = $"""
            <Window width="600" height="400" title="Window1" menuBar="MainMenuBar" toolbar="MainToolbar">
              <Label name="Label1" x="20" y="20" width="400" height="24" text="Label" />
            </Window>
            """;
        window1.Code = """
            Class Window1 Inherits Window
            Sub goItem_Pressed()
              Label1.Text = Me.Text + ": " + Me.Tooltip + " in " + Self.Title
            End Sub
            Sub findItem_Pressed()
              Label1.Text = "Find " + Me.Text
            End Sub
            Sub alphaItem_Pressed()
              Label1.Text = "Menu " + Me.Text
            End Sub
            End Class
            """;

        var (vm, thread) = Run(solution);

        var window = PumpUntil(() => WindowMethods.OpenWindows(vm).FirstOrDefault() is { AvaloniaWindow.IsVisible: true } open ? open : null);
        var bar = PumpUntil(() => window.ToolbarHost is { IsVisible: true } shown ? shown : null);
        // The separator takes a slot, so the count is five: button, toggle, separator, search
        // field and menu button. That is also why the menu button sits at index 4.
        Assert.Equal(5, bar.PrimaryCommands.Count);
        var go = Assert.IsType<CommandBarButton>(bar.PrimaryCommands[0]);
        Assert.Equal("Go", go.Label);
        Assert.IsType<CommandBarToggleButton>(bar.PrimaryCommands[1]);
        var label = Assert.IsType<TextBlock>(Assert.IsType<Border>(window.Surface.Children[0]).Child);

        go.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Traced: Me.Text "Go" + ": " + Me.Tooltip "Says hello" + " in " + Self.Title "Window1".
        // The findItem handler has no ownerKind, yet it still reaches Window1.
        PumpUntil(() => label.Text == "Go: Says hello in Window1" ? label : null);

        // The search field is hosted as the TextBox content of a ToolbarContentCommandElement.
        // Enter, with the box as Source, raises its Pressed handler, giving "Find kittens".
        var search = Assert.IsType<TextBox>(bar.PrimaryCommands.OfType<ToolbarContentCommandElement>().Single(element => element.ContentView is TextBox).ContentView);
        Assert.Equal("Find", search.PlaceholderText);
        search.Text = "kittens";
        search.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, Source = search });
        PumpUntil(() => label.Text == "Find kittens" ? label : null);

        var more = Assert.IsType<CommandBarButton>(bar.PrimaryCommands[4]);
        // The menu button's flyout holds the Menu's items directly, so Alpha is its single
        // MenuItem.
        var alpha = Assert.IsType<MenuFlyout>(more.Flyout).Items.OfType<MenuItem>().Single();
        alpha.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        PumpUntil(() => label.Text == "Menu Alpha" ? label : null);

        window.AvaloniaWindow.Close();
        PumpUntil(() => thread.Join(0) ? window : null);
        Assert.Null(vm.LastError);
    }

    /// <summary>Compiles the solution's project as the Studio's Run does and runs it on a VM with the desktop classes.</summary>
    internal static (VM.VM Vm, Thread Thread) Run(TelsarenSolution solution)
    {
        // Uses the Run target, as the Studio's Run does. On failure, the assertion message lists
        // each error as file(line): message.
        var compiled = solution.CompileProject(solution.Projects[0], CompilationTarget.Run);
        Assert.True(compiled.Errors.Count == 0, string.Join("\n", compiled.Errors.Select(error => $"{error.File}({error.Line}): {error.Message}")));
        var vm = new VM.VM();
        // Both libraries are registered before Execute, because the program uses the standard
        // classes and the desktop window classes.
        StdLibRegistry.Register(vm);
        StdLibDesktopRegistry.Register(vm);
        // A background thread cannot keep the test process alive if the program never returns.
        var thread = new Thread(() => vm.Execute(new TelsarenClosure(compiled.Function!))) { IsBackground = true };
        thread.Start();
        return (vm, thread);
    }

    internal static T PumpUntil<T>(Func<T?> probe) where T : class
    {
        // Allows 30 seconds in all. Each pass runs the pending UI jobs first, so the probe sees
        // their effects. A null result means keep waiting, then the loop sleeps 10 ms. Once the
        // deadline passes, the TimeoutException fails the test.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } found) return found;
            Thread.Sleep(10);
        }
        throw new TimeoutException("The desktop app did not get there in time.");
    }
}
