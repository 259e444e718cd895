/*
 * Routes clipboard copy and window-wide keyboard shortcuts for the main window. Copy asks each
 * possible target in a fixed order and stops at the first one that claims the action, so an
 * earlier focused area outranks later ones. The key handler tries gestures in priority order and
 * marks the event handled once a branch takes it. The short async void wrappers let synchronous
 * callbacks start the awaited helpers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;
using Telsaren.Studio.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;

namespace Telsaren.Studio.Views;

public partial class MainWindow : Window, IApplicationShutdownParticipant
{
    /// <summary>
    /// The async void signature lets a plain callback start the awaited paste helper without
    /// returning a task.
    /// </summary>
    private async void OnPasteRequested(MainWindowViewModel vm)
    {
        await HandlePasteAsync(vm);
    }

    private async void HandleSemanticRenameAsync(MainWindowViewModel vm)
    {
        await InvokeSemanticRenameAsync(vm);
    }

    private async void ShowGoToLineDialogAsync()
    {
        // Forwards the stored _goToLineMenuEditorView to the overload that takes an editor view.
        await ShowGoToLineDialogAsync(_goToLineMenuEditorView);
    }

    /// <summary>
    /// Copies the current selection from the focused panel.
    /// </summary>
    private async void HandleCopyAsync(MainWindowViewModel vm)
    {
        // A focused mobile designer edit outranks every other copy target, including chat and
        // selectable text.
        if (TryHandleFocusedMobileEdit(vm, MobileDesignerEdit.Copy))
            return;

        if (await TryCopyChatSelectionAsync())
            return;

        if (await TryCopyFocusedSelectableTextAsync())
            return;

        // 1. Sidebar Copy
        if (FindFocusedSidebar()?.DataContext is ItemTabViewModel scope)
        {
            // If no top level or clipboard is available, a focused sidebar still ends the copy
            // without writing anything.
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } localClipboard)
            {
                await MemberClipboardTransfer.WriteSelectionAsync(localClipboard, scope);
            }
            return;
        }

        // 2. Designer Hierarchy Copy
        if (FindFocusedDesignerHierarchyView() is { } hierarchy)
        {
            await hierarchy.CopySelectionAsync();
            return;
        }

        // 3. Designer Copy
        if (await TryCopyDesignerSelectionAsync(vm))
        {
            return;
        }

        // 4. Navigator Copy
        if (await TryCopyNavigatorSelectionAsync(vm))
        {
            return;
        }

        // 5. Terminal Copy
        if (_terminal is not null && _terminal.HasSelection && IsFocusWithin(_terminal))
        {
            // The terminal copies only when it has a selection and focus is inside it; otherwise
            // the request falls through to a focused text box.
            await _terminal.CopySelectionToClipboardAsync();
            return;
        }

        // 6. TextBox Copy
        if (GetFocusedTextBox() is { } textBox)
        {
            textBox.Copy();
            return;
        }

        if (FindFocusedMenuToolbarClipboardEditor() is { } menuToolbarEditor)
        {
            await menuToolbarEditor.CopySelectionAsync();
            return;
        }

        if (FindFocusedCodeEditor() is { } focusedEditor)
        {
            await focusedEditor.CopySelectionAsync();
            return;
        }

        // This is the last target tried, so if none of the checks above match, copy does nothing.
        if (FindFocusedDebugCodeView() is { } focusedDebugEditor)
        {
            await focusedDebugEditor.CopySelectionAsync();
        }
    }

    /// <summary>
    /// Handles app-level keyboard shortcuts.
    /// </summary>
    private async void OnGlobalKeyDown(MainWindowViewModel vm, KeyEventArgs args)
    {
        // While build progress is shown, every key is marked handled and none of the shortcut
        // branches below runs.
        if (vm.IsBuildProgressVisible)
        {
            args.Handled = true;
        }
        else
        {
            var modifiers = args.KeyModifiers;
            // Control or Meta counts as primary on every platform, so on macOS Ctrl+Z still
            // undoes, unlike the Shift+V branch, which requires exactly one platform key.
            var primary = modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta);
            var shift = modifiers.HasFlag(KeyModifiers.Shift);
            var isMac = OperatingSystem.IsMacOS();

            // Mobile designer keys are checked first, so they outrank IDE script slots, paste and
            // save.
            if (TryHandleMobileDesignerKey(vm, args.Key, modifiers, isMac))
            {
                args.Handled = true;
            }
            else if (vm.IsIdeScriptsEnabled &&
                     IdeScriptShortcutService.TryGetSlot(args.Key, args.KeyModifiers, out var ideScriptSlot))
            {
                // Handled is set before the await because the method runs synchronously only up to
                // its first incomplete await, and a later assignment would come after the event
                // has finished routing.
                args.Handled = true;
                await vm.RunPersonalIdeScriptShortcutAsync(ideScriptSlot);
            }
            else if (IsAlternatePasteGesture(args.Key, args.KeyModifiers, isMac))
            {
                args.Handled = true;
                await HandlePasteAsync(vm);
            }
            else if (args.Key == Key.V && modifiers == ((isMac ? KeyModifiers.Meta : KeyModifiers.Control) | KeyModifiers.Shift) &&
                     GetFocusedTextBox() is { } textBox)
            {
                // Handle Ctrl+Shift+V / Cmd+Shift+V for paste in TextBoxes
                args.Handled = true;
                // The modifier test is an exact match, so Ctrl+Alt+Shift+V does not reach this
                // branch.
                textBox.Paste();
            }
            else if (App.IsDocumentationKeyGesture(args.Key, args.KeyModifiers, isMac))
            {
                vm.OpenDocumentationCommand.Execute(null);
                args.Handled = true;
            }
            else if (IsSaveGesture(args.Key, args.KeyModifiers, isMac))
            {
                // Mobile-designer keys already return before this file handling branch.
                args.Handled = true;
                await OnSave(vm);
            }
            else if (IsSaveAsGesture(args.Key, args.KeyModifiers, isMac))
            {
                args.Handled = true;
                // The gesture is consumed even when CanSaveAs is false, so it does nothing instead
                // of passing on.
                if (vm.CanSaveAs)
                {
                    await OnSaveAs(vm);
                }
            }
            else if (IsIncreaseEditorFontSizeGesture(args.Key, args.KeyModifiers, isMac))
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
                // Handled follows the result, so when no focused editor converts case, the key
                // keeps routing.
                args.Handled = TryConvertCaseInFocusedEditor(toUpper: true);
            }
            else if (IsConvertLowercaseGesture(args.Key, args.KeyModifiers, isMac))
            {
                args.Handled = TryConvertCaseInFocusedEditor(toUpper: false);
            }
            else if (args.Key == Key.Z && primary && !shift)
            {
                // Only Z, primary and Shift are tested, so extra modifiers such as Alt still
                // match; Ctrl+Alt+Z undoes, and Handled reports whether undo or redo ran.
                args.Handled = ExecuteUndoRedo(vm, isRedo: false);
            }
            else if (args.Key == Key.Z && primary && shift)
            {
                args.Handled = ExecuteUndoRedo(vm, isRedo: true);
            }
        }
    }

}
