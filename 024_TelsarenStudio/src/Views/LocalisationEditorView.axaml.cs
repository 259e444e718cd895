/*
 * Code-behind for the localisation editor view. It forwards button clicks, focus changes and key
 * presses to the LocalisationEditorViewModel held in DataContext, and runs file pickers to import
 * or export JSON translations for one locale and platform. Editing handlers check CanEdit first.
 * Import and export call FlushEdits before any file work, so pending text edits reach the view
 * model first. After an add, focus moves to the new item's name editor through a dispatcher post,
 * and Enter in an editable value cell moves focus on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib;

namespace Telsaren.Studio.Views;

public partial class LocalisationEditorView : UserControl
{
    public LocalisationEditorView()
    {
        // The layout is built in code (LocalisationEditorView.cs); its builders take no services.
        PopulateLayout(null!, this);
        // Tunnel routing runs this handler before the event reaches the TextBox itself, so setting
        // Handled there can stop the text box from processing Enter.
        AddHandler(InputElement.KeyDownEvent, OnTranslationKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Null when DataContext holds anything else, so every handler either uses ?. or returns early
    /// and does nothing.
    /// </summary>
    private LocalisationEditorViewModel? Editor => DataContext as LocalisationEditorViewModel;

    private void OnAddSupportedLocale(object? sender, RoutedEventArgs args)
    {
        Editor?.AddLocale();
    }

    private void OnRemoveSupportedLocale(object? sender, RoutedEventArgs args)
    {
        Editor?.RemoveLocale((sender as Control)?.DataContext as EditableStringItemViewModel);
    }

    private void OnAddTranslationLocale(object? sender, RoutedEventArgs args)
    {
        var editor = Editor;
        if (editor is null || !editor.CanEdit)
            return;
        editor.AddLocalisationLocale();
        // Focuses whatever locale the view model has selected after the add; nothing happens if
        // that is null.
        FocusNameEditor(editor.SelectedLocalisationLocale);
    }

    private void OnRemoveTranslationLocale(object? sender, RoutedEventArgs args)
    {
        Editor?.RemoveLocalisationLocale((sender as Control)?.DataContext as LocalisationLocaleViewModel);
    }

    private void OnAddKey(object? sender, RoutedEventArgs args)
    {
        var editor = Editor;
        if (editor is null || !editor.CanEdit)
            return;
        editor.AddLocalisationKey();
        // Switches to the first page, then focuses the last entry of LocalisationRows.
        editor.SelectedPage = 0;
        FocusNameEditor(editor.LocalisationRows[^1]);
    }

    private void FocusNameEditor(object? item)
    {
        if (item is null)
            return;
        // Loaded priority lets pending layout work finish first, so the name editor for the item
        // may now be in NameEditorByItem; if the lookup fails, focus is left as it is.
        Dispatcher.UIThread.Post(() =>
        {
            if (NameEditorByItem.TryGetValue(item, out var editor))
                editor.Focus(NavigationMethod.Tab, KeyModifiers.None);
        }, DispatcherPriority.Loaded);
    }

    private void OnTranslationKeyDown(object? sender, KeyEventArgs args)
    {
        // Only plain Enter, with no modifier keys, in a writable value-cell TextBox is
        // intercepted; everything else passes through.
        if (args.Key == Key.Enter &&
            args.KeyModifiers == KeyModifiers.None &&
            args.Source is TextBox { DataContext: LocalisationValueCellViewModel, IsReadOnly: false })
        {
            args.Handled = true;
            TopLevel.GetTopLevel(this)?.FocusManager?.TryMoveFocus(NavigationDirection.Next);
        }
    }

    private void OnRemoveKey(object? sender, RoutedEventArgs args)
    {
        Editor?.RemoveLocalisationKey((sender as Control)?.DataContext as LocalisationKeyRowViewModel);
    }

    private void OnCreateOverride(object? sender, RoutedEventArgs args)
    {
        if (sender is not Button { DataContext: LocalisationValueCellViewModel cell })
            return;
        // The cell's text box is taken to be the first TextBox below the button's nearest
        // StackPanel ancestor.
        var stack = ((Button)sender).FindAncestorOfType<StackPanel>();
        var field = stack?.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
        Editor?.BeginOverride(cell);
        field?.Focus();
        // Selecting all after focusing lets the first keystroke replace the value.
        field?.SelectAll();
    }

    private void OnRestoreInheritance(object? sender, RoutedEventArgs args)
    {
        if (sender is Button { DataContext: LocalisationValueCellViewModel cell })
            Editor?.RestoreInheritance(cell);
    }

    private void OnTextEditorFocused(object? sender, RoutedEventArgs args)
    {
        var editor = Editor;
        if (editor is null || !editor.CanEdit || sender is not Control control)
            return;
        // A null cell is passed on when the control's DataContext is not a value cell.
        editor.BeginTextEdit(control.DataContext as LocalisationValueCellViewModel);
    }

    private void OnTextEditorUnfocused(object? sender, RoutedEventArgs args)
    {
        Editor?.EndTextEdit();
    }

    private async void OnImport(object? sender, RoutedEventArgs args)
    {
        var editor = Editor;
        if (editor is null || !editor.CanEdit)
            return;
        var destination = editor.SelectedLocalisationLocale;
        if (destination is null)
            return;
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        // If FlushEdits returns false, the picker is never opened.
        if (storage is null || !editor.FlushEdits())
            return;

        // The trimmed identifier is used both in the dialog title and as the locale given to the
        // import.
        var locale = destination.Identifier.Trim();
        var platform = editor.Platform;
        // Disposed when the method exits, so it spans the picker and the file read.
        using var editMenuScope = App.BeginMacOSFilePickerEditMenuScope();
        try
        {
            var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = $"Import {locale} / {LocalisationPlatforms.Name(platform)} translations",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("JSON files") { Patterns = ["*.json"] }]
            });
            if (files.Count == 0)
                return;

            await using var stream = await files[0].OpenReadAsync();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // Parse or content failures come back as a false result with a message. Only IO and
            // access exceptions are caught below; anything else escapes this async void handler.
            if (!editor.ImportLocalisationJson(locale, platform, await reader.ReadToEndAsync(), out var message))
                editor.LocalisationValidationMessage = "Import failed. " + message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            editor.LocalisationValidationMessage = "Import failed. " + ex.Message;
        }
    }

    private async void OnExport(object? sender, RoutedEventArgs args)
    {
        var editor = Editor;
        if (editor?.SelectedLocalisationLocale is not { } locale)
            return;
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null || !editor.FlushEdits())
            return;

        var identifier = locale.Identifier.Trim();
        var platform = editor.Platform;
        // The JSON is built after the flush and before the picker, so it reflects the state at
        // click time.
        var json = editor.ExportLocalisationJson(identifier, platform);
        using var editMenuScope = App.BeginMacOSFilePickerEditMenuScope();
        try
        {
            var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = $"Export {identifier} / {LocalisationPlatforms.Name(platform)} translations",
                SuggestedFileName = platform == LocalisationPlatform.Any ? $"{identifier}.json" : $"{identifier}.{platform}.json",
                FileTypeChoices = [new FilePickerFileType("JSON files") { Patterns = ["*.json"] }]
            });
            if (file is null)
                return;

            await using var stream = await file.OpenWriteAsync();
            // UTF8Encoding(false) writes the file without a byte order mark.
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            await writer.WriteAsync(json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            editor.LocalisationValidationMessage = "Export failed. " + ex.Message;
        }
    }

    private void OnPreviewPlay(object? sender, RoutedEventArgs args)
    {
        // The preview buttons only delegate to BuiltInTextPreview and do nothing when there is no
        // editor.
        Editor?.BuiltInTextPreview.TogglePlay();
    }

    private void OnPreviewStop(object? sender, RoutedEventArgs args)
    {
        Editor?.BuiltInTextPreview.ResetToStopped();
    }

    private void OnPreviewMute(object? sender, RoutedEventArgs args)
    {
        Editor?.BuiltInTextPreview.ToggleMute();
    }
}
