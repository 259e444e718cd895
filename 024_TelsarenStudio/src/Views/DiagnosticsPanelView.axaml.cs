/*
 * Wires up the diagnostics list. The constructor finds the list and its context menu, and throws
 * if either is missing. The menu is kept on the view's data context, and tapping a diagnostic row
 * sends the main view model to that diagnostic's file and line.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class DiagnosticsPanelView : UserControl
{
    private readonly ContextMenu _diagnosticsContextMenu;

    public DiagnosticsPanelView()
    {
        InitializeComponent();
        var diagnosticsList = this.FindControl<ListBox>("ErrorsListBox")
            ?? throw new InvalidOperationException("The diagnostics list was not found.");
        _diagnosticsContextMenu = diagnosticsList.ContextMenu
            ?? throw new InvalidOperationException("The diagnostics context menu was not found.");
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Hands the view's current data context to the menu on every change, so the menu's
        // bindings follow the view.
        _diagnosticsContextMenu.DataContext = DataContext;
    }

    void OnErrorsListTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm
            || e.Source is not Avalonia.Visual source)
            return;

        // The tap may land on a nested element, so this walks up to the enclosing row. Taps
        // outside any row, or on a diagnostic without a location, are ignored.
        if (source.FindAncestorOfType<ListBoxItem>()?.DataContext
            is not Telsaren.Studio.Services.CompilationError diagnostic
            || !diagnostic.HasLocation)
            return;

        vm.NavigateToFile(diagnostic.File, diagnostic.Line);
    }
}
