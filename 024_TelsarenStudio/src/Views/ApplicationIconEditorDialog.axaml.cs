/*
 * Runs an Avalonia dialog for editing an application icon set, made of a default PNG plus per-size
 * PNG representations. Artwork comes from file pickers, from dropping one PNG onto an artwork
 * border, or from importing a Windows .ico file. Each action is forwarded to the view model
 * created in the constructor, which also serves as the data context. OK closes the dialog and
 * returns the view model's AppIcons. All file bytes pass through ReadIconFileAsync, and the caught
 * read or format errors are shown through the view model's Error property instead of being thrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ApplicationIconEditorDialog : Window
{
    private readonly ApplicationIconEditorViewModel _viewModel;
    /// <summary>
    /// The border currently showing the drop highlight, or null when no border is highlighted.
    /// </summary>
    private Border? _dropHighlight;
    /// <summary>
    /// The brush that border had before highlighting, put back by ClearDropHighlight.
    /// </summary>
    private IBrush? _dropHighlightOriginalBrush;

    /// <summary>
    /// Dialog pickers normally use the current window's StorageProvider.
    /// Production code leaves this null; test hosts can inject a picker.
    /// </summary>
    internal IFilePickerDialogs? FilePickerDialogsForTesting { get; set; }
    /// <summary>
    /// Evaluated on every access; with no injected picker, each use wraps this window's
    /// StorageProvider in a new StorageProviderFilePickers.
    /// </summary>
    private IFilePickerDialogs PickerDialogs => FilePickerDialogsForTesting ??
                                               new StorageProviderFilePickers(StorageProvider);

    /// <summary>
    /// Starts editing from ApplicationIconSet.Empty.
    /// </summary>
    public ApplicationIconEditorDialog()
        : this(ApplicationIconSet.Empty)
    {
    }

    public ApplicationIconEditorDialog(ApplicationIconSet icons)
    {
        InitializeComponent();
        _viewModel = new ApplicationIconEditorViewModel(icons);
        DataContext = _viewModel;
        // The dialog owns the view model, so it disposes it when the window closes.
        Closed += (_, _) => _viewModel.Dispose();
    }

    /// <summary>
    /// The caller awaiting ShowDialog receives AppIcons as the result, while Cancel closes with no
    /// result.
    /// </summary>
    private void OnOkClick(object? sender, RoutedEventArgs e) => Close(_viewModel.AppIcons);

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Passing null to SetDefault removes the default artwork.
    /// </summary>
    private void OnRemoveDefaultClick(object? sender, RoutedEventArgs e) => _viewModel.SetDefault(null);

    private async void OnChooseDefaultClick(object? sender, RoutedEventArgs e)
    {
        var options = new FilePickerOpenOptions
        {
            Title = "Choose App Icon",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("PNG Images") { Patterns = new[] { "*.png" } } }
        };
        // The start folder comes from the history kept for the ApplicationIcons purpose, which all
        // three pickers in this dialog share.
        options.SuggestedStartLocation = await App.FilePickerFolderHistory.TryResolveStartLocationAsync(
            PickerDialogs,
            FilePickerPurpose.ApplicationIcons);
        // The scope stays open across the picker await and is disposed when the method returns.
        using var editMenuScope = App.BeginMacOSFilePickerEditMenuScope();
        var files = await PickerDialogs.OpenFilePickerAsync(options);
        // The selection is recorded before the empty check, so the history call also sees a
        // cancelled picker.
        App.FilePickerFolderHistory.RememberSelection(FilePickerPurpose.ApplicationIcons, files);
        // A cancelled picker returns no files and leaves the icons unchanged.
        if (files.Count == 0) return;
        try
        {
            var bytes = await ReadIconFileAsync(files[0]);
            _viewModel.SetDefault(bytes);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or InvalidOperationException)
        {
            // Only these three exception types are turned into an on-screen error; any other type
            // escapes this async void handler.
            _viewModel.Error = ex.Message;
        }
    }

    /// <summary>
    /// Copies the file into memory in 8 KiB chunks and enforces a size cap before each write.
    /// </summary>
    private static async Task<byte[]> ReadIconFileAsync(IStorageFile file)
    {
        await using var stream = await file.OpenReadAsync();
        using var output = new System.IO.MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            // 33,554,432 bytes is 32 × 1024 × 1024, so a file of exactly 32 MiB is accepted. For
            // example, 33,550,000 bytes already copied plus a chunk of 8,192 gives 33,558,192,
            // which throws.
            if (output.Length + read > 33_554_432L)
                throw new System.IO.InvalidDataException("App icon files cannot exceed 32 MiB.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    private async void OnChooseRepresentationClick(object? sender, RoutedEventArgs e)
    {
        // The target size comes from the clicked button's Tag, and clicks from any other sender
        // are ignored.
        if (sender is not Button { Tag: ApplicationIconRepresentationViewModel row }) return;
        var options = new FilePickerOpenOptions
        {
            Title = $"Choose {row.Size} × {row.Size} App Icon",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("PNG Images") { Patterns = new[] { "*.png" } } }
        };
        options.SuggestedStartLocation = await App.FilePickerFolderHistory.TryResolveStartLocationAsync(
            PickerDialogs,
            FilePickerPurpose.ApplicationIcons);
        using var editMenuScope = App.BeginMacOSFilePickerEditMenuScope();
        var files = await PickerDialogs.OpenFilePickerAsync(options);
        App.FilePickerFolderHistory.RememberSelection(FilePickerPurpose.ApplicationIcons, files);
        if (files.Count == 0) return;
        try
        {
            // The file is read completely before SetRepresentation runs, so a failed read leaves
            // the existing artwork for that size in place.
            _viewModel.SetRepresentation(row.Size, await ReadIconFileAsync(files[0]));
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or InvalidOperationException)
        {
            _viewModel.Error = ex.Message;
        }
    }

    private void OnRemoveRepresentationClick(object? sender, RoutedEventArgs e)
    {
        // A null image clears the artwork for this row's size.
        if (sender is Button { Tag: ApplicationIconRepresentationViewModel row })
            _viewModel.SetRepresentation(row.Size, null);
    }

    private void OnClearClick(object? sender, RoutedEventArgs e) => _viewModel.Clear();

    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        var options = new FilePickerOpenOptions
        {
            Title = "Import App Icon Representations",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Windows Icons") { Patterns = new[] { "*.ico" } } }
        };
        options.SuggestedStartLocation = await App.FilePickerFolderHistory.TryResolveStartLocationAsync(
            PickerDialogs,
            FilePickerPurpose.ApplicationIcons);
        using var editMenuScope = App.BeginMacOSFilePickerEditMenuScope();
        var files = await PickerDialogs.OpenFilePickerAsync(options);
        App.FilePickerFolderHistory.RememberSelection(FilePickerPurpose.ApplicationIcons, files);
        if (files.Count == 0) return;
        try
        {
            var bytes = await ReadIconFileAsync(files[0]);
            // The .ico file is first imported into an empty set only to learn which sizes it
            // contains, without touching the current icons. Those sizes that already exist in
            // AppIcons count as collisions.
            var collidingSizes = ApplicationIconResolver
                .ImportIco(bytes, ApplicationIconSet.Empty, replaceExisting: true)
                .Representations.Keys
                .Where(_viewModel.AppIcons.HasRepresentation)
                .ToArray();
            // When there are no collisions, the import proceeds with replacement enabled and
            // without asking the user.
            var shouldReplaceCollisions = true;
            if (collidingSizes.Length > 0)
            {
                var policy = await ChooseIconCollisionPolicyAsync(collidingSizes);
                // A null result means the user cancelled or closed the prompt, so nothing is
                // imported.
                if (policy == null)
                    return;
                shouldReplaceCollisions = policy.Value;
            }
            // The view model receives the raw bytes and performs the real import with the chosen
            // policy.
            _viewModel.Import(bytes, shouldReplaceCollisions);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or InvalidOperationException)
        {
            _viewModel.Error = ex.Message;
        }
    }

    /// <summary>
    /// Builds a modal prompt in code. It returns true for Replace, false for Keep, and null for
    /// Cancel or for closing the window any other way.
    /// </summary>
    private async Task<bool?> ChooseIconCollisionPolicyAsync(int[] sizes)
    {
        bool? result = null;
        var replace = new Button { Content = "Replace Supplied Sizes" };
        var keep = new Button { Content = "Keep Supplied Sizes" };
        var cancel = new Button { Content = "Cancel" };
        var dialog = new Window
        {
            Title = "App Icon Import",
            Width = 520,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        // For example, sizes 16 and 32 produce the text "Artwork is already
                        // supplied for: 16, 32 pixels."
                        Text = "Artwork is already supplied for: " +
                               string.Join(", ", sizes) + " pixels. Choose how to resolve these sizes before importing.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 8,
                        Children = { replace, keep, cancel }
                    }
                }
            }
        };
        // Each button handler stores its answer in the captured result before closing the dialog,
        // which ends the await below.
        replace.Click += (_, _) =>
        {
            result = true;
            dialog.Close();
        };
        keep.Click += (_, _) =>
        {
            result = false;
            dialog.Close();
        };
        cancel.Click += (_, _) => dialog.Close();
        // Waits until the prompt closes; result stays null unless Replace or Keep was clicked.
        await dialog.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Accepts only a drop of exactly one file whose name ends in .png in any letter case; the file
    /// contents are not checked.
    /// </summary>
    private static bool IsSinglePngDrop(DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles();
        return files is { Length: 1 } && files[0] is IStorageFile file && IsPngFileName(file.Name);
    }

    private static bool IsPngFileName(string name) =>
        name.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shows the copy cursor and highlight only for an acceptable drop, and marks the event handled
    /// either way.
    /// </summary>
    private void OnArtworkDragOver(object? sender, DragEventArgs e)
    {
        if (sender is Border border && IsSinglePngDrop(e))
        {
            e.DragEffects = DragDropEffects.Copy;
            ApplyDropHighlight(border);
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
            ClearDropHighlight();
        }
        e.Handled = true;
    }

    private void OnArtworkDragLeave(object? sender, DragEventArgs e) => ClearDropHighlight();

    /// <summary>
    /// A null size sends the dropped artwork to the default icon.
    /// </summary>
    private async void OnDefaultArtworkDrop(object? sender, DragEventArgs e)
    {
        await DropArtworkAsync(e, size: null);
    }

    private async void OnRepresentationDrop(object? sender, DragEventArgs e)
    {
        // Representation borders find their row through DataContext, while the buttons use Tag.
        if (sender is Border { DataContext: ApplicationIconRepresentationViewModel row })
            await DropArtworkAsync(e, row.Size);
        else
            RejectDrop(e);
    }

    /// <summary>
    /// Clears the highlight first because the drop ends the drag. It then checks each condition
    /// separately so that every rejection shows its own message.
    /// </summary>
    private async Task DropArtworkAsync(DragEventArgs e, int? size)
    {
        ClearDropHighlight();
        // The event is marked handled before any await.
        e.Handled = true;
        var items = e.DataTransfer.TryGetFiles();
        if (items is not { Length: > 0 })
        {
            RejectDrop(e);
            return;
        }
        if (items.Length > 1)
        {
            _viewModel.Error = "Drop one PNG file at a time.";
            RejectDrop(e);
            return;
        }
        if (items[0] is not IStorageFile file)
        {
            _viewModel.Error = "Folders cannot supply app icon artwork. Drop a single PNG file.";
            RejectDrop(e);
            return;
        }
        if (!IsPngFileName(file.Name))
        {
            _viewModel.Error = $"'{file.Name}' is not a PNG file. App icon artwork must be a PNG file.";
            RejectDrop(e);
            return;
        }
        try
        {
            var bytes = await ReadIconFileAsync(file);
            // A size means the drop targets one representation; without one, it replaces the
            // default artwork.
            if (size is { } value) _viewModel.SetRepresentation(value, bytes);
            else _viewModel.SetDefault(bytes);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or InvalidOperationException)
        {
            _viewModel.Error = ex.Message;
            RejectDrop(e);
            return;
        }
        // Copy is reported only after the artwork has been read and stored.
        e.DragEffects = DragDropEffects.Copy;
    }

    /// <summary>
    /// Tells the drag source that nothing was copied and stops the event from bubbling.
    /// </summary>
    private static void RejectDrop(DragEventArgs e)
    {
        e.DragEffects = DragDropEffects.None;
        e.Handled = true;
    }

    private void ApplyDropHighlight(Border border)
    {
        // Repeated DragOver events on the same border return here, so the highlight brush is never
        // saved as the original.
        if (ReferenceEquals(_dropHighlight, border)) return;
        // Restores any other highlighted border first, so that at most one border is highlighted
        // at a time.
        ClearDropHighlight();
        _dropHighlight = border;
        _dropHighlightOriginalBrush = border.BorderBrush;
        // Uses the DragDropBorder resource for the current theme, or DodgerBlue when the resource
        // is missing.
        border.BorderBrush = GetBrush("DragDropBorder", Brushes.DodgerBlue);
    }

    private void ClearDropHighlight()
    {
        // With no highlighted border there is nothing to restore.
        if (_dropHighlight == null) return;
        _dropHighlight.BorderBrush = _dropHighlightOriginalBrush;
        _dropHighlight = null;
        _dropHighlightOriginalBrush = null;
    }

    /// <summary>
    /// Looks the key up from this window for the active theme variant and uses the value only if it
    /// is a brush; otherwise it returns the fallback.
    /// </summary>
    private IBrush GetBrush(string key, IBrush fallback)
        => this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush
            ? brush
            : fallback;
}
