/*
 * Builds parts of the project settings window: a shared item template that shows each selectable
 * entry as a bordered check box, and a handler that loads a picked image into memory as the macOS
 * DMG background. Each check box binds by name to the Name and IsSelected properties of its data
 * context. The handler opens a menu scope, shows a single-file picker, reads the chosen file, and
 * passes its name and bytes to the view model. A finally block releases the buffer, the source
 * stream and the scope, whether the user cancels, the read throws or the load succeeds.
 */
#pragma warning disable 1701, 1702
#pragma warning disable 1591, 1573, 1572, 0105, 0114
namespace Telsaren.Studio.Views {
    using global::Avalonia;
    using global::Avalonia.Media;
    using global::Avalonia.Controls;
    using global::Avalonia.Platform;
    using global::Avalonia.Platform.Storage;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Data.Core.Plugins;
    
    
    public partial class ProjectSettingsWindow : global::Avalonia.Controls.Window {
        /// <summary>
        /// Each use creates a new StackPanel, so the selectable items stack vertically.
        /// </summary>
        private static readonly global::Avalonia.Controls.Templates.FuncTemplate<global::Avalonia.Controls.Panel> SelectableItemsPanel =
            new global::Avalonia.Controls.Templates.FuncTemplate<global::Avalonia.Controls.Panel>(() => new global::Avalonia.Controls.StackPanel());
        
        /// <summary>
        /// The item and scope arguments are ignored, and every item gets the same control tree; its
        /// bindings resolve later against the DataContext of that control.
        /// </summary>
        private static readonly global::Avalonia.Controls.Templates.FuncDataTemplate<object> SelectableItemTemplate =
            new global::Avalonia.Controls.Templates.FuncDataTemplate<object>((item, scope) => CreateSelectableItem());
        
        private static global::Avalonia.Controls.Control CreateSelectableItem() {
            global::Avalonia.Controls.CheckBox checkBox = new global::Avalonia.Controls.CheckBox();
            // ReflectionBinding looks the property up by name at runtime, so any item type with
            // Name and IsSelected properties works.
            checkBox.Bind(global::Avalonia.Controls.ContentControl.ContentProperty, new global::Avalonia.Data.ReflectionBinding("Name"));
            checkBox.Bind(global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new global::Avalonia.Data.ReflectionBinding("IsSelected"));
            global::Avalonia.Controls.Border border = new global::Avalonia.Controls.Border {
                BorderThickness = new global::Avalonia.Thickness(1, 1, 1, 1),
                CornerRadius = new global::Avalonia.CornerRadius(8, 8, 8, 8),
                Padding = new global::Avalonia.Thickness(10, 10, 10, 10),
                Margin = new global::Avalonia.Thickness(0, 0, 0, 8),
                Child = checkBox
            };
            // Binding to a resource observable keeps the border brush in step if the
            // "SplitterBackground" resource changes or resolves later.
            border.Bind(global::Avalonia.Controls.Border.BorderBrushProperty, border.GetResourceObservable("SplitterBackground"));
            return border;
        }
        
        private async void ChooseMacDmgBackground() {
            global::System.IDisposable menuScope = null;
            string fileName = null;
            global::System.IO.Stream source = null;
            global::System.IO.MemoryStream buffer = null;
            try {
                // Opened before the picker and disposed only in the finally block, so the scope
                // spans the whole dialog.
                menuScope = global::Telsaren.Studio.App.BeginMacOSFilePickerEditMenuScope();
                global::Avalonia.Platform.Storage.FilePickerFileType imagesType = new global::Avalonia.Platform.Storage.FilePickerFileType("Images");
                imagesType.Patterns = new global::System.Collections.Generic.List<System.String>(8) { "*.png", "*.jpg", "*.jpeg", "*.tif", "*.tiff", "*.bmp", "*.gif", "*.webp" };
                global::Avalonia.Platform.Storage.FilePickerFileType[] fileTypes = new global::Avalonia.Platform.Storage.FilePickerFileType[2];
                fileTypes[0] = imagesType;
                fileTypes[1] = global::Avalonia.Platform.Storage.FilePickerFileTypes.All;
                global::Avalonia.Platform.Storage.FilePickerOpenOptions options = new global::Avalonia.Platform.Storage.FilePickerOpenOptions();
                options.Title = "Choose macOS DMG Background";
                options.AllowMultiple = false;
                // The Images filter comes first and All second, so the Images filter is listed
                // first.
                options.FileTypeFilter = new global::System.Collections.Generic.List<Avalonia.Platform.Storage.FilePickerFileType>(2) { fileTypes[0], fileTypes[1] };
                var files = await this.StorageProvider.OpenFilePickerAsync(options);
                // Cancelling yields an empty list; returning here still runs the finally block.
                if (files.Count == 0) {
                    return;
                }
                var localPath = files[0].TryGetLocalPath();
                // Prefers the file name from the local path and falls back to the item's Name when
                // no local path is available.
                fileName = localPath != null ? global::System.IO.Path.GetFileName(localPath) : files[0].Name;
                source = await files[0].OpenReadAsync();
                buffer = new global::System.IO.MemoryStream();
                await source.CopyToAsync(buffer);
                // ToArray copies the buffered bytes; if no view model is set, the loaded data is
                // discarded.
                this._viewModel?.SetMacDmgBackground(fileName, buffer.ToArray());
            }
            finally {
                // Disposal runs in reverse order of creation, and each step is skipped when the
                // earlier code never got as far as creating that object.
                if (buffer != null) {
                    ((global::System.IDisposable)(buffer)).Dispose();
                }
                if (source != null) {
                    await source.DisposeAsync();
                }
                if (menuScope != null) {
                    menuScope.Dispose();
                }
            }
        }
    }
}
