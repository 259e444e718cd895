/*
 * Holds the main window's file and folder pickers and its menu command handlers. The pickers turn
 * chosen storage items into local paths and drop any item without one, and the image picker also
 * records its selection in folder history. The command handlers cast DataContext to
 * MainWindowViewModel and forward to async overloads. Cut checks the focused views in a fixed
 * order and acts on the first match.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using AvaloniaEditCompletionWindow = AvaloniaEdit.CodeCompletion.CompletionWindow;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Telsaren.Studio.Views;

public partial class MainWindow : Window, IApplicationShutdownParticipant
{
    /// <summary>
    /// The returned list holds only entries with a non-blank local path, so picked items with no
    /// local path are dropped without notice and the list can be empty.
    /// </summary>
    private async Task<System.Collections.Generic.IReadOnlyList<string>?> PickPackagesAsync()
    {
        var dlg = new FilePickerOpenOptions
        {
            Title = "Add or Replace Image Variants",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Images")
                {
                    Patterns = new[] { "*.svg", "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.tif", "*.tiff", "*.webp" }
                },
                FilePickerFileTypes.All
            ],
            SuggestedStartLocation = await App.FilePickerFolderHistory.TryResolveStartLocationAsync(
                PickerDialogs,
                FilePickerPurpose.ImageAssets)
        };
        // The using declaration keeps the scope open until the method returns, so it covers the
        // dialog and the history update.
        using var _ = App.BeginMacOSFilePickerEditMenuScope();
        var files = await PickerDialogs.OpenFilePickerAsync(dlg);
        // Records the selection before path filtering, so folder history is updated even for items
        // that are then dropped.
        App.FilePickerFolderHistory.RememberSelection(FilePickerPurpose.ImageAssets, files);
        return files.Select(f => f.TryGetLocalPath())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .ToList();
    }

    /// <summary>
    /// Unlike PickPackagesAsync, it calls StorageProvider directly, suggests no start location and
    /// records no folder history.
    /// </summary>
    private async Task<System.Collections.Generic.IReadOnlyList<string>?> PickImportFolderAsync()
    {
        using var _ = App.BeginMacOSFilePickerEditMenuScope();
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Import Resource Folder",
            AllowMultiple = true
        });
        var paths = folders
            .Select(f => f.TryGetLocalPath())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .ToList();
        return paths;
    }

    /// <summary>
    /// The cast throws if DataContext is not a MainWindowViewModel. Because this is async
    /// void, exceptions are raised on the UI synchronization context.
    /// </summary>
    private async void OnOpenSolution()
    {
        await OnOpenSolution((MainWindowViewModel)DataContext!);
    }

    private async void OnOpenSolutionFolder()
    {
        await OnOpenSolutionFolder((MainWindowViewModel)DataContext!);
    }

    private async void OnSave()
    {
        await OnSave((MainWindowViewModel)DataContext!);
    }

    private async void OnSaveAs()
    {
        await OnSaveAs((MainWindowViewModel)DataContext!);
    }

    private async void OnManagePlugins()
    {
        var vm = (MainWindowViewModel)DataContext!;
        await ShowPluginLibraryAsync(vm);
    }

    private async void OnPickPluginPackage()
    {
        var vm = (MainWindowViewModel)DataContext!;
        await PickPluginPackageAsync(vm, vm.ActiveProject, false);
    }

    private async void OnCut()
    {
        var vm = (MainWindowViewModel)DataContext!;
        // The branches are tried in order and only the first match acts, so a handled mobile
        // designer edit takes priority over the sidebar, hierarchy, web page, text box, toolbar
        // and code editor.
        if (TryHandleFocusedMobileEdit(vm, MobileDesignerEdit.Cut))
            return;
        if (FindFocusedSidebar()?.DataContext is ItemTabViewModel sidebar)
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            // The selection is cut only after the clipboard write reports success. If the write
            // fails or there is no clipboard, the members stay in place.
            if (clipboard is not null && await MemberClipboardTransfer.WriteSelectionAsync(clipboard, sidebar))
                sidebar.CutSelectedMemberSidebarSelection();
        }
        else if (FindFocusedDesignerHierarchyView() is { } designerHierarchy)
        {
            await designerHierarchy.CutSelectionAsync();
        }
        else if (FindFocusedWebPageDesignerView() is { ViewModel: { HasSelection: true } webPageDesigner })
        {
            // The text is read before CutSelection changes the selection. The clipboard is set
            // only if the cut succeeds, a clipboard exists and the text is not empty.
            var clipboardText = webPageDesigner.GetClipboardText();
            if (webPageDesigner.CutSelection() &&
                TopLevel.GetTopLevel(this)?.Clipboard is { } webPageClipboard &&
                !string.IsNullOrEmpty(clipboardText))
                await webPageClipboard.SetTextAsync(clipboardText);
        }
        else if (GetFocusedTextBox() is { } textBox)
            textBox.Cut();
        else if (FindFocusedMenuToolbarClipboardEditor() is { } menuToolbarEditor)
            await menuToolbarEditor.CutSelectionAsync();
        else if (FindFocusedCodeEditor() is { } codeEditor)
            await codeEditor.CutSelectionAsync();
    }
}
