/*
 * Wires the main window's file and folder pickers and its File and Edit menu commands. Both
 * pickers return only items that have a local filesystem path, so a cancelled dialog yields an
 * empty list. Menu handlers pass the window's ViewModel to shared open, save and plugin routines.
 * Copy and cut try focused targets in a fixed priority order, and the first target that handles
 * the command returns, so only one target acts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Telsaren.Studio.Views;

public partial class MainWindow : Window, IApplicationShutdownParticipant
{
    private async Task<IReadOnlyList<string>> OpenImportResourceFolderDialogAsync()
    {
        // The scope is disposed when the method returns, so it stays open for the whole awaited
        // dialog.
        using var _ = App.BeginMacOSFilePickerEditMenuScope();
        var folders = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions
            {
                Title = "Import Resource Folder",
                AllowMultiple = true
            });

        // Folders where TryGetLocalPath gives null or whitespace are dropped; Cast only narrows
        // the nullable type after that filter.
        return folders
            .Select(f => f.TryGetLocalPath())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .ToList();
    }

    private async Task<IReadOnlyList<string>> OpenImageVariantFilesAsync()
    {
        var options = new FilePickerOpenOptions
        {
            Title = "Add or Replace Image Variants",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Images")
                {
                    // The All entry after this group still lets the user pick files outside these
                    // extensions.
                    Patterns =
                    [
                        "*.svg", "*.png", "*.jpg", "*.jpeg",
                        "*.bmp", "*.gif", "*.tif", "*.tiff", "*.webp"
                    ]
                },
                FilePickerFileTypes.All
            ]
        };

        // When history has no location for ImageAssets, the suggested start stays unset and the
        // picker uses its own default.
        if (await App.FilePickerFolderHistory.TryResolveStartLocationAsync(
                PickerDialogs,
                FilePickerPurpose.ImageAssets) is { } startLocation)
        {
            options.SuggestedStartLocation = startLocation;
        }

        using var _ = App.BeginMacOSFilePickerEditMenuScope();
        var files = await PickerDialogs.OpenFilePickerAsync(options);
        // The raw selection is recorded before the local-path filter, and this also runs when the
        // dialog returns no files.
        App.FilePickerFolderHistory.RememberSelection(FilePickerPurpose.ImageAssets, files);
        return files
            .Select(f => f.TryGetLocalPath())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .ToList();
    }

    private async void OnOpenSolutionMenu(object? sender, RoutedEventArgs e)
    {
        await OnOpenSolution(ViewModel);
    }

    private async void OnOpenSolutionFolderMenu(object? sender, RoutedEventArgs e)
    {
        await OnOpenSolutionFolder(ViewModel);
    }

    private async void OnSaveMenu(object? sender, RoutedEventArgs e)
    {
        await OnSave(ViewModel);
    }

    private async void OnSaveAsMenu(object? sender, RoutedEventArgs e)
    {
        await OnSaveAs(ViewModel);
    }

    private async void OnInstallPluginPackageMenuAsync(object? sender, RoutedEventArgs e)
    {
        await ShowPluginLibraryAsync(ViewModel);
    }

    private async void OnPublishPluginPackageMenuAsync(object? sender, RoutedEventArgs e)
    {
        await PickPluginPackageAsync(ViewModel, ViewModel.ActiveProject, createPackage: false);
    }

    private async void OnMenuCopyAsync(object? sender, RoutedEventArgs e)
    {
        // A focused mobile designer edit wins over every other target.
        if (TryHandleFocusedMobileEdit(ViewModel, MobileDesignerEdit.Copy))
            return;

        // If the clipboard is missing or the write reports false, control falls through to the
        // later targets rather than returning.
        if (FindFocusedSidebar()?.DataContext is ItemTabViewModel itemTab)
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null && await MemberClipboardTransfer.WriteSelectionAsync(clipboard, itemTab))
                return;
        }

        if (FindFocusedDesignerHierarchyView() is { } viewTabHierarchy)
        {
            await viewTabHierarchy.CopySelectionAsync();
            return;
        }

        // The clipboard check is part of the condition, so without a clipboard a focused page
        // designer falls through to the text box and editor checks.
        if (FindFocusedWebPageDesignerView() is { } pageView
            && pageView.ViewModel is { HasSelection: true } pageVm
            && TopLevel.GetTopLevel(this)?.Clipboard is { } pageClipboard)
        {
            var text = pageVm.GetClipboardText();
            // Empty text leaves the clipboard unchanged, but the branch still returns.
            if (!string.IsNullOrEmpty(text))
                await pageClipboard.SetTextAsync(text);
            return;
        }

        if (GetFocusedTextBox() is { } textBox)
        {
            textBox.Copy();
            return;
        }

        if (FindFocusedMarkdownDocumentControl() is { } markdownControl)
        {
            markdownControl.Copy();
            return;
        }

        if (FindFocusedCodeEditor() is { } editor)
            await editor.CopySelectionAsync();
    }

    private async void OnMenuCutAsync(object? sender, RoutedEventArgs e)
    {
        if (TryHandleFocusedMobileEdit(ViewModel, MobileDesignerEdit.Cut))
            return;

        // Unlike copy, a focused member sidebar always ends the handler here, even when the
        // clipboard write fails.
        if (FindFocusedSidebar()?.DataContext is ItemTabViewModel itemTab)
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null && await MemberClipboardTransfer.WriteSelectionAsync(clipboard, itemTab))
                itemTab.CutSelectedMemberSidebarSelection();
            return;
        }

        if (FindFocusedDesignerHierarchyView() is { } viewTabHierarchy)
        {
            await viewTabHierarchy.CutSelectionAsync();
            return;
        }

        if (FindFocusedWebPageDesignerView() is { } pageView
            && pageView.ViewModel is { HasSelection: true } pageVm)
        {
            // The text is read before CutSelection, while the selection still exists.
            var text = pageVm.GetClipboardText();
            // The clipboard is written only when the cut reports success and the text is
            // non-empty; otherwise nothing reaches the clipboard.
            if (pageVm.CutSelection()
                && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard
                && !string.IsNullOrEmpty(text))
                await clipboard.SetTextAsync(text);
            return;
        }

        if (GetFocusedTextBox() is { } textBox)
        {
            textBox.Cut();
            return;
        }

        // Cut checks the menu toolbar editor where copy checks the markdown control, and both are
        // checked before the code editor.
        if (FindFocusedMenuToolbarClipboardEditor() is { } menuEditor)
        {
            await menuEditor.CutSelectionAsync();
            return;
        }

        if (FindFocusedCodeEditor() is { } editorTarget)
            await editorTarget.CutSelectionAsync();
    }
}
