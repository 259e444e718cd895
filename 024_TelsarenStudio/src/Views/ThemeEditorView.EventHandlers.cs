/*
 * Connects the theme editor's controls to its view model. Each change handler forwards the new
 * selection or text to _model unless _refreshing is set, so values that Refresh pushes into the
 * controls are not sent back as edits. Button handlers call model actions directly, and import
 * goes through a file picker. Attaching subscribes (visual-tree attach also queues RefreshRows),
 * and detaching unsubscribes. RefreshPreviewSelection and RefreshSelectionOutline show the preview
 * mode and the selected sample in the help texts, the accessibility name and an outline drawn over
 * the sample.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using Telsaren.AppThemes;

namespace Telsaren.Studio.Views
{
    public partial class ThemeEditorView : UserControl
    {
        /// <summary>
        /// Built on first use: the two fixed names are merged with the installed font names,
        /// duplicates that differ only in case are dropped, and the whole list is sorted
        /// case-insensitively, so the fixed names do not necessarily stay at the front.
        /// </summary>
        private static readonly Lazy<string[]> FontChoices = new(() => new[] { "System", "monospace" }.Concat(FontManager.Current.SystemFonts.Select(x => x.Name)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray());
        /// <summary>
        /// The picker filter accepts the theme extension and also plain JSON.
        /// </summary>
        private static readonly FilePickerFileType ThemeFile = new("Telsaren UI Theme") { Patterns = ["*.objoapptheme", "*.json"] };

        private void ProjectThemeChanged(object? sender, SelectionChangedEventArgs e)
        {
            // A cleared selection or an item that is not a ThemeOption is ignored; after switching
            // themes the whole view is refreshed.
            if (_refreshing || _model == null || ProjectThemePicker.SelectedItem is not ThemeEditorViewModel.ThemeOption option) return;
            _model.SelectProjectTheme(option.Id);
            Refresh();
        }

        private void EditorFocusChanged(object? sender, FocusChangedEventArgs e)
        {
            // Moving focus commits pending edits, except while the view is being refreshed.
            if (!_refreshing) _model?.FlushEdits();
        }

        private void NameChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // This fires for every property change on the TextBox, so only TextProperty changes
            // count; null text is sent as an empty string.
            if (e.Property == TextBox.TextProperty && !_refreshing) _model?.EditName(ThemeName.Text ?? "");
        }

        private void BaseChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!_refreshing && _model is { } model && BasePicker.SelectedItem is ApplicationThemeBaseOption option)
            {
                // The base changes only when pending edits flush successfully; otherwise the model
                // keeps its base and Refresh redraws the view from it.
                if (model.FlushEdits()) model.ChangeBase(option.Id);
                else Refresh();
            }
        }

        private void VariantChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Index 1 means dark; any other index, including -1 for no selection, sets light.
            if (!_refreshing && _model is { } model) model.Dark = VariantPicker.SelectedIndex == 1;
        }

        private void FamilyChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!_refreshing && _model is { } model && Categories.SelectedItem is string id) model.Category = id;
        }

        private void SearchChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == TextBox.TextProperty && !_refreshing && _model is { } model) model.Search = Search.Text ?? "";
        }

        private void CategorySearchChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == TextBox.TextProperty && !_refreshing && _model is { } model) model.CategorySearch = CategorySearch.Text ?? "";
        }

        private void PartChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!_refreshing && _model is { } model && PartPicker.SelectedItem is string id) model.Part = id;
        }

        private void VisualVariantChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!_refreshing && _model is { } model && VisualVariantPicker.SelectedItem is string id) model.VisualVariant = id;
        }

        private void DefaultClicked(object? sender, RoutedEventArgs e) => _model?.SetAsDefault();
        private void DuplicateClicked(object? sender, RoutedEventArgs e) => _model?.Duplicate();
        private void ResetClicked(object? sender, RoutedEventArgs e) => _model?.ResetVariant();
        private async void ExportClicked(object? sender, RoutedEventArgs e) => await ExportAsync();
        private async void ImportClicked(object? sender, RoutedEventArgs e)
        {
            // The model is captured before the dialog opens, and the import runs only if _model is
            // still that instance afterwards. Only I/O, invalid data and access errors are caught
            // and shown through model.Message.
            var model = _model;
            if (model == null) return;
            try { if (await PickThemeAsync(this) is { } theme && _model == model) model.Import(theme); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { model.Message = ex.Message; }
        }

        private void Attached(object? sender, EventArgs e) => Subscribe();
        private void SubscribeAndRefreshRows(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Subscribe();
            // RefreshRows is queued at Loaded priority rather than run inside the attach callback.
            Dispatcher.UIThread.Post(RefreshRows, DispatcherPriority.Loaded);
        }

        private void DetachedFromTree(object? sender, VisualTreeAttachmentEventArgs e) => Unsubscribe();

        private void RefreshPreviewSelection()
        {
            if (_model == null) return;
            var inspecting = _model.PreviewMode == ThemePreviewMode.Inspect;
            // Popups are closed and focus is moved only when the mode changes, tracked by
            // _appliedPreviewMode, so repeated refreshes in inspect mode leave the UI alone.
            if (_appliedPreviewMode != _model.PreviewMode)
            {
                if (inspecting)
                {
                    // Releases pointer capture held by a preview control, so a press that began in
                    // try mode stops routing input to it.
                    if (_previewPointer?.Captured is Visual captured && PreviewSurface.IsVisualAncestorOf(captured)) _previewPointer.Capture(null);
                    foreach (var popup in Gallery.GetVisualDescendants().OfType<ComboBox>()) popup.IsDropDownOpen = false;
                    foreach (var popup in Gallery.GetVisualDescendants().OfType<CalendarDatePicker>()) popup.IsDropDownOpen = false;
                    foreach (var popup in Gallery.GetVisualDescendants().OfType<MenuItem>()) popup.IsSubMenuOpen = false;
                    // Popups are gathered from both visual and logical descendants and
                    // deduplicated, since a popup may appear in one tree but not the other.
                    foreach (var popup in Gallery.GetVisualDescendants().Concat(Gallery.GetLogicalDescendants().OfType<Visual>()).OfType<Popup>().Distinct()) popup.IsOpen = false;
                    // If focus is inside the gallery, it moves to the mode picker so keystrokes no
                    // longer reach preview controls.
                    if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Visual focused &&
                        Gallery.IsVisualAncestorOf(focused)) PreviewModePicker.Focus();
                }
                _appliedPreviewMode = _model.PreviewMode;
            }
            // In inspect mode, Contained keeps Tab cycling inside the gallery; Continue lets it
            // leave.
            KeyboardNavigation.SetTabNavigation(Gallery, inspecting ? KeyboardNavigationMode.Contained : KeyboardNavigationMode.Continue);
            InspectOverlay.IsVisible = inspecting;
            PreviewHelp.Text = inspecting ? "Click a control to inspect" : "Try the controls";
            EditingFamily.Text = "Editing: " + ThemeEditorViewModel.FamilyName(_model.Category);
            // Recipes show the variant, part, visual variant and state, for example "Dark / Border
            // / Primary / Hover"; otherwise only the variant and "Shared defaults" are shown.
            EditingTarget.Text = _model.IsRecipe
                ? $"{(_model.Dark ? "Dark" : "Light")} / {_model.Part} / {_model.VisualVariant} / {_model.State}"
                : $"{(_model.Dark ? "Dark" : "Light")} / Shared defaults";
            // A sample counts only if its key and its family both match, so a stale key left from
            // another family gives no selection.
            var selectedRow = _previewTargets.FirstOrDefault(x => x.Key == _model.SelectedPreviewSample && x.Family == _model.Category);
            SelectedSample.Text = selectedRow == null
                ? (_model.IsRecipe ? "Changes apply to this family of controls." : "Changes apply to all control families.")
                : $"Sample: {selectedRow.Label}. Changes apply to the family.";
            AutomationProperties.SetName(InspectOverlay, selectedRow == null ? "Inspect preview controls. Use arrow keys to choose a sample." : $"Inspect preview. Selected sample: {selectedRow.Label}. Editing {ThemeEditorViewModel.FamilyName(_model.Category)}, {_model.Part}.");
            RefreshSelectionOutline();
        }

        private void RefreshSelectionOutline()
        {
            var outline = SelectionOutline;
            // Outside inspect mode there is no sample, so the outline is hidden.
            var sample = _model is { PreviewMode: ThemePreviewMode.Inspect } model
                ? _previewTargets.FirstOrDefault(x => x.Key == model.SelectedPreviewSample && x.Family == model.Category)
                : null;
            // A sample that is not attached to a top level, or has not been laid out to a positive
            // width, cannot be placed.
            if (sample == null ||
                TopLevel.GetTopLevel(sample.Control) == null ||
                sample.Control.Bounds.Width <= 0)
            {
                outline.IsVisible = false;
                return;
            }

            var layer = SelectionLayer;
            // TranslatePoint gives null when the sample and the layer share no visual root, and
            // the outline is then hidden.
            if (sample.Control.TranslatePoint(default, layer) is not { } point)
            {
                outline.IsVisible = false;
                return;
            }

            // The sample's top-left corner, translated into SelectionLayer coordinates, positions
            // the outline on the canvas; its size is copied from the sample's bounds.
            Canvas.SetLeft(outline, point.X);
            Canvas.SetTop(outline, point.Y);
            outline.Width = sample.Control.Bounds.Width;
            outline.Height = sample.Control.Bounds.Height;
            outline.IsVisible = true;
        }
    }
}
