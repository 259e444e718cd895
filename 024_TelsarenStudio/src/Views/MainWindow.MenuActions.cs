using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit.Rendering;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>The window's Save As, IDE script import, debug line and Help menu members that its handlers call.</summary>
public partial class MainWindow
{
    private readonly ConditionalWeakTable<TextView, CurrentLineHighlighter> _debugLineHighlighters = new();

    /// <summary>Asks for the solution's new file and saves it there; <paramref name="saveACopy"/> keeps the open solution on its file.</summary>
    internal async Task<bool> OnSaveSolutionAs(MainWindowViewModel vm, bool saveACopy = false)
    {
        if (vm.CurrentSolution is not { } solution)
            return false;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = saveACopy ? "Save a Copy of the Solution" : "Save Solution As",
            SuggestedFileName = solution.Name + SolutionPathHelper.PackageManifestExtension,
            DefaultExtension = SolutionPathHelper.PackageManifestExtension,
            FileTypeChoices = new[] { new FilePickerFileType("Telsaren Solution") { Patterns = new[] { "*" + SolutionPathHelper.PackageManifestExtension } } }
        });
        return file?.TryGetLocalPath() is { } path && await vm.SaveSolutionAsAsync(path, saveACopy);
    }

    /// <summary>Asks for an IDE Script file and adds a copy of it to the open solution's scripts.</summary>
    internal async Task ImportSolutionIdeScriptAsync(MainWindowViewModel vm)
    {
        if (vm.CurrentSolution is null)
            return;
        var files = await PickerDialogs.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import IDE Script",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("IDE Script") { Patterns = new[] { "*" + SolutionIdeScript.FileExtension } }, FilePickerFileTypes.All }
        });
        if (files.FirstOrDefault()?.TryGetLocalPath() is not { } path)
            return;
        string code;
        try
        {
            code = await File.ReadAllTextAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await App.ShowOpenErrorAsync("Could not read the IDE Script: " + ex.Message, this);
            return;
        }
        vm.ImportSolutionIdeScript(Path.GetFileNameWithoutExtension(path), code);
    }

    /// <summary>Marks the paused line in the code editors of the active item tab, and clears it everywhere else.</summary>
    internal void UpdateActiveEditorHighlight(MainWindowViewModel vm)
    {
        var pausedLine = vm.GetActiveEditorPausedLine();
        foreach (var editor in this.GetVisualDescendants().OfType<TelsarenCodeEditor>())
        {
            var textView = editor.TextEditor.TextArea.TextView;
            var highlighter = _debugLineHighlighters.GetValue(textView, view =>
            {
                var created = new CurrentLineHighlighter();
                view.BackgroundRenderers.Add(created);
                return created;
            });
            highlighter.HighlightedLine = editor.IsEffectivelyVisible ? pausedLine : null;
            textView.InvalidateLayer(KnownLayer.Background);
        }
    }

    /// <summary>Shows the platform's documentation gesture on the Help menu's Documentation entry once the menu has opened.</summary>
    internal void ScheduleDocumentationMenuShortcutPatch()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var gesture = OperatingSystem.IsMacOS()
                ? new KeyGesture(Key.OemQuestion, KeyModifiers.Meta | KeyModifiers.Shift)
                : new KeyGesture(Key.F1);
            foreach (var item in this.GetLogicalDescendants().OfType<MenuItem>().Where(item => item.Header is "Documentation"))
                item.InputGesture = gesture;
        }, DispatcherPriority.Background);
    }

    /// <summary>Opens the project settings of the active project.</summary>
    private async Task ShowProjectOptionsAsync(MainWindowViewModel vm)
    {
        if (vm.ActiveProject is not { } project)
            return;
        var window = new ProjectSettingsWindow(
            vm.CreateProjectSettingsViewModel(project),
            (before, after) => vm.CommitProjectSettings(project, before, after));
        await window.ShowDialog(this);
    }

    /// <summary>The focused selectable text of a rendered document (Markdown help, chat responses), or null.</summary>
    private SelectableTextBlock? FindFocusedMarkdownDocumentControl() => FindFocused<SelectableTextBlock>();

    /// <summary>Redraws the open window designers whose controls preview the container <paramref name="source"/>.</summary>
    internal void RefreshOpenDesignerContainerPreviews(SourceFile source)
    {
        foreach (var views in _windowDesignerViews.Values)
            views.Designer.RefreshContainerPreviews(source);
    }
}
