/*
 * Headless UI tests drive a real MainWindow and its view model through the same commands, dialogs
 * and key presses a user would trigger. Two test classes share a pattern. Each constructor points
 * StudioPaths.AppDataOverride at a fresh temp folder, and Dispose clears the override before
 * deleting the folder. OpenAsync saves a solution, applies the Studio themes, shows the window and
 * loads the solution back from disk. Because work is posted to the UI dispatcher, the polling
 * helpers call RunJobs on every pass and fail the test with a named message at their deadline. The
 * desktop tests then hand the edited solution to DesktopSolutionRunTests and pump until the
 * running app shows the result.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.LogicalTree;
using AvaloniaEdit;
using LlmProviderStandIn;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

/// <summary>
/// In a main window on a saved command-line solution whose App calls a function of the
/// Greeting module: a breakpoint inside Event Run, renames with the caller's tab open, the tab's ×
/// and Ctrl+Y.
/// </summary>
public sealed class MainWindowTabAndChatTests : IDisposable
{
    private const string AppCode = "Class App Inherits CommandLineApplication\nEvent Run(args() As String) As Integer\n" +
        "Var count As Integer = 2\nVar twice As Integer = count * 2\nPrint(Greeting.Hello(\"Ann\"))\nPrint(twice)\nReturn 0\nEnd Event\nEnd Class";

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("telsaren-tabs-").FullName;

    /// <summary>
    /// The Studio's data folder is placed inside this test's temp folder, so preferences and
    /// conversations written during the test never touch the real data folder.
    /// </summary>
    public MainWindowTabAndChatTests() => StudioPaths.AppDataOverride = Path.Combine(_folder, "data");

    public void Dispose()
    {
        // The override is cleared before the folder is deleted, so nothing later resolves paths
        // into a folder that no longer exists.
        StudioPaths.AppDataOverride = null;
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Builds a two-source command-line solution, saves it, and loads it from disk, so the window
    /// works on what SolutionReader produces.
    /// </summary>
    private async Task<(MainWindow Window, MainWindowViewModel Vm)> OpenAsync()
    {
        var solution = SolutionFactory.CreateNew("Greeter");
        var project = solution.Projects[0];
        // Overwrites the code of the new solution's first source, which the tests then find by the
        // name App.
        project.Sources[0].Code = AppCode;
        project.Sources.Add(new SourceFile { Name = "Greeting", Kind = SourceKind.Module,
            Code = "Module Greeting\nFunction Hello(name As String) As String\nReturn \"Hello, \" + name\nEnd Function\nEnd Module" });
        var path = Path.Combine(_folder, "Greeter.telsaren");
        SolutionWriter.Save(solution, path);

        // Themes are applied before the window is created, so its controls get their templates
        // when shown.
        UseStudioThemes();
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.LoadSolutionForOpeningAsync(SolutionReader.Load(path), CancellationToken.None);
        return (window, vm);
    }

    // The controls take their templates from the themes the Studio's App loads.
    internal static void UseStudioThemes()
    {
        // Returning early when a FluentTheme is already present means repeated calls from every
        // OpenAsync, and from the desktop tests, add each theme at most once.
        if (Application.Current!.Styles.OfType<FluentTheme>().Any())
            return;
        Application.Current.Styles.Add(new FluentTheme());
        // Adds AvaloniaEdit's Fluent styles alongside FluentTheme, so the code editor controls
        // have templates in the headless window.
        Application.Current.Styles.Add(new StyleInclude(new Uri("avares://AvaloniaEdit/"))
            { Source = new Uri("avares://AvaloniaEdit/Themes/Fluent/AvaloniaEdit.xaml") });
    }

    /// <summary>
    /// Looks only in the first project, and Single throws unless exactly one source has the name.
    /// </summary>
    private static SourceFile Source(MainWindowViewModel vm, string name) =>
        vm.CurrentSolution!.Projects[0].Sources.Single(source => source.Name == name);

    // A run builds the command-line host from the checkout the first time, so the waits are long.
    private static async Task<T> WaitForAsync<T>(Func<T?> find, string what, int seconds = 240) where T : class
    {
        // Polls find until it returns non-null, which becomes the result. Each pass checks the
        // deadline first, then runs queued UI jobs, then waits 20 ms. With seconds = 10 that is at
        // most about 500 passes before Assert.True fails with "Timed out waiting for" plus what.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        T? found;
        while ((found = find()) is null)
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            // In a headless test nothing else drains the dispatcher, so without this, bindings and
            // UI-thread continuations would never advance while the loop waits.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        return found;
    }

    /// <summary>
    /// Maps true to a non-null empty string and false to null, reusing the generic loop; the
    /// returned string is discarded.
    /// </summary>
    private static Task WaitForAsync(Func<bool> done, string what, int seconds = 240) =>
        WaitForAsync(() => done() ? "" : null, what, seconds);

    /// <summary>
    /// Only an effectively visible MethodEditorView counts, so a view that is in the tree but
    /// hidden is skipped. The result is the TextEditor inside that view's TelsarenCodeEditor.
    /// </summary>
    private static Task<TextEditor> ShownEditorAsync(MainWindow window) =>
        WaitForAsync(() => window.GetVisualDescendants().OfType<MethodEditorView>().FirstOrDefault(view => view.IsEffectivelyVisible)?
            .GetVisualDescendants().OfType<TelsarenCodeEditor>().FirstOrDefault()?.TextEditor, "the member editor");

    private static void Click(Window window, string name)
    {
        // Raises Click directly on the first button with the name, with no pointer input, then
        // drains the UI jobs the handler posted. First throws if no button has that name.
        window.GetVisualDescendants().OfType<Button>().First(button => button.Name == name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    // A mouse click where the control is shown, as a user clicks it.
    private static void MouseClick(Window window, Control control)
    {
        // Layout is brought up to date so Bounds reflect the current arrangement. The centre is
        // then computed in the control's own coordinates and translated into the window's. For
        // example, a 24×20 button whose top-left sits at (100, 5) in the window gives (112, 15).
        window.UpdateLayout();
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        // A press and release at the same point go through the window's hit-testing, unlike Click,
        // which raises the event on a known control.
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task ABreakpointInsideEventRunPausesTheRunWhichThenSteps()
    {
        var (window, vm) = await OpenAsync();
        vm.OpenFile(Source(vm, "App"));
        var editor = await ShownEditorAsync(window);
        // The caret on the handler's first line is line 3 of App, where Run > Toggle Breakpoint sets it.
        editor.TextArea.Caret.Line = 2;
        editor.TextArea.Caret.Line = 1;
        vm.ToggleBreakpointMenuCommand.Execute(null);
        vm.ShowAllBreakpointsCommand.Execute(null);
        // Waiting for exactly one entry in the breakpoint list confirms the toggle took effect
        // before the run starts.
        await WaitForAsync(() => vm.BreakpointListEntries.Count == 1, "the breakpoint list", 10);

        // The run is kept as a task, not awaited, so the test can step while paused. It is checked
        // for completion only after Continue.
        var run = vm.RunCommand.ExecuteAsync(null);
        // Waiting for locals as well as IsPaused means the pause details are filled in before the
        // line is asserted.
        await WaitForAsync(() => vm.IsPaused && vm.Locals.Count > 0, "the pause at the breakpoint");
        Assert.Equal(3, vm.CurrentPausedLine);
        vm.StepOverCommand.Execute(null);
        await WaitForAsync(() => vm.IsPaused && vm.CurrentPausedLine == 4 && vm.Locals.Any(local => local.Name == "count" && local.Value == "2"),
            "Step Over to reach the next line with count set");

        vm.ContinueExecutionCommand.Execute(null);
        await WaitForAsync(() => run.IsCompleted, "the run to end");
        Assert.Equal("Finished", vm.RunStatusText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AFunctionAndItsModuleAreRenamedWhileTheCallersTabIsOpenAndThatTabShowsTheNewNames()
    {
        var (window, vm) = await OpenAsync();
        vm.OpenFile(Source(vm, "App"));
        // The App tab is kept so the test can switch back to it after both renames and check that
        // it shows the new text.
        var appTab = vm.ActiveTab!;
        await ShownEditorAsync(window);
        vm.OpenFile(Source(vm, "Greeting"));
        var greeting = (ItemTabViewModel)vm.ActiveTab!;
        // Waits until the Greeting tab reports Hello as its method, meaning the function has
        // loaded, before renaming it.
        await WaitForAsync(() => greeting.MethodName == "Hello" ? greeting : null, "the Greeting tab");

        // Changing the method name starts a semantic rename whose dialog ConfirmRenameAsync
        // drives. The call in App goes from Greeting.Hello to Greeting.Welcome.
        greeting.MethodName = "Welcome";
        await ConfirmRenameAsync(window);
        await WaitForAsync(() => Source(vm, "App").Code.Contains("Greeting.Welcome(\"Ann\")", StringComparison.Ordinal), "App's call to follow the rename");

        // The navigator is a tree, so it is flattened and matched by reference against the
        // Greeting source object rather than by its label.
        var node = vm.NavigatorNodes.SelectMany(Flatten).First(candidate => ReferenceEquals(candidate.SourceFile, Source(vm, "Greeting")));
        vm.RenameNavigatorItem(node);
        // Renaming the module through the inspector turns the call into Salutation.Welcome, so
        // both renames must now show in App.
        vm.Inspector.ClassName = "Salutation";
        await ConfirmRenameAsync(window);
        await WaitForAsync(() => Source(vm, "App").Code.Contains("Salutation.Welcome(\"Ann\")", StringComparison.Ordinal), "App's call to follow the source rename");

        vm.ActiveTab = appTab;
        var editor = await ShownEditorAsync(window);
        Assert.Contains("Print(Salutation.Welcome(\"Ann\"))", editor.Document.Text);
        window.Close();
    }

    // The dialog may confirm the first preview as it is, without asking for another.
    [AvaloniaFact]
    public async Task ARenameConfirmedOnItsFirstPreviewIsApplied()
    {
        var (window, vm) = await OpenAsync();
        // The dialog handler returns the initial request unchanged, confirming the first preview
        // without asking for another.
        vm.RequestSemanticRenameDialog = (initial, _) => Task.FromResult(initial);
        var greeting = Source(vm, "Greeting");

        // The position is the offset of Hello in the module. "Module Greeting\n" is 16 characters
        // and "Function " is 9 more, so the rename starts at offset 25.
        Assert.True(await vm.RenameSymbolAsync(greeting, greeting.Code.IndexOf("Hello", StringComparison.Ordinal), "Welcome"));
        Assert.Contains("Greeting.Welcome(\"Ann\")", Source(vm, "App").Code);
        window.Close();
    }

    // An assistant's test class that passes validation is added once: its result says that
    // applying it again is not safe.
    [AvaloniaFact]
    public async Task AnAppliedAssistantTestClassIsNotRetrySafe()
    {
        var (window, vm) = await OpenAsync();
        // The solution's current SolutionRevision is passed in, so the change is applied against
        // the state just loaded.
        var result = await vm.ApplyTestClassFromAssistantAsync(null, "Greeting",
            "Class GreetingTests Inherits TestCase\nPublic Sub TestHello()\nAssert.Equal(\"Hello, Ann\", Greeting.Hello(\"Ann\"))\nEnd Sub\nEnd Class",
            vm.CurrentSolution!.SolutionRevision, CancellationToken.None);

        Assert.True(result.Succeeded, result.Message);
        // A successful apply must report RetrySafe false, since applying it a second time would
        // add the test class again.
        Assert.False(result.RetrySafe);
        window.Close();
    }

    /// <summary>
    /// Pre-order depth-first: each node comes before its children, all descendants included.
    /// </summary>
    private static IEnumerable<NavigatorNodeViewModel> Flatten(NavigatorNodeViewModel node) =>
        new[] { node }.Concat(node.Children.SelectMany(Flatten));

    /// <summary>
    /// The order matters. Apply is clicked only after Preview has run and ApplyButton has become
    /// enabled, and the helper returns only once the window no longer owns the dialog.
    /// </summary>
    private static async Task ConfirmRenameAsync(MainWindow window)
    {
        var dialog = await WaitForAsync(() => window.OwnedWindows.OfType<SemanticRenameDialog>().FirstOrDefault(), "the rename dialog", 30);
        Dispatcher.UIThread.RunJobs();
        Click(dialog, "PreviewButton");
        var apply = dialog.FindControl<Button>("ApplyButton")!;
        await WaitForAsync(() => apply.IsEnabled, "the rename preview", 30);
        Click(dialog, "ApplyButton");
        await WaitForAsync(() => !window.OwnedWindows.Contains(dialog), "the rename dialog to close", 30);
    }

    [AvaloniaFact]
    public async Task ATabsCloseButtonClosesItAndAsksFirstWhenItIsModified()
    {
        var (window, vm) = await OpenAsync();
        vm.OpenFile(Source(vm, "Greeting"));
        var greeting = vm.ActiveTab!;
        vm.OpenFile(Source(vm, "App"));
        var app = vm.ActiveTab!;
        // Matches the one button with the tabClose class whose DataContext is the tab object
        // itself. SingleOrDefault throws if two buttons match.
        Task<Button> CloseButton(object tab) => WaitForAsync(() => window.GetVisualDescendants().OfType<Button>()
            .SingleOrDefault(button => button.Classes.Contains("tabClose") && ReferenceEquals(button.DataContext, tab)), "the tab's ×", 10);

        // Greeting is unmodified, so its × closes it at once with no prompt.
        MouseClick(window, await CloseButton(greeting));
        Assert.DoesNotContain(greeting, vm.OpenTabs);

        (await ShownEditorAsync(window)).Document.Insert(0, "Print(1)\n");
        // App was edited by the insert above, so its × opens the unsaved-changes prompt and the
        // tab stays open until an answer is given.
        MouseClick(window, await CloseButton(app));
        var prompt = await WaitForAsync(() => window.OwnedWindows.OfType<UnsavedChangesDialog>().FirstOrDefault(), "the unsaved changes prompt", 10);
        Assert.Contains(app, vm.OpenTabs);
        Click(prompt, "DontSaveButton");
        await WaitForAsync(() => !vm.OpenTabs.Contains(app), "the tab to close", 10);
        window.Close();
    }

    [AvaloniaFact]
    public async Task CtrlYRedoesWhatCtrlZUndid()
    {
        var (window, vm) = await OpenAsync();
        vm.OpenFile(Source(vm, "Greeting"));
        var greeting = vm.ActiveTab!;
        // The tab is closed through the command, so the undo history has a close to undo.
        await vm.CloseTabCommand.ExecuteAsync(greeting);
        // Focus is on the window so the Ctrl+Z and Ctrl+Y key gestures reach it.
        window.Focus();

        // Ctrl+Z reopens the closed tab, and Ctrl+Y then closes it again.
        window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Contains(greeting, vm.OpenTabs);
        window.KeyPressQwerty(PhysicalKey.Y, RawInputModifiers.Control);
        Assert.DoesNotContain(greeting, vm.OpenTabs);
        window.Close();
    }

    // The chat panel opened before any AI connection exists: a connection added in Settings (on the
    // provider stand-in) is offered and answers two messages, without a restart.
    [AvaloniaFact]
    public async Task AConnectionAddedInSettingsWhileTheChatPanelIsOpenAnswersTwoMessages()
    {
        using var provider = ProviderStandIn.Start();
        var vm = new MainWindowViewModel();
        var view = new ChatPanelView { DataContext = vm.ChatPanel };
        var panel = new Window { Content = view };
        panel.Show();
        var input = view.FindControl<TextBox>("ChatInput")!;
        // With no AI connection saved in this test's data folder, the message box starts disabled.
        Assert.False(input.IsEnabled);

        var preferences = PreferencesService.Load();
        var settings = new SettingsWindow(preferences, AppearanceThemes.All, preferences.Theme, StudioLicensing.CreateLicenseService());
        settings.Show();
        Click(settings, "AiAddConnectionButton");
        settings.FindControl<TextBox>("AiBaseUrlBox")!.Text = provider.BaseUrl;
        Click(settings, "AiUseConnectionButton");
        settings.Close();
        // Draining UI jobs after Settings closes lets the open chat panel pick up the new
        // connection before the checks.
        Dispatcher.UIThread.RunJobs();

        Assert.True(input.IsEnabled);
        Assert.Single(vm.ChatPanel.AiConnections);
        foreach (var question in new[] { "What does App print?", "And the other sources?" })
        {
            vm.ChatPanel.InputText = question;
            await vm.ChatPanel.SendMessageCommand.ExecuteAsync(null);
        }
        Assert.Equal(2, vm.ChatPanel.Messages.Count(message => message.Role == ChatRole.Assistant && message.Content.Length > 0));
        panel.Close();
    }

    // Enter in the message box sends, as the Send button's tip says; Shift+Enter adds a line.
    [AvaloniaFact]
    public async Task EnterInTheChatMessageBoxSendsTheMessage()
    {
        using var provider = ProviderStandIn.Start();
        UseStudioThemes();
        var preferences = PreferencesService.Load();
        // The connection is written straight into the saved preferences before the view model is
        // created, rather than added through Settings.
        var connection = preferences.AiSettings.AddConnection("Stand-in", AiProvider.Ollama);
        connection.BaseUrl = provider.BaseUrl;
        preferences.AiSettings.ActivateConnection(connection.Id);
        PreferencesService.Save(preferences);
        var vm = new MainWindowViewModel();
        var view = new ChatPanelView { DataContext = vm.ChatPanel };
        var panel = new Window { Content = view };
        panel.Show();
        Dispatcher.UIThread.RunJobs();
        view.FindControl<TextBox>("ChatInput")!.Focus();

        // Shift+Enter puts a line break between the two typed words, and the plain Enter sends.
        // The sent message must therefore be "Hello", Environment.NewLine, "there", and the box
        // must then be empty.
        panel.KeyTextInput("Hello");
        panel.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.Shift);
        panel.KeyTextInput("there");
        panel.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await WaitForAsync(() => vm.ChatPanel.Messages.Any(message => message.Role == ChatRole.Assistant && message.Content.Length > 0), "the reply", 30);
        Assert.Equal("Hello" + Environment.NewLine + "there", vm.ChatPanel.Messages.First(message => message.Role == ChatRole.User).Content);
        Assert.Equal("", vm.ChatPanel.InputText);
        panel.Close();
    }

    // The × of a tab listed in the tab strip's overflow (») list closes it, and asks first when it is modified.
    [AvaloniaFact]
    public async Task ATabsCloseButtonInTheOverflowListClosesItAndAsksFirstWhenItIsModified()
    {
        var (window, vm) = await OpenAsync();
        vm.OpenFile(Source(vm, "Greeting"));
        var greeting = vm.ActiveTab!;
        vm.OpenFile(Source(vm, "App"));
        var app = vm.ActiveTab!;
        (await ShownEditorAsync(window)).Document.Insert(0, "Print(1)\n");
        Dispatcher.UIThread.RunJobs();
        // At 300 pixels wide, the two tabs no longer fit, so the » overflow button becomes
        // visible.
        window.Width = 300;
        var overflow = window.FindControl<Button>("TabOverflowButton")!;
        MouseClick(window, await WaitForAsync(() => overflow.IsVisible ? overflow : null, "the » button", 10));
        var list = window.FindControl<ListBox>("TabOverflowList")!;
        async Task PressCloseAsync(object tab)
        {
            var close = await WaitForAsync(() => list.GetVisualDescendants().OfType<Button>()
                .SingleOrDefault(button => button.Classes.Contains("tabClose") && ReferenceEquals(button.DataContext, tab)), "the listed tab's ×", 10);
            ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(close)).Invoke();
            Dispatcher.UIThread.RunJobs();
        }

        await PressCloseAsync(greeting);
        Assert.DoesNotContain(greeting, vm.OpenTabs);
        await PressCloseAsync(app);
        var prompt = await WaitForAsync(() => window.OwnedWindows.OfType<UnsavedChangesDialog>().FirstOrDefault(), "the unsaved changes prompt", 10);
        Assert.Contains(app, vm.OpenTabs);
        Click(prompt, "DontSaveButton");
        await WaitForAsync(() => !vm.OpenTabs.Contains(app), "the tab to close", 10);
        window.Close();
    }
}

/// <summary>On a new desktop solution: menu item handlers, the toolbar's label, the Window inspector's toolbars.</summary>
public sealed class DesktopMenuAndToolbarTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("telsaren-desktop-menus-").FullName;

    public DesktopMenuAndToolbarTests() => StudioPaths.AppDataOverride = Path.Combine(_folder, "data");

    public void Dispose()
    {
        StudioPaths.AppDataOverride = null;
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Same steps as the other class's OpenAsync, but on a new desktop solution, reusing its
    /// UseStudioThemes.
    /// </summary>
    private async Task<(MainWindow Window, MainWindowViewModel Vm)> OpenAsync()
    {
        var path = Path.Combine(_folder, "Desk.telsaren");
        SolutionWriter.Save(SolutionFactory.CreateNew("Desk", ProjectType.Desktop), path);
        MainWindowTabAndChatTests.UseStudioThemes();
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.LoadSolutionForOpeningAsync(SolutionReader.Load(path), CancellationToken.None);
        return (window, vm);
    }

    private static SourceFile Source(MainWindowViewModel vm, string name) =>
        vm.CurrentSolution!.Projects[0].Sources.Single(source => source.Name == name);

    // A handler added from the menu bar editor's inspector is written into the window that shows the
    // menu bar and runs when its item is chosen in the running app.
    [AvaloniaFact]
    public async Task AMenuItemsHandlerAddedInTheMenuBarEditorRunsWhenTheItemIsChosen()
    {
        var (window, vm) = await OpenAsync();
        vm.OpenFile(Source(vm, "MainMenuBar"));
        Dispatcher.UIThread.RunJobs();
        var editor = window.GetVisualDescendants().OfType<MenuBarEditorView>().Single();
        var tree = editor.GetVisualDescendants().OfType<TreeView>().Single();
        // Selects the menu item whose tree header reads "New   (newItem)", so the inspector's Add
        // Window Handler acts on it.
        tree.SelectedItem = tree.GetLogicalDescendants().OfType<TreeViewItem>().Single(item => Equals(item.Header, "New   (newItem)"));
        editor.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, "Add Window Handler"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        var window1 = Source(vm, "Window1");
        // The handler is written into Window1 as a Sub newItem_Pressed, and the menu bar layout
        // names it in its method attribute.
        Assert.Contains("Sub newItem_Pressed()", window1.Code);
        Assert.Contains("method=\"newItem_Pressed\"", Source(vm, "MainMenuBar").Layout);
        // Gives the handler a visible effect, a new title, that the running app can be checked
        // for.
        window1.Code = window1.Code.Replace("Sub newItem_Pressed()", "Sub newItem_Pressed()\nSelf.Title = \"New was chosen\"");
        window.Close();

        // Run returns the app and the thread it runs on. PumpUntil polls until its lambda gives
        // non-null.
        var (app, thread) = DesktopSolutionRunTests.Run(vm.CurrentSolution!);
        var shown = DesktopSolutionRunTests.PumpUntil(() => WindowMethods.OpenWindows(app).FirstOrDefault() is { AvaloniaWindow.IsVisible: true } open ? open : null);
        var newItem = DesktopSolutionRunTests.PumpUntil(() => shown.MenuHost.Items.OfType<MenuItem>().FirstOrDefault()?.Items.OfType<MenuItem>().FirstOrDefault());
        // Clicks the first item of the first top-level menu in the running window.
        newItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        DesktopSolutionRunTests.PumpUntil(() => shown.AvaloniaWindow!.Title == "New was chosen" ? shown : null);
        shown.AvaloniaWindow!.Close();
        // Join(0) returns true once the app's thread has ended after its window closed. LastError
        // must then be null.
        DesktopSolutionRunTests.PumpUntil(() => thread.Join(0) ? shown : null);
        Assert.Null(app.LastError);
    }

    // A toolbar made after the window's tab opened is offered by its inspector when the tab shows
    // again, and its label's text shows in the running app.
    [AvaloniaFact]
    public async Task ANewToolbarIsOfferedToTheOpenWindowAndItsLabelShowsAtRunTime()
    {
        var (window, vm) = await OpenAsync();
        vm.OpenFile(Source(vm, "Window1"));
        var designer = vm.ActiveTab!;
        Dispatcher.UIThread.RunJobs();
        // Selecting the Inspector tab shows the ControlInspectorView that the combo box is later
        // found in.
        window.GetVisualDescendants().OfType<RadioButton>().Single(tab => Equals(tab.Content, "Inspector")).IsChecked = true;
        vm.AddToolbarCommand.Execute(null);
        var toolbar = Source(vm, "MainToolbar");
        // Replaces the new toolbar's layout with a button and a label whose text is Ready.
        toolbar.Layout = "<Toolbar name=\"MainToolbar\"><ToolbarButton name=\"goItem\" text=\"Go\" /><ToolbarLabel name=\"statusItem\" text=\"Ready\" /></Toolbar>";

        // Showing the designer tab again is what lets its inspector list the toolbar made after
        // the tab opened.
        vm.ActiveTab = designer;
        Dispatcher.UIThread.RunJobs();
        var choices = window.GetVisualDescendants().OfType<ControlInspectorView>().Single().GetLogicalDescendants().OfType<ComboBox>()
            .Single(box => box.Items.Contains("MainToolbar"));
        // Choosing the toolbar writes a toolbar attribute into Window1's layout.
        choices.SelectedItem = "MainToolbar";
        Assert.Contains("toolbar=\"MainToolbar\"", Source(vm, "Window1").Layout);
        window.Close();

        var (app, thread) = DesktopSolutionRunTests.Run(vm.CurrentSolution!);
        var shown = DesktopSolutionRunTests.PumpUntil(() => WindowMethods.OpenWindows(app).FirstOrDefault() is { AvaloniaWindow.IsVisible: true } open ? open : null);
        var bar = DesktopSolutionRunTests.PumpUntil(() => shown.ToolbarHost is { IsVisible: true } visible ? visible : null);
        // The label appears in the running toolbar as a ToolbarContentCommandElement whose content
        // is a TextBlock reading Ready.
        Assert.Contains(bar.PrimaryCommands.OfType<ToolbarContentCommandElement>(), element => element.ContentView is TextBlock { Text: "Ready" });
        shown.AvaloniaWindow!.Close();
        DesktopSolutionRunTests.PumpUntil(() => thread.Join(0) ? shown : null);
    }

    // The window designer's preview of the window's toolbar shows the toolbar's label with its text.
    [AvaloniaFact]
    public async Task TheWindowDesignersToolbarPreviewShowsTheToolbarsLabel()
    {
        var (window, vm) = await OpenAsync();
        vm.AddToolbarCommand.Execute(null);
        Source(vm, "MainToolbar").Layout = "<Toolbar name=\"MainToolbar\"><ToolbarButton name=\"goItem\" text=\"Go\" /><ToolbarLabel name=\"statusItem\" text=\"Ready\" /></Toolbar>";
        vm.OpenFile(Source(vm, "Window1"));
        ((ItemTabViewModel)vm.ActiveTab!).DesignerToolbar = "MainToolbar";
        Dispatcher.UIThread.RunJobs();

        var preview = window.GetVisualDescendants().OfType<WindowDesignerView>().Single().GetVisualDescendants().OfType<ToolbarCommandBarPreview>().Single();
        Assert.Contains(preview.CommandBar.PrimaryCommands.OfType<ToolbarContentCommandElement>(), element => element.ContentView is TextBlock { Text: "Ready" });
        window.Close();
    }
}
