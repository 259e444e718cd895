/*
 * Resets, imports and exports the editor colour theme from the Themes tab. Reset and import both
 * replace the eight light/dark token, style, editor and markdown fields on the shared
 * _preferences. They then save them, clear the highlighting cache, reapply colour overrides,
 * refresh the editor theme and rebuild the syntax colour rows, in that order. Import and export go
 * through the window's storage provider and stop quietly unless the picker yields a local file
 * path.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views
{
    public partial class SettingsWindow : Window
    {
        // ── Themes tab actions ──────────────────────────────────────

        private void ResetAllColours()
        {
            // Nulls every light and dark colour and style field, leaving no per-token or per-area
            // values in the saved preferences.
            _preferences.LightTokenColours = null;
            _preferences.DarkTokenColours = null;
            _preferences.LightTokenStyles = null;
            _preferences.DarkTokenStyles = null;
            _preferences.LightEditorColours = null;
            _preferences.DarkEditorColours = null;
            _preferences.LightMarkdownColours = null;
            _preferences.DarkMarkdownColours = null;
            PreferencesService.Save(_preferences);
            // The cache is cleared after saving, so highlighting rebuilt later reads the new
            // preferences.
            SyntaxHighlightingLoader.InvalidateCache();

            Studio.Services.ThemeOverrideService.Apply(_preferences.ColourOverrides);
            EditorTheme.Refresh();

            // The rows are rebuilt last, after the refresh, so the tab shows the values just
            // applied.
            PopulateSyntaxColourRows();
        }

        private async System.Threading.Tasks.Task ImportTheme()
        {
            // The using scope lasts until the method returns, including the early returns below.
            using var _ = App.BeginMacOSFilePickerEditMenuScope();
            var storage = StorageProvider;
            var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Editor Theme",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Telsaren Theme") { Patterns = new[] { "*.objotheme" } },
                    FilePickerFileTypes.All,
                },
            });

            // A cancelled picker gives an empty list, so nothing changes.
            if (files.Count == 0) return;
            var path = files[0].TryGetLocalPath();
            // A picked item without a local file path is ignored.
            if (path == null) return;

            // If Load throws, ApplyImportedTheme never runs and the preferences stay as they were.
            // The exception is not reported.
            try
            {
                var themeFile = EditorThemeFileService.Load(path);
                ApplyImportedTheme(themeFile);
            }
            catch { }
        }

        /// <summary>
        /// Copies each field from the file as it stands, so a field the file leaves null clears the
        /// matching preference.
        /// </summary>
        internal void ApplyImportedTheme(EditorThemeFile themeFile)
        {
            _preferences.LightTokenColours = themeFile.LightTokenColours;
            _preferences.DarkTokenColours = themeFile.DarkTokenColours;
            _preferences.LightTokenStyles = themeFile.LightTokenStyles;
            _preferences.DarkTokenStyles = themeFile.DarkTokenStyles;
            _preferences.LightEditorColours = themeFile.LightEditorColours;
            _preferences.DarkEditorColours = themeFile.DarkEditorColours;
            _preferences.LightMarkdownColours = themeFile.LightMarkdownColours;
            _preferences.DarkMarkdownColours = themeFile.DarkMarkdownColours;
            PreferencesService.Save(_preferences);
            SyntaxHighlightingLoader.InvalidateCache();

            ApplyThemeOverrides();
            EditorTheme.Refresh();
            PopulateSyntaxColourRows();
        }

        private async System.Threading.Tasks.Task ExportTheme()
        {
            using var _ = App.BeginMacOSFilePickerEditMenuScope();
            var storage = StorageProvider;
            var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Editor Theme",
                SuggestedFileName = "MyTheme",
                DefaultExtension = "objotheme",
                FileTypeChoices = new[] { new FilePickerFileType("Telsaren Theme") { Patterns = new[] { "*.objotheme" } } },
            });

            // The save picker returns null when cancelled.
            if (file == null) return;
            var path = file.TryGetLocalPath();
            if (path == null) return;

            // The snapshot is built from the current preferences at export time.
            var snapshot = Studio.Services.EditorThemeCatalogue.BuildExportSnapshot(_preferences);
            EditorThemeFileService.Save(snapshot, path);
        }
    }
}
