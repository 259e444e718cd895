/*
 * Click handlers for the main window's menu commands. Most pass the window's view model `vm` to an
 * async helper and await it. Cut and Copy instead find which part of the window has focus and send
 * the command to the first match in a fixed order. Each step returns once it handles the command,
 * so later targets never see it.
 */
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using System.IO;
using Telsaren.CompiledRuntime;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Styling;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;
using Telsaren.Studio;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Avalonia.Controls.Shapes;
using Telsaren.Studio.Services.Automation;
using SkiaSharp;
using TextMateSharp.Grammars;
using AvalonControl = Avalonia.Controls.Control;
using AvalonPath = Avalonia.Controls.Shapes.Path;
using AvalonRectangle = Avalonia.Controls.Shapes.Rectangle;
using AvalonPoint = Avalonia.Point;
using AvalonPanel = Avalonia.Controls.Panel;
using AvalonStandardCursorType = Avalonia.Input.StandardCursorType;
using AvalonButton = Avalonia.Controls.Button;
using IoPath = System.IO.Path;
using Telsaren.Studio.Views;
using Markdown.Avalonia;
using Markdown.Avalonia.Plugins;

namespace Telsaren.Studio.Views
{
  public partial class MainWindow : Window, IApplicationShutdownParticipant
  {
  /// <summary>
  /// Every handler is an `async void` event handler, so an exception thrown after an await is not
  /// returned to the caller that raised the event.
  /// </summary>
  private async void OnOpenPluginPackage(object? sender, RoutedEventArgs e)
  {
      await PickPluginPackageAsync(vm, vm.ActiveProject, false);
  }

  private async void OnOpenIdeScript(object? sender, RoutedEventArgs e)
  {
      await OnOpenIdeScript(vm);
  }

  private async void OnShowIdeScriptShortcuts(object? sender, RoutedEventArgs e)
  {
      await ShowIdeScriptShortcutsDialogAsync(vm);
  }

  private async void OnImportIdeScript(object? sender, RoutedEventArgs e)
  {
      await ImportSolutionIdeScriptAsync(vm);
  }

  private async void OnSave(object? sender, RoutedEventArgs e)
  {
      await OnSave(vm);
  }

  private async void OnOpenSolutionFolder(object? sender, RoutedEventArgs e)
  {
      await OnOpenSolutionFolder(vm);
  }

  private async void OnRename(object? sender, RoutedEventArgs e)
  {
      await InvokeSemanticRenameAsync(vm, null);
  }

  /// <summary>
  /// The order of checks decides which target wins when several could accept the command. The
  /// mobile designer goes first, then the member sidebar, the designer hierarchy, a text box, the
  /// menu/toolbar clipboard editor, and last the code editor.
  /// </summary>
  private async void OnCut(object? sender, RoutedEventArgs e)
  {
      if (TryHandleFocusedMobileEdit(vm, MobileDesignerEdit.Cut))
          return;

      if (FindFocusedSidebar()?.DataContext is ItemTabViewModel memberVm)
      {
          var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
          // The sidebar member is removed only after `WriteSelectionAsync` reports success. If
          // there is no clipboard or the write fails, nothing is cut, but the handler still
          // returns, so no later target gets the command.
          if (clipboard is not null && await MemberClipboardTransfer.WriteSelectionAsync(clipboard, memberVm))
              memberVm.CutSelectedMemberSidebarSelection();
          return;
      }

      var designerHierarchy = FindFocusedDesignerHierarchyView();
      if (designerHierarchy is not null)
      {
          await designerHierarchy.CutSelectionAsync(null);
          return;
      }

      // A focused text box is checked before the clipboard editor and the code editor, so it
      // handles its own selection first.
      if (GetFocusedTextBox() is { } tb)
      {
          tb.Cut();
          return;
      }

      if (FindFocusedMenuToolbarClipboardEditor() is { } clipboardEditor)
      {
          await clipboardEditor.CutSelectionAsync();
          return;
      }

      if (FindFocusedCodeEditor() is { } editor)
          await editor.CutSelectionAsync();
  }

  /// <summary>
  /// Copy tries more targets than Cut: chat and selectable text, designer and navigator selections,
  /// the terminal, and the debug code view.
  /// </summary>
  private async void OnCopy(object? sender, RoutedEventArgs e)
  {
      if (TryHandleFocusedMobileEdit(vm, MobileDesignerEdit.Copy))
          return;

      // Because of short-circuiting, selectable text is tried only when the chat copy returns
      // false.
      if (await TryCopyChatSelectionAsync() || await TryCopyFocusedSelectableTextAsync())
          return;

      if (FindFocusedSidebar()?.DataContext is ItemTabViewModel memberVm)
      {
          var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
          // Unlike Cut, the result of the write is ignored, since copying leaves the sidebar
          // unchanged either way.
          if (clipboard is not null)
              await MemberClipboardTransfer.WriteSelectionAsync(clipboard, memberVm);
          return;
      }

      var designerHierarchy = FindFocusedDesignerHierarchyView();
      if (designerHierarchy is not null)
      {
          await designerHierarchy.CopySelectionAsync(null);
          return;
      }

      if (await TryCopyDesignerSelectionAsync(vm) || await TryCopyNavigatorSelectionAsync(vm))
          return;

      // Terminal copy
      if (_terminal?.HasSelection == true && IsFocusWithin(_terminal))
      {
          // This branch runs only when the terminal has a selection and focus is inside it.
          // Otherwise the command falls through to the text box check.
          await _terminal.CopySelectionToClipboardAsync();
          return;
      }

      if (GetFocusedTextBox() is { } tb)
      {
          tb.Copy();
          return;
      }

      if (FindFocusedMenuToolbarClipboardEditor() is { } clipboardEditor)
      {
          await clipboardEditor.CopySelectionAsync();
          return;
      }

      if (FindFocusedCodeEditor() is { } editor)
      {
          await editor.CopySelectionAsync();
          return;
      }

      // The debug code view is the last target. If none of the checks match, Copy does nothing.
      if (FindFocusedDebugCodeView() is { } debugCodeView)
      {
          await debugCodeView.CopySelectionAsync();
      }
  }

  private async void OnPaste(object? sender, RoutedEventArgs e)
  {
      await HandlePasteAsync(vm);
  }

  private async void OnGoToLine(object? sender, RoutedEventArgs e)
  {
      // The target is the `_goToLineMenuEditorView` field, not whichever editor has focus.
      await ShowGoToLineDialogAsync(_goToLineMenuEditorView);
  }
  }
}
