/*
 * Each test builds a three-source Greeter solution, saves it in a temporary folder, and reopens it
 * from disk in a headless main window, then drives the Studio as a user would through key presses,
 * menu clicks, dialogs and the view model. OpenAsync does that setup. The WaitForAsync helpers
 * poll a condition while pumping the UI dispatcher, because analysis, saving, clipboard work and
 * dialogs finish later, and they fail with a message once their deadline passes.
 * FocusedEditorAsync, Click and DialogAsync find controls in the visual tree. SavedCode reads the
 * file back from disk, so tests check what was actually written and not only what is held in
 * memory.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

/// <summary>
/// Editing in a main window, on a saved command-line solution whose App
/// calls a function of the Greeting module: the shortcuts, the Edit menu, Replace in Solution,
/// completion, Insert > Test Helper, member and source renames, Exit, and functions typed into a
/// new member's editor.
/// </summary>
public sealed class SavedSolutionEditingTests : IDisposable
{
    /// <summary>
    /// App's only call is Greeting.Hello, and the definition, rename and search tests all depend on
    /// it. The lines end in \n.
    /// </summary>
    private const string AppCode = "Class App Inherits CommandLineApplication\nEvent Run(args() As String) As Integer\n" +
        "Print(Greeting.Hello(\"Ann\"))\nReturn 0\nEnd Event\nEnd Class";

    /// <summary>
    /// Each test instance gets its own folder for its saved solutions and application data.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("telsaren-saved-editing-").FullName;

    /// <summary>
    /// The override is static and applies to the whole process, so it is set here before any window
    /// reads settings or the recent list.
    /// </summary>
    public SavedSolutionEditingTests() => StudioPaths.AppDataOverride = Path.Combine(_folder, "data");

    public void Dispose()
    {
        // The override is cleared before the folder is deleted, so nothing later resolves into the
        // removed folder.
        StudioPaths.AppDataOverride = null;
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// OpenAsync saves the solution to this path and SavedCode reads it back from here.
    /// </summary>
    private string SolutionPath => Path.Combine(_folder, "Greeter.telsaren");

    private async Task<(MainWindow Window, MainWindowViewModel Vm)> OpenAsync()
    {
        var solution = SolutionFactory.CreateNew("Greeter");
        var project = solution.Projects[0];
        project.Sources[0].Code = AppCode;
        project.Sources.Add(new SourceFile { Name = "Greeting", Kind = SourceKind.Module,
            Code = "Module Greeting\nFunction Hello(name As String) As String\nReturn \"Hello, \" + name\nEnd Function\nEnd Module" });
        // Banner also contains the text "Hello, ", which gives Replace in Solution a second module
        // to rewrite. It declares no Hello, so completion after "Banner." must not list one.
        project.Sources.Add(new SourceFile { Name = "Banner", Kind = SourceKind.Module,
            Code = "Module Banner\nSub Show()\nPrint(\"Hello, banner\")\nEnd Sub\nEnd Module" });
        // The solution is saved and then loaded back from disk, so the window holds a solution
        // that has a file path, which the saving tests need.
        SolutionWriter.Save(solution, SolutionPath);

        // The code editor takes its template from the themes the Studio's App loads (Fluent and
        // AvaloniaEdit's); the test application loads none.
        if (!Application.Current!.Styles.OfType<FluentTheme>().Any())
        {
            Application.Current.Styles.Add(new FluentTheme());
            Application.Current.Styles.Add(new StyleInclude(new Uri("avares://AvaloniaEdit/"))
                { Source = new Uri("avares://AvaloniaEdit/Themes/Fluent/AvaloniaEdit.xaml") });
        }
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.LoadSolutionForOpeningAsync(SolutionReader.Load(SolutionPath), CancellationToken.None);
        return (window, vm);
    }

    private static SourceFile Source(MainWindowViewModel vm, string name) =>
        vm.CurrentSolution!.Projects[0].Sources.Single(source => source.Name == name);

    private static string SavedCode(string path, string name) =>
        SolutionReader.Load(path).Projects[0].Sources.Single(source => source.Name == name).Code;

    /// <summary>
    /// Polls find until it returns non-null, running dispatcher jobs and pausing 20 ms between
    /// tries. The first check runs before any wait, so a condition that is already true returns at
    /// once. Once the deadline passes, the assertion fails the test and names what was awaited.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<T?> find, string what, int seconds = 60) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        T? found;
        while ((found = find()) is null)
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        return found;
    }

    /// <summary>
    /// True becomes an empty string and false becomes null, so the boolean form can reuse the poll
    /// for reference types.
    /// </summary>
    private static Task WaitForAsync(Func<bool> done, string what, int seconds = 60) =>
        WaitForAsync(() => done() ? "" : null, what, seconds);

    /// <summary>The code editor the window shows for the active tab's member, focused.</summary>
    private static async Task<TextEditor> FocusedEditorAsync(MainWindow window)
    {
        // Only the visible member view counts, because the window can also hold views for tabs
        // that are not shown.
        var editor = await WaitForAsync(() => window.GetVisualDescendants().OfType<MethodEditorView>()
            .FirstOrDefault(view => view.IsEffectivelyVisible)?.GetVisualDescendants().OfType<TelsarenCodeEditor>().FirstOrDefault(), "the member editor");
        // The editor is focused so that key presses and Edit menu commands reach it, and running
        // jobs lets the focus change settle first.
        editor.TextEditor.TextArea.Focus();
        Dispatcher.UIThread.RunJobs();
        return editor.TextEditor;
    }

    /// <summary>
    /// The control is looked up by name in the visual tree first and in the window's name scope
    /// second.
    /// </summary>
    private static void Click(Window window, string menuItemOrButton) =>
        Click(window, window.GetVisualDescendants().OfType<Control>().FirstOrDefault(control => control.Name == menuItemOrButton)
            ?? window.FindControl<Control>(menuItemOrButton)!);

    private static void Click(Window window, Control control)
    {
        // Menu items and buttons raise different click events, so the event is chosen by the
        // control's type. Any control that is not a menu item is sent Button's click event.
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Waits for a window of the given type among the windows the main window owns, which is where
    /// its dialogs appear.
    /// </summary>
    private static Task<T> DialogAsync<T>(MainWindow window) where T : Window =>
        WaitForAsync(() => window.OwnedWindows.OfType<T>().FirstOrDefault(), "the " + typeof(T).Name);

    [AvaloniaFact]
    public async Task NewSolutionFromTheChooserShowsItsMainWindowBeforeTheChooserCloses()
    {
        var opened = new List<Window>();
        // The class handler records every window as it opens, in order, so the test can find both
        // the chooser and the main window it creates. Disposing the handle stops the tracking.
        using var tracking = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) => opened.Add((Window)sender!));
        App.ShowChooser(ChooserCategory.CommandLine);
        var chooser = opened.OfType<ChooseSolutionWindow>().Single();
        // The application ends when its last window closes, so the main window must show first.
        MainWindow? shownWhenChooserClosed = null;
        // The value is taken at the moment the chooser closes, so it is non-null only if a visible
        // main window already exists by then.
        chooser.Closed += (_, _) => shownWhenChooserClosed = opened.OfType<MainWindow>().FirstOrDefault(window => window.IsVisible);

        ((ChooseSolutionViewModel)chooser.DataContext!).ApplicationName = "Fresh";
        // Clicking the chooser's default button creates the solution with the name set above.
        Click(chooser, chooser.GetVisualDescendants().OfType<Button>().Single(button => button.IsDefault));

        Assert.NotNull(shownWhenChooserClosed);
        await WaitForAsync(() => ((MainWindowViewModel)shownWhenChooserClosed.DataContext!).CurrentSolution?.Name == "Fresh", "the new solution");
        shownWhenChooserClosed.Close();
    }

    [AvaloniaFact]
    public async Task OpenRecentOpensTheSolutionInOneNewWindowWithItsFunctions()
    {
        var (window, _) = await OpenAsync();
        var otherPath = Path.Combine(_folder, "Other.telsaren");
        SolutionWriter.Save(SolutionFactory.CreateNew("Other"), otherPath);
        // Both solutions go into the recent list, which is kept under the overridden data folder,
        // so the File menu can offer them.
        PreferencesService.AddRecentProject("Greeter", SolutionPath);
        PreferencesService.AddRecentProject("Other", otherPath);
        var opened = new List<MainWindow>();
        using var tracking = Window.WindowOpenedEvent.AddClassHandler(typeof(MainWindow), (sender, _) => opened.Add((MainWindow)sender!));

        // The second window is the Studio's own (as the chooser and the command line make it).
        var other = await OpenRecentAsync(window, "Other", opened);
        var greeter = await OpenRecentAsync(other, "Greeter", opened);

        // Each open from the recent list adds exactly one main window. The first window opened
        // before tracking began, so it is not counted.
        Assert.Equal(2, opened.Count);
        Assert.Contains("Function Hello(name As String) As String", Source((MainWindowViewModel)greeter.DataContext!, "Greeting").Code);
        // The first window is appended because it is not in the tracked list but still has to be
        // closed.
        foreach (var each in opened.Append(window))
            each.Close();
    }

    private static async Task<MainWindow> OpenRecentAsync(MainWindow window, string name, List<MainWindow> opened)
    {
        // Only windows opened after this call are searched, so a window opened earlier that has
        // the same solution name cannot match.
        var before = opened.Count;
        var fileMenu = window.FindControl<MenuItem>("FileMenu")!;
        fileMenu.IsSubMenuOpen = true;
        Dispatcher.UIThread.RunJobs();
        // Entries are matched on the prefix of the name followed by " (", so a name is not matched
        // by an entry for a longer name that merely starts with it.
        var recent = window.FindControl<MenuItem>("OpenRecentMenuItem")!.Items.OfType<MenuItem>()
            .First(item => ((string)item.Header!).StartsWith(name + " (", StringComparison.Ordinal));
        recent.Command!.Execute(recent.CommandParameter);
        fileMenu.IsSubMenuOpen = false;
        var shown = await WaitForAsync(() => opened.Skip(before).FirstOrDefault(each => (each.DataContext as MainWindowViewModel)?.CurrentSolution?.Name == name), name + "'s window");
        // Twenty more rounds of jobs with 10 ms pauses, about 200 ms in all, give the new window
        // time to settle before the caller uses it.
        for (var i = 0; i < 20; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        return shown;
    }

    [AvaloniaFact]
    public async Task CtrlSSavesCtrlWAsksBeforeClosingAModifiedTabAndCtrlRRuns()
    {
        var (window, vm) = await OpenAsync();
        vm.OpenFile(Source(vm, "Greeting"));
        var tab = (ItemTabViewModel)vm.ActiveTab!;
        var editor = await FocusedEditorAsync(window);

        // The inserted line marks the solution as modified. Ctrl+S must clear HasUnsavedChanges
        // and write that line to disk.
        editor.Document.Insert(0, "Print(name)\n");
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        await WaitForAsync(() => !vm.HasUnsavedChanges, "Ctrl+S to save");
        Assert.Contains("Print(name)", SavedCode(SolutionPath, "Greeting"));

        // This line assigns a string to an Integer, so it is an unsaved change that will not
        // compile.
        editor.Document.Insert(0, "Var count As Integer = \"text\"\n");
        window.KeyPressQwerty(PhysicalKey.W, RawInputModifiers.Control);
        // Ctrl+W on a modified tab shows the unsaved-changes prompt and leaves the tab open until
        // the prompt is answered.
        var prompt = await DialogAsync<UnsavedChangesDialog>(window);
        Assert.Contains(tab, vm.OpenTabs);
        Click(prompt, "DontSaveButton");
        await WaitForAsync(() => !vm.OpenTabs.Contains(tab), "the tab to close");

        // The change kept in memory does not compile, so the run stops at its error.
        var statuses = new List<string>();
        // Every status text is recorded, because the compile error status can be replaced before a
        // poll gets to see it.
        vm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(vm.StatusText))
                statuses.Add(vm.StatusText);
        };
        window.KeyPressQwerty(PhysicalKey.R, RawInputModifiers.Control);
        await WaitForAsync(() => statuses.Contains("Compile Error (1 error)"), "Ctrl+R to compile the run");
        window.Close();
    }

    // Ctrl+G is marked handled as its Go to Line dialog opens, not once the dialog closes, so no
    // later key handler takes the key meanwhile.
    [AvaloniaFact]
    public async Task CtrlGIsHandledAsItsGoToLineDialogOpens()
    {
        var (window, vm) = await OpenAsync();
        vm.OpenFile(Source(vm, "Greeting"));
        var editor = await FocusedEditorAsync(window);

        // The key event is raised directly on the text area so that its Handled flag can be read
        // as soon as the handler returns.
        var key = new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.G, KeyModifiers = KeyModifiers.Control };
        editor.TextArea.RaiseEvent(key);
        // The dialog is already owned when RaiseEvent returns, which shows that it opened inside
        // the key handler while the key was marked handled.
        var dialog = Assert.Single(window.OwnedWindows);
        Assert.Equal("Go to Line", dialog.Title);
        Assert.True(key.Handled);
        dialog.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task EachEditMenuCommandChangesTheEditorsTextAsItsNameSays()
    {
        var (window, vm) = await OpenAsync();
        vm.OpenFile(Source(vm, "Greeting"));
        var editor = await FocusedEditorAsync(window);
        const string line = "Return \"Hello, \" + name";
        // The member editor shows only Hello's body, which is this one line.
        Assert.Equal(line, editor.Document.Text);

        // Duplicate copies the caret's line below it. Toggle Comment then puts "# " before the
        // caret's line, which is still the first one.
        editor.CaretOffset = 0;
        Click(window, "DuplicateMenuItem");
        Assert.Equal(line + "\n" + line, editor.Document.Text);
        Click(window, "ToggleCommentMenuItem");
        Assert.Equal("# " + line + "\n" + line, editor.Document.Text);

        // Selects the word Return on the second line, one character past the newline.
        editor.Select(editor.Document.Text.IndexOf("\nReturn", StringComparison.Ordinal) + 1, "Return".Length);
        Click(window, "UppercaseMenuItem");
        Assert.EndsWith("\nRETURN \"Hello, \" + name", editor.Document.Text);
        Click(window, "LowercaseMenuItem");
        Assert.EndsWith("\nreturn \"Hello, \" + name", editor.Document.Text);

        // Cut and Paste go through the clipboard and finish later, so their results are polled.
        // Pasting at the end of the text joins "return" onto "name".
        Click(window, "CutMenuItem");
        await WaitForAsync(() => editor.Document.Text.EndsWith("\n \"Hello, \" + name", StringComparison.Ordinal), "Cut");
        editor.CaretOffset = editor.Document.Text.Length;
        Click(window, "PasteMenuItem");
        await WaitForAsync(() => editor.Document.Text.EndsWith("namereturn", StringComparison.Ordinal), "Paste");

        editor.CaretOffset = 0;
        // Delete Line removes the caret's first line, the commented copy, and leaves only the
        // edited second line.
        Click(window, "DeleteLineMenuItem");
        Assert.Equal(" \"Hello, \" + namereturn", editor.Document.Text);

        // In App's code, Go to Definition on Hello opens Greeting's Hello.
        vm.OpenFile(Source(vm, "App"));
        editor = await FocusedEditorAsync(window);
        // The caret is placed two characters into Hello, inside the word.
        editor.CaretOffset = editor.Document.Text.IndexOf("Hello", StringComparison.Ordinal) + 2;
        Click(window, "GoToDefinitionMenuItem");
        // The pattern checks both the source that is opened and the member shown in its tab.
        await WaitForAsync(() => vm.ActiveTab is ItemTabViewModel { SourceFile.Name: "Greeting", CurrentMemberInfo.Name: "Hello" }, "Greeting's Hello");
        window.Close();
    }

    [AvaloniaFact]
    public async Task ReplaceInSolutionRewritesBothModulesOnDisk()
    {
        var (window, vm) = await OpenAsync();

        // Replace in Files opens the search panel, and Enter in its field runs the search.
        Click(window, "ReplaceInFilesMenuItem");
        window.FindControl<TextBox>("SearchPanelField")!.Text = "Hello, ";
        window.FindControl<TextBox>("SearchPanelField")!.Focus();
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // There are two hits: Greeting's returned text and Banner's printed text. App's line has
        // "Hello(" and not "Hello, ", so it is not a hit.
        await WaitForAsync(() => vm.SearchResults.Count == 2, "the two hits");
        window.FindControl<TextBox>("SearchReplaceField")!.Text = "Hi ";
        window.FindControl<Button>("SearchReplaceAllButton")!.Command!.Execute(null);

        // The test waits for Banner's saved code because Replace All writes its changes to disk,
        // and then checks Greeting's saved code too.
        await WaitForAsync(() => SavedCode(SolutionPath, "Banner").Contains("Hi banner", StringComparison.Ordinal), "Banner to be written");
        Assert.Contains("Return \"Hi \" + name", SavedCode(SolutionPath, "Greeting"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task FindInSolutionListsAFunctionsDeclarationLineBesideItsCall()
    {
        var (window, vm) = await OpenAsync();

        Click(window, "FindInFilesMenuItem");
        window.FindControl<TextBox>("SearchPanelField")!.Text = "Hello(";
        window.FindControl<TextBox>("SearchPanelField")!.Focus();
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);

        // The two hits are the declaration in Greeting and the call in App.
        await WaitForAsync(() => vm.SearchResults.Count == 2, "the declaration and the call");
        // For a declaration, the context line reported is the declaration line itself, shown under
        // Greeting.
        Assert.Contains(vm.SearchResults, hit => (hit.File, hit.ContextLine) == ("Greeting", "Function Hello(name As String) As String"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ADotTypedAfterAModuleListsItsFunctions()
    {
        var (window, vm) = await OpenAsync();
        vm.OpenFile(Source(vm, "App"));
        var editor = await FocusedEditorAsync(window);
        // The TextEditor found above is matched back to the control that wraps it, because that
        // control raises CompletionRequested.
        var codeEditor = window.GetVisualDescendants().OfType<TelsarenCodeEditor>().First(view => ReferenceEquals(view.TextEditor, editor));
        List<string>? listed = null;
        // Records the labels of the list that the editor offers when a completion is requested.
        codeEditor.CompletionRequested += (_, args) => listed = args.Result.Items.Select(item => item.Label).ToList();

        // The members come from the background analysis of the opened solution.
        var afterGreeting = editor.Document.Text.IndexOf("Greeting.", StringComparison.Ordinal) + "Greeting.".Length;
        // Until the analysis returns members for "Greeting.", typing a dot would have no members
        // to list.
        await WaitForAsync(() => codeEditor.GetCompletions(CompletionTrigger.Dot, afterGreeting)?.Items.Count > 0, "the analysis");

        // A new last line reads "Banner.", so the list must hold Banner's Show and not Greeting's
        // Hello.
        editor.CaretOffset = editor.Document.Text.Length;
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        window.KeyTextInput("Banner");
        window.KeyTextInput(".");

        var members = await WaitForAsync(() => listed, "the completion list");
        Assert.Contains("Show", members);
        Assert.DoesNotContain("Hello", members);
        window.Close();
    }

    [AvaloniaFact]
    public async Task InsertTestHelperAddsATestScopedSourceAndOpensIt()
    {
        var (window, vm) = await OpenAsync();
        var helperMenu = window.FindControl<MenuItem>("AddTestHelperMenuItem")!;
        // The Module entry of the Add Test Helper menu is picked by its header.
        var module = helperMenu.Items.OfType<MenuItem>().Single(item => (string?)item.Header == "Module");

        module.Command!.Execute(module.CommandParameter);

        var helper = vm.CurrentSolution!.Projects[0].Sources.Single(source => source.Name == "TestHelpers");
        // The new source must be a module in test scope and must become the active tab.
        Assert.Equal((SourceKind.Module, SourceBuildScope.Test), (helper.Kind, helper.BuildScope));
        Assert.Same(helper, (vm.ActiveTab as ItemTabViewModel)?.SourceFile);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AMemberAndASourceAreRenamedWithTheirCallersAndAnEmptyNameIsRefused()
    {
        var (window, vm) = await OpenAsync();
        // A test class calls the function too; the rename checks it against the testing API.
        vm.CurrentSolution!.Projects[0].Sources.Add(new SourceFile { Name = "Checks", Kind = SourceKind.Class, BuildScope = SourceBuildScope.Test,
            Code = "Class Checks Inherits TestCase\nPublic Sub TestHello()\nAssert.Equal(\"Hello, Ann\", Greeting.Hello(\"Ann\"))\nEnd Sub\nEnd Class" });
        vm.OpenFile(Source(vm, "Greeting"));
        var tab = (ItemTabViewModel)vm.ActiveTab!;
        await FocusedEditorAsync(window);

        // An empty method name is refused: the property goes back to Hello and the code is left
        // unchanged.
        tab.MethodName = "";
        Assert.Equal("Hello", tab.MethodName);
        Assert.Contains("Function Hello(", Source(vm, "Greeting").Code);

        // A new name opens the rename dialog, and ConfirmRenameAsync previews the rename and
        // applies it.
        tab.MethodName = "Welcome";
        await ConfirmRenameAsync(window);
        await WaitForAsync(() => Source(vm, "App").Code.Contains("Greeting.Welcome(\"Ann\")", StringComparison.Ordinal), "App's call to follow the rename");
        Assert.Contains("Function Welcome(", Source(vm, "Greeting").Code);
        // The test-scoped caller is rewritten along with App.
        Assert.Contains("Greeting.Welcome(\"Ann\")", Source(vm, "Checks").Code);

        // The source, through the inspector's name field.
        var node = vm.NavigatorNodes.SelectMany(Flatten).First(candidate => ReferenceEquals(candidate.SourceFile, Source(vm, "Greeting")));
        // Starts a rename of the Greeting source through the navigator. The empty class name that
        // follows is refused, and that ends the rename.
        vm.RenameNavigatorItem(node);
        vm.Inspector.ClassName = "";
        // The refusal ends that rename before the next name is typed (a rename in progress refuses another).
        Assert.False(await vm.SemanticRenameTask);
        Assert.Equal("Greeting", node.SourceFile!.Name);
        vm.Inspector.ClassName = "Greeter2";
        await ConfirmRenameAsync(window);
        // Renaming the source renames the module, and App's call, already changed to Welcome,
        // follows it to Greeter2.
        await WaitForAsync(() => node.SourceFile!.Name == "Greeter2", "the source rename");
        Assert.Contains("Greeter2.Welcome(\"Ann\")", Source(vm, "App").Code);
        window.Close();
    }

    private static async Task ConfirmRenameAsync(MainWindow window)
    {
        var dialog = await DialogAsync<SemanticRenameDialog>(window);
        // The name field's first TextChanged (which cancels a preview) is raised once the dialog
        // shows, as before a user can click.
        Dispatcher.UIThread.RunJobs();
        // Apply becomes enabled only once the preview is ready, so its state is polled before it
        // is clicked.
        Click(dialog, "PreviewButton");
        var apply = dialog.FindControl<Button>("ApplyButton")!;
        await WaitForAsync(() => apply.IsEnabled, "the rename preview");
        Click(dialog, "ApplyButton");
        // The dialog leaving the owned windows shows that the applied rename has finished and
        // closed it.
        await WaitForAsync(() => !window.OwnedWindows.Contains(dialog), "the rename dialog to close");
    }

    [AvaloniaFact]
    public async Task ExitWithAChangeAsksFirstAndCancelKeepsTheStudioOpen()
    {
        var (window, vm) = await OpenAsync();
        vm.OpenFile(Source(vm, "Banner"));
        (await FocusedEditorAsync(window)).Document.Insert(0, "Print(1)\n");
        // The inserted line leaves the window with unsaved changes, which the shutdown coordinator
        // checks.
        Assert.True(window.HasUnsavedChanges);
        var quit = 0;
        var cancelled = 0;
        // The coordinator is given this window as the only one to check, and counters in place of
        // quitting and cancelling.
        var shutdown = new ApplicationShutdownCoordinator(() => [window], () => quit++, () => cancelled++);

        // True means shutdown waits for the user's answer. The confirmation task is taken before
        // the prompt is answered so that it can be awaited after Cancel is clicked.
        Assert.True(shutdown.ShouldDeferShutdown());
        var confirmation = shutdown.CurrentConfirmationTask;
        var prompt = await DialogAsync<UnsavedChangesDialog>(window);
        Click(prompt, "CancelButton");
        await confirmation;

        // Cancel runs only the cancel callback: quit stays at zero and cancel is called once.
        Assert.Equal((0, 1), (quit, cancelled));
        window.Close();
    }

    [AvaloniaFact]
    public async Task TwoFunctionsTypedIntoNewMembersEditorsAreWrittenAsFunctions()
    {
        var (window, vm) = await OpenAsync();
        vm.OpenFile(Source(vm, "Banner"));
        var tab = (ItemTabViewModel)vm.ActiveTab!;
        await FocusedEditorAsync(window);

        // Each pass adds a Sub and types its name, parameters and body. Setting a return type
        // turns it into a Function, as the expected code shows.
        foreach (var (name, parameters, body) in new[] { ("Twice", "n As Integer", "Return n * 2"), ("Half", "n As Integer", "Return n / 2") })
        {
            tab.AddNewMember(MemberKind.Sub);
            // The method panel is expanded so that the name and parameter fields become visible.
            tab.IsMethodPanelExpanded = true;
            var view = await WaitForAsync(() => window.GetVisualDescendants().OfType<MethodEditorView>().FirstOrDefault(view => view.IsEffectivelyVisible), "the method editor");
            await WaitForAsync(() => view.FindControl<TextBox>("MethodNameField") is { IsEffectivelyVisible: true }, "the name field");
            // Each field is typed into and then left with Tab, as a user would.
            Type(window, view.FindControl<TextBox>("MethodNameField")!, name);
            Type(window, view.FindControl<TextBox>("ParametersField")!, parameters);
            tab.MethodReturnType = "Integer";
            // The body is typed into the member's code editor once that editor has focus.
            var editor = await FocusedEditorAsync(window);
            window.KeyTextInput(body);
            Dispatcher.UIThread.RunJobs();
        }

        // No window is left open, so the edits raised no prompt or dialog.
        Assert.Empty(window.OwnedWindows);
        // The two new members come after Show, in the order they were added, each written as a
        // Public Function with its return type.
        Assert.Equal("Module Banner\nSub Show()\nPrint(\"Hello, banner\")\nEnd Sub\n" +
            "Public Function Twice(n As Integer) As Integer\nReturn n * 2\nEnd Function\n" +
            "Public Function Half(n As Integer) As Integer\nReturn n / 2\nEnd Function\nEnd Module", Source(vm, "Banner").Code);
        window.Close();
    }

    // Types into a field, then leaves it with Tab, as a user does.
    private static void Type(MainWindow window, TextBox field, string text)
    {
        field.Focus();
        // Selecting all first makes the typed text replace the field's current value.
        field.SelectAll();
        window.KeyTextInput(text);
        window.KeyPressQwerty(PhysicalKey.Tab, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Returns a node followed by all of its descendants, depth first, so a source can be found at
    /// any depth of the navigator.
    /// </summary>
    private static IEnumerable<NavigatorNodeViewModel> Flatten(NavigatorNodeViewModel node) =>
        new[] { node }.Concat(node.Children.SelectMany(Flatten));
}
