/*
 * Routes the main window's keyboard shortcuts and menu actions to the part of the UI that
 * currently has focus. Copy tries one focused target after another in a fixed order and stops at
 * the first that claims it. The editing and navigation key handlers test gestures in sequence, act
 * on the first match and return early, so one key press triggers at most one action. Several
 * handlers are async void so they can await clipboard, save, dialog and script work from event
 * callbacks.
 */
using System;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class MainWindow : Window, IApplicationShutdownParticipant
{
    /// <summary>
    /// Copy targets are tried in priority order: mobile designer, chat, selectable text, sidebar
    /// item tab, designer hierarchy, designer selection, navigator, terminal, text box, menu
    /// toolbar editor, code editor, then debug code view. If none of them matches, nothing is
    /// copied.
    /// </summary>
    private async void HandleCopyShortcut(object? sender, KeyEventArgs args, MainWindowViewModel vm)
    {
        if (TryHandleFocusedMobileEdit(vm, MobileDesignerEdit.Copy))
        {
            return;
        }

        if (await TryCopyChatSelectionAsync())
        {
            return;
        }

        if (await TryCopyFocusedSelectableTextAsync())
        {
            return;
        }

        // A focused item tab ends the search even when no clipboard is available, so later targets
        // never receive the copy.
        if (FindFocusedSidebar()?.DataContext is ItemTabViewModel itemTab)
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } itemClipboard)
            {
                await MemberClipboardTransfer.WriteSelectionAsync(itemClipboard, itemTab);
            }

            return;
        }

        if (FindFocusedDesignerHierarchyView() is DesignerHierarchyView focusedDesignerHierarchyView)
        {
            await focusedDesignerHierarchyView.CopySelectionAsync(null);
            return;
        }

        if (await TryCopyDesignerSelectionAsync(vm))
        {
            return;
        }

        if (await TryCopyNavigatorSelectionAsync(vm))
        {
            return;
        }

        // The terminal copies only when it both has a selection and holds focus; otherwise copy
        // falls through to the text box check.
        if (_terminal is not null && _terminal.HasSelection && IsFocusWithin(_terminal))
        {
            await _terminal.CopySelectionToClipboardAsync();
            return;
        }

        if (GetFocusedTextBox() is TextBox focusedTextBox)
        {
            focusedTextBox.Copy();
            return;
        }

        if (FindFocusedMenuToolbarClipboardEditor() is { } menuToolbarClipboardEditor)
        {
            await menuToolbarClipboardEditor.CopySelectionAsync();
            return;
        }

        if (FindFocusedCodeEditor() is TelsarenCodeEditor focusedEditor)
        {
            await focusedEditor.CopySelectionAsync();
            return;
        }

        if (FindFocusedDebugCodeView() is DebugCodeView focusedDebugCodeView)
            await focusedDebugCodeView.CopySelectionAsync();
    }

    private async void HandlePasteShortcut(MainWindowViewModel vm)
    {
        await HandlePasteAsync(vm);
    }

    private async void HandleGoToLineMenu()
    {
        // The menu path passes the editor view stored for the menu, while the keyboard path below
        // passes null.
        await ShowGoToLineDialogAsync(_goToLineMenuEditorView);
    }

    private async void OnRenameSymbol(MainWindowViewModel vm)
    {
        await InvokeSemanticRenameAsync(vm, null);
    }

    private void InvokeSemanticRenameAt(MainWindowViewModel vm, Visual focus)
    {
        // The returned task is discarded, so the caller does not wait for the rename to finish.
        _ = InvokeSemanticRenameAsync(vm, focus);
    }

    private static bool IsWorkerOwnerOf(TelsarenProject owner, TelsarenProject project)
    {
        // The owner's worker list is matched against the project id with case ignored, so ids
        // differing only in letter case count as equal.
        return owner.BuildSettings.WorkerProjectIds.Contains(project.Id, StringComparer.OrdinalIgnoreCase);
    }

    private void RefreshDesignerPreviewsFor(SourceFile source)
    {
        RefreshOpenDesignerContainerPreviews(source);
    }

    private static async void RunIdeScriptMenuEntry(MainWindowViewModel vm, IdeScriptMenuEntry script)
    {
        await vm.RunPersonalIdeScriptAsync(script, CancellationToken.None);
    }

    private static async void OpenIdeScriptMenuEntry(MainWindowViewModel vm, IdeScriptMenuEntry script)
    {
        await vm.OpenIdeScriptFileAsync(script.FilePath, CancellationToken.None);
    }

    private async void OnEditingShortcutKeyDown(object? sender, KeyEventArgs args, MainWindowViewModel vm)
    {
        // While build progress is visible, every key that reaches this handler is swallowed, and
        // none of the shortcuts below run.
        if (vm.IsBuildProgressVisible)
        {
            args.Handled = true;
            return;
        }

        var modifiers = args.KeyModifiers;
        // Control and Meta both count as the command key on every platform, which only matters for
        // the undo and redo checks at the end.
        var hasCommand = modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta);
        var hasShift = modifiers.HasFlag(KeyModifiers.Shift);
        var isMac = OperatingSystem.IsMacOS();

        if (TryHandleMobileDesignerKey(vm, args.Key, modifiers, isMac))
        {
            args.Handled = true;
            return;
        }

        // Script slots are checked before the built-in gestures, so a key bound to a slot runs the
        // script instead of any built-in action.
        if (vm.IsIdeScriptsEnabled && IdeScriptShortcutService.TryGetSlot(args.Key, args.KeyModifiers, out var slot))
        {
            // Handled is set before the await, because an async void handler returns to the event
            // system at its first await and a later assignment would come too late to stop
            // routing.
            args.Handled = true;
            await vm.RunPersonalIdeScriptShortcutAsync(slot, CancellationToken.None);
            return;
        }

        if (IsAlternatePasteGesture(args.Key, args.KeyModifiers, isMac))
        {
            args.Handled = true;
            await HandlePasteAsync(vm);
            return;
        }

        // Only an exact Ctrl+Shift+V (Cmd+Shift+V on macOS) with a focused text box reaches this
        // branch. It pastes directly into the text box and bypasses the general paste path, unless
        // the alternate paste gesture above already claimed the key.
        if (args.Key == Key.V
            && modifiers == ((isMac ? KeyModifiers.Meta : KeyModifiers.Control) | KeyModifiers.Shift)
            && GetFocusedTextBox() is TextBox focusedTextBox)
        {
            args.Handled = true;
            focusedTextBox.Paste();
            return;
        }

        if (App.IsDocumentationKeyGesture(args.Key, args.KeyModifiers, isMac))
        {
            vm.OpenDocumentationCommand.Execute(null);
            args.Handled = true;
            return;
        }

        if (IsSaveGesture(args.Key, args.KeyModifiers, isMac))
        {
            args.Handled = true;
            await OnSave(vm);
            return;
        }

        if (IsSaveAsGesture(args.Key, args.KeyModifiers, isMac))
        {
            args.Handled = true;
            // The Save As gesture is consumed even when saving under a new name is not possible,
            // so it does nothing further.
            if (vm.CanSaveAs)
            {
                await OnSaveAs(vm);
            }

            return;
        }

        if (IsIncreaseEditorFontSizeGesture(args.Key, args.KeyModifiers, isMac))
        {
            AdjustEditorFontSize(1);
            args.Handled = true;
        }
        else if (IsDecreaseEditorFontSizeGesture(args.Key, args.KeyModifiers, isMac))
        {
            AdjustEditorFontSize(-1);
            args.Handled = true;
        }
        else if (IsConvertUppercaseGesture(args.Key, args.KeyModifiers, isMac))
        {
            // Handled follows the result of the conversion, so when no editor performs it the key
            // keeps routing.
            args.Handled = TryConvertCaseInFocusedEditor(true);
        }
        else if (IsConvertLowercaseGesture(args.Key, args.KeyModifiers, isMac))
        {
            args.Handled = TryConvertCaseInFocusedEditor(false);
        }
        else if (args.Key == Key.Z && hasCommand && !hasShift)
        {
            args.Handled = ExecuteUndoRedo(vm, false);
        }
        else if (hasCommand && ((args.Key == Key.Z && hasShift) || (args.Key == Key.Y && !hasShift)))
        {
            args.Handled = ExecuteUndoRedo(vm, true);
        }
    }

    private async void OnNavigationShortcutKeyDown(object? sender, KeyEventArgs args, MainWindowViewModel vm)
    {
        var modifiers = args.KeyModifiers;
        var hasCommand = modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta);
        var hasShift = modifiers.HasFlag(KeyModifiers.Shift);
        var isMac = OperatingSystem.IsMacOS();

        if (args.Key == Key.O && hasCommand && !hasShift)
        {
            await OnOpenSolution(vm);
            args.Handled = true;
            return;
        }

        // The solution-wide gestures are tested before the single-file ones. All four open the
        // same search panel, where true selects replace mode.
        if (IsReplaceInSolutionGesture(args.Key, args.KeyModifiers, isMac))
        {
            vm.OpenSearchPanel(true);
            FocusSearchPanelField();
            args.Handled = true;
            return;
        }

        if (IsFindInSolutionGesture(args.Key, args.KeyModifiers, isMac))
        {
            vm.OpenSearchPanel(false);
            FocusSearchPanelField();
            args.Handled = true;
            return;
        }

        if (IsReplaceGesture(args.Key, args.KeyModifiers, isMac))
        {
            vm.OpenSearchPanel(true);
            FocusSearchPanelField();
            args.Handled = true;
            return;
        }

        if (IsFindGesture(args.Key, args.KeyModifiers, isMac))
        {
            vm.OpenSearchPanel(false);
            FocusSearchPanelField();
            args.Handled = true;
            return;
        }

        if (IsToggleCommentGesture(args.Key, args.KeySymbol, args.KeyModifiers))
        {
            ToggleCommentOnFocusedEditor();
            args.Handled = true;
            return;
        }

        if (IsGoToLineGesture(args.Key, args.KeyModifiers, isMac))
        {
            // When the focused editor cannot go to a line, the method returns without setting
            // Handled, so other handlers still see the key.
            if (!CanGoToLineInFocusedEditor())
            {
                return;
            }

            await ShowGoToLineDialogAsync(null);
            args.Handled = true;
            return;
        }

        // The settings gesture is handled here only on non-macOS systems, with false passed for
        // the macOS flag.
        if (!OperatingSystem.IsMacOS() && App.IsSettingsKeyGesture(args.Key, args.KeyModifiers, false))
        {
            ShowSettingsWindow();
            args.Handled = true;
            return;
        }

        // On macOS, exactly Cmd+M minimizes the window. Any extra modifier skips this branch.
        if (OperatingSystem.IsMacOS() && args.Key == Key.M && modifiers == KeyModifiers.Meta)
        {
            App.MinimizeWindow(this);
            args.Handled = true;
            return;
        }

        if (args.Key == Key.F12 && modifiers == KeyModifiers.None)
        {
            InvokeGoToDefinition(vm);
            args.Handled = true;
            return;
        }

        // F2 is only taken when a symbol can be renamed. Otherwise the key stays unhandled.
        if (args.Key == Key.F2 && modifiers == KeyModifiers.None && vm.CanRenameSymbol)
        {
            await InvokeSemanticRenameAsync(vm, null);
            args.Handled = true;
        }
    }
}
