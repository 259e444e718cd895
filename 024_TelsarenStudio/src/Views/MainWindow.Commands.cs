using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Which part of the window the edit commands act on; the command palette gives focus back to it.
/// </summary>
internal enum EditCommandFocusTarget
{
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

    private MainWindowViewModel vm => ViewModel;

    private async Task OnOpenSolution(MainWindowViewModel vm)
    {
        var files = await PickerDialogs.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open Solution",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Telsaren Solution") { Patterns = new[] { "*.tlsln", "*.tsln" } }, FilePickerFileTypes.All }
        });
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
            await vm.OpenSolutionCommand.ExecuteAsync(path);
    }

    private async Task OnOpenSolutionFolder(MainWindowViewModel vm)
    {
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
        var editor = editorView is null ? FindFocusedCodeEditor() : FindDescendant<TelsarenCodeEditor>(editorView);
        if (editor is null)
            return;
        var lineCount = editor.TextEditor.Document.LineCount;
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
        if (FindFocusedCodeEditor() is { } editor)
            editor.PasteWithoutFormatting(() => _ = editor.PasteAsync());
        else
            GetFocusedTextBox()?.Paste();
    }

    private void SelectAllInActiveContext(MainWindowViewModel vm)
    {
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

    private EditCommandFocusTarget GetEditCommandFocusTarget() =>
        FindFocusedCodeEditor() is not null ? EditCommandFocusTarget.Editor
        : _navigatorTabView is not null && IsFocusWithin(_navigatorTabView) ? EditCommandFocusTarget.Navigator
        : EditCommandFocusTarget.None;

    private void FocusEditCommandTarget(EditCommandFocusTarget target)
    {
        if (target == EditCommandFocusTarget.Editor)
            FindDescendant<TelsarenCodeEditor>(this)?.TextEditor.Focus();
        else if (target == EditCommandFocusTarget.Navigator)
            _navigatorTabView?.Focus();
    }

    private async Task<bool> TryCopyFocusedSelectableTextAsync()
    {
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
        if (GetFocusedTextBox() is { } textBox)
            textBox.Paste();
        else if (FindFocusedMenuToolbarClipboardEditor() is { } menuToolbarEditor)
            await menuToolbarEditor.PasteSelectionAsync();
        else if (FindFocusedCodeEditor() is { } editor)
            await editor.PasteAsync();
    }

    private void RequestCloseTab(object tab) => ViewModel.OpenTabs.Remove(tab);

    private Task<bool> RequestCloseAsync(ItemTabViewModel? tab)
    {
        if (tab is null)
            return Task.FromResult(false);
        RequestCloseTab(tab);
        return Task.FromResult(true);
    }

    private async Task CloseActiveEditorTabAsync()
    {
        if (ViewModel.ActiveTab is ItemTabViewModel tab)
            await RequestCloseAsync(tab);
        else if (ViewModel.ActiveTab is { } other and not NavigatorTabViewModel)
            RequestCloseTab(other);
    }
}
