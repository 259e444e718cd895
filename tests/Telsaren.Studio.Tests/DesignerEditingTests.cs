/*
 * Headless Avalonia tests that drive the Studio's web, mobile, theme, toolbar and window designers
 * through their view models and views, then check the page layout, code, saved solution or running
 * host that results. Every test starts from a new solution made by SolutionFactory, and most open
 * one source in an ItemTabViewModel whose UndoManager records the designer's edits. The web run
 * test compiles the designed page and starts the web host through WebRunCoordinator with a
 * launcher that only records the launch address. It then talks to the session socket through
 * SendAsync and ReceiveAsync. Those two helpers and WindowDesignerEditTests.Open are internal, so
 * other test classes can use them too.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

// Web page designer: a control placed on the page is edited in the sidebar's inspector panel, and
// the handler its add-event-handler flow writes opens in the tab's code view, listed in the member
// sidebar; undoing it takes it off the sidebar again.
public sealed class WebPageDesignerCodeTests
{
    [AvaloniaFact]
    public void TheInspectorShowsThePlacedControlAndTheAddedHandlerOpensInTheCodeView()
    {
        var project = SolutionFactory.CreateNew("WebCode", ProjectType.Web).Projects[0];
        var undo = new UndoManager();
        var tab = new ItemTabViewModel(project.Sources.First(source => source.Kind == SourceKind.WebPage), undo);
        tab.SetProject(project);
        var designer = tab.WebDesigner!;
        var sidebar = new WebDesignerSidebarView { DataContext = tab };
        var members = new MemberSidebarView { DataContext = tab };
        // Showing a window that holds both views makes the headless platform attach and lay them
        // out, so the descendant searches below can find their controls.
        new Window { Content = new StackPanel { Children = { sidebar, members } } }.Show();

        Assert.True(designer.AddControl("Button"));
        sidebar.FindControl<RadioButton>("InspectorTab")!.IsChecked = true;
        // Checking the Inspector radio button queues work on the UI thread; RunJobs runs it now,
        // so the inspector's fields exist before the search for a text box holding "Button1".
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(sidebar.GetLogicalDescendants().OfType<TextBox>(), box => box.Text == "Button1");

        // Adding the handler is expected to switch the tab to its code view and make the new
        // handler the current member, with the member sidebar listing it and nothing else.
        Assert.True(designer.AddControlEventHandler("Button1", "Pressed"));
        Assert.True(tab.IsCodeViewActive);
        Assert.Equal("Button1_Pressed", tab.CurrentMemberInfo?.Name);
        Assert.Equal(["Button1_Pressed"], HandlerNames(members));

        // The handler is the last edit the UndoManager recorded, so one global undo removes it,
        // and the member sidebar must follow the code without any other refresh.
        undo.UndoGlobal();
        Assert.Empty(HandlerNames(members));
    }

    /// <summary>
    /// The member sidebar holds exactly one TreeView, and Single throws otherwise; its top items
    /// are category nodes, so only their children's names are returned, from any category.
    /// </summary>
    private static IEnumerable<string> HandlerNames(MemberSidebarView sidebar) =>
        sidebar.GetVisualDescendants().OfType<TreeView>().Single().Items.OfType<MemberNodeViewModel>()
            .SelectMany(category => category.Children).Select(node => node.Name);
}

// Web Run: the page designed with a Button and a Label runs in the web host the Studio starts; the
// browser that opens the launch address gets both controls over the session socket, and pressing
// the button runs its handler, whose change comes back as a patch of the label.
public sealed class WebPageRunTests
{
    /// <summary>
    /// Records the launch address instead of opening a browser, so the test can await it through
    /// Url.
    /// </summary>
    internal sealed class RecordingBrowserLauncher : IWebBrowserLauncher
    {
        /// <summary>
        /// Continuations run asynchronously, so the awaiting test does not resume inline on the
        /// host thread that calls TryLaunch.
        /// </summary>
        public readonly TaskCompletionSource<string> Url = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string LastBrowserDisplayName => "test";
        public string? LastLaunchNotice => null;

        public bool TryLaunch(string url, out string? error)
        {
            error = null;
            // Only the first address is kept; later launches are ignored and still report success.
            Url.TrySetResult(url);
            return true;
        }
    }

    [AvaloniaFact]
    public async Task TheDesignedButtonAndLabelReachTheBrowserAndAPressRunsTheHandler()
    {
        var ct = TestContext.Current.CancellationToken;
        var solution = SolutionFactory.CreateNew("WebPage", ProjectType.Web);
        var project = solution.Projects[0];
        var page = project.Sources.First(source => source.Kind == SourceKind.WebPage);
        var tab = new ItemTabViewModel(page, new UndoManager());
        tab.SetProject(project);
        var designer = tab.WebDesigner!;
        Assert.True(designer.AddControl("Button") && designer.AddControl("Label"));
        designer.SetControlPropertyOn(designer.AllControls.Single(control => control.Name == "Button1"), "Text", "Press me");
        Assert.True(designer.AddControlEventHandler("Button1", "Pressed"));
        // Puts a statement into the generated handler body. This relies on the generated signature
        // being exactly "Sub Button1_Pressed()\n"; if it differs, Replace changes nothing and no
        // patch ever carries "Pressed!".
        page.Code = page.Code.Replace("Sub Button1_Pressed()\n", "Sub Button1_Pressed()\n        Label1.Text = \"Pressed!\"\n");

        var compiled = solution.CompileProject(project, CompilationTarget.Run, targetOS: BuildTargetInfo.GetLocalTargetOS());
        Assert.True(compiled.Errors.Count == 0, string.Join("\n", compiled.Errors.Select(e => e.Message)));
        // TryBuild can return null, and then a null installation and a null deployment are passed
        // on.
        var installation = WebInstallationDeploymentBuilder.TryBuild(project);
        var payload = new WebRunPayload(compiled.Function!, project, project.BuildSettings, project.Metadata,
            solution.GetCompilationSourcesWithMap(project).WebLayoutManifest, ProjectAssetDeployment.CollectResources(solution, project, installation),
            WebCanvasClientCompiler.Compile(solution, project, true, ct),
            ProjectAssetDeployment.CollectWebImageAssets(solution, project), installation?.Deployment);

        var browser = new RecordingBrowserLauncher();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The run is started but not awaited; its linked token lets the finally block stop the
        // host without cancelling the test's own token.
        var run = new WebRunCoordinator(browserLauncher: browser).RunAsync(payload, new RemoteDebugSession(), null, null, stop.Token);
        try
        {
            // Whichever finishes first, the launch address or the run, is checked. A run that ends
            // first failed before launching, so its errors become the assertion message; after 90
            // seconds WaitAsync throws instead.
            var launched = await Task.WhenAny(browser.Url.Task, run).WaitAsync(TimeSpan.FromSeconds(90), ct);
            Assert.True(launched == browser.Url.Task, launched == run ? string.Join("\n", (await run).Errors.Select(e => e.Message)) : "");
            var launchUrl = new Uri(await browser.Url.Task);
            var origin = launchUrl.GetLeftPart(UriPartial.Authority);
            // The container collects whatever cookies the page response sets, and the socket sends
            // the same ones.
            var cookies = new CookieContainer();
            using var http = new HttpClient(new HttpClientHandler { CookieContainer = cookies });
            Assert.Contains("telsaren-root", await http.GetStringAsync(launchUrl, ct));

            using var socket = new ClientWebSocket();
            socket.Options.Cookies = cookies;
            socket.Options.SetRequestHeader("Origin", origin);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            // The socket address is the page's origin with ws in place of http, and its v=43
            // matches the protocolVersion in the connect message.
            await socket.ConnectAsync(new Uri(origin.Replace("http:", "ws:") + "/ws?v=43"), timeout.Token);
            await SendAsync(socket, new { message = "connect", protocolVersion = 43, queryString = "" }, timeout.Token);
            // The first message after connect is read as the hello that lists the page's controls
            // and the activation id that events must quote.
            using var hello = await ReceiveAsync(socket, timeout.Token);
            // Clone gives each control element its own copy, so it stays readable no matter when
            // the hello document is disposed.
            var controls = hello.RootElement.GetProperty("controls").EnumerateArray()
                .ToDictionary(control => control.GetProperty("name").GetString()!, control => control.Clone());
            Assert.Equal("Button", controls["Button1"].GetProperty("type").GetString());
            Assert.Equal("Press me", controls["Button1"].GetProperty("properties").GetProperty("Text").GetProperty("value").GetString());
            var labelId = controls["Label1"].GetProperty("id").GetString();

            // A Pressed event for Button1, quoting the hello's activation id and marked as the
            // client's first event.
            await SendAsync(socket, new
            {
                message = "event", activationId = hello.RootElement.GetProperty("activationId").GetInt64(),
                controlId = controls["Button1"].GetProperty("id").GetString(), eventName = "Pressed", clientSequence = 1, payload = new { },
            }, timeout.Token);
            // Messages are read until a patch carries an operation for the label. Other messages
            // are skipped, a runtimeError fails the test at once, and the 60-second token bounds
            // the wait through ReceiveAsync.
            string? labelText = null;
            while (labelText is null)
            {
                using var message = await ReceiveAsync(socket, timeout.Token);
                Assert.NotEqual("runtimeError", message.RootElement.GetProperty("message").GetString());
                if (message.RootElement.GetProperty("message").GetString() == "patch")
                    labelText = message.RootElement.GetProperty("operations").EnumerateArray()
                        .Where(operation => operation.GetProperty("controlId").GetString() == labelId)
                        .Select(operation => operation.GetProperty("value").GetProperty("value").GetString()).FirstOrDefault();
            }
            Assert.Equal("Pressed!", labelText);
        }
        finally
        {
            // Cancelling and then waiting up to 30 seconds for the run stops the host even when an
            // assertion above has failed.
            await stop.CancelAsync();
            await run.WaitAsync(TimeSpan.FromSeconds(30), ct);
        }
    }

    internal static Task SendAsync(ClientWebSocket socket, object message, CancellationToken token)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, token);

    /// <summary>
    /// Gathers one socket message, which may come in several frames of at most 64 KiB each, into a
    /// stream until EndOfMessage, then parses it. A close frame throws with the host's close
    /// reason. The caller disposes the returned document.
    /// </summary>
    internal static async Task<JsonDocument> ReceiveAsync(ClientWebSocket socket, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close)
                throw new InvalidOperationException("The host closed the session socket: " + result.CloseStatusDescription);
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return JsonDocument.Parse(message.ToArray());
        }
    }
}

// Mobile page designer: two controls placed on the page are listed in its hierarchy under their
// group, the inspector edits a selected one's flags with checkboxes and its text in a field, and
// Reset Mobile Preview Data, offered for the Mobile project's preview target, clears the project's
// preview data once confirmed.
public sealed class MobilePageDesignerTests
{
    [AvaloniaFact]
    public async Task PlacedControlsAreListedAndResetMobilePreviewDataClearsThePreviewData()
    {
        var solution = SolutionFactory.CreateNew("Mobile", ProjectType.Mobile);
        var project = solution.Projects[0];
        var tab = new ItemTabViewModel(project.Sources.First(source => source.Kind == SourceKind.MobilePage), new UndoManager());
        tab.SetProject(project);
        Assert.True(tab.MobileDesigner!.AddControl("Label") && tab.MobileDesigner.AddControl("Button"));
        var hierarchy = new MobileDesignerHierarchyView { DataContext = tab.MobileDesigner };
        var sidebar = new MobileDesignerSidebarView { DataContext = tab };
        new Window { Content = new StackPanel { Children = { hierarchy, sidebar } } }.Show();
        // Rows flattens every header in the hierarchy tree; each row is numbered by its place in
        // the group, as in "1. Label1 (Label)".
        var rows = Rows(hierarchy.GetLogicalDescendants().OfType<TreeView>().Single().ItemsSource!.OfType<TreeViewItem>()).ToList();
        Assert.Contains("1. Label1 (Label)", rows);
        Assert.Contains("2. Button1 (Button)", rows);

        // Label1 is selected by its id before the Inspector tab opens, so the inspector shows its
        // flags as checkboxes, and no ComboBox is left without items.
        tab.MobileDesigner.SelectControl(tab.MobileDesigner.Document!.Controls.Values.Single(control => control.Name == "Label1").Id);
        sidebar.FindControl<RadioButton>("InspectorTab")!.IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        Assert.NotEmpty(sidebar.GetLogicalDescendants().OfType<CheckBox>());
        Assert.DoesNotContain(sidebar.GetLogicalDescendants().OfType<ComboBox>(), combo => combo.ItemCount == 0);

        // The preview data lives under a temporary root that the main window model is given in
        // place of its default store.
        var previewRoot = Directory.CreateTempSubdirectory("telsaren-mobile-preview-").FullName;
        var window = new MainWindowViewModel { MobilePreviewData = new MobilePreviewProjectData(previewRoot) };
        await window.LoadSolutionForOpeningAsync(solution, CancellationToken.None);
        // A second MobilePreviewProjectData on the same root computes the same project folder from
        // the solution and project ids parsed as Guids, so the test can put a file where the app's
        // preview data would be.
        var documents = Directory.CreateDirectory(Path.Combine(
            new MobilePreviewProjectData(previewRoot).GetProjectRoot(Guid.Parse(solution.Id), Guid.Parse(project.Id)), "Documents")).FullName;
        File.WriteAllText(Path.Combine(documents, "notes.txt"), "kept by the app");
        // Confirmation is answered yes at once, so the reset goes ahead without a dialog.
        window.RequestResetMobilePreviewDataConfirmation = _ => Task.FromResult(true);

        Assert.True(window.CanResetMobilePreviewData);
        await window.ResetMobilePreviewDataCommand.ExecuteAsync(null);
        Assert.False(Directory.Exists(documents));
    }

    // An Expander added from the palette goes into the group after the selected item's top-level
    // item: after (not into) the row of a selected control, and after a selected expander.
    [AvaloniaFact]
    public void AnExpanderIsAddedAtGroupLevelAfterTheSelectedItem()
    {
        var project = SolutionFactory.CreateNew("Mobile", ProjectType.Mobile).Projects[0];
        var tab = new ItemTabViewModel(project.Sources.First(source => source.Kind == SourceKind.MobilePage), new UndoManager());
        tab.SetProject(project);
        var designer = tab.MobileDesigner!;
        // Looks a control up by name; Single throws if no control or several controls have that
        // name.
        Guid Named(string name) => designer.Document!.Controls.Values.Single(control => control.Name == name).Id;

        // The Label added after the Row goes into the row, as ChildIds shows. The Expander instead
        // goes into the group's primary list right after the row: with primary [row], the Expander
        // lands at index 1.
        Assert.True(designer.AddControl("Row") && designer.AddControl("Label") && designer.AddControl("Expander"));
        var row = designer.Document!.Rows.Values.Single();
        Assert.Equal([Named("Label1")], row.ChildIds);
        var primary = designer.Document.PrimaryControlIds;
        Assert.Equal(primary.IndexOf(row.Id) + 1, primary.IndexOf(Named("Expander1")));

        // With Expander1 now selected, the second Expander must follow it directly in the primary
        // list.
        Assert.True(designer.AddControl("Expander"));
        primary = designer.Document.PrimaryControlIds;
        Assert.Equal(primary.IndexOf(Named("Expander1")) + 1, primary.IndexOf(Named("Expander2")));
    }

    /// <summary>
    /// Lists headers depth-first, each parent before its children; a header that is not a string
    /// gives null.
    /// </summary>
    private static IEnumerable<string?> Rows(IEnumerable<TreeViewItem> items) =>
        items.SelectMany(item => new[] { item.Header as string }.Concat(Rows(item.Items.OfType<TreeViewItem>())));
}

// Application themes: the navigator offers Create Theme for a desktop project (not for a
// command-line one); a colour changed in the new theme's editor is saved with the solution.
public sealed class ApplicationThemeEditTests
{
    [AvaloniaFact]
    public async Task ADesktopProjectsThemeMenuCreatesAThemeWhoseChangedColourIsSaved()
    {
        var folder = Directory.CreateTempSubdirectory("telsaren-theme-edit-").FullName;
        var path = Path.Combine(folder, "Themed.objosln");
        var solution = SolutionFactory.CreateNew("Themed", ProjectType.Desktop);
        // A command-line project is added beside the desktop one so the two projects' menus can be
        // compared.
        solution.Projects.Add(SolutionFactory.CreateNew("Tool", ProjectType.CommandLine).Projects[0]);
        SolutionWriter.Save(solution, path);
        var window = new MainWindowViewModel();
        await window.LoadSolutionForOpeningAsync(SolutionReader.Load(path), CancellationToken.None);
        // The new-theme dialog is answered at once with the name "Ocean" and the first base
        // option.
        window.RequestNewApplicationThemeDialog = _ => Task.FromResult(new ApplicationThemeCreationOptions("Ocean", ApplicationThemeBaseOption.Choices[0].Id));
        var navigator = new NavigatorTabView();
        new Window { Content = navigator }.Show();

        // Menus are keyed by project type, which works only while each type appears once;
        // ToDictionary throws on a second project of the same type.
        var menus = window.NavigatorNodes.SelectMany(Flatten).Where(node => node.NodeKind == NavigatorNodeKind.ProjectFolder)
            .ToDictionary(node => node.Project!.Type, node =>
            {
                var menu = new ContextMenu();
                navigator.AddProjectContextMenuItems(menu, window, node);
                return menu.Items.OfType<MenuItem>().ToList();
            });
        Assert.DoesNotContain(menus[ProjectType.CommandLine], item => Equals(item.Header, "Create Theme..."));
        menus[ProjectType.Desktop].Single(item => Equals(item.Header, "Create Theme..."))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The click's handler is asynchronous, so a short delay gives it time to open the theme
        // editor tab that ActiveTab is read from next.
        await Task.Delay(100, TestContext.Current.CancellationToken);

        var editor = new ThemeEditorView { DataContext = Assert.IsType<ThemeEditorViewModel>(window.ActiveTab) };
        new Window { Content = editor }.Show();
        // The first text box showing opaque white is edited, and Enter commits the new value
        // before the save.
        var colour = editor.GetLogicalDescendants().OfType<TextBox>().First(box => box.Text == "#FFFFFFFF");
        colour.Text = "#FFE0F0FF";
        colour.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await window.SaveSolutionCommand.ExecuteAsync(null);

        // The solution is read back from disk, so only what the save wrote counts.
        var theme = Assert.Single(SolutionReader.Load(path).Projects.Single(project => project.Type == ProjectType.Desktop).Themes);
        Assert.Equal("Ocean", theme.Name);
        Assert.Contains("#FFE0F0FF", JsonSerializer.Serialize(theme));
    }

    private static IEnumerable<NavigatorNodeViewModel> Flatten(NavigatorNodeViewModel node) =>
        new[] { node }.Concat(node.Children.SelectMany(Flatten));
}

// Toolbar designer: Ctrl+S while an item's text is being edited commits the text and saves the
// solution, so the saved toolbar holds it.
public sealed class ToolbarDesignerSaveTests
{
    [AvaloniaFact]
    public async Task CtrlSInTheItemInspectorSavesTheEditedText()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("telsaren-toolbar-save-").FullName, "Bar.objosln");
        var solution = SolutionFactory.CreateNew("Bar", ProjectType.Desktop);
        var document = new ToolbarDocument { Name = "MainToolbar" };
        document.Items.Add(new ToolbarNode { Name = "openButton", Kind = ToolbarNodeKind.Button, Text = "Button" });
        solution.Projects[0].Sources.Add(new SourceFile { Name = "MainToolbar", Kind = SourceKind.Toolbar, Layout = ToolbarSerializer.Serialize(document) });
        SolutionWriter.Save(solution, path);
        var window = new MainWindowViewModel();
        await window.LoadSolutionForOpeningAsync(SolutionReader.Load(path), CancellationToken.None);
        var toolbar = window.CurrentSolution!.Projects[0].Sources.Single(source => source.Kind == SourceKind.Toolbar);
        var editor = new ToolbarEditorView();
        new Window { DataContext = window, Content = editor }.Show();
        // The editor is shown inside a window whose context is the main window model; its own
        // context is then replaced by the toolbar's tab.
        editor.DataContext = new ItemTabViewModel(toolbar, new UndoManager());

        Dispatcher.UIThread.RunJobs();
        var text = editor.GetLogicalDescendants().OfType<TextBox>().First(box => box.Text == "Button");
        Assert.True(text.Focus());
        text.Text = "Open";
        // Ctrl+S goes to the focused text box while its edit is not yet committed, so the key
        // handling must commit the text before saving.
        text.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.S, KeyModifiers = KeyModifiers.Control });
        // Polls every 100 ms, for at most about 10 seconds, until the save command stops running.
        for (var attempt = 0; attempt < 100 && window.SaveSolutionCommand.IsRunning; attempt++)
            await Task.Delay(100, TestContext.Current.CancellationToken);

        var saved = SolutionReader.Load(path).Projects[0].Sources.Single(source => source.Kind == SourceKind.Toolbar);
        Assert.Equal("Open", Assert.Single(ToolbarSerializer.Deserialize(saved.Layout, saved.Name).Items).Text);
    }
}

// Window designer: a placed control is moved by dragging it and resized by its corner handle, each
// an undoable edit of the window's layout; Ctrl+C then Ctrl+V in the designer pastes a renamed
// copy; a double-click's event picker offers Pressed, and the handler it adds is written to the
// window's code, after which a double-click shows the code.
public sealed class WindowDesignerEditTests
{
    /// <summary>
    /// Opens the first window of a new desktop project in a designer with one Button placed at
    /// 40,40, shown in a 1400 by 1000 host, and returns the pieces the tests need.
    /// </summary>
    internal static (SourceFile Window, UndoManager Undo, ItemTabViewModel Tab, WindowDesignerView View, Window Host) Open()
    {
        var window = SolutionFactory.CreateNew("Edited", ProjectType.Desktop).Projects[0].Sources.First(source => source.Kind == SourceKind.Window);
        var undo = new UndoManager();
        var tab = new ItemTabViewModel(window, undo);
        tab.LoadDesignerLayout();
        Assert.True(tab.AddDesignerLibraryControl("Button", 40, 40));
        var view = new WindowDesignerView { DataContext = tab };
        var host = new Window { Width = 1400, Height = 1000, Content = view };
        host.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, undo, tab, view, host);
    }

    [AvaloniaFact]
    public void AControlIsMovedAndResizedWithTheMouse()
    {
        var (window, undo, tab, view, host) = Open();
        var canvas = view.GetVisualDescendants().OfType<Canvas>().First(canvas => canvas.Name == "DesignerCanvas");
        // Mouse input goes to the host window, so points given in canvas coordinates are
        // translated into window coordinates.
        Point At(double x, double y) => canvas.TranslatePoint(new Point(x, y), host)!.Value;
        var button = tab.DesignerControls.Single();

        // Pressing 10 pixels inside the button and releasing 100 right and 80 down drags it. From
        // 40,40 it would land near 140,120; the check only requires it to have passed 100,80.
        host.MouseDown(At(button.X + 10, button.Y + 10), MouseButton.Left);
        host.MouseMove(At(button.X + 110, button.Y + 90));
        host.MouseUp(At(button.X + 110, button.Y + 90), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        var moved = Assert.Single(LayoutSerializer.Deserialize(window.Layout).Controls);
        Assert.True(moved.X > 100 && moved.Y > 80, $"{moved.X},{moved.Y}");

        // The handle sits at the control's bottom-right corner. Dragging it by 60 and 40 must grow
        // the size by more than 40 and 20.
        var (right, bottom) = (button.X + button.Width, button.Y + button.Height);
        host.MouseDown(At(right, bottom), MouseButton.Left);
        host.MouseMove(At(right + 60, bottom + 40));
        host.MouseUp(At(right + 60, bottom + 40), MouseButton.Left);
        var resized = Assert.Single(LayoutSerializer.Deserialize(window.Layout).Controls);
        Assert.True(resized.Width > moved.Width + 40 && resized.Height > moved.Height + 20, $"{resized.Width}x{resized.Height}");

        // Only the resize is undone, so the size returns to the one read from the layout after the
        // move.
        undo.UndoGlobal();
        Assert.Equal((moved.Width, moved.Height), (button.Width, button.Height));
    }

    [AvaloniaFact]
    public async Task CopyAndPasteKeysAddARenamedCopy()
    {
        var (window, _, _, view, _) = Open();
        // Ctrl+C and then Ctrl+V reach the designer view. A delay and a run of queued UI jobs
        // after each key let the clipboard work finish before the next key.
        foreach (var key in new[] { Key.C, Key.V })
        {
            view.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = KeyModifiers.Control });
            await Task.Delay(100, TestContext.Current.CancellationToken);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal(["Button1", "Button2"], LayoutSerializer.Deserialize(window.Layout).Controls.Select(control => control.Name));
    }

    [AvaloniaFact]
    public void TheEventPickersHandlerIsWrittenToTheWindowsCode()
    {
        var (window, _, tab, _, _) = Open();
        var button = tab.DesignerControls.Single();
        // With no handler yet, a double-click offers the event picker; once Pressed is added, a
        // second double-click returns None and leaves the code view active.
        var picker = tab.HandleDesignerControlDoubleClick(button);
        Assert.Equal(DesignerDoubleClickAction.ShowEventPicker, picker.Action);
        tab.AddControlEventHandlers(button.Name, [picker.AvailableEvents!.Single(item => item.Name == "Pressed").Name]);

        Assert.Contains("Sub Button1_Pressed()", window.Code);
        Assert.Equal(DesignerDoubleClickAction.None, tab.HandleDesignerControlDoubleClick(button).Action);
        Assert.True(tab.IsCodeViewActive);
    }
}
