/*
 * Shows a keyboard-driven window that lists studio commands, filters them as the user types, and
 * runs the chosen one. The constructor that takes the view model builds a fixed command table and
 * wires the filter box and list to shared key and refresh handlers. Each text change rebuilds the
 * visible list from commands whose enabled check passes and whose name or keywords contain the
 * query. Enter or a double-tap runs the selected entry after closing the window, and Escape closes
 * it without running anything.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Views;

/// <summary>
/// Each palette entry is a display name, extra search words, a parameterless action and a
/// predicate; the predicate is evaluated on every refresh and again just before running.
/// </summary>
public sealed record StudioCommandPaletteEntry(string Name, string Keywords, Action Execute, Func<bool> IsEnabled);

public partial class CommandPaletteDialog : Window
{
    private readonly IReadOnlyList<StudioCommandPaletteEntry> _commands;
    private readonly TextBox _filter;
    private readonly ListBox _list;

    /// <summary>
    /// Assigns placeholders so the readonly fields are initialised; only the overload taking a view
    /// model wires the controls, and Refresh and the key handler dereference them.
    /// </summary>
    public CommandPaletteDialog()
    {
        InitializeComponent();
        _commands = Array.Empty<StudioCommandPaletteEntry>();
        _filter = null!;
        _list = null!;
    }

    public CommandPaletteDialog(MainWindowViewModel vm, Action? renameSymbol = null) : this()
    {
        // Readonly fields can be reassigned here because this is still a constructor; the
        // placeholders from the chained constructor are replaced with the named controls.
        _filter = FilterBox;
        _list = CommandList;
        _commands = CreateCommands(vm, renameSymbol);
        _filter.TextChanged += (_, _) => Refresh();
        _filter.KeyDown += OnKeyDown;
        _list.KeyDown += OnKeyDown;
        _list.DoubleTapped += (_, _) => ExecuteSelected();
        // Filtering first runs when the window opens, so the enabled states reflect the view model
        // at display time rather than at construction.
        Opened += (_, _) => { Refresh(); _filter.Focus(); };
    }

    private void Refresh()
    {
        // A blank or whitespace-only query matches every enabled command; otherwise the match is a
        // case-insensitive substring match, so "BUILD" finds "Solution: Build".
        var query = (_filter.Text ?? "").Trim();
        _list.ItemsSource = _commands
            .Where(command => command.IsEnabled() && (query.Length == 0
                || command.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || command.Keywords.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        // Preselecting the first match lets Enter run it straight away; with no matches the
        // selection is cleared to -1.
        _list.SelectedIndex = _list.ItemCount > 0 ? 0 : -1;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
        if (e.Key == Key.Enter) { ExecuteSelected(); e.Handled = true; return; }
        // Arrow keys are only intercepted in the filter box; in the list itself they fall through
        // to the list's own navigation. Pressing Up at index 0 clamps to 0 rather than wrapping.
        if ((sender == _filter && (e.Key == Key.Up || e.Key == Key.Down)) && _list.ItemCount > 0)
        {
            var direction = e.Key == Key.Down ? 1 : -1;
            _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + direction, 0, _list.ItemCount - 1);
            e.Handled = true;
        }
    }

    private void ExecuteSelected()
    {
        // The enabled check is repeated because view-model state may have changed since the list
        // was last filtered.
        if (_list.SelectedItem is not StudioCommandPaletteEntry entry || !entry.IsEnabled()) return;
        Close();
        entry.Execute();
    }

    /// <summary>
    /// The rename entry is built directly from the optional callback and stays disabled when no
    /// callback was given.
    /// </summary>
    private static IReadOnlyList<StudioCommandPaletteEntry> CreateCommands(MainWindowViewModel vm, Action? renameSymbol) => new[]
    {
        new StudioCommandPaletteEntry("Edit: Rename Symbol...", "refactor identifier name F2", () => renameSymbol?.Invoke(), () => renameSymbol != null && vm.CanRenameSymbol),
        Entry("Edit: Generate Missing Interface Members", "implement interface methods properties events stubs", o => vm.GenerateMissingInterfaceMembersCommand.Execute(o), () => vm.CanGenerateMissingInterfaceMembers),
        Entry("Tests: Add Unit Test...", "new create test", o => vm.AddUnitTestCommand.Execute(o), () => vm.CanAddUnitTest),
        Entry("Tests: Run All in Current Project", "test project", o => vm.RunAllTestsActiveProjectCommand.Execute(o), () => vm.CanRunTests),
        Entry("Tests: Run All in Solution", "test solution", o => vm.RunAllTestsSolutionCommand.Execute(o), () => vm.CanRunSolutionTests),
        Entry("Tests: Run Test at Caret", "test method", o => vm.RunTestAtCaretCommand.Execute(o), () => vm.CanRunTests),
        Entry("Tests: Debug Test at Caret", "test debug", o => vm.DebugTestAtCaretCommand.Execute(o), () => vm.CanRunTests),
        Entry("Tests: Rerun Failed", "test retry", o => vm.RerunFailedTestsCommand.Execute(o), () => vm.CanRunTests),
        Entry("Tests: Stop", "cancel", o => vm.StopTestsCommand.Execute(o), () => vm.CanStopTests),
        Entry("Tests: Focus Test Explorer", "panel", o => vm.FocusTestExplorerCommand.Execute(o), () => true),
        Entry("Solution: Run", "execute", o => vm.RunCommand.Execute(o), () => vm.CanRun),
        Entry("Solution: Analyse", "compile diagnostics", o => vm.AnalyseSolutionCommand.Execute(o), () => vm.HasActiveProject),
        Entry("Solution: Build", "compile app", o => vm.BuildCommand.Execute(o), () => vm.CanBuild),
        Entry("Solution: Publish", "release app", o => vm.PublishCommand.Execute(o), () => vm.CanPublish),
        Entry("File: Print Source…", "print export pdf listing code", _ => PrintSourceWindow.Show(vm, Services.Printing.SourcePrintScope.CurrentItem), () => vm.ActiveTab is ItemTabViewModel),
        Entry("View: AI Assistant", "chat", o => vm.ToggleChatPanelCommand.Execute(o), () => vm.IsAiAssistantEnabled),
        Entry("View: Open AI Assistant in Separate Window", "chat detach window monitor", o => vm.OpenChatPanelInSeparateWindowCommand.Execute(o), () => vm.IsAiAssistantEnabled && (!vm.IsChatPanelOpen || !vm.IsChatPanelDetached)),
        Entry("View: Dock AI Assistant in Studio", "chat attach panel", o => vm.DockChatPanelInStudioCommand.Execute(o), () => vm.IsAiAssistantEnabled && vm.IsChatPanelOpen && vm.IsChatPanelDetached),
        Entry("View: Output", "panel terminal", o => vm.ShowOutputPanelCommand.Execute(o), () => true),
        Entry("View: Errors & Warnings", "panel diagnostics", o => vm.ShowErrorsPanelCommand.Execute(o), () => true),
    };

    /// <summary>
    /// Adapts an object-taking command invocation to the parameterless action the entry stores by
    /// always passing null.
    /// </summary>
    private static StudioCommandPaletteEntry Entry(string name, string keywords, Action<object?> execute, Func<bool> enabled) =>
        new(name, keywords, () => execute(null), enabled);
}
