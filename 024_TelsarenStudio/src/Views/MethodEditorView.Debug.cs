/*
 * Connects the method editor's breakpoint gutter and caret to the main window's debug state. Each
 * gutter line of the shown member is translated into a line of the whole source file before
 * breakpoints, conditions and diagnostics are read or changed. SetupBreakpointMargin needs _editor
 * to exist already, since it inserts the gutter and hooks caret, focus and data-context events.
 * The gutter is redrawn when the main view model reports a change to breakpoints, the paused
 * location or error lines. That subscription is held only while the view is in the visual tree.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Telsaren.Studio.Editor;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The method editor's debugging side: the breakpoint gutter of the shown member (its lines are
/// mapped to lines of the whole source, where the window keeps breakpoints and pauses) and the
/// window's cursor line, which Run > Toggle Breakpoint, Run to Cursor and Run Test at Caret use.
/// </summary>
public partial class MethodEditorView
{
    private BreakpointMargin? _breakpointMargin;

    private void SetupBreakpointMargin()
    {
        // Every callback converts lines through the bound tab's GetSourceLine, so the gutter and
        // the window agree on lines even though the editor shows only one member.
        _breakpointMargin = new BreakpointMargin(
            isBreakpoint: line => WithSourceLine(line, (vm, key, sourceLine) => vm.HasBreakpoint(key, sourceLine)),
            toggleBreakpoint: line => WithSourceLine(line, (vm, key, sourceLine) =>
            {
                vm.ToggleBreakpoint(key, sourceLine);
                return true;
            }),
            getCurrentPausedLine: () => _mainVm?.GetActiveEditorPausedLine(),
            hasCondition: line => WithSourceLine(line, (vm, key, sourceLine) => vm.HasBreakpointCondition(key, sourceLine)),
            editCondition: async line =>
            {
                // Nothing happens without the main view model, a bound tab or a Window host to own
                // the modal dialog.
                if (_mainVm is not { } vm || _boundViewModel is not { } tab || TopLevel.GetTopLevel(this) is not Window window)
                    return;
                var key = vm.GetSourceNavigationKey(tab.SourceFile);
                var sourceLine = tab.GetSourceLine(line);
                var dialog = new BreakpointConditionDialog(vm.GetBreakpointCondition(key, sourceLine));
                await dialog.ShowDialog(window);
                // A cancelled dialog leaves any existing condition as it was.
                if (dialog.Confirmed)
                    vm.SetBreakpointCondition(key, sourceLine, dialog.ResultCondition);
            },
            hasError: line => _mainVm is { } vm && _boundViewModel is { } tab && vm.HasErrorLine(tab.SourceFile, tab.GetSourceLine(line)),
            hasWarning: line => _mainVm is { } vm && _boundViewModel is { } tab && vm.HasWarningLine(tab.SourceFile, tab.GetSourceLine(line)),
            messageForLine: line => _mainVm is { } vm && _boundViewModel is { } tab
                ? vm.GetDiagnosticMessage(tab.SourceFile, tab.GetSourceLine(line))
                : null);
        // Index 0 puts the breakpoint gutter left of every other margin.
        _editor!.TextArea.LeftMargins.Insert(0, _breakpointMargin);

        _editor.TextArea.Caret.PositionChanged += (_, _) => UpdateCursorLine();
        _editor.TextArea.GotFocus += (_, _) => UpdateCursorLine();
        DataContextChanged += (_, _) => UpdateCursorLine();
        AttachedToVisualTree += (_, _) =>
        {
            if (_mainVm is { } vm)
                vm.PropertyChanged += OnDebugStatePropertyChanged;
        };
        DetachedFromVisualTree += (_, _) =>
        {
            if (_mainVm is { } vm)
                vm.PropertyChanged -= OnDebugStatePropertyChanged;
        };
    }

    /// <summary>
    /// Yields false when the main view model, the bound tab or its SourceFile is missing. The
    /// gutter then shows no breakpoint or condition, and a toggle does nothing.
    /// </summary>
    private bool WithSourceLine(int editorLine, System.Func<MainWindowViewModel, string, int, bool> action) =>
        _mainVm is { } vm && _boundViewModel is { SourceFile: { } source } tab
        && action(vm, vm.GetSourceNavigationKey(source), tab.GetSourceLine(editorLine));

    /// <summary>The window's cursor line is the caret's line in the whole source.</summary>
    private void UpdateCursorLine()
    {
        // Only the active tab writes CursorLine, so an editor bound to another tab cannot
        // overwrite the line that Run to Cursor and Toggle Breakpoint use.
        if (_mainVm is { } vm && _boundViewModel is { } tab && ReferenceEquals(vm.ActiveTab, tab))
            vm.CursorLine = tab.GetSourceLine(_editor!.TextArea.Caret.Line);
    }

    private void OnDebugStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any other property change is ignored. These four change what the gutter draws, so it
        // repaints.
        if (e.PropertyName is nameof(MainWindowViewModel.BreakpointLinesVersion)
            or nameof(MainWindowViewModel.CurrentPausedLine)
            or nameof(MainWindowViewModel.CurrentPausedFile)
            or nameof(MainWindowViewModel.ErrorLinesVersion))
            _breakpointMargin?.InvalidateVisual();
    }
}
