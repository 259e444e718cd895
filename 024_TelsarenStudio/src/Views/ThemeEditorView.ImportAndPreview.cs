/*
 * Imports and exports application theme files and drives the preview gallery's inspect mode.
 * Import hands a picker callback to the view model and shows a modal error window for I/O, format
 * or access failures; export flushes pending edits and then writes the serialized definition to a
 * file the user picks. Preview controls are registered as targets with a label, family and default
 * part; presses and arrow keys on the inspect overlay resolve a target and part, which
 * InspectTarget writes into the view model. Family navigation is posted to the dispatcher and
 * guarded by a version counter so only the latest request runs, and _selectingPreview is set while
 * the view writes to the model.
 */
#region Imports
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Telsaren.AppThemes;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Models;
#endregion

namespace Telsaren.Studio.Views;

public partial class ThemeEditorView : UserControl
{
    /// <summary>
    /// One registered preview sample: Key is what SelectedPreviewSample stores, Part is the
    /// fallback when a click hits no more specific element, and Heading is the section heading
    /// shared by a group of samples.
    /// </summary>
    private sealed record PreviewTarget(
        string Key,
        string Label,
        string Type,
        string Family,
        string Part,
        Control Control,
        Control Heading);

    /// <summary>
    /// Only IOException, InvalidDataException and UnauthorizedAccessException are caught and shown;
    /// any other exception reaches the caller.
    /// </summary>
    internal static async Task ImportAsync(Control owner, MainWindowViewModel vm, TelsarenProject project)
    {
        try
        {
            await vm.ImportApplicationThemeFromPickerAsync(project, () => PickThemeAsync(owner));
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Without a Window ancestor there is no owner for a modal dialog, so the error is not
            // shown.
            if (TopLevel.GetTopLevel(owner) is not Window window) return;
            var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right };
            var dialog = new Window
            {
                Title = "Cannot Import Theme",
                Width = 460,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Thickness(20), Spacing = 16,
                    Children = { new TextBlock { Text = exception.Message, TextWrapping = TextWrapping.Wrap }, ok }
                }
            };
            // The dialog returns no result; OK only closes it, which completes the awaited
            // ShowDialog.
            ok.Click += (_, _) => dialog.Close();
            await dialog.ShowDialog(window);
        }
    }

    private async Task ExportAsync()
    {
        var model = _model;
        // When FlushEdits reports false, nothing is exported and no picker opens.
        if (model is null || !model.FlushEdits() ||
            TopLevel.GetTopLevel(this) is not { } topLevel) return;
        var definition = model.Definition;
        try
        {
            // The scope stays open until the try block ends, so it covers both the picker and the
            // write.
            using var _ = App.BeginMacOSFilePickerEditMenuScope();
            if (await topLevel.StorageProvider.SaveFilePickerAsync(
                new FilePickerSaveOptions
                {
                    Title = "Export UI Theme",
                    SuggestedFileName = definition.Name + ".objoapptheme",
                    DefaultExtension = "objoapptheme",
                    FileTypeChoices = [ThemeFile]
                }) is not { } file) return;
            await using var stream = await file.OpenWriteAsync();
            // Truncation matters when overwriting: a shorter serialization would otherwise leave
            // trailing bytes of the old file.
            stream.SetLength(0);
            await stream.WriteAsync(ThemeCompiler.Serialize(definition));
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Export failures go to the model's message instead of a dialog.
            model.Message = exception.Message;
        }
    }

    private void InitializePreviewSelection()
    {
        var modes = this.FindControl<ComboBox>("PreviewModePicker")!;
        modes.ItemsSource = Enum.GetValues<ThemePreviewMode>();
        ToolTip.SetTip(modes, "Inspect selects shared theme styles. Interact lets you try the controls.");
        // While _refreshing is true, selection changes made from code are not written back into
        // the model.
        modes.SelectionChanged += (_, _) =>
        {
            if (!_refreshing && _model is { } model &&
                modes.SelectedItem is ThemePreviewMode mode)
                model.PreviewMode = mode;
        };
        this.FindControl<ListBox>("Categories")!.ItemTemplate = new FuncDataTemplate<string>(
            (id, _) => new TextBlock { Text = ThemeEditorViewModel.FamilyName(id ?? "") });
        // Tunnel routing with handled events included sees the release even when the ListBoxItem
        // handles it, so clicking the family that is already selected still navigates to its
        // samples.
        this.FindControl<ListBox>("Categories")!.AddHandler(
            InputElement.PointerReleasedEvent,
            (_, e) =>
            {
                if (e.Source is Visual visual &&
                    (visual is ListBoxItem ||
                     visual.FindAncestorOfType<ListBoxItem>() is not null))
                    QueueFamilyNavigation();
            },
            RoutingStrategies.Tunnel,
            true);
        var surface = this.FindControl<Border>("PreviewSurface")!;
        var overlay = this.FindControl<Border>("InspectOverlay")!;
        // Records the pointer of the latest press anywhere on the surface, including presses a
        // control has handled.
        surface.AddHandler(InputElement.PointerPressedEvent,
            (_, e) => _previewPointer = e.Pointer, RoutingStrategies.Bubble, true);
        // In Inspect mode, focus that lands on a gallery control, e.g. through Tab, is moved to
        // the overlay so keys reach OnInspectKeyDown instead of operating the sample.
        surface.AddHandler(InputElement.GotFocusEvent,
            (_, e) =>
            {
                if (_model?.PreviewMode == ThemePreviewMode.Inspect &&
                    e.Source is Visual visual &&
                    this.FindControl<StackPanel>("Gallery")!.IsVisualAncestorOf(visual))
                    overlay.Focus();
            },
            RoutingStrategies.Bubble, true);
        overlay.PointerPressed += (_, e) =>
        {
            if (_model is null or { PreviewMode: not ThemePreviewMode.Inspect } ||
                !e.GetCurrentPoint(overlay).Properties.IsLeftButtonPressed) return;
            overlay.Focus();
            // Capturing keeps the matching release on the overlay, where it is handled and the
            // capture is released.
            e.Pointer.Capture(overlay);
            e.Handled = true;
            var gallery = this.FindControl<StackPanel>("Gallery")!;
            // Each visual under the point is walked up to the gallery; the first ancestor that is
            // a registered control wins, and LastOrDefault picks the latest registration when a
            // control was registered more than once.
            foreach (var visual in gallery.GetVisualsAt(e.GetPosition(gallery)))
            {
                for (Visual? owner = visual;
                     owner is not null && owner != gallery;
                     owner = owner.GetVisualParent())
                {
                    if (_previewTargets.LastOrDefault(x => x.Control == owner) is { } hit)
                    {
                        InspectTarget(hit, PartAt(hit, visual));
                        return;
                    }
                }
            }
        };
        overlay.PointerReleased += (_, e) => { e.Pointer.Capture(null); e.Handled = true; };
        overlay.KeyDown += OnInspectKeyDown;
        // The outline is recomputed after each layout pass so it follows the selected control's
        // new bounds.
        overlay.LayoutUpdated += (_, _) => RefreshSelectionOutline();
    }

    private void RegisterPreviewTarget(
        string key, string type, string family, Control control, Control heading)
    {
        // For example, a DataGrid registered as "ListBox" is labeled Table; a type not listed
        // keeps its own name as the label.
        var label = type switch
        {
            "TextField" => "Text field", "NumericTextField" => "Numeric field",
            "DateTimePicker" => "Date picker", "ListBox" => control is DataGrid ? "Table" : "List",
            "TreeView" => "Tree", "TabPanel" => "Tabs", "TagField" => "Tag field",
            "SegmentedButton" => "Segmented button", "Border" => "Markdown viewer",
            "Calendar" => "Calendar", "ProgressBar" => "Progress bar",
            "TimePicker" => "Time picker", "ComboBox" => "Dropdown", "Chart" => "Chart", _ => type
        };
        // A control whose Content is a string, such as a Button with text, uses that text as its
        // label.
        if (control is ContentControl { Content: string content }) label = content;
        var part = type switch
        {
            "CheckBox" or "RadioButton" => "Indicator", "Slider" => "Track",
            "ProgressBar" => "FilledTrack", "TreeView" or "ListBox" => "Row",
            "TabPanel" => "Selection", "Separator" => "Separator", _ => "Surface"
        };
        // Single throws unless the family id occurs exactly once in the catalog. When the family
        // lacks the chosen default part, its first part is used instead, e.g. a Slider in a family
        // without Track.
        var parts = ThemeCatalog.Families.Single(x => x.Id == family).Parts;
        if (!parts.Contains(part)) part = parts[0];
        _previewTargets.Add(new PreviewTarget(key, label, type, family, part, control, heading));
    }

    private static string? PartAt(PreviewTarget target, Visual hit)
    {
        var parts = ThemeCatalog.Families.Single(x => x.Id == target.Family).Parts;
        // Walks from the hit visual up to, but excluding, the target control; the innermost
        // element that maps to a part the family offers wins, e.g. the text inside a Button gives
        // Content if the family lists it.
        for (Visual? visual = hit; visual is not null && visual != target.Control;
             visual = visual.GetVisualParent())
        {
            var part = visual switch
            {
                Thumb when target.Type == "Slider" => "Thumb",
                ListBoxItem or TreeViewItem or DataGridRow => "Row",
                TabItem => "Selection",
                TextBlock or TextPresenter when target.Type is
                    "Button" or "ToggleButton" or "CheckBox" or "RadioButton" => "Content",
                _ => null
            };
            if (part is not null && parts.Contains(part)) return part;
        }
        // No specific element matched, so the target's default part applies.
        return target.Part;
    }

    private void InspectTarget(PreviewTarget target, string? part)
    {
        if (_model is null) return;
        var state = ThemeControlState.Default;
        // The state mirrors the live control: disabled, a checked toggle, or a list, grid, tree or
        // tab control that has a selection.
        if (!target.Control.IsEffectivelyEnabled) state |= ThemeControlState.Disabled;
        if (target.Control is ToggleButton { IsChecked: true })
            state |= ThemeControlState.Checked;
        if (target.Control is ListBox { SelectedIndex: >= 0 } or
            DataGrid { SelectedIndex: >= 0 } or
            TreeView { SelectedItem: not null } or
            TabControl { SelectedIndex: >= 0 })
            state |= ThemeControlState.Selected;
        // Masking with the family's States drops flags the family does not style, such as Checked
        // on a family without that state.
        state &= ThemeCatalog.Families.Single(x => x.Id == target.Family).States;
        _selectingPreview = true;
        // Bumping the version makes any QueueFamilyNavigation callback still pending see a stale
        // version and return, so it cannot override this selection.
        _navigationVersion++;
        try
        {
            // Both searches are cleared so a filter cannot hide the chosen family or its values.
            _model.CategorySearch = "";
            _model.Search = "";
            var changedFamily = _model.Category != target.Family;
            _model.Category = target.Family;
            _model.Part = part;
            // The state is replaced only on a family change or for a disabled target; otherwise a
            // state already chosen in the same family is kept.
            if (changedFamily || state.HasFlag(ThemeControlState.Disabled)) _model.State = state;
            _model.SelectedPreviewSample = target.Key;
            this.FindControl<StackPanel>("Values")!
                .FindAncestorOfType<ScrollViewer>()!.Offset = default;
            this.FindControl<ListBox>("Categories")!.ScrollIntoView(target.Family);
        }
        finally { _selectingPreview = false; }
        RefreshPreviewSelection();
    }

    private void QueueFamilyNavigation(bool restoreSelection = false)
    {
        // Each call takes a new version; the posted callback returns early if a later call or
        // InspectTarget has incremented it since, or if the model was replaced.
        var version = ++_navigationVersion;
        var model = _model;
        // Loaded priority runs the callback after work queued at higher priority such as layout,
        // so the controls being scrolled to already have their bounds.
        Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(_model, model) || model is null ||
                version != _navigationVersion) return;
            // With restoreSelection the current sample is kept if it belongs to the category;
            // otherwise the category's first sample is chosen, or none when it has no samples.
            var target = restoreSelection
                ? _previewTargets.FirstOrDefault(x =>
                    x.Key == model.SelectedPreviewSample && x.Family == model.Category)
                : null;
            target ??= _previewTargets.FirstOrDefault(x => x.Family == model.Category);
            model.SelectedPreviewSample = target?.Key;
            if (target is not null)
            {
                // Only the first target under a heading scrolls that heading into view, so the
                // section title shows above its first sample.
                if (_previewTargets.First(x => x.Heading == target.Heading) == target)
                    target.Heading.BringIntoView();
                target.Control.BringIntoView();
            }
            else if (model.Category == "Foundations")
                this.FindControl<StackPanel>("Gallery")!
                    .FindAncestorOfType<ScrollViewer>()!.Offset = default;
            this.FindControl<StackPanel>("Values")!
                .FindAncestorOfType<ScrollViewer>()!.Offset = default;
            RefreshPreviewSelection();
        }, DispatcherPriority.Loaded);
    }

    private void OnInspectKeyDown(object? sender, KeyEventArgs e)
    {
        if (_model is null or { PreviewMode: not ThemePreviewMode.Inspect }) return;
        // Only samples that are visible, attached to a window and have nonzero width take part in
        // keyboard navigation.
        var targets = _previewTargets.Where(x => x.Control.IsEffectivelyVisible &&
            TopLevel.GetTopLevel(x.Control) is not null && x.Control.Bounds.Width > 0).ToArray();
        if (targets.Length == 0) return;
        var index = Array.FindIndex(targets, x => x.Key == _model.SelectedPreviewSample);
        // With 5 targets and none selected (index -1), Right gives 0, Left gives 4 and Enter gives
        // 0; from index 4, Right wraps to 0. Any other key gives -1 and leaves the event
        // unhandled.
        index = e.Key switch
        {
            Key.Right or Key.Down => (index + 1) % targets.Length,
            Key.Left or Key.Up => ((index <= 0 ? targets.Length : index) - 1),
            Key.Home => 0, Key.End => targets.Length - 1,
            Key.Enter or Key.Space => Math.Max(index, 0), _ => -1
        };
        if (index < 0) return;
        e.Handled = true;
        var target = targets[index];
        // Keyboard selection always uses the target's default part, never a sub-part.
        InspectTarget(target, target.Part);
        if (_previewTargets.FirstOrDefault(x => x.Key == target.Key) is { } restored)
            restored.Control.BringIntoView();
    }
}
