/*
 * Code-behind for the debugger panel that lays out its command bar and forwards clicks, taps and
 * tree expansions from the variable, call stack and watch lists to the MainWindowViewModel held in
 * DataContext. The constructor puts a zero-width flexible space just before the variables toggle.
 * Commands are aligned to the leading edge when the template is applied or on a later layout pass,
 * and the space is redistributed on each layout update. Each handler reads its entry from the
 * event source or the button's Tag and returns quietly when the entry or the view model is
 * missing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Telsaren.Studio.ViewModels;
using Avalonia.Controls.Primitives;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.Views;

public partial class DebuggerPanelView : UserControl
{
    /// <summary>
    /// Becomes true once leading-edge alignment succeeds; while it is false, every LayoutUpdated
    /// tries the alignment again.
    /// </summary>
    private bool _debuggerCommandsAligned;
    /// <summary>
    /// Stays null when VariablesDebuggerCommand is absent from PrimaryCommands, and then the resize
    /// and distribute steps below do nothing.
    /// </summary>
    private ToolbarPreviewSpaceCommandElement? _debuggerFlexibleSpace;

    public DebuggerPanelView()
    {
        InitializeComponent();
        // Bubble is included so that expansions raised by nested TreeViewItems inside the panel
        // also reach this handler.
        AddHandler(TreeViewItem.ExpandedEvent, OnVariableTreeItemExpanded, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

        var toolbar = this.FindControl<CommandBar>("DebuggerCommandBar");
        if (toolbar is not null)
        {
            var debuggerViews = this.FindControl<CommandBarToggleButton>("VariablesDebuggerCommand");
            var spaceIndex = debuggerViews is null
                ? -1
                : toolbar.PrimaryCommands.IndexOf(debuggerViews);
            if (spaceIndex >= 0)
            {
                // Starts at width 0 and is inserted at the toggle's index, so it sits directly
                // before the toggle; its width is left to TryDistribute.
                _debuggerFlexibleSpace = new ToolbarPreviewSpaceCommandElement(0);
                toolbar.PrimaryCommands.Insert(spaceIndex, _debuggerFlexibleSpace);
            }

            toolbar.TemplateApplied += (_, e) =>
                _debuggerCommandsAligned = ToolbarCommandBarLayout.AlignPrimaryCommandsToLeadingEdge(e.NameScope);
            toolbar.SizeChanged += (_, _) =>
            {
                if (_debuggerFlexibleSpace is null)
                    return;

                // Resetting the width before remeasuring keeps the old space out of the
                // measurement, so the next LayoutUpdated computes it for the new size.
                _debuggerFlexibleSpace.Width = 0;
                toolbar.InvalidateMeasure();
            };
            toolbar.LayoutUpdated += (_, _) =>
            {
                // Covers the case where alignment failed during TemplateApplied, for example
                // because the parts were not yet laid out.
                if (!_debuggerCommandsAligned)
                    _debuggerCommandsAligned = ToolbarCommandBarLayout.AlignPrimaryCommandsToLeadingEdge(toolbar);
                if (_debuggerFlexibleSpace is not null)
                    ToolbarFlexibleSpaceLayout.TryDistribute(toolbar, new[] { _debuggerFlexibleSpace });
            };
        }
    }

    /// <summary>
    /// Rows whose children load lazily fetch their range when the tree item is expanded.
    /// </summary>
    private async void OnVariableTreeItemExpanded(object? sender, RoutedEventArgs e)
    {
        // Only rows bound to a LocalVariableEntry with CanLoadRange trigger a fetch; other items
        // just expand.
        if (e.Source is not TreeViewItem { DataContext: LocalVariableEntry entry } || !entry.CanLoadRange)
            return;

        if (DataContext is MainWindowViewModel vm)
            await vm.LoadVariableRangeAsync(entry);
    }

    private void OnCallStackTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || e.Source is not Visual source)
            return;

        // A tap can land on any child visual of the row, so the code walks up to the ListBoxItem
        // to reach its CallStackEntry.
        if (source.FindAncestorOfType<ListBoxItem>()?.DataContext is not CallStackEntry entry)
            return;

        vm.NavigateToCallStackEntry(entry);
    }

    private async void OnInspectStringClick(object? sender, RoutedEventArgs e)
    {
        // The viewer opens only for entries whose FullValue is non-null.
        if (sender is not Button { Tag: LocalVariableEntry { FullValue: { } full } entry })
            return;

        // ShowDialog needs an owner window, so nothing opens while the panel is not inside a
        // Window.
        if (this.FindAncestorOfType<Window>() is not { } owner)
            return;

        var dialog = new StringViewerWindow(entry.Name, entry.Type, full);
        await dialog.ShowDialog(owner);
    }

    private async void OnEvaluateComputedPropertyClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: LocalVariableEntry entry })
            return;

        if (DataContext is not MainWindowViewModel vm)
            return;

        await vm.EvaluateComputedPropertyAsync(entry);
    }

    private void OnAddWatchpointClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: LocalVariableEntry entry })
            return;

        if (DataContext is MainWindowViewModel vm)
            vm.AddWatchpointFromVariable(entry);
    }

    private void OnAddWatchClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: LocalVariableEntry entry })
            return;

        if (DataContext is MainWindowViewModel vm)
            vm.AddWatchFromVariable(entry);
    }

    private async void OnEvaluateWatchOnceClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: WatchExpressionEntry entry })
            return;

        if (DataContext is not MainWindowViewModel vm)
            return;

        await vm.EvaluateWatchOnceAsync(entry);
    }

    private void OnRemoveWatchClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: WatchExpressionEntry entry })
            return;

        // The entry is passed straight to the view model's command as its parameter.
        if (DataContext is MainWindowViewModel vm)
            vm.RemoveWatchCommand.Execute(entry);
    }

    private void OnRemoveWatchpointClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: WatchpointEntry entry })
            return;

        if (DataContext is MainWindowViewModel vm)
            vm.RemoveWatchpointCommand.Execute(entry);
    }
}
