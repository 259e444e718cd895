/*
 * Window-level handlers for the file, edit, tab and panel commands. Most edit commands look up the
 * focused target on each call (text box, code editor, navigator, mobile or web designer), so one
 * command acts on whatever holds the focus. Each command has its own order of precedence. The
 * class also keeps the window's helper state: the build progress window, the chat panel view and
 * its detached window, the per-tab designer selection handlers, and the text box selection saved
 * before a menu opened.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Which part of the window the edit commands act on; the command palette gives focus back to it.
/// </summary>
internal enum EditCommandFocusTarget
{
    /// <summary>
    /// None means that neither a code editor nor the navigator holds the focus, so
    /// FocusEditCommandTarget leaves the focus where it is.
    /// </summary>
    None,
    Editor,
    Navigator
}

/// <summary>
/// The window's file, edit and focus commands that the menus, shortcuts and handler scopes call.
/// </summary>
public partial class MainWindow
{
    // The pieces' click handlers read the view model under both names.
    private MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext!;

    /// <summary>
    /// Methods below that take a parameter named vm use that parameter, which hides this property
    /// inside them. Both names cast DataContext, so they need it to be a MainWindowViewModel.
    /// </summary>
    private MainWindowViewModel vm => ViewModel;

    private async Task OnOpenSolution(MainWindowViewModel vm)
    {
        // The filter matches files ending in the package manifest extension or named as the legacy
        // manifest, plus an all-files option.
        var files = await PickerDialogs.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open Solution",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Telsaren Solution") { Patterns = new[] { "*" + SolutionPathHelper.PackageManifestExtension, SolutionPathHelper.LegacyPackageManifestName } }, FilePickerFileTypes.All }
        });
        // A cancelled picker gives no files, and an item without a local path gives null. In both
        // cases nothing is opened.
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
            await vm.OpenSolutionCommand.ExecuteAsync(path);
    }

    private async Task OnOpenSolutionFolder(MainWindowViewModel vm)
    {
        // A picked folder goes to the same OpenSolutionCommand as a picked manifest file.
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Open Solution Folder" });
        if (folders.FirstOrDefault()?.TryGetLocalPath() is { } path)
            await vm.OpenSolutionCommand.ExecuteAsync(path);
    }

    private Task OnSave(MainWindowViewModel vm) => vm.SaveSolutionCommand.ExecuteAsync(null);

    private Task OnSaveAs(MainWindowViewModel vm) => OnSaveSolutionAs(vm, false);

    private async Task OnOpenIdeScript(MainWindowViewModel vm)
    {
        var files = await PickerDialogs.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open Script",
            AllowMultiple = false,
            FileTypeFilter = new[] { FilePickerFileTypes.All }
        });
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
            await vm.OpenIdeScriptFileAsync(path);
    }

    private async Task ShowGoToLineDialogAsync(MethodEditorView? editorView)
    {
        // When an editor view is given, its first descendant code editor is used. Otherwise the
        // focused one is used, and without either the command does nothing.
        var editor = editorView is null ? FindFocusedCodeEditor() : FindDescendant<TelsarenCodeEditor>(editorView);
        if (editor is null)
            return;
        var lineCount = editor.TextEditor.Document.LineCount;
        // The field is limited to the range 1 to the document's line count and starts at the
        // caret's line.
        var field = new NumericUpDown { Minimum = 1, Maximum = lineCount, Value = editor.TextEditor.TextArea.Caret.Line, FormatString = "0" };
        var ok = new Button { Content = "Go", IsDefault = true };
        var dialog = new Window
        {
            Title = "Go to Line",
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(12),
                Spacing = 8,
                Children = { new TextBlock { Text = $"Line (1-{lineCount}):" }, field, ok }
            }
        };
        // Only Go closes the dialog with true. Closing it any other way yields the default false,
        // and the caret stays where it was.
        ok.Click += (_, _) => dialog.Close(true);
        if (await dialog.ShowDialog<bool>(this) && field.Value is { } value)
        {
            var line = (int)value;
            editor.TextEditor.TextArea.Caret.Line = line;
            editor.TextEditor.ScrollToLine(line);
            editor.TextEditor.Focus();
        }
    }

    private bool CanGoToLineInFocusedEditor() => FindFocusedCodeEditor() is not null;

    private bool TryConvertCaseInFocusedEditor(bool toUpper)
    {
        // Returns false when no code editor has the focus, so the caller can handle the command
        // some other way.
        if (FindFocusedCodeEditor() is not { } editor)
            return false;
        if (toUpper)
            editor.ConvertToUppercase();
        else
            editor.ConvertToLowercase();
        return true;
    }

    private void ToggleCommentOnFocusedEditor() => FindFocusedCodeEditor()?.ToggleLineComment();

    private void DeleteLineInFocusedEditor() => FindFocusedCodeEditor()?.DeleteLine();

    private void HandlePasteWithoutFormatting()
    {
        // The editor receives a fallback that starts its own PasteAsync without awaiting it.
        // Without a focused editor, a focused text box does a plain paste.
        if (FindFocusedCodeEditor() is { } editor)
            editor.PasteWithoutFormatting(() => _ = editor.PasteAsync());
        else
            GetFocusedTextBox()?.Paste();
    }

    private void SelectAllInActiveContext(MainWindowViewModel vm)
    {
        // A focused text box comes before the code editor.
        if (GetFocusedTextBox() is { } textBox)
            textBox.SelectAll();
        else
            FindFocusedCodeEditor()?.TextEditor.SelectAll();
    }

    private void InvokeGoToDefinition(MainWindowViewModel vm)
    {
        if (FindFocusedCodeEditor() is { } editor)
            editor.TryNavigateToDefinition(editor.TextEditor.CaretOffset);
    }

    /// <summary>
    /// The code editor takes precedence over the navigator, so focus in an editor always gives
    /// Editor.
    /// </summary>
    private EditCommandFocusTarget GetEditCommandFocusTarget() =>
        FindFocusedCodeEditor() is not null ? EditCommandFocusTarget.Editor
        : _navigatorTabView is not null && IsFocusWithin(_navigatorTabView) ? EditCommandFocusTarget.Navigator
        : EditCommandFocusTarget.None;

    private void FocusEditCommandTarget(EditCommandFocusTarget target)
    {
        // Editor restores focus to the first TelsarenCodeEditor found in the window's visual tree.
        if (target == EditCommandFocusTarget.Editor)
            FindDescendant<TelsarenCodeEditor>(this)?.TextEditor.Focus();
        else if (target == EditCommandFocusTarget.Navigator)
            _navigatorTabView?.Focus();
    }

    private async Task<bool> TryCopyFocusedSelectableTextAsync()
    {
        // Only a focused SelectableTextBlock with a non-empty selection is copied. Any other
        // focus, or no clipboard, returns false so other copy sources can be tried.
        if (FocusManager?.GetFocusedElement() is not SelectableTextBlock { SelectedText: { Length: > 0 } selected }
            || Clipboard is null)
            return false;
        await Clipboard.SetTextAsync(selected);
        return true;
    }

    private Task<bool> TryCopyDesignerSelectionAsync(MainWindowViewModel vm) =>
        FindFocusedDesignerHierarchyView() is { } hierarchy ? hierarchy.CopySelectionAsync() : Task.FromResult(false);

    private async Task HandlePasteAsync(MainWindowViewModel vm)
    {
        // Paste tries a focused text box, then the focused menu or toolbar editor, then the
        // focused code editor.
        if (GetFocusedTextBox() is { } textBox)
            textBox.Paste();
        else if (FindFocusedMenuToolbarClipboardEditor() is { } menuToolbarEditor)
            await menuToolbarEditor.PasteSelectionAsync();
        else if (FindFocusedCodeEditor() is { } editor)
            await editor.PasteAsync();
    }

    /// <summary>
    /// Closes the tab through the view model's CloseTab; a modified tab asks first (Save saves the
    /// solution, Don't Save closes with the change kept in memory, Cancel keeps the tab).
    /// </summary>
    private async Task<bool> RequestCloseAsync(ItemTabViewModel? tab)
    {
        if (tab is null)
            return false;
        if (tab.SourceFile.IsDirty)
        {
            var dialog = new UnsavedChangesDialog();
            await dialog.ShowDialog(this);
            if (dialog.Result == UnsavedChangesResult.Cancel)
                return false;
            if (dialog.Result == UnsavedChangesResult.Save)
            {
                // If the file is still dirty after saving, the tab stays open and the method
                // returns false.
                await ViewModel.SaveSolutionCommand.ExecuteAsync(null);
                if (tab.SourceFile.IsDirty)
                    return false;
            }
        }
        await ViewModel.CloseTabCommand.ExecuteAsync(tab);
        // Returns whether the tab really left OpenTabs, since CloseTab can keep it.
        return !ViewModel.OpenTabs.Contains(tab);
    }

    private async Task CloseActiveEditorTabAsync()
    {
        // Item tabs go through the unsaved-changes prompt. Other tabs close directly, and the
        // navigator tab is never closed here.
        if (ViewModel.ActiveTab is ItemTabViewModel tab)
            await RequestCloseAsync(tab);
        else if (ViewModel.ActiveTab is { } other and not NavigatorTabViewModel)
            await ViewModel.CloseTabCommand.ExecuteAsync(other);
    }

    /// <summary>
    /// Enables the in-window Edit menu's items for what the focused part of the window can do.
    /// </summary>
    private void UpdateEditMenuState(MainWindowViewModel vm)
    {
        // The editor and text box are looked up once and decide several items. Undo and redo
        // follow the view model, not the focus.
        var editor = FindFocusedCodeEditor();
        var textBox = GetFocusedTextBox();
        var canEditText = editor is not null || textBox is not null;
        SetMenuItemEnabled("UndoMenuItem", vm.CanUndo);
        SetMenuItemEnabled("RedoMenuItem", vm.CanRedo);
        SetMenuItemEnabled("ToggleCommentMenuItem", editor is not null);
        SetMenuItemEnabled("DeleteLineMenuItem", editor is not null);
        SetMenuItemEnabled("PasteWithoutFormattingMenuItem", canEditText);
        SetMenuItemEnabled("GoToDefinitionMenuItem", editor is not null);
        UpdateCaseConversionMenuState();
    }

    private void UpdateUndoRedoMenuState(MainWindowViewModel vm)
    {
        SetMenuItemEnabled("UndoMenuItem", vm.CanUndo);
        SetMenuItemEnabled("RedoMenuItem", vm.CanRedo);
    }

    private void UpdateLocalUndoMenuState()
    {
        if (DataContext is MainWindowViewModel vm)
            UpdateUndoRedoMenuState(vm);
    }

    private void UpdateCaseConversionMenuState()
    {
        var canConvert = FindFocusedCodeEditor() is not null;
        SetMenuItemEnabled("UppercaseMenuItem", canConvert);
        SetMenuItemEnabled("LowercaseMenuItem", canConvert);
    }

    /// <summary>
    /// FindControl looks the item up by name, and a name with no matching MenuItem is skipped.
    /// </summary>
    private void SetMenuItemEnabled(string name, bool enabled)
    {
        if (this.FindControl<MenuItem>(name) is { } item)
            item.IsEnabled = enabled;
    }

    /// <summary>
    /// Shows the toggle-comment gesture beside the menu item; it follows the platform's command key.
    /// </summary>
    private static void RefreshToggleCommentShortcutDisplay(MenuItem? toggleCommentMenuItem)
    {
        // The gesture is the question-mark key with the modifier Command returns for the current
        // platform.
        if (toggleCommentMenuItem is not null)
            toggleCommentMenuItem.InputGesture = new KeyGesture(Key.OemQuestion, Command(OperatingSystem.IsMacOS()));
    }

    /// <summary>
    /// Runs a copy, cut, paste, delete or duplicate on the active mobile page designer when the
    /// designer holds the focus and the edit is possible there.
    /// </summary>
    private bool TryHandleFocusedMobileEdit(MainWindowViewModel vm, MobileDesignerEdit edit)
    {
        // A mobile edit needs four things: the active tab is an item tab with a mobile designer,
        // its designer views are registered in _mobileDesignerViews, the focus is inside that
        // designer, and the edit can run there.
        if (vm.ActiveTab is not ItemTabViewModel { MobileDesigner: { } designer } itemTab
            || !_mobileDesignerViews.TryGetValue(itemTab, out var views)
            || !IsFocusWithin(views.Designer)
            || !MobileDesignerEditCommands.CanExecute(designer, edit))
            return false;
        return MobileDesignerEditCommands.Execute(designer, edit);
    }

    private void DuplicateInActiveContext(MainWindowViewModel vm)
    {
        // The mobile designer gets the first chance at Duplicate, and the code editor is tried
        // only when it declines.
        if (TryHandleFocusedMobileEdit(vm, MobileDesignerEdit.Duplicate))
            return;
        if (FindFocusedCodeEditor() is { } editor)
        {
            var area = editor.TextEditor.TextArea;
            var line = area.Document.GetLineByNumber(area.Caret.Line);
            var text = area.Selection.IsEmpty
                ? area.Document.GetText(line.Offset, line.TotalLength) is var whole && line.DelimiterLength == 0 ? Environment.NewLine + whole : whole
                : area.Selection.GetText();
            // Without a selection the copy goes just after the line's break. With a selection, the
            // selected text goes right after the selection's end.
            area.Document.Insert(area.Selection.IsEmpty ? line.EndOffset + line.DelimiterLength : area.Selection.SurroundingSegment.EndOffset, text);
        }
    }

    private async Task<bool> OnSaveIdeScriptAs(MainWindowViewModel vm, IdeScriptTabViewModel script)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Script As",
            SuggestedFileName = script.SourceName
        });
        // A cancelled picker or a file with no local path saves nothing and returns false.
        if (file?.TryGetLocalPath() is not { } path)
            return false;
        await script.SaveAsAsync(path);
        return true;
    }

    private async Task<bool> ConfirmCloseIdeScriptTabAsync(MainWindowViewModel vm, IdeScriptTabViewModel tab)
    {
        // A script without unsaved changes closes without asking. Otherwise the confirmation
        // dialog decides, and closing it counts as keeping the tab.
        if (!tab.IsDirty)
            return true;
        var dialog = new ConfirmationWindow(new Models.ProjectRemovalConfirmation
        {
            Title = "Close Script",
            Message = $"{tab.SourceName} has unsaved changes. Close it without saving?",
            ConfirmLabel = "Close"
        });
        await dialog.ShowDialog(this);
        return dialog.Confirmed;
    }

    private void ShowOpenSolutionInFinder()
    {
        // Opens the folder that holds the solution file. The launch is not awaited.
        if (ViewModel.CurrentSolution?.FilePath is { } path && System.IO.Path.GetDirectoryName(path) is { } folder)
            _ = Launcher.LaunchDirectoryInfoAsync(new System.IO.DirectoryInfo(folder));
    }

    private void OnThemeChanged()
    {
        // Every code editor in the window reapplies its highlighting, not just the focused one.
        foreach (var editor in this.GetVisualDescendants().OfType<TelsarenCodeEditor>())
            editor.ApplySyntaxHighlighting();
    }

    /// <summary>
    /// Renames the symbol at the caret of the given (or the focused) code editor across the solution.
    /// </summary>
    private async Task InvokeSemanticRenameAsync(MainWindowViewModel vm, Visual? focus = null)
    {
        if (!vm.CanRenameSymbol || vm.ActiveTab is not ItemTabViewModel itemTab)
            return;
        // The editor is chosen in this order: the given visual if it is an editor, then an editor
        // that is one of its ancestors, then the focused editor.
        var editor = focus as TelsarenCodeEditor ?? focus?.FindAncestorOfType<TelsarenCodeEditor>() ?? FindFocusedCodeEditor();
        if (editor is null)
            return;
        // The caret offset is converted with the tab's GetSourceOffset before it is passed to the
        // rename.
        await vm.RenameSymbolAsync(itemTab.SourceFile, itemTab.GetSourceOffset(editor.TextEditor.CaretOffset));
    }

    /// <summary>
    /// A mobile designer shortcut (copy, paste, delete, order ...) on the focused mobile page designer.
    /// </summary>
    private bool TryHandleMobileDesignerKey(MainWindowViewModel vm, Key key, KeyModifiers modifiers, bool isMac) =>
        MobileDesignerEditCommands.FromGesture(key, modifiers, isMac) is { } edit
        && TryHandleFocusedMobileEdit(vm, edit);

    /// <summary>
    /// The inspectors shown in the window whose sections can be expanded at once (desktop, web,
    /// mobile control inspectors).
    /// </summary>
    private IInspectorSectionExpansion[] GetVisibleInspectorSectionExpansions() =>
        this.GetVisualDescendants().OfType<IInspectorSectionExpansion>().ToArray();

    private void ExpandAllInspectorSections(MainWindowViewModel vm)
    {
        foreach (var inspector in GetVisibleInspectorSectionExpansions())
            inspector.ExpandAllSections();
    }

    /// <summary>
    /// The menu item is enabled only while some visible inspector still has a collapsed section.
    /// </summary>
    private void UpdateExpandAllSectionsMenuState(MainWindowViewModel vm) =>
        SetMenuItemEnabled("ExpandAllSectionsMenuItem", GetVisibleInspectorSectionExpansions().Any(inspector => inspector.HasCollapsedSections));

    private BuildProgressWindow? _buildProgressWindow;
    private ChatPanelView? _chatPanelView;
    private Window? _chatPanelWindow;

    /// <summary>
    /// Shows the build progress window while the view model reports a build in progress.
    /// </summary>
    private void UpdateBuildProgressWindow(MainWindowViewModel vm)
    {
        // The window is created only once while the build is shown, so repeated updates do not
        // open a second window.
        if (vm.IsBuildProgressVisible)
        {
            if (_buildProgressWindow is null)
            {
                _buildProgressWindow = new BuildProgressWindow(vm);
                _buildProgressWindow.Show(this);
            }
        }
        else if (_buildProgressWindow is { } window)
        {
            // The field is cleared before Close, so the next build creates a new window.
            _buildProgressWindow = null;
            window.Close();
        }
    }

    /// <summary>
    /// Docks the AI assistant at the window's right edge, or shows it in its own window when detached.
    /// </summary>
    private void UpdateChatPanelPresentation(MainWindowViewModel vm)
    {
        var host = this.FindControl<ContentControl>("ChatPanelHost");
        var open = vm.IsChatPanelOpen && vm.ChatPanel is not null;
        // Without the ChatPanelHost control the presentation is left unchanged.
        if (host is null)
            return;
        // One ChatPanelView is reused between the docked host and the detached window. Because a
        // control can have only one parent, it is always removed from one before it is placed in
        // the other.
        _chatPanelView ??= new ChatPanelView();
        _chatPanelView.DataContext = vm.ChatPanel;
        if (open && vm.IsChatPanelDetached)
        {
            host.Content = null;
            host.IsVisible = false;
            if (_chatPanelWindow is null)
            {
                _chatPanelWindow = new Window { Title = "AI Assistant", Width = 420, Height = 640, Content = _chatPanelView };
                // When the window is closed, the field is cleared so that a later update can open
                // a new window.
                _chatPanelWindow.Closed += (_, _) => _chatPanelWindow = null;
                _chatPanelWindow.Show(this);
            }
            return;
        }
        if (_chatPanelWindow is { } detached)
        {
            _chatPanelWindow = null;
            detached.Content = null;
            detached.Close();
        }
        host.Content = open ? _chatPanelView : null;
        host.IsVisible = open;
    }

    /// <summary>
    /// The focused text is copied only while the focus is inside the chat panel.
    /// </summary>
    private Task<bool> TryCopyChatSelectionAsync() =>
        _chatPanelView is { } chat && IsFocusWithin(chat) ? TryCopyFocusedSelectableTextAsync() : Task.FromResult(false);

    private async Task ShowPluginLibraryAsync(MainWindowViewModel vm)
    {
        var library = new PluginLibraryWindow(vm, vm.ActiveProject);
        await library.ShowDialog(this);
    }

    /// <summary>
    /// Picks a plugin package file and opens it for the project, as the plugin library's import does.
    /// </summary>
    internal async Task PickPluginPackageAsync(MainWindowViewModel vm, Models.TelsarenProject? project, bool createPackage)
    {
        // The scope stays open across the picker and the package opening, and it is disposed when
        // both have finished.
        using (App.BeginMacOSFilePickerEditMenuScope())
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open Telsaren Plugin Package",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("Telsaren plugin package") { Patterns = ["*.objopackage"] }]
            });
            if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
                await PluginLibraryWindow.OpenPackagePathAsync(this, vm, project, path);
        }
    }

    /// <summary>
    /// Refreshes the edit menu when a designer's selection changes, once per tab; OnOpenTabsChanged
    /// detaches the handlers when the tab closes.
    /// </summary>
    private void EnsureDesignerEditMenuStateSubscriptions(ItemTabViewModel itemTab, MainWindowViewModel vm)
    {
        // Each handler is stored by tab so it can be detached later. The ContainsKey checks keep a
        // tab from being subscribed twice.
        if (itemTab.WebDesigner is { } webDesigner && !_webDesignerSelectionHandlers.ContainsKey(itemTab))
        {
            Action webHandler = () => UpdateEditMenuState(vm);
            _webDesignerSelectionHandlers[itemTab] = webHandler;
            webDesigner.SelectionChanged += webHandler;
        }
        if (itemTab.IsDesignerLayoutFile && !_desktopDesignerSelectionHandlers.ContainsKey(itemTab))
        {
            System.ComponentModel.PropertyChangedEventHandler desktopHandler = (_, args) =>
            {
                // Any property whose name starts with "Selected" refreshes the Edit menu. Other
                // property changes are ignored.
                if (args.PropertyName?.StartsWith("Selected", StringComparison.Ordinal) == true)
                    UpdateEditMenuState(vm);
            };
            _desktopDesignerSelectionHandlers[itemTab] = desktopHandler;
            itemTab.PropertyChanged += desktopHandler;
        }
    }

    /// <summary>
    /// Cut, copy or paste from the Edit menu: a focused text box takes the plain action, a focused
    /// code editor its own clipboard handling.
    /// </summary>
    private async Task ExecuteClipboardActionAsync(
        Func<TelsarenCodeEditor, System.Threading.CancellationToken, Task<bool>> editorAction,
        Action<TextBox> textBoxAction,
        MainWindowViewModel vm)
    {
        // Selection is restored only when a selection was saved and no text box currently has the
        // focus. The saved value is cleared so that it is used only once.
        if (_textBoxSelectionBeforeMenu is { } saved && GetFocusedTextBox() is null)
        {
            // The menu took the focus from a text box: its selection is restored first.
            _textBoxSelectionBeforeMenu = null;
            saved.TextBox.Focus();
            saved.TextBox.SelectionStart = saved.SelectionStart;
            saved.TextBox.SelectionEnd = saved.SelectionEnd;
        }
        // A text box takes precedence over a code editor, and with neither focused the action does
        // nothing.
        if (GetFocusedTextBox() is { } textBox)
            textBoxAction(textBox);
        else if (FindFocusedCodeEditor() is { } editor)
            await editorAction(editor, System.Threading.CancellationToken.None);
    }

    /// <summary>
    /// Copies the selected navigator node as the navigator's own Copy item does, when the navigator
    /// holds the focus.
    /// </summary>
    private async Task<bool> TryCopyNavigatorSelectionAsync(MainWindowViewModel vm)
    {
        // Copying needs all of these: the navigator has the focus, a node is selected, a clipboard
        // exists, and the view model returns text for that node. Otherwise the method returns
        // false.
        if (_navigatorTabView is null || !IsFocusWithin(_navigatorTabView)
            || vm.SelectedNavigatorNode is not { } node || Clipboard is null
            || vm.GetNavigatorClipboardText(node) is not { } text)
            return false;
        await Clipboard.SetTextAsync(text);
        return true;
    }
}
