/*
 * Builds a desktop solution whose Window1 holds a label and one placed control, compiles it for
 * Run, and executes it on a VM with the standard and desktop libraries on a background thread.
 * Meanwhile the test thread pumps the Avalonia dispatcher through PumpUntil, polling until the
 * window shows or a handler has written the expected label text. One test checks that a Canvas
 * paint handler runs at the control's size and records fill, colour and text commands. The other
 * checks a TreeView filled by its Opening handler, its selection event and a drag reorder. Closing
 * the window ends the VM thread, after which each test asserts that the VM recorded no error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Models;
using Telsaren.VM;

namespace Telsaren.Studio.Tests;

/// <summary>Canvas and TreeView placed in a designed desktop window, compiled as the Studio's Run does and run on the desktop classes.</summary>
public sealed class DesignedCanvasAndTreeViewTests
{
    [AvaloniaFact]
    public void ADesignedCanvasRunsItsPaintHandlerAtItsSizeAndDrawsWhatItRecords()
    {
        var (vm, thread, window) = Run("""<Canvas name="Canvas1" x="20" y="50" width="200" height="100" allowFocus="true" allowFocusRing="false" />""", """
            Sub Canvas1_Paint(g As Graphics)
              g.DrawingColour = Colour.RGBA(255, 0, 0, 255)
              g.FillRectangle(0, 0, g.Width, g.Height)
              g.DrawingColour = Colour.RGBA(0, 0, 255, 255)
              g.DrawText("Hi", 10, 10)
              Label1.Text = $"{g.Width}x{g.Height}"
            End Sub
            """);

        // Surface children follow the layout's order: Label1 comes first, shown as a Border around
        // a TextBlock, and the placed control comes second.
        var label = Assert.IsType<TextBlock>(Assert.IsType<Border>(window.Surface.Children[0]).Child);
        var canvas = Assert.IsType<CanvasControl>(window.Surface.Children[1]);
        Assert.True(canvas.Focusable);
        // The handler writes g.Width and g.Height into the label, so 200x100 shows it painted at
        // the designed size. Frame.Count > 0 waits for recorded draw commands.
        PumpUntil(() => label.Text == "200x100" && canvas.Frame.Count > 0 ? label : null);
        var fill = Assert.Single(canvas.Frame, command => command.Type == DrawCommandType.FillRectangle);
        Assert.Equal((0d, 0d, 200d, 100d), (fill.X, fill.Y, fill.W, fill.H));
        // Colour.RGBA(255, 0, 0, 255) is recorded as the ARGB value 0xFFFF0000.
        Assert.Contains(canvas.Frame, command => command.Type == DrawCommandType.SetColor && command.ColorArgb == 0xFFFF0000);
        Assert.Contains(canvas.Frame, command => command.Type == DrawCommandType.DrawText && (string?)command.Reference == "Hi");

        window.AvaloniaWindow!.Close();
        // Closing the window lets the VM's Execute return. Join(0) checks the thread without
        // blocking, so the pump keeps running UI jobs while it waits.
        PumpUntil(() => thread.Join(0) ? window : null);
        Assert.Null(vm.LastError);
    }

    [AvaloniaFact]
    public void ADesignedTreeViewShowsTheNodesItsCodeAddsAndReportsTheSelection()
    {
        // The test application has no theme; the tree needs one to lay out its rows.
        var theme = new Avalonia.Themes.Fluent.FluentTheme();
        Application.Current!.Styles.Add(theme);
        // Removing the theme in finally keeps it off the shared application even when DragTree
        // fails.
        try { DragTree(); } finally { Application.Current.Styles.Remove(theme); }
    }

    private static void DragTree()
    {
        var (vm, thread, window) = Run("""<TreeView name="TreeView1" x="20" y="50" width="200" height="200" rowHeight="28" selectionMode="Multiple" allowDragReorder="true" />""", """
            Sub TreeView1_Opening()
              Var fruit As TreeViewNode = TreeView1.AddNode("Fruit")
              fruit.AddNode("Apple")
              fruit.IsExpanded = True
              TreeView1.AddNode(New TreeViewNode("Vegetables"))
            End Sub
            Sub TreeView1_SelectionChanged()
              If TreeView1.SelectedNode.Parent <> Nothing Then Label1.Text = $"{TreeView1.SelectedNode.Text} under {TreeView1.SelectedNode.Parent.Text}"
            End Sub
            Sub TreeView1_NodeDragReordered(node As TreeViewNode, newParent As TreeViewNode, newIndex As Integer)
              Label1.Text = $"{node.Text} dragged to {newIndex} under {newParent.Text}"
            End Sub
            """);

        var label = Assert.IsType<TextBlock>(Assert.IsType<Border>(window.Surface.Children[0]).Child);
        var tree = Assert.IsType<TreeView>(window.Surface.Children[1]);
        Assert.Equal(SelectionMode.Multiple, tree.SelectionMode);
        // The tree's items must be exactly the two root node states added by TreeView1_Opening.
        var roots = PumpUntil(() => tree.ItemsSource?.Cast<TreeViewNodeState>().ToList() is { Count: 2 } shown ? shown : null);
        Assert.Equal(["Fruit", "Vegetables"], roots.Select(node => node.Text));
        var apple = Assert.Single(roots[0].Children);
        Assert.True(roots[0].IsExpanded);

        // Setting SelectedItem raises SelectionChanged in the app. Apple has a parent, so the
        // handler writes Apple under Fruit.
        tree.SelectedItem = apple;
        PumpUntil(() => label.Text == "Apple under Fruit" ? label : null);

        // The designer set AllowDragReorder: Vegetables dragged onto the middle of Fruit's row goes in as its last child.
        var rows = PumpUntil(() =>
        {
            // Layout is forced on each pass so the rows exist as TreeViewItems, keyed by node
            // text, before they are looked up.
            window.AvaloniaWindow!.UpdateLayout();
            var shown = tree.GetVisualDescendants().OfType<TreeViewItem>().ToDictionary(item => ((TreeViewNodeState)item.DataContext!).Text);
            return shown.ContainsKey("Vegetables") ? shown : null;
        });
        // Both points are taken inside their rows and translated to window coordinates for the
        // headless mouse. The start is 8 pixels into the Vegetables row, and the target is half of
        // the Fruit row's MinHeight, its middle.
        var from = rows["Vegetables"].TranslatePoint(new Point(40, 8), window.AvaloniaWindow!)!.Value;
        var to = rows["Fruit"].TranslatePoint(new Point(40, rows["Fruit"].MinHeight / 2), window.AvaloniaWindow!)!.Value;
        window.AvaloniaWindow!.MouseDown(from, MouseButton.Left);
        window.AvaloniaWindow.MouseMove(to);
        window.AvaloniaWindow.MouseUp(to, MouseButton.Left);
        // Fruit already holds Apple at index 0, so Vegetables goes in at index 1 and the handler
        // reports dragged to 1 under Fruit.
        PumpUntil(() => label.Text == "Vegetables dragged to 1 under Fruit" ? label : null);
        Assert.Equal(["Apple", "Vegetables"], roots[0].Children.Select(node => node.Text));

        window.AvaloniaWindow!.Close();
        PumpUntil(() => thread.Join(0) ? window : null);
        Assert.Null(vm.LastError);
    }

    /// <summary>A new Desktop solution whose Window1 holds a Label and the given control, run until the window shows.</summary>
    private static (VM.VM Vm, Thread Thread, Telsaren.StdLib.Desktop.WindowState Window) Run(string control, string handlers)
    {
        // The control's XML is spliced into Window1's layout below Label1, and the handler text is
        // wrapped in the Window1 class.
        var solution = SolutionFactory.CreateNew("Desk", ProjectType.Desktop);
        var project = solution.Projects[0];
        var window1 = project.Sources.First(source => source.Name == "Window1");
        window1.Layout = $"""
            <Window width="600" height="400" title="Window1">
              <Label name="Label1" x="20" y="20" width="300" height="24" text="Label" />
              {control}
            </Window>
            """;
        window1.Code = "Class Window1 Inherits Window\n" + handlers + "\nEnd Class";
        var compiled = solution.CompileProject(project, CompilationTarget.Run);
        // A compile error fails the test with each error's file, line and message.
        Assert.True(compiled.Errors.Count == 0, string.Join("\n", compiled.Errors.Select(error => $"{error.File}({error.Line}): {error.Message}")));
        var vm = new VM.VM();
        StdLibRegistry.Register(vm);
        StdLibDesktopRegistry.Register(vm);
        // Execute runs on its own thread while the test thread keeps pumping UI jobs. IsBackground
        // means a thread that never ends does not hold the test process open.
        var thread = new Thread(() => vm.Execute(new TelsarenClosure(compiled.Function!))) { IsBackground = true };
        thread.Start();
        // Waits for the VM's first open window to become visible, then returns its state.
        var window = PumpUntil(() => WindowMethods.OpenWindows(vm).FirstOrDefault() is { AvaloniaWindow.IsVisible: true } open ? open : null);
        return (vm, thread, window);
    }

    private static T PumpUntil<T>(Func<T?> probe) where T : class
    {
        // Runs queued UI jobs, then probes, every 10 ms. The first non-null result is returned,
        // and after 30 seconds a TimeoutException fails the test.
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
